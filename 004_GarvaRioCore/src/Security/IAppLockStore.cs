namespace GarvaRio.Core.Security;

/// <summary>
/// Device-level storage for the app-lock state (<see cref="AppLockState"/>).
/// Survives logout, profile switch, update and restart; physically removed only
/// by Unlink. Like the device ID, this does NOT live in the
/// per-profile secure store.
/// </summary>
public interface IAppLockStore
{
    /// <summary>
    /// Shared by every profile on this device. Only Unlink calls ClearAsync; logout and profile
    /// switch never do.
    /// </summary>
    Task<AppLockState> LoadAsync(CancellationToken ct = default);
    Task SaveAsync(AppLockState state, CancellationToken ct = default);

    /// <summary>Removes the file entirely. Used by Unlink only.</summary>
    Task ClearAsync(CancellationToken ct = default);
}
