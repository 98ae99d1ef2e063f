using System.Globalization;

namespace GarvaRio.Core.Services;

/// <summary>Turns a <see cref="PortalBillingSummary"/> into display strings — mode-split credit/usage
/// lines plus per-feature breakdown rows.
/// Formatting policy (rounding, currency, the "₹"/"Trial:" labels) lives here in one place; every
/// platform's UI just binds the resulting lines.</summary>
public static class BillingSummaryFormatter
{
    /// <summary>
    /// en-IN groups digits the Indian way, so Inr(1234567.5m) gives "₹12,34,567.50".
    /// </summary>
    private static readonly CultureInfo India = CultureInfo.GetCultureInfo("en-IN");

    /// <summary>
    /// Keys match case-sensitively, and codes not listed here are shown as their raw FeatureCode.
    /// </summary>
    private static readonly Dictionary<string, string> FeatureLabels = new()
    {
        ["Recording"] = "Call recording",
        ["Transcription"] = "Transcription",
        ["Mom"] = "Minutes of meeting",
        ["AiAssist"] = "AI assist",
        ["LiveCaptions"] = "Live captions",
        ["VoiceStt"] = "Voice assistant (speech)",
        ["VoiceTts"] = "Voice replies",
    };

    private static string Inr(decimal v) => "₹" + v.ToString("N2", India);

    /// <summary>Formatted display lines for the billing section, mode-split: a trial shows credit
    /// remaining/%-used (and a low-credit note when <see cref="PortalBillingSummary.CreditLow"/>); a
    /// paid plan shows this month's usage, the seat charge, and an estimated GST/total — GST is always
    /// labelled an estimate.</summary>
    public static IReadOnlyList<string> Lines(PortalBillingSummary b)
    {
        var lines = new List<string>();
        // This is an exact, case-sensitive match, so any other Mode, including null, is rendered
        // as a paid plan.
        if (b.Mode == "Trial")
        {
            if (b.CreditRemainingInr is decimal left && b.CreditInitialInr is decimal initial)
                lines.Add(
                    $"Trial credit: {Inr(left)} left of {Inr(initial)}"
                    + (b.CreditUsedPercent is decimal pct ? $" ({pct:0}% used)" : ""));
            if (b.CreditLow)
                lines.Add("Credit is running low — AI features switch off when it reaches zero.");
        }
        else
        {
            lines.Add("AI usage this month: " + Inr(b.MonthUsageInr));
            if (b.SeatChargeInr is decimal seats)
                lines.Add("Seat charge: " + Inr(seats));
            // If GST is applied but no estimate is supplied, the line shows ₹0.00 instead of being
            // dropped.
            lines.Add(b.GstApplied
                ? "Estimated GST (18%): " + Inr(b.EstimatedGstInr ?? 0m)
                : "GST: not applied");
            if (b.EstimatedTotalInr is decimal est)
                lines.Add("Estimated next invoice: " + Inr(est));
        }

        // For a trial, usage comes after the credit lines, while the paid branch lists usage
        // first.
        if (b.Mode == "Trial")
            lines.Add("AI usage this month: " + Inr(b.MonthUsageInr));

        // The costliest feature comes first, and equal costs keep their source order.
        foreach (var f in b.ByFeature.OrderByDescending(x => x.CostInr))
        {
            var label = FeatureLabels.TryGetValue(f.FeatureCode, out var l) ? l : f.FeatureCode;
            // "0.##" drops trailing zeros, so 2.50 shows as "2.5" and 3.00 as "3".
            lines.Add($"  {label}: {f.Quantity.ToString("0.##", India)} {f.Unit} · {Inr(f.CostInr)}");
        }

        // Storage is divided in binary units, so 1,610,612,736 bytes shows as "1.5".
        var usedGb = b.StorageUsedBytes / (1024.0 * 1024 * 1024);
        lines.Add($"Storage: {usedGb.ToString("0.##", India)} of {b.StorageCapGb} GB used");

        return lines;
    }
}
