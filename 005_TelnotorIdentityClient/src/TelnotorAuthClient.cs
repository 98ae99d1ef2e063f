using System.Text.Json;
using IdentityModel.OidcClient;
using IdentityModel.OidcClient.Browser;
using IdentityModel.OidcClient.Results;
using Microsoft.Extensions.Logging;

namespace Telnotor.Identity.Client;

/// <summary>
/// Interactive OIDC client for the desktop app, built on IdentityModel.OidcClient: login runs
/// through the supplied browser, tokens persist via <see cref="ITokenStore"/>, access tokens
/// are refreshed proactively before expiry, and logout ends both the local session and the
/// SSO session.
/// </summary>
public sealed class TelnotorAuthClient
{
    private readonly RnIdentityOptions _options;
    private readonly ITokenStore _tokenStore;
    private readonly IBrowser _browser;
    private readonly ILogger<TelnotorAuthClient> _log;
    private readonly string _redirectUri;

    private OidcClient? _oidc;

    // Single-flight guard so concurrent channel requests share one refresh, and the
    // freshest tokens that can exist even when the on-disk store write fails.
    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    private readonly object _latestLock = new();
    private TokenBundle? _latest;

    public TelnotorAuthClient(
        RnIdentityOptions options,
        ITokenStore tokenStore,
        IBrowser browser,
        ILogger<TelnotorAuthClient> log,
        string redirectUri)
    {
        _options = options;
        _tokenStore = tokenStore;
        _browser = browser;
        _log = log;
        _redirectUri = redirectUri;
    }

    /// <summary>
    /// Built once on first use, so option values are read at that moment and later changes to them
    /// are not picked up. Logout returns to the same redirect URI as login.
    /// </summary>
    private OidcClient Client => _oidc ??= new OidcClient(new OidcClientOptions
    {
        Authority = _options.Authority,
        ClientId = _options.ClientId,
        Scope = _options.Scopes,
        RedirectUri = _redirectUri,
        PostLogoutRedirectUri = _redirectUri,
        Browser = _browser,
    });

    /// <summary>
    /// Interactive login through the browser. Persists the token bundle and returns the
    /// result; inspect IsError / Error rather than catching — IdentityModel returns failures,
    /// it does not throw them.
    /// </summary>
    public async Task<LoginResult> LoginAsync(CancellationToken ct = default)
    {
        LoginResult result = await Client.LoginAsync(new LoginRequest(), ct);

        if (result.IsError)
        {
            _log.LogWarning("Interactive login failed: {Error}", result.Error);
            return result;
        }

        // The bundle is remembered before success is logged, so a failed store write still leaves
        // the session usable in memory.
        await RememberAsync(new TokenBundle(
            result.AccessToken,
            result.IdentityToken,
            result.RefreshToken,
            result.AccessTokenExpiration));

        _log.LogInformation("Login successful for {User}", result.User?.Identity?.Name ?? "unknown");
        return result;
    }

