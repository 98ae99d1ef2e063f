namespace GarvaRio.Core.Services;

/// <summary>The workspace's plan as the settings window shows it (<c>GET api/me/subscription</c>).</summary>
public sealed class PortalSubscriptionStatus
{
    public string PlanName { get; set; } = string.Empty;

    /// <summary>When a trial ends or a recurring plan renews; null for a plan with no renewal.</summary>
    public DateTimeOffset? RenewalDate { get; set; }

    /// <summary>The workspace state, for example "Trial".</summary>
    public string? TenantState { get; set; }
}
