using System;
using System.Security.Cryptography;

namespace GarvaRio.Desktop.Services;

/// <summary>
/// The 32-byte key of the local chat cache, kept in the login Keychain (account "cache-key").
/// </summary>
public static class MacCacheKey
{
    private const string Account = "cache-key";

    /// <summary>
    /// Returns the stored key, or makes and stores a new one when none is stored or the stored one
    /// is damaged; <paramref name="rotated"/> then tells the caller the old cache cannot be read
    /// with it. Returns null, leaving the cache unencrypted, when the Keychain cannot be reached.
    /// </summary>
    public static byte[]? Load(out bool rotated)
    {
        rotated = false;
        if (!MacKeychain.IsAvailable)
        {
            Program.Log("[CacheKey] no Keychain on this system; the chat cache is not encrypted");
            return null;
        }
        try
        {
            var stored = MacKeychain.Read(Account);
            if (stored is not null)
            {
                try
                {
                    var key = Convert.FromBase64String(stored);
                    // A key of any other length is replaced rather than used.
                    if (key.Length == 32) return key;
                }
                catch (FormatException)
                {
                }
            }

            var fresh = RandomNumberGenerator.GetBytes(32);
            MacKeychain.Write(Account, Convert.ToBase64String(fresh));
            rotated = true;
            return fresh;
        }
        catch (Exception ex)
        {
            Program.Log("[CacheKey] could not load the chat cache key: " + ex.Message);
            return null;
        }
    }

    /// <summary>Removes the key; the next start makes a new one.</summary>
    internal static void Delete() => MacKeychain.Delete(Account);
}
