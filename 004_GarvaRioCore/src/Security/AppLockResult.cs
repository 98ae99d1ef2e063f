namespace GarvaRio.Core.Security;

/// <summary>
/// The answer to one unlock attempt (<see cref="AppLockService.TryUnlockAsync"/>,
/// <see cref="AppLockService.BiometricUnlockAsync"/>).
/// </summary>
/// <param name="Success">The app may open.</param>
/// <param name="Message">What to tell the user when it may not.</param>
/// <param name="CacheWiped">Too many wrong PINs: this device's local data was erased.</param>
/// <param name="RetryAfter">How long no attempt is accepted, when a wait is running.</param>
public sealed record AppLockResult(bool Success, string? Message, bool CacheWiped, TimeSpan? RetryAfter)
{
    public static readonly AppLockResult Unlocked = new(true, null, false, null);
}
