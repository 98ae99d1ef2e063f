using System.Security.Cryptography;
using System.Text;

namespace GarvaRio.Core.Security;

/// <summary>
/// At-rest encryption of single text fields: the cached message text, attachment names and
/// links, and the session file. AES-256-GCM under the 32-byte device key the app loads at
/// startup.
///
/// <para>
/// Stored form: <c>"gcf1:" + Base64(nonce[12] | cipher text | tag[16])</c>, a fresh random nonce
/// per value. The prefix is what <see cref="IsEncrypted"/> recognises, so plain text written
/// before a key existed can still be told apart and read.
/// </para>
/// <para>
/// With no key (none could be loaded), <see cref="Encrypt"/> hands the text back unchanged and
/// storage stays plain; <see cref="Decrypt"/> then yields null, as for any value it cannot read.
/// </para>
/// </summary>
public static class FieldCipher
{
    private const string Prefix = "gcf1:";
    private const int KeySize = 32;
    private const int NonceSize = 12;
    private const int TagSize = 16;

    /// <summary>A private copy, so the caller clearing or reusing its array changes nothing here.</summary>
    private static volatile byte[]? _key;

    /// <summary>
    /// Sets the key for the rest of the process. Null turns encryption off; any other length
    /// than 32 bytes is refused.
    /// </summary>
    public static void Configure(byte[]? key32)
    {
        if (key32 != null && key32.Length != KeySize)
            throw new ArgumentException($"The field key must be {KeySize} bytes.", nameof(key32));
        _key = (byte[]?)key32?.Clone();
    }

    public static bool IsConfigured => _key != null;

    /// <summary>The stored form of <paramref name="plainText"/>; the text itself when no key is set.</summary>
    public static string Encrypt(string plainText)
    {
        var key = _key;
        if (key == null) return plainText;

        var plain = Encoding.UTF8.GetBytes(plainText);
        var blob = new byte[NonceSize + plain.Length + TagSize];
        var nonce = blob.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(key, TagSize);
        aes.Encrypt(nonce, plain, blob.AsSpan(NonceSize, plain.Length), blob.AsSpan(NonceSize + plain.Length));
        return Prefix + Convert.ToBase64String(blob);
    }

    /// <summary>
    /// The plain text of a value written by <see cref="Encrypt"/>, or null when it cannot be
    /// read: no key, another key, not this format, or altered (the GCM tag fails).
    /// </summary>
    public static string? Decrypt(string cipherText)
    {
        var key = _key;
        if (key == null || !IsEncrypted(cipherText)) return null;
        try
        {
            var blob = Convert.FromBase64String(cipherText[Prefix.Length..]);
            if (blob.Length < NonceSize + TagSize) return null;
            var plain = new byte[blob.Length - NonceSize - TagSize];
            using var aes = new AesGcm(key, TagSize);
            aes.Decrypt(blob.AsSpan(0, NonceSize), blob.AsSpan(NonceSize, plain.Length),
                blob.AsSpan(NonceSize + plain.Length), plain);
            return Encoding.UTF8.GetString(plain);
        }
        catch (FormatException)
        {
            return null;
        }
        catch (CryptographicException)
        {
            // Includes AuthenticationTagMismatchException: a wrong key or a changed byte.
            return null;
        }
    }

    /// <summary>True for a value in this cipher's stored form (whether or not it can be read).</summary>
    public static bool IsEncrypted(string? value) => value != null && value.StartsWith(Prefix, StringComparison.Ordinal);
}
