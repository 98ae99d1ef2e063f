using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace GarvaRio.Core.Updates;

/// <summary>
/// The signed envelope, as it appears on the wire:
/// <c>{format, keyId, manifest, signature}</c> where both are base64 — so the serialized manifest
/// bytes survive transit untouched, and the signature is computed over exactly those bytes. Signing
/// the parsed-then-reserialized form would make the signature depend on JSON serializer internals.
/// </summary>
public sealed class SignedReleaseManifest
{
    [JsonPropertyName("format")] public int Format { get; set; } = ReleaseManifestVerifier.SupportedFormat;
    [JsonPropertyName("keyId")] public string KeyId { get; set; } = "";
    [JsonPropertyName("manifest")] public string Manifest { get; set; } = "";      // base64 of the exact JSON bytes
    [JsonPropertyName("signature")] public string Signature { get; set; } = "";    // base64 of the 64-byte Ed25519 signature
}

/// <summary>The update catalogue — which builds exist, where, and how big.</summary>
public sealed class ReleaseManifest
{
    [JsonPropertyName("format")] public int Format { get; set; } = ReleaseManifestVerifier.SupportedFormat;
    [JsonPropertyName("generatedAt")] public DateTimeOffset GeneratedAt { get; set; }
    [JsonPropertyName("releases")] public List<ReleaseEntry> Releases { get; set; } = new();
}

/// <summary>One downloadable artifact: exact size and SHA-256 bind the bytes; the signature binds this record.</summary>
public sealed class ReleaseEntry
{
    [JsonPropertyName("product")] public string Product { get; set; } = "";
    [JsonPropertyName("platform")] public string Platform { get; set; } = "";
    [JsonPropertyName("version")] public string Version { get; set; } = "";
    [JsonPropertyName("fileName")] public string FileName { get; set; } = "";
    [JsonPropertyName("size")] public long Size { get; set; }
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
    [JsonPropertyName("minimumSupportedVersion")] public string MinimumSupportedVersion { get; set; } = "";
    [JsonPropertyName("whatsNew")] public string WhatsNew { get; set; } = "";
}

public static class ReleaseManifestJson
{
    /// <summary>Deterministic on purpose: the bytes you sign must be what you serialise.</summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = false,
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    };

    /// <summary>
    /// Built from Options, so only whitespace differs, and its bytes are not the compact form that
    /// Options writes.
    /// </summary>
    public static readonly JsonSerializerOptions Indented = new(Options) { WriteIndented = true };
}

/// <summary>The outcome of verifying a signed manifest.</summary>
public sealed record ManifestVerification(ManifestStatus Status, ReleaseManifest? Manifest, string Detail)
{
    /// <summary>
    /// A Valid status with a null manifest still counts as invalid.
    /// </summary>
    public bool IsValid => Status == ManifestStatus.Valid && Manifest is not null;
}

/// <summary>
/// Verifies a signed update manifest with Ed25519. This is the whole trust chain of the updater:
/// the client never trusts where it downloaded something from — only a signature made by a
/// key whose public half is compiled into every client that can consume the update.
/// <para>
/// <b>Must never partially parse input it has not verified.</b> Unsigned bytes are deserialised into
/// memory only — no files, no paths, nothing executed — and nothing reaches a caller as a manifest
/// until the signature has passed.
/// </para>
/// </summary>
public static class ReleaseManifestVerifier
{
    /// <summary>
    /// Domain separator glued in front of the manifest bytes before signing. Never sign a bare
    /// payload: a key that ever touches another format would otherwise be a signing oracle for it.
    /// </summary>
    public const string SignaturePrefix = "telnotor-release-manifest/v1\n";

    /// <summary>The envelope version this client understands. Anything else is refused, not guessed at.</summary>
    public const int SupportedFormat = 1;

    /// <summary>The bytes that are actually signed: <see cref="SignaturePrefix"/> + manifest bytes.</summary>
    public static byte[] SignedMessage(byte[] manifestBytes)
    {
        // The prefix is 28 UTF-8 bytes, so a 100-byte manifest gives a 128-byte signed message.
        var prefix = Encoding.UTF8.GetBytes(SignaturePrefix);
        var message = new byte[prefix.Length + manifestBytes.Length];
        Buffer.BlockCopy(prefix, 0, message, 0, prefix.Length);
        Buffer.BlockCopy(manifestBytes, 0, message, prefix.Length, manifestBytes.Length);
        return message;
    }

