namespace GarvaRio.Core.Support;

/// <summary>Where support keeps what it has not sent yet, under the app's local data folder.</summary>
public static class SupportPaths
{
    private static readonly string Root = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarvaRio", "Support");

    /// <summary>The fingerprint of the crash that ended the last session (<see cref="CrashReporter"/>).</summary>
    public static string PendingCrashFile => Path.Combine(Root, "pending-crash.json");

    /// <summary>One folder per report waiting for the Portal (<see cref="PendingReportQueue"/>).</summary>
    public static string PendingReportsFolder => Path.Combine(Root, "PendingReports");
}
