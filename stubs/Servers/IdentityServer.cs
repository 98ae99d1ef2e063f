// Stands in for the identity server (setting Identity:Authority). Sign-in is not rebuilt: this is a
// plain OIDC provider that lets the client's own code (TelnotorAuthClient on IdentityModel.OidcClient)
// run for real. The authorize endpoint signs in, without a password, the user that SignInAs names
// (setting Identity:SignInAs, by id or email; the first user of users.json when unset).
//
// Routes (all under the authority):
//   GET  /.well-known/openid-configuration        discovery
//   GET  /.well-known/openid-configuration/jwks   the RSA key (tokens are RS256): made at start, or kept
//                                                 in Identity:SigningKeyFile between runs
//   GET  /connect/authorize                       code flow with PKCE S256, redirects to redirect_uri
//   POST /connect/token                           authorization_code (code_verifier checked), refresh_token (rotated)
//   GET  /connect/userinfo                        bearer
//   GET  /connect/endsession                      ends the session of id_token_hint, redirects to post_logout_redirect_uri
//   GET  /access-status/{sub}                     {removed}: true for a subject not in the user directory
//   POST /access-status/{sub}/wiped               the device's wipe report, kept
//   GET|PUT /connect/profile/photo, GET /connect/profile/photo/{userId}   {photoBase64}, bearer
using System.Collections.Concurrent;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace GarvaRio.Stubs.Servers;

/// <summary>The identity stand-in: issues and checks the tokens every other stand-in accepts.</summary>
public sealed class IdentityServer
{
    /// <summary>The audience of every access token (the API scope the client asks for).</summary>
    public const string ApiAudience = "telnotor.api";

    private static readonly TimeSpan AccessTokenLifetime = TimeSpan.FromHours(1);
    private static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(5);

    private sealed record PendingCode(string ClientId, string RedirectUri, string CodeChallenge, string Scope,
        string? Nonce, StubUser User, string SessionId, DateTimeOffset ExpiresUtc);

    private sealed record RefreshGrant(string ClientId, string Scope, StubUser User, string SessionId);

    /// <summary>A device's report that it wiped itself after access was removed.</summary>
    public sealed record WipeReport(string Subject, string? App, string? Platform, string? Device, bool Complete);

    private sealed record PhotoBody(string? PhotoBase64);

    private readonly UserDirectory _users;
    private readonly RsaSecurityKey _key;
    private readonly JsonWebTokenHandler _tokens = new();
    private readonly ConcurrentDictionary<string, PendingCode> _codes = new();
    private readonly ConcurrentDictionary<string, RefreshGrant> _refreshTokens = new();
    private readonly ConcurrentDictionary<Guid, byte[]> _photos = new();
    private readonly ConcurrentQueue<WipeReport> _wipeReports = new();

