namespace GarvaRio.Core.Security;

/// <summary>
/// The lock state a store hands back when a lock was set on this device but its record is gone or
/// unreadable: deleting or corrupting the record must not remove the lock.
/// </summary>
public static class AppLockTamper
{
    /// <summary>
    /// A state with no PIN hash, marked tampered, that no PIN and no biometric can open. Only the
    /// lockout's erase (<see cref="AppLockService"/>) clears it.
    /// </summary>
    public static AppLockState Unopenable() => new()
    {
        PinHash = string.Empty,
        Salt = string.Empty,
        Tampered = true,
        BiometricsEnabled = false,
        UpdatedUtc = DateTime.UtcNow,
    };
}
