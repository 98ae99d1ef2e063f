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
    private readonly GarvaRio.Core.Security.IAccessRecordStore? _record;
    private readonly Action<string>? _log;

    public PortalRegistrationGate(PortalApiService portal)
    {
        _portal = portal;
    }

    /// <param name="record">Where the last verdict the portal confirmed is kept
    /// (<see cref="LastVerifiedRegistration"/>); a refusal removes it.</param>
    /// <param name="log">Receives a line when a refusal removes the record.</param>
    public PortalRegistrationGate(PortalApiService portal, GarvaRio.Core.Security.IAccessRecordStore record, Action<string> log)
        : this(portal)
    {
        _record = record;
        _log = log;
    }

    /// <summary>
    /// True while a registration awaits a recheck; <see cref="RecheckIfPendingAsync"/> then asks
    /// again. The gate fails closed, so nothing is admitted pending an answer.
    /// </summary>
    public bool RecheckPending { get; private set; }

    /// <summary>Evaluates the gate against the current Daltavan token the supplied portal client carries.</summary>
    public async Task<LoginGateResult> EvaluateAsync(CancellationToken cancellationToken = default)
        => (await CheckAsync(cancellationToken)).Result;

    /// <summary>
    /// Evaluates the gate for <paramref name="subject"/> by the same rules (an unanswered check
    /// refuses), recording an allowed answer for this subject.
    /// </summary>
    public async Task<LoginGateResult> EvaluateAsync(string subject)
    {
        var (outcome, result) = await CheckAsync(CancellationToken.None);
        if (outcome != PortalCheckOutcome.Unreachable)
            Settle(subject, outcome, result);
        return result;
    }

    /// <summary>
    /// While <see cref="RecheckPending"/>, asks the portal again. Null when nothing is pending or
    /// the portal still does not answer; otherwise its answer, which ends the pending state.
    /// </summary>
    public async Task<LoginGateResult?> RecheckIfPendingAsync(string? subject)
    {
        if (!RecheckPending)
            return null;
        var (outcome, result) = await CheckAsync(CancellationToken.None);
        if (outcome == PortalCheckOutcome.Unreachable)
            return null;
        Settle(subject, outcome, result);
        return result;
    }

    /// <summary>The gate's rules over one live read of the seat.</summary>
    private async Task<(PortalCheckOutcome Outcome, LoginGateResult Result)> CheckAsync(CancellationToken cancellationToken)
    {
        // A null status covers any failure to fetch it. The gate fails closed and attaches no
        // status.
        var status = await _portal.GetRegistrationStatusAsync(cancellationToken);
        if (status is null)
            return (PortalCheckOutcome.Unreachable, new LoginGateResult(false, CouldNotVerifyMessage, null));

        // This is checked before the access level, so a deactivated seat gets the not-registered
        // message even when its access is also None.
        if (!status.IsRegistered || !status.IsActive)
            return (PortalCheckOutcome.SignInRefused, new LoginGateResult(false, NotRegisteredMessage, status));

        // Only an exact None denies here, and every other access level passes.
        if (status.EffectiveAccessLevel == PortalAccessLevelRules.None)
            return (PortalCheckOutcome.SignInRefused, new LoginGateResult(false, SubscriptionEndedMessage, status));

        // Status is returned on every outcome except the unverifiable one, so callers can still
        // inspect it after a denial.
        return (PortalCheckOutcome.Answered, new LoginGateResult(true, null, status));
    }

    /// <summary>
    /// Records an allowed answer for <paramref name="subject"/>, and forgets the record on a
    /// refusal.
    /// </summary>
    private void Settle(string? subject, PortalCheckOutcome outcome, LoginGateResult result)
    {
        RecheckPending = false;
        if (_record is null)
            return;
        if (outcome == PortalCheckOutcome.Answered && result.Status is { } s && !string.IsNullOrWhiteSpace(subject))
        {
            _record.Write(System.Text.Json.JsonSerializer.Serialize(new LastVerifiedRegistration(
                subject, s.IsRegistered, s.IsActive, s.EffectiveAccessLevel, s.ReadOnlyUntil, DateTime.UtcNow)));
        }
        else if (outcome == PortalCheckOutcome.SignInRefused)
        {
            _record.Delete();
            _log?.Invoke("[RegistrationGate] portal refused the seat; the last verified registration was removed");
        }
    }
}
