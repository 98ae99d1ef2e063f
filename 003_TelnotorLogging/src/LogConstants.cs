namespace Telnotor.Logging;

/// <summary>Shared constants so server and client traces line up in log viewers.</summary>
public static class LogConstants
{
    /// <summary>
    /// Header name and property name are kept apart so the incoming header maps onto a single log
    /// property.
    /// </summary>
    public const string CorrelationIdHeader = "X-Correlation-Id";
    public const string CorrelationIdProperty = "CorrelationId";
    public const string ServiceProperty = "Service";
}
