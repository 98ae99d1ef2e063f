using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace GarvaRio.Core.Security;

/// <summary>
/// Stores a text column through <see cref="FieldCipher"/>: written encrypted once a key is set,
/// read back as plain text.
///
/// <para>
/// Rows written before a key existed hold plain text; they are read as they are and encrypted
/// the next time they are saved. A value in the cipher's form that cannot be decrypted (the key
/// changed) reads as an empty string rather than as cipher text.
/// </para>
/// </summary>
public sealed class EncryptedStringConverter : ValueConverter<string, string>
{
    public EncryptedStringConverter()
        : base(value => FieldCipher.Encrypt(value), value => Read(value))
    {
    }

    private static string Read(string stored)
        => FieldCipher.IsEncrypted(stored) ? FieldCipher.Decrypt(stored) ?? string.Empty : stored;
}