    /// <param name="signingKeyFile">
    /// Where the signing key is kept between runs, so tokens a client saved stay valid after a
    /// restart, as a real server's do; null: a new key for this run only.
    /// </param>
    public IdentityServer(UserDirectory users, StubUser signInAs, string? signingKeyFile = null)
    {
        _users = users;
        SignInAs = signInAs;
        var rsa = RSA.Create(2048);
        if (signingKeyFile is not null && File.Exists(signingKeyFile))
            rsa.ImportFromPem(File.ReadAllText(signingKeyFile));
        else if (signingKeyFile is not null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(signingKeyFile))!);
            File.WriteAllText(signingKeyFile, rsa.ExportRSAPrivateKeyPem());
        }
        // The key id follows the key, so a kept key keeps its id.
        _key = new RsaSecurityKey(rsa) { KeyId = Base64UrlEncoder.Encode(SHA256.HashData(rsa.ExportRSAPublicKey())[..8]) };
    }

    /// <summary>
    /// The issuer, exactly the authority the client is configured with. Set once the address is
    /// known, before the first request.
    /// </summary>
    public string Issuer { get; internal set; } = string.Empty;

    /// <summary>The user the next authorize request signs in; a test may switch it.</summary>
    public StubUser SignInAs { get; set; }

    public IReadOnlyCollection<WipeReport> WipeReports => _wipeReports.ToArray();

    /// <summary>What an API stand-in checks a bearer token against: this issuer and key.</summary>
    public TokenValidationParameters CreateValidationParameters() => new()
    {
        ValidIssuer = Issuer,
        ValidAudience = ApiAudience,
        IssuerSigningKey = _key,
        NameClaimType = "name",
    };

    /// <summary>Bearer authentication with this server's tokens, for any stand-in app.</summary>
    public void AddBearerAuthentication(IServiceCollection services, Action<JwtBearerOptions>? configure = null)
    {
        services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme)
            .AddJwtBearer(o =>
            {
                o.MapInboundClaims = false;
                o.RequireHttpsMetadata = false;
                // Read on the first request, after Issuer is set.
                o.TokenValidationParameters = CreateValidationParameters();
                configure?.Invoke(o);
            });
        services.AddAuthorization();
    }

    public void Map(WebApplication app)
    {
        app.UseAuthentication();
        app.UseAuthorization();
        app.MapGet("/.well-known/openid-configuration", Discovery);
        app.MapGet("/.well-known/openid-configuration/jwks", Jwks);
        app.MapGet("/connect/authorize", Authorize);
        app.MapPost("/connect/token", TokenAsync);
        app.MapGet("/connect/userinfo", UserInfo).RequireAuthorization();
        app.MapGet("/connect/endsession", EndSessionAsync);
        app.MapGet("/access-status/{sub}", (string sub) => Results.Json(new { removed = _users.Find(sub) is null }));
        app.MapPost("/access-status/{sub}/wiped", WipedAsync);
        app.MapGet("/connect/profile/photo", (ClaimsPrincipal user) => Photo(SubjectOf(user))).RequireAuthorization();
        app.MapPut("/connect/profile/photo", PutPhotoAsync).RequireAuthorization();
        app.MapGet("/connect/profile/photo/{userId:guid}", (Guid userId) => Photo(userId)).RequireAuthorization();
    }

    private string Endpoint(string path) => Issuer.TrimEnd('/') + path;

    private IResult Discovery() => Results.Json(new Dictionary<string, object>
    {
        ["issuer"] = Issuer,
        ["authorization_endpoint"] = Endpoint("/connect/authorize"),
        ["token_endpoint"] = Endpoint("/connect/token"),
        ["userinfo_endpoint"] = Endpoint("/connect/userinfo"),
        ["end_session_endpoint"] = Endpoint("/connect/endsession"),
        ["jwks_uri"] = Endpoint("/.well-known/openid-configuration/jwks"),
        ["scopes_supported"] = new[] { "openid", "profile", "email", "roles", "offline_access", ApiAudience },
        ["response_types_supported"] = new[] { "code" },
        ["response_modes_supported"] = new[] { "query" },
        ["grant_types_supported"] = new[] { "authorization_code", "refresh_token" },
        ["subject_types_supported"] = new[] { "public" },
        ["id_token_signing_alg_values_supported"] = new[] { SecurityAlgorithms.RsaSha256 },
        ["code_challenge_methods_supported"] = new[] { "S256" },
        ["token_endpoint_auth_methods_supported"] = new[] { "none" },
        ["claims_supported"] = new[] { "sub", "name", "email", "preferred_username", "sid" },
    });

    private IResult Jwks()
    {
        RSAParameters p = _key.Rsa.ExportParameters(false);
        return Results.Json(new
        {
            keys = new[]
            {
                new { kty = "RSA", use = "sig", alg = SecurityAlgorithms.RsaSha256, kid = _key.KeyId,
                      n = Base64UrlEncoder.Encode(p.Modulus), e = Base64UrlEncoder.Encode(p.Exponent) },
            },
        });
    }

    private IResult Authorize(HttpRequest request)
    {
        var q = request.Query;
        string? clientId = q["client_id"], redirectUri = q["redirect_uri"], state = q["state"];
        if (string.IsNullOrEmpty(clientId) || !Uri.TryCreate(redirectUri, UriKind.Absolute, out _))
            return Results.BadRequest("client_id and an absolute redirect_uri are required.");

        string? error = q["response_type"] != "code" ? "unsupported_response_type"
            : string.IsNullOrEmpty(q["code_challenge"]) || q["code_challenge_method"] != "S256" ? "invalid_request"
            : null;
        if (error is not null)
            return Results.Redirect(QueryHelpers.AddQueryString(redirectUri!, new Dictionary<string, string?> { ["error"] = error, ["state"] = state }));

        string code = NewHandle();
        _codes[code] = new PendingCode(clientId, redirectUri!, q["code_challenge"]!, q["scope"].ToString(), q["nonce"],
            SignInAs, NewHandle(), DateTimeOffset.UtcNow + CodeLifetime);
        return Results.Redirect(QueryHelpers.AddQueryString(redirectUri!, new Dictionary<string, string?> { ["code"] = code, ["state"] = state }));
    }

    private async Task<IResult> TokenAsync(HttpRequest request)
    {
        if (!request.HasFormContentType) return TokenError("invalid_request", "Form body expected.");
        var form = await request.ReadFormAsync();
        string? clientId = form["client_id"];

        switch (form["grant_type"].ToString())
        {
            case "authorization_code":
            {
                // A code is good once, whatever the outcome.
                if (!_codes.TryRemove(form["code"].ToString(), out var pending) || pending.ExpiresUtc < DateTimeOffset.UtcNow)
                    return TokenError("invalid_grant", "Unknown or expired code.");
                if (pending.ClientId != clientId || pending.RedirectUri != form["redirect_uri"])
                    return TokenError("invalid_grant", "The code was issued to another client or redirect_uri.");
                if (Challenge(form["code_verifier"].ToString()) != pending.CodeChallenge)
                    return TokenError("invalid_grant", "code_verifier does not match code_challenge.");
                return Issue(pending.ClientId, pending.Scope, pending.User, pending.SessionId, pending.Nonce);
            }
            case "refresh_token":
            {
                // Rotated: the old refresh token is spent by this request.
                if (!_refreshTokens.TryRemove(form["refresh_token"].ToString(), out var grant))
                    return TokenError("invalid_grant", "Unknown refresh token.");
                if (grant.ClientId != clientId)
                    return TokenError("invalid_grant", "The refresh token was issued to another client.");
                return Issue(grant.ClientId, grant.Scope, grant.User, grant.SessionId, nonce: null);
            }
            default:
                return TokenError("unsupported_grant_type", "Only authorization_code and refresh_token are served.");
        }
    }

    private IResult Issue(string clientId, string scope, StubUser user, string sessionId, string? nonce)
    {
        var scopes = scope.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var now = DateTime.UtcNow;
        var body = new Dictionary<string, object>
        {
            ["access_token"] = Sign(ApiAudience, now, AccessTokenLifetime, new Dictionary<string, object>
            {
                ["sub"] = user.Id.ToString(), ["name"] = user.DisplayName, ["email"] = user.Email,
                ["client_id"] = clientId, ["scope"] = scopes, ["sid"] = sessionId,
            }),
            ["token_type"] = "Bearer",
            ["expires_in"] = (int)AccessTokenLifetime.TotalSeconds,
            ["scope"] = scope,
        };
        if (scopes.Contains("openid"))
        {
            var claims = new Dictionary<string, object>
            {
                ["sub"] = user.Id.ToString(), ["name"] = user.DisplayName, ["email"] = user.Email,
                ["preferred_username"] = user.Email, ["sid"] = sessionId,
                ["auth_time"] = EpochTime.GetIntDate(now),
            };
            if (nonce is not null) claims["nonce"] = nonce;
            body["id_token"] = Sign(clientId, now, AccessTokenLifetime, claims);
        }
        if (scopes.Contains("offline_access"))
        {
            string refreshToken = NewHandle();
            _refreshTokens[refreshToken] = new RefreshGrant(clientId, scope, user, sessionId);
            body["refresh_token"] = refreshToken;
        }
        return Results.Json(body);
    }

    private string Sign(string audience, DateTime now, TimeSpan lifetime, Dictionary<string, object> claims)
    {
        // Each token its own id, so two issued in the same second still differ.
        claims["jti"] = NewHandle();
        return _tokens.CreateToken(new SecurityTokenDescriptor
        {
            Issuer = Issuer,
            Audience = audience,
            IssuedAt = now,
            NotBefore = now,
            Expires = now + lifetime,
            Claims = claims,
            SigningCredentials = new SigningCredentials(_key, SecurityAlgorithms.RsaSha256),
        });
    }

    private IResult UserInfo(ClaimsPrincipal principal)
    {
        var user = _users.Find(principal.FindFirstValue("sub"));
        if (user is null) return Results.Unauthorized();
        return Results.Json(new { sub = user.Id.ToString(), name = user.DisplayName, email = user.Email, preferred_username = user.Email });
    }

    /// <summary>
    /// Ends the session the ID token hint belongs to (its refresh tokens stop working), then sends
    /// the browser back to the app.
    /// </summary>
    private async Task<IResult> EndSessionAsync(HttpRequest request)
    {
        string? hint = request.Query["id_token_hint"], back = request.Query["post_logout_redirect_uri"], state = request.Query["state"];
        if (!string.IsNullOrEmpty(hint))
        {
            var parameters = CreateValidationParameters();
            parameters.ValidateAudience = false;
            parameters.ValidateLifetime = false;
            var result = await _tokens.ValidateTokenAsync(hint, parameters);
            if (result.IsValid && result.Claims.TryGetValue("sid", out var sid))
            {
                foreach (var entry in _refreshTokens.Where(e => e.Value.SessionId == (string)sid))
                    _refreshTokens.TryRemove(entry.Key, out _);
            }
        }
        if (!Uri.TryCreate(back, UriKind.Absolute, out _))
            return Results.Content("<!DOCTYPE html><html><body><p>You are signed out.</p></body></html>", "text/html");
        return Results.Redirect(string.IsNullOrEmpty(state)
            ? back!
            : QueryHelpers.AddQueryString(back!, "state", state));
    }

    private async Task<IResult> WipedAsync(string sub, HttpRequest request)
    {
        var report = request.HasJsonContentType()
            ? await request.ReadFromJsonAsync<JsonElement>()
            : default;
        string? Text(string name) =>
            report.ValueKind == JsonValueKind.Object && report.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        bool complete = report.ValueKind == JsonValueKind.Object && report.TryGetProperty("complete", out var c) && c.ValueKind == JsonValueKind.True;
        _wipeReports.Enqueue(new WipeReport(sub, Text("app"), Text("platform"), Text("device"), complete));
        return Results.NoContent();
    }

    private IResult Photo(Guid? userId) =>
        userId is { } id && _photos.TryGetValue(id, out var bytes)
            ? Results.Json(new { photoBase64 = Convert.ToBase64String(bytes) })
            : Results.NotFound();

    private async Task<IResult> PutPhotoAsync(ClaimsPrincipal user, HttpRequest request)
    {
        if (SubjectOf(user) is not { } id) return Results.Unauthorized();
        var body = await request.ReadFromJsonAsync<PhotoBody>();
        byte[] bytes;
        try { bytes = Convert.FromBase64String(body?.PhotoBase64 ?? string.Empty); }
        catch (FormatException) { return Results.BadRequest(new { message = "photoBase64 is not base64." }); }
        if (bytes.Length == 0) return Results.BadRequest(new { message = "photoBase64 is empty." });
        _photos[id] = bytes;
        return Results.NoContent();
    }

    private static Guid? SubjectOf(ClaimsPrincipal user) =>
        Guid.TryParse(user.FindFirstValue("sub"), out var id) ? id : null;

    private static IResult TokenError(string error, string description) =>
        Results.Json(new { error, error_description = description }, statusCode: StatusCodes.Status400BadRequest);

    private static string Challenge(string verifier) =>
        Base64UrlEncoder.Encode(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));

    private static string NewHandle() => Base64UrlEncoder.Encode(RandomNumberGenerator.GetBytes(32));
}