    /// <summary>
    /// Returns a valid access token for API calls, refreshing when the access token is close
    /// to Expiring (or already expired). Returns null when there is no usable session — the
    /// caller should then prompt for interactive login.
    /// </summary>
    public async Task<string?> GetAccessTokenAsync(CancellationToken ct = default)
    {
        // The freshest of the durable store and the in-memory session — a failed store
        // write must not strand a working sign-in until the app restarts.
        TokenBundle? bundle = await LoadCurrentAsync(ct);
        if (bundle is null) return null;                                  // never logged in
        if (IsFresh(bundle)) return bundle.AccessToken;                   // still valid → done
        if (string.IsNullOrEmpty(bundle.RefreshToken)) return null;       // can't refresh → re-login

        // The gate is taken only on the stale path, so fresh tokens never wait. WaitAsync sits
        // outside the try: if ct cancels the wait, the gate was never taken and must not be
        // released.
        await _refreshGate.WaitAsync(ct);
        try
        {
            // Re-load inside the gate: a concurrent caller may already have refreshed the
            // token (and persisted it) while we were waiting, in which case no second
            // refresh is needed — and firing one would rotate and kill that live session.
            TokenBundle? current = await LoadCurrentAsync(ct);
            if (current is null) return null;
            if (IsFresh(current)) return current.AccessToken;       // someone else refreshed — reuse
            if (string.IsNullOrEmpty(current.RefreshToken)) return null; // ditto
            // Rebound so that the fallbacks and the rejected-grant comparison below use the bundle
            // whose refresh token is actually sent.
            bundle = current;

            // Bounded: a hung token endpoint must not stall the app forever with the gate held.
            RefreshTokenResult refresh;
            try
            {
                // Not linked to ct. When the 60 s run out, the cancellation lands in the catch
                // below and is handled like any transport failure.
                using var refreshTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
                refresh = await Client.RefreshTokenAsync(
                    bundle.RefreshToken,
                    cancellationToken: refreshTimeout.Token);
            }
            catch (Exception rex)
            {
                // A transport failure is not a rejection: hand the cached access token back
                // for offline access.
                _log.LogWarning(rex, "[TelnotorAuthClient] RefreshTokenAsync failed (low internet / offline). Retaining cached access token for offline access.");
                // The returned token may already be past expiry; the API decides whether it still
                // accepts it.
                return !string.IsNullOrEmpty(bundle.AccessToken) ? bundle.AccessToken : null;
            }
            if (refresh.IsError)
            {
                // Only authoritative rejections by the identity server kill the session.
                if (IsSessionDead(refresh.Error))
                {
                    _log.LogWarning(
                        "Refresh rejected by identity server: {Error} {Description} — clearing session",
                        refresh.Error, refresh.ErrorDescription);
                    // Only if the store still holds the grant that was rejected: a concurrent
                    // sign-in may have replaced it with a fresh, valid one mid-refresh —
                    // wiping that would delete a working sign-in.
                    TokenBundle? storeNow = await LoadCurrentAsync(ct);
                    // Refresh tokens are compared by value. An empty store has nothing to protect,
                    // so it is cleared as well.
                    if (storeNow is null || storeNow.RefreshToken == bundle.RefreshToken)
                    {
                        // Memory is cleared before the store so that LoadCurrentAsync cannot fall
                        // back to the rejected bundle.
                        lock (_latestLock) { _latest = null; }
                        await _tokenStore.ClearAsync(ct);
                        return null;
                    }
                    // The grant we tried was rejected, but another caller already replaced
                    // the store with a fresh sign-in — answer from that one.
                    return IsFresh(storeNow) ? storeNow.AccessToken : null;
                }

                // Any other error is treated as transient: the cached tokens stay, logged so
                // the condition is visible.
                _log.LogWarning(
                    "Refresh failed transiently: {Error} {Description}. Retaining cached tokens.",
                    refresh.Error, refresh.ErrorDescription);
                return !string.IsNullOrEmpty(bundle.AccessToken) ? bundle.AccessToken : null;
            }

            // The refresh token is stored as the response carries it, or kept when the response omits it.
            await RememberAsync(new TokenBundle(
                refresh.AccessToken,
                refresh.IdentityToken,
                string.IsNullOrEmpty(refresh.RefreshToken) ? bundle.RefreshToken : refresh.RefreshToken, // rotated one, else the one just used
                refresh.AccessTokenExpiration));

            return refresh.AccessToken;
        }
        finally
        {
            // Runs on every return inside the try, including the early ones that reuse another
            // caller's refresh.
            _refreshGate.Release();
        }
    }

    /// <summary>
    /// True while the access token is good for at least another 30 s. The 30 s leeway front
    /// runs the token's real expiry so a request issued a moment before expiry almost
    /// never lands on a dead token.
    /// </summary>
    private static bool IsFresh(TokenBundle bundle) =>
        bundle.AccessTokenExpiresUtc > DateTimeOffset.UtcNow.AddSeconds(30);

