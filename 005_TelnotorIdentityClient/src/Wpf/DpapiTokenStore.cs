using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Telnotor.Identity.Client.Wpf;

/// <summary>
/// Keeps the token bundle in <c>%LocalAppData%\{app}\tokens.dat</c>, encrypted with DPAPI for the
/// current Windows user (entropy bound to the app name), so another account on the PC or a copied
/// file cannot read it.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class DpapiTokenStore : ITokenStore
{
    private readonly string _path;
    private readonly byte[] _entropy;

    public DpapiTokenStore(string app)
    {
        _path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), app, "tokens.dat");
        _entropy = Encoding.UTF8.GetBytes("Telnotor.Identity.Tokens/" + app);
    }

    /// <summary>A missing, foreign or damaged file reads as no stored session.</summary>
    public async Task<TokenBundle?> LoadAsync(CancellationToken ct = default)
    {
        if (!File.Exists(_path)) return null;
        try
        {
            var cipher = await File.ReadAllBytesAsync(_path, ct);
            var plain = ProtectedData.Unprotect(cipher, _entropy, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<TokenBundle>(plain);
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException or IOException)
        {
            return null;
        }
    }

    public async Task SaveAsync(TokenBundle tokens, CancellationToken ct = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var plain = JsonSerializer.SerializeToUtf8Bytes(tokens);
        var cipher = ProtectedData.Protect(plain, _entropy, DataProtectionScope.CurrentUser);
        await File.WriteAllBytesAsync(_path, cipher, ct);
    }

    public Task ClearAsync(CancellationToken ct = default)
    {
        if (File.Exists(_path)) File.Delete(_path);
        return Task.CompletedTask;
    }
}
