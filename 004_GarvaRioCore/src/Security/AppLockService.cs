using System.Security.Cryptography;
using System.Text.Json;

namespace GarvaRio.Core.Security;

/// <summary>
/// The PIN lock in front of the app, over a device-level <see cref="IAppLockStore"/>.
///
/// Rules:
/// <list type="bullet">
///   <item>A PIN is 6 to 12 digits, kept only as a salted PBKDF2-SHA256 hash
///         (<see cref="AppLockState.Iterations"/> rounds).</item>
///   <item>The first <see cref="FreeAttempts"/> wrong PINs cost nothing but the attempt. Each wrong
///         PIN after that starts a wait (<see cref="Waits"/>: 30 s, 1 min, 5 min, 15 min, 1 h); no
///         PIN is checked while a wait runs, and the wait is stored, so a restart does not end it.</item>
///   <item>The <see cref="WipeAfter"/>th wrong PIN erases this device's local data (the lockout
///         callback) and clears the lock, so the person signs in again.</item>
///   <item>No PIN opens a tampered record (<see cref="AppLockTamper.Unopenable"/>); its
///         attempts count the same way, so the wipe is the way out.</item>
///   <item>A right PIN or a biometric unlock clears the count.</item>
/// </list>
/// </summary>
public sealed class AppLockService
{
    public const int MinPinLength = 6;
    public const int MaxPinLength = 12;
    /// <summary>Wrong PINs allowed before the first wait.</summary>
    public const int FreeAttempts = 5;
    /// <summary>The wrong PIN that erases local data.</summary>
    public const int WipeAfter = 10;

    /// <summary>The wait after wrong PIN number FreeAttempts + 1, + 2, ...; the last one repeats.</summary>
    public static readonly IReadOnlyList<TimeSpan> Waits = new[]
    {
        TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(5),
        TimeSpan.FromMinutes(15), TimeSpan.FromHours(1),
    };

    private const int SaltBytes = 16;
    private const int HashBytes = 32;

    private readonly IAppLockStore _store;
    private readonly Func<Task> _onLockout;
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <param name="onLockout">Erases this device's local data; called once the last allowed PIN was wrong.</param>
    public AppLockService(IAppLockStore store, Func<Task> onLockout)
    {
        _store = store;
        _onLockout = onLockout;
    }

    /// <summary>The stored state, or null when no lock was ever set.</summary>
    public async Task<AppLockState?> GetStateAsync() => await _store.LoadAsync();

    /// <summary>True when a PIN is set, and also when a set lock's record was tampered with.</summary>
    public async Task<bool> IsEnabledAsync() => IsLocked(await _store.LoadAsync());

