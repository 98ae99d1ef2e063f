/*
 * Stores the app lock record in a file encrypted with DPAPI for the current user, and keeps a
 * per-user registry flag recording that a PIN has been set. LoadAsync uses that flag to tell a
 * lock that was never set, which returns null, from a record that is missing or unreadable while
 * the flag is on, which returns AppLockTamper.Unopenable(). SaveAsync sets the flag, and
 * ClearAsync removes both the file and the flag.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using GarvaRio.Core.Security;
using Serilog;

namespace GarvaRio.WPF.Security;

public sealed class DpapiAppLockStore : IAppLockStore
{
    private readonly string _path;

    public DpapiAppLockStore()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Telnotor");
        Directory.CreateDirectory(folder);
        _path = Path.Combine(folder, "applock.dat");
    }

    public Task<AppLockState?> LoadAsync(CancellationToken ct = default)
    {
        if (!File.Exists(_path))
        {
            return Task.FromResult(MarkerSet() ? AppLockTamper.Unopenable() : null);
        }

        try
        {
            var cipher = File.ReadAllBytes(_path);
            var plain = ProtectedData.Unprotect(cipher, null, DataProtectionScope.CurrentUser);
            var state = AppLockService.Deserialize(Encoding.UTF8.GetString(plain));
            // A readable record with a PIN hash restores the flag if it was missing, so a later
            // loss of the file is still noticed.
            if (state is { PinHash.Length: > 0 } && !MarkerSet())
            {
                SetMarker(true);
            }

            return Task.FromResult(state);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[AppLock] Could not read the lock record; treating as unset");
            // Any failure in reading, decryption or parsing goes to the same flag check as a
            // missing file.
            return Task.FromResult(MarkerSet() ? AppLockTamper.Unopenable() : null);
        }
    }

    public Task SaveAsync(AppLockState state, CancellationToken ct = default)
    {
        var plain = Encoding.UTF8.GetBytes(AppLockService.Serialize(state));
        var cipher = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(_path, cipher);
        SetMarker(true);
        return Task.CompletedTask;
    }

    private const string MarkerKey = @"Software\Telnotor\Chat";
    private const string MarkerValue = "AppLockSet";

    private static bool MarkerSet()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(MarkerKey);
            // Only a DWORD value of 1 counts; a missing key, another value type or any registry
            // error reads as not set.
            return key?.GetValue(MarkerValue) is int v && v == 1;
        }
        catch
        {
            return false;
        }
    }

    private static void SetMarker(bool on)
    {
        try
        {
            if (on)
            {
                using var key = Registry.CurrentUser.CreateSubKey(MarkerKey)!;
                key.SetValue(MarkerValue, 1, RegistryValueKind.DWord);
            }
            else
            {
                using var key = Registry.CurrentUser.OpenSubKey(MarkerKey, true);
                key?.DeleteValue(MarkerValue, false);
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[AppLock] marker update failed");
        }
    }

    public Task ClearAsync(CancellationToken ct = default)
    {
        try
        {
            if (File.Exists(_path))
            {
                File.Delete(_path);
            }
        }
        catch
        {
        }

        // The flag is removed even when deleting the file failed.
        SetMarker(false);
        return Task.CompletedTask;
    }
}