    /// <summary>
    /// Verifies a signed manifest envelope.
    /// </summary>
    /// <param name="envelopeJson">The envelope exactly as served by the manifest endpoint.</param>
    /// <param name="trustedKeys">Public keys this build trusts, by key id, as base64 Ed25519 keys.</param>
    public static ManifestVerification Verify(string envelopeJson, IReadOnlyDictionary<string, string> trustedKeys)
    {
        SignedReleaseManifest? envelope;
        try
        {
            // Empty or whitespace input is Malformed without parsing. The JSON literal null also
            // deserialises to null.
            envelope = string.IsNullOrWhiteSpace(envelopeJson)
                ? null
                : JsonSerializer.Deserialize<SignedReleaseManifest>(envelopeJson, ReleaseManifestJson.Options);
        }
        catch (JsonException) { envelope = null; }

        if (envelope is null)
            return new ManifestVerification(ManifestStatus.Malformed, null, "not a release manifest");

        // An envelope that omits "format" keeps the default of SupportedFormat and passes this
        // check.
        if (envelope.Format != SupportedFormat)
            return new ManifestVerification(ManifestStatus.Malformed, null,
                $"format {envelope.Format} not supported");

        // Unknown key is reported as such — not "bad signature": "your copy is too old to trust the
        // key rotation" is a different problem from a forged update.
        if (string.IsNullOrEmpty(envelope.KeyId) || !trustedKeys.TryGetValue(envelope.KeyId, out var pubB64))
            return new ManifestVerification(ManifestStatus.UnknownKey, null,
                $"key '{envelope.KeyId}' is not trusted by this build");

        // All three values are decoded before any verification. Bad base64 in any of them,
        // including the trusted key entry, is Malformed.
        byte[] manifestBytes, signature, publicKey;
        try
        {
            manifestBytes = Convert.FromBase64String(envelope.Manifest);
            signature = Convert.FromBase64String(envelope.Signature);
            publicKey = Convert.FromBase64String(pubB64);
        }
        catch (FormatException)
        {
            return new ManifestVerification(ManifestStatus.Malformed, null, "bad base64");
        }

        // The signer must have prepended exactly SignaturePrefix. Changing it invalidates every
        // existing signature.
        if (!VerifySignature(publicKey, SignedMessage(manifestBytes), signature))
            return new ManifestVerification(ManifestStatus.BadSignature, null, "signature does not match");

        // Signature good — NOW the inner bytes are trusted enough to be parsed.
        ReleaseManifest? manifest;
        try
        {
            // Parses the exact bytes that were verified, never re-encoded text.
            manifest = JsonSerializer.Deserialize<ReleaseManifest>(manifestBytes, ReleaseManifestJson.Options);
        }
        catch (JsonException) { manifest = null; }

        // The same default applies to the inner format. Entries are not checked here; callers run
        // IsUsable per entry.
        if (manifest is null || manifest.Format != SupportedFormat)
            return new ManifestVerification(ManifestStatus.Malformed, null,
                "signed content is not a supported manifest");

        return new ManifestVerification(ManifestStatus.Valid, manifest, "ok");
    }

    /// <summary>Raw Ed25519 verification over exact bytes. False for a wrong-length key/signature rather than throwing.</summary>
    public static bool VerifySignature(byte[] publicKey, byte[] message, byte[] signature)
    {
        // Checked first so that keys or signatures of the wrong size are rejected before the
        // signer sees them. The key must be 32 bytes and the signature 64.
        if (publicKey.Length != Ed25519PublicKeyParameters.KeySize || signature.Length != 64)
            return false;
        try
        {
            var verifier = new Ed25519Signer();
            verifier.Init(false, new Ed25519PublicKeyParameters(publicKey, 0));
            verifier.BlockUpdate(message, 0, message.Length);
            return verifier.VerifySignature(signature);
        }
        catch (Exception)
        {
            // Any exception while loading the key or verifying counts as a mismatch, so callers
            // only ever see true or false.
            return false;
        }
    }

    /// <summary>
    /// Whether an entry names a usable update — used for BOTH discovery and the final artifact
    /// check, so the two can never disagree about validity.
    /// </summary>
    public static bool IsUsable(ReleaseEntry e)
    {
        if (string.IsNullOrWhiteSpace(e.Product) || string.IsNullOrWhiteSpace(e.Platform)) return false;
        if (!ReleaseVersion.TryParse(e.Version, out _)) return false;
        // A null file name is treated as empty, which the pattern rejects.
        if (!SafeFileName.IsMatch(e.FileName ?? "")) return false;
        if (e.Size <= 0) return false;
        // The digest must already be lower-case. An upper-case manifest digest is refused even
        // though HashMatches would ignore case.
        if (!Sha256Hex.IsMatch(e.Sha256 ?? "")) return false;
        // An empty minimum version is allowed, but a non-empty one must parse.
        if (!string.IsNullOrEmpty(e.MinimumSupportedVersion) && !ReleaseVersion.TryParse(e.MinimumSupportedVersion, out _))
            return false;
        return true;
    }

    // Keeping file names to this character set means a file name can never climb out of the
    // update directory.
    private static readonly Regex Sha256Hex = new("^[0-9a-f]{64}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// The first character must be a letter or digit, so names such as "..", ".x" or "-x" fail.
    /// Names run from 1 to 200 characters.
    /// </summary>
    private static readonly Regex SafeFileName = new(@"^[A-Za-z0-9][A-Za-z0-9._-]{0,199}$", RegexOptions.CultureInvariant);
    /// <summary>True for a file name the updater is willing to join onto its directory.</summary>
    public static bool IsSafeFileName(string name) => SafeFileName.IsMatch(name ?? "");

    /// <summary>SHA-256 of a stream, as lower-case hex — the form the manifest carries.</summary>
    public static async Task<string> Sha256HexAsync(Stream stream, CancellationToken ct = default)
    {
        using var sha = SHA256.Create();
        // Hashes from the stream's current position to its end.
        var hash = await sha.ComputeHashAsync(stream, ct).ConfigureAwait(false);
        // Lower-case, matching the form the Sha256Hex pattern accepts.
        return Convert.ToHexStringLower(hash);
    }

    /// <summary>True when a computed digest matches the manifest's, compared in constant time.</summary>
    public static bool HashMatches(string actualHex, string expectedHex)
    {
        if (actualHex is null || expectedHex is null) return false;
        // Both sides are trimmed and lower-cased, so " AB…" matches "ab…".
        var a = Encoding.ASCII.GetBytes(actualHex.Trim().ToLowerInvariant());
        var b = Encoding.ASCII.GetBytes(expectedHex.Trim().ToLowerInvariant());
        // FixedTimeEquals returns false when lengths differ. The length-64 test stops two empty or
        // equally short strings matching each other.
        return a.Length == 64 && CryptographicOperations.FixedTimeEquals(a, b);
    }
}