    public async Task<AppLockResult> TryUnlockAsync(string pin)
    {
        await _gate.WaitAsync();
        try
        {
            var state = await _store.LoadAsync();
            if (!IsLocked(state)) return AppLockResult.Unlocked;
            return await CheckPinAsync(state!, pin);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Called after the platform verified the person (Windows Hello, Touch ID). Refused while a
    /// wait runs, when biometrics are off, and for a tampered record.
    /// </summary>
    public async Task<AppLockResult> BiometricUnlockAsync()
    {
        await _gate.WaitAsync();
        try
        {
            var state = await _store.LoadAsync();
            if (!IsLocked(state)) return AppLockResult.Unlocked;
            if (WaitLeft(state!) is { } wait) return Waiting(wait);
            if (state!.Tampered || string.IsNullOrEmpty(state.PinHash) || !state.BiometricsEnabled)
                return new AppLockResult(false, "Enter your PIN to unlock.", false, null);

            await ClearFailuresAsync(state);
            return AppLockResult.Unlocked;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Sets a new PIN. <paramref name="currentPin"/> is null on first setup; once a PIN is set it
    /// must be the right one, and a wrong one counts like a wrong unlock.
    /// </summary>
    public async Task<(bool Ok, string? Message)> SetPinAsync(string newPin, string? currentPin)
    {
        if (!IsValidPin(newPin))
            return (false, $"The PIN must be {MinPinLength} to {MaxPinLength} digits.");

        await _gate.WaitAsync();
        try
        {
            var state = await _store.LoadAsync();
            if (IsLocked(state))
            {
                var check = await CheckPinAsync(state!, currentPin ?? string.Empty);
                if (!check.Success) return (false, check.Message);
            }

            var salt = RandomNumberGenerator.GetBytes(SaltBytes);
            var next = new AppLockState
            {
                Salt = Convert.ToBase64String(salt),
                BiometricsEnabled = state?.BiometricsEnabled ?? true,
                UpdatedUtc = DateTime.UtcNow,
            };
            next.PinHash = Convert.ToBase64String(Hash(newPin, salt, next.Iterations));
            await _store.SaveAsync(next);
            return (true, null);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Turns the lock off; the right PIN is required, and a wrong one counts.</summary>
    public async Task<(bool Ok, string? Message)> RemovePinAsync(string pin)
    {
        await _gate.WaitAsync();
        try
        {
            var state = await _store.LoadAsync();
            if (!IsLocked(state)) return (true, null);
            var check = await CheckPinAsync(state!, pin);
            if (!check.Success) return (false, check.Message);
            await _store.ClearAsync();
            return (true, null);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>The stored form of a state; the JSON names are fixed on <see cref="AppLockState"/>.</summary>
    public static string Serialize(AppLockState state) => JsonSerializer.Serialize(state);

    /// <summary>Reads a stored state; malformed text throws <see cref="JsonException"/>.</summary>
    public static AppLockState? Deserialize(string json) => JsonSerializer.Deserialize<AppLockState>(json);

    private static bool IsLocked(AppLockState? state) =>
        state is not null && (state.Tampered || !string.IsNullOrEmpty(state.PinHash));

    private static bool IsValidPin(string? pin) =>
        pin is { Length: >= MinPinLength and <= MaxPinLength } && pin.All(char.IsAsciiDigit);

    /// <summary>
    /// Checks <paramref name="pin"/> against a locked state under the attempt rules. Must run
    /// inside the gate.
    /// </summary>
    private async Task<AppLockResult> CheckPinAsync(AppLockState state, string pin)
    {
        if (WaitLeft(state) is { } running) return Waiting(running);

        if (!state.Tampered && Matches(state, pin))
        {
            await ClearFailuresAsync(state);
            return AppLockResult.Unlocked;
        }

        var now = DateTime.UtcNow;
        state.FailedAttempts++;
        state.UpdatedUtc = now;
        if (state.FailedAttempts >= WipeAfter)
        {
            // The erase takes the lock record with it on some devices; the lock is cleared
            // either way, so the next start is a fresh sign-in and not an unopenable lock.
            await _onLockout();
            await _store.ClearAsync();
            return new AppLockResult(false, "Too many incorrect attempts. Local data was cleared from this device.", true, null);
        }

        var left = WipeAfter - state.FailedAttempts;
        var warning = left <= 3
            ? $" {left} more incorrect attempt(s) will clear local data from this device."
            : string.Empty;
        var first = state.Tampered
            ? "This device's lock record is damaged, so no PIN can open it."
            : "Incorrect PIN.";

        TimeSpan? retry = null;
        if (state.FailedAttempts > FreeAttempts)
        {
            var wait = Waits[Math.Min(state.FailedAttempts - FreeAttempts - 1, Waits.Count - 1)];
            state.LockedUntilUtc = now + wait;
            retry = wait;
        }
        await _store.SaveAsync(state);
        return new AppLockResult(false, first + warning, false, retry);
    }

    private TimeSpan? WaitLeft(AppLockState state)
    {
        var left = state.LockedUntilUtc - DateTime.UtcNow;
        return left > TimeSpan.Zero ? left : null;
    }

    private static AppLockResult Waiting(TimeSpan wait) =>
        new(false, "Too many attempts. Please wait before trying again.", false, wait);

    private async Task ClearFailuresAsync(AppLockState state)
    {
        if (state.FailedAttempts == 0 && state.LockedUntilUtc is null) return;
        state.FailedAttempts = 0;
        state.LockedUntilUtc = null;
        state.UpdatedUtc = DateTime.UtcNow;
        await _store.SaveAsync(state);
    }

    private static bool Matches(AppLockState state, string pin)
    {
        try
        {
            var salt = Convert.FromBase64String(state.Salt);
            var expected = Convert.FromBase64String(state.PinHash);
            return CryptographicOperations.FixedTimeEquals(Hash(pin, salt, state.Iterations), expected);
        }
        catch (FormatException)
        {
            return false;
        }
    }

    private static byte[] Hash(string pin, byte[] salt, int iterations) =>
        Rfc2898DeriveBytes.Pbkdf2(pin, salt, iterations, HashAlgorithmName.SHA256, HashBytes);
}
