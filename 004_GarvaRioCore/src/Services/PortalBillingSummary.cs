namespace GarvaRio.Core.Services;

/// <summary>
/// This month's billing for the user's workspace (<c>GET api/me/billing-summary</c>), turned into
/// display lines by <see cref="BillingSummaryFormatter"/>. Amounts are in rupees.
/// </summary>
public sealed class PortalBillingSummary
{
    /// <summary>"Trial" for a trial on prepaid credit; anything else is a paid plan.</summary>
    public string? Mode { get; set; }

    public decimal? CreditRemainingInr { get; set; }
    public decimal? CreditInitialInr { get; set; }
    public decimal? CreditUsedPercent { get; set; }
    public bool CreditLow { get; set; }

    public decimal MonthUsageInr { get; set; }
    public decimal? SeatChargeInr { get; set; }
    public bool GstApplied { get; set; }
    public decimal? EstimatedGstInr { get; set; }
    public decimal? EstimatedTotalInr { get; set; }

    public long StorageUsedBytes { get; set; }
    public double StorageCapGb { get; set; }

    /// <summary>This month's usage per metered feature.</summary>
    public List<PortalFeatureCost> ByFeature { get; set; } = [];
}

/// <summary>One metered feature's usage this month, for example 42 "min" of Transcription.</summary>
public sealed class PortalFeatureCost
{
    public string FeatureCode { get; set; } = string.Empty;
    public decimal CostInr { get; set; }
    public decimal Quantity { get; set; }
    public string Unit { get; set; } = string.Empty;
}
