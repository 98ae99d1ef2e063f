/*
 * Loads the 32-byte chat cache key from a file protected with DPAPI for the current user, and
 * creates and saves a new random key when the file is absent, cannot be decrypted or holds a key
 * of the wrong length.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Serilog;

namespace GarvaRio.WPF.Security;

public static class WpfCacheKey
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("GarvaRio.CacheKey");

    public static byte[]? Load(out bool created)
    {
        created = false;
        try
        {
            var folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Telnotor");
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, "cache.key");

            if (File.Exists(path))
            {
                try
                {
                    var key = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser);
                    if (key.Length == 32) return key;
                }
                catch (CryptographicException)
                {
                }
            }

            // Reached for a missing file, a decryption failure or a key that is not 32 bytes long;
            // the old file is overwritten.
            var fresh = RandomNumberGenerator.GetBytes(32);
            File.WriteAllBytes(path, ProtectedData.Protect(fresh, Entropy, DataProtectionScope.CurrentUser));
            created = true;
            return fresh;
        }
        catch (Exception ex)
        {
            // Any other failure returns null with created false, even when a fresh key was
            // generated but could not be written.
            Log.Warning(ex, "[CacheKey] could not load the chat cache key; the cache stays as before");
            return null;
        }
    }
}
