namespace GarvaRio.Core.Security;

/// <summary>
/// At-rest format for the session (<c>tokens.json</c>), using the field cipher.
/// </summary>
public static class EncryptedTokenFile
{
    public static string Encode(string json) => FieldCipher.Encrypt(json);

    /// <summary>
    /// Reads a session file. Handles encrypted content and plaintext; plaintext is
    /// flagged with <c>needsRewrite</c> when the field cipher is configured, so it can
    /// be stored encrypted. An encrypted file that can't be decrypted yields null.
    /// </summary>
    public static string? Decode(string fileText, out bool needsRewrite)
    {
        needsRewrite = false;
        // Whitespace-only or null input yields null.
        string? text = fileText?.Trim();
        if (string.IsNullOrEmpty(text)) return null;

        // Encrypted text that fails to decrypt, or decrypts to empty, returns null and never falls
        // through to the plaintext path.
        if (FieldCipher.IsEncrypted(text))
        {
            string? plain = FieldCipher.Decrypt(text);
            if (!string.IsNullOrEmpty(plain)) return plain;
            return null;
        }

        // Plaintext is returned as is; a rewrite is only requested when a cipher is configured to
        // encrypt it.
        needsRewrite = FieldCipher.IsConfigured;
        return text;
    }
}
