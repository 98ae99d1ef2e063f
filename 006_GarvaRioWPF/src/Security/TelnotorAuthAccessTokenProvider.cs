/*
 * Adapts the identity client's token call to IAccessTokenProvider, turning any exception into a
 * null token and a logged message.
 */
using Telnotor.Identity.Client;
using GarvaRio.Core.Auth;
using GarvaRio.Core.Interfaces;

namespace GarvaRio.WPF.Security;

public sealed class TelnotorAuthAccessTokenProvider : IAccessTokenProvider
{
    private readonly TelnotorAuthClient _auth;
    private readonly ILoggerService _logger;

    public TelnotorAuthAccessTokenProvider(TelnotorAuthClient auth, ILoggerService logger)
    {
        _auth = auth;
        _logger = logger;
    }

    public async Task<string?> GetAccessTokenAsync(CancellationToken ct = default)
    {
        try
        {
            return await _auth.GetAccessTokenAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Cancellation is caught too, so callers get null rather than an
            // OperationCanceledException.
            _logger.LogError($"[Auth] Failed to obtain access token: {ex.Message}");
            return null;
        }
    }
}
