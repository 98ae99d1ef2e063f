using System.Threading;
using System.Threading.Tasks;

namespace GarvaRio.Core.Services;

/// <summary>Outcome of evaluating the Portal registration gate after Daltavan sign-in.</summary>
public sealed record LoginGateResult(
    bool Allowed,
    string? FailureMessage,
    PortalRegistrationStatus? Status);

/// <summary>
/// Resolves the Portal registration status and produces the caller-facing gate outcome:
/// <list type="bullet">
///   <item><description>registered + active + access != none → allow</description></item>
///   <item><description>registered + active + access == none → deny (subscription ended)</description></item>
///   <item><description>anything else (not registered, deactivated, or status unavailable) → deny</description></item>
/// </list>
/// </summary>
public sealed class PortalRegistrationGate
{
    /// <summary>Fixed message when the Portal registration status could not be checked (fail-closed:
    /// an API outage must not let a possibly-unregistered user in).</summary>
    public const string CouldNotVerifyMessage =
        "Could not verify your Portal registration. Please check your connection and try again.";

    /// <summary>Fixed message for non-registered / deactivated seats.</summary>
    public const string NotRegisteredMessage =
        "This account is not a registered Telnotor Portal user, or the seat has been deactivated. Please contact your administrator.";

    /// <summary>Fixed message when registration is still active but the workspace subscription has ended.</summary>
    public const string SubscriptionEndedMessage =
        "Your Telnotor subscription has ended and this app is no longer available. Renew in the Telnotor Portal to restore access.";

    private readonly PortalApiService _portal;

    public PortalRegistrationGate(PortalApiService portal)
    {
        _portal = portal;
    }

    /// <summary>Evaluates the gate against the current Daltavan token the supplied portal client carries.</summary>
    public async Task<LoginGateResult> EvaluateAsync(CancellationToken cancellationToken = default)
    {
        // A null status covers any failure to fetch it. The gate fails closed and attaches no
        // status.
        var status = await _portal.GetRegistrationStatusAsync(cancellationToken);
        if (status is null)
            return new LoginGateResult(false, CouldNotVerifyMessage, null);

        // This is checked before the access level, so a deactivated seat gets the not-registered
        // message even when its access is also None.
        if (!status.IsRegistered || !status.IsActive)
            return new LoginGateResult(false, NotRegisteredMessage, status);

        // Only an exact None denies here, and every other access level passes.
        if (status.EffectiveAccessLevel == PortalAccessLevelRules.None)
            return new LoginGateResult(false, SubscriptionEndedMessage, status);

        // Status is returned on every outcome except the unverifiable one, so callers can still
        // inspect it after a denial.
        return new LoginGateResult(true, null, status);
    }
}
