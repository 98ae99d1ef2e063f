namespace GarvaRio.Core.Support;

/// <summary>How often a <see cref="ManualDiagnostic"/> should be sent.</summary>
public static class SupportFrequency
{
    /// <summary>
    /// These are plain string constants, not an enum, so callers can pass any other string.
    /// </summary>
    public const string Once = "once";
    public const string Sometimes = "sometimes";

    /// <summary>Sent every time it is supplied; older ones remain retrievable, not overwritten.</summary>
    public const string Always = "always";
}
