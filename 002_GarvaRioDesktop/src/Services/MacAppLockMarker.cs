using System;

namespace GarvaRio.Desktop.Services;

/// <summary>
/// Remembers in the login Keychain (account "applock-set") that a PIN lock was set, so deleting
/// <c>applock.json</c> does not remove the lock. Without a Keychain there is no marker: IsSet is
/// false and Set does nothing.
/// </summary>
public static class MacAppLockMarker
{
    private const string Account = "applock-set";

    public static bool IsSet()
    {
        if (!MacKeychain.IsAvailable) return false;
        try { return MacKeychain.Read(Account) is not null; }
        catch (Exception ex)
        {
            Program.Log("[AppLock] marker unreadable: " + ex.Message);
            return false;
        }
    }

    /// <summary>Failures are logged; the marker never breaks a save or a clear.</summary>
    public static void Set(bool on)
    {
        if (!MacKeychain.IsAvailable) return;
        try
        {
            if (on) MacKeychain.Write(Account, "1");
            else MacKeychain.Delete(Account);
        }
        catch (Exception ex)
        {
            Program.Log("[AppLock] marker update failed: " + ex.Message);
        }
    }
}