    /// <summary>
    /// Reads the durable store, falling back to the freshest bundle this client holds in
    /// memory if a store write failed. Read failures are logged, never propagated: a broken
    /// store must not block the offline bundle the last successful login captured.
    /// </summary>
    private async Task<TokenBundle?> LoadCurrentAsync(CancellationToken ct)
    {
        TokenBundle? stored = null;
        try
        {
            // Cancellation is excluded from the catch below and propagates to the caller.
            stored = await _tokenStore.LoadAsync(ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogWarning(ex, "[TelnotorAuthClient] token store read failed; using the in-memory sign-in");
        }

        TokenBundle? memory;
        lock (_latestLock) { memory = _latest; }
        // If either side is missing, the other wins; if both are missing, the result is null. With
        // both present, e.g. store expiring 10:00 and memory 11:00, memory wins, and equal expiry
        // also favours memory.
        if (memory is null) return stored;
        if (stored is null) return memory;

        // Both exist: the fresher one wins. A failed store write leaves the older on-disk
        // sign-in behind.
        return stored.AccessTokenExpiresUtc > memory.AccessTokenExpiresUtc ? stored : memory;
    }

    /// <summary>
    /// Updates the in-memory session FIRST — so a failed store write (locked file, disk
    /// full, permissions) cannot strand a bundle that is about to rotate and die on the
    /// server — then persists. Persistence is best-effort; the next save retries it.
    /// </summary>
    private async Task RememberAsync(TokenBundle bundle)
    {
        lock (_latestLock) { _latest = bundle; }
        try
        {
            await _tokenStore.SaveAsync(bundle);
        }
        catch (Exception ex)
        {
            // Swallowed so that login and refresh still return their tokens when the store cannot
            // be written.
            _log.LogWarning(ex, "[TelnotorAuthClient] saving the new sign-in failed; kept in memory, retried on the next refresh");
        }
    }

    /// <summary>
    /// True for the OAuth errors with which the identity server definitively rejects the grant.
    /// </summary>
    private static bool IsSessionDead(string? error) =>
        error is "invalid_grant" or "invalid_client" or "unauthorized_client" or "invalid_scope" or "access_denied";

    /// <summary>
    /// End-session: RP-initiated logout against the IdP's end_session endpoint (it ends
    /// the SSO session and visits the PostLogoutRedirectUri), then clear the token store.
    /// Local tokens are cleared even if the end-session round trip fails — the user asked to
    /// sign out, and a stale refresh token must not linger.
    /// </summary>
    public async Task LogoutAsync(CancellationToken ct = default)
    {
        // With no session there is no ID token hint, so the end-session call is skipped and only
        // local state is cleared.
        TokenBundle? bundle = await LoadCurrentAsync(ct);

        if (bundle is not null)
        {
            try
            {
                await Client.LogoutAsync(new LogoutRequest { IdTokenHint = bundle.IdToken }, ct);
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "End-session call failed; clearing local tokens anyway.");
            }
        }

        // Cleared even when the end-session call failed, memory first so no later read revives the
        // session.
        lock (_latestLock) { _latest = null; }
        await _tokenStore.ClearAsync(ct);
    }

    /// <summary>True when a session exists that can still produce an access token.</summary>
    public async Task<bool> IsAuthenticatedAsync(CancellationToken ct = default) =>
        await GetAccessTokenAsync(ct) is not null;

    /// <summary>
    /// Decodes the (unvalidated) ID token payload from the cached session into a
    /// claim dictionary; here we just expose its claims for display purposes
    /// (name, avatar, etc.) without a network round trip.
    /// </summary>
    public async Task<IDictionary<string, string>?> GetCachedIdTokenClaimsAsync(
        CancellationToken ct = default)
    {
        TokenBundle? bundle = await LoadCurrentAsync(ct);
        // Covers both a missing session and a session without an ID token.
        if (string.IsNullOrEmpty(bundle?.IdToken)) return null;
        try
        {
            // The segments are header, payload and signature. Only the payload is read, and the
            // signature is not checked.
            string[] parts = bundle!.IdToken!.Split('.');
            if (parts.Length < 2) return null;
            // Converts the URL-safe alphabet to the standard Base64 one.
            string payload = parts[1].Replace('-', '+').Replace('_', '/');
            // Restores the stripped padding, e.g. length 10 → remainder 2 → "==" → 12. A remainder
            // of 1 cannot be valid; it throws in FromBase64String and is caught below.
            switch (payload.Length % 4) { case 2: payload += "=="; break; case 3: payload += "="; break; }
            byte[] bytes = Convert.FromBase64String(payload);
            using JsonDocument doc = JsonDocument.Parse(bytes);
            var dict = new Dictionary<string, string>();
            foreach (JsonProperty prop in doc.RootElement.EnumerateObject())
            {
                // Only string claims are kept, so numeric claims such as exp and array claims are
                // dropped.
                if (prop.Value.ValueKind == JsonValueKind.String)
                    dict[prop.Name] = prop.Value.GetString() ?? string.Empty;
            }
            return dict;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Failed to decode cached ID token claims");
            return null;
        }
    }
}
