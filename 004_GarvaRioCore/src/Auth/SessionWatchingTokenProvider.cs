namespace GarvaRio.Core.Auth;

/// <summary>
/// Wraps the current access-token source so that losing the session is a detectable
/// event instead of a null token that callers silently fall back from.
///
/// <para>
/// Once a token has been seen, a later miss that is confirmed after <see cref="ConfirmDelay"/>
/// raises <see cref="SessionLost"/> once. When a token comes back (a fresh sign-in), the state
/// clears and <see cref="SessionLost"/> re-arms.
/// </para>
/// </summary>
public sealed class SessionWatchingTokenProvider : IAccessTokenProvider
{
    /// <summary>Words the person actually sees.</summary>
    public const string SignedOutTitle = "You've been signed out";

    public const string SignedOutMessage =
        "You've been signed out. Sign in again to keep sending and receiving messages and calls.";

    private readonly IAccessTokenProvider _inner;
    private readonly Action<string>? _log;

    // Set once a token has been seen: "the session is gone" is only ever true relative to
    // having had one.
    private volatile bool _hadToken;

    private volatile bool _lost;
    private int _confirming;

    /// <summary>
    /// How long to wait before believing a miss and confirming it once.
    /// </summary>
    public TimeSpan ConfirmDelay { get; set; } = TimeSpan.FromSeconds(2);

    public SessionWatchingTokenProvider(IAccessTokenProvider inner, Action<string>? log = null)
    {
        _inner = inner;
        _log = log;
    }

    /// <summary>True between <see cref="SessionLost"/> and the next token (a fresh sign-in).</summary>
    public bool IsSessionLost => _lost;

    /// <summary>Raised at most once per sign-in, the first time the saved session is found gone.</summary>
    public event Action? SessionLost;

    /// <summary>
    /// Forget that a token was ever seen, so that "no token" reads as "not signed in"
    /// rather than as the session being lost.
    /// </summary>
    public void ForgetSession()
    {
        // Clears the loss too, so the next miss after a later sign-in is judged fresh.
        _hadToken = false;
        _lost = false;
    }

    public async Task<string?> GetAccessTokenAsync(CancellationToken ct = default)
    {
        var token = await _inner.GetAccessTokenAsync(ct).ConfigureAwait(false);
        if (!string.IsNullOrEmpty(token))
        {
            _hadToken = true;
            _lost = false;
            return token;
        }

        // A miss only counts as a loss after a token has been seen. It also needs no loss already
        // raised and no cancelled request, so each of those cases returns the miss as-is.
        if (!_hadToken || _lost || ct.IsCancellationRequested)
            return token;

        // One confirming pass: only a second miss — after the delay — raises the event.
        if (Interlocked.Exchange(ref _confirming, 1) == 1)
            return token; // another caller is already confirming
        try
        {
            // The delay and recheck ignore the caller's token, so once started the confirmation
            // always finishes.
            await Task.Delay(ConfirmDelay).ConfigureAwait(false);
            var again = await _inner.GetAccessTokenAsync(CancellationToken.None).ConfigureAwait(false);
            if (!string.IsNullOrEmpty(again))
                return again;
            // ForgetSession may run during the delay. The check here keeps a deliberate sign-out
            // from being reported as a lost session.
            if (!_hadToken)
                return null; // never had one: this is 'signed out', not 'signed out again'
            _lost = true;
            _log?.Invoke("[Session] the saved sign-in is gone (no access token, confirmed twice) " +
                         "— asking the person to sign in again");
        }
        finally
        {
            // Released before the event fires, so a handler that asks for a token again can start
            // a new confirmation.
            Interlocked.Exchange(ref _confirming, 0);
        }

        // Handler exceptions are logged by type name and swallowed. The caller still gets null.
        try { SessionLost?.Invoke(); }
        catch (Exception exc) { _log?.Invoke("[Session] a session-lost handler failed: " + exc.GetType().Name); }
        return null;
    }
}
