namespace GarvaRio.Core.Support;

/// <summary>
/// The answer to one <see cref="SupportClient"/> call. Failures are values, never exceptions.
/// </summary>
public sealed class SupportResult<T>
{
    public SupportOutcome Outcome { get; init; }

    /// <summary>The answer's body on <see cref="SupportOutcome.Ok"/>.</summary>
    public T? Value { get; init; }

    /// <summary>A line for the user when the call failed: the Portal's own reason when it gave one.</summary>
    public string? Error { get; init; }

    /// <summary>The HTTP status, or null when no answer came.</summary>
    public int? StatusCode { get; init; }

    public bool IsOk => Outcome == SupportOutcome.Ok;

    /// <summary>
    /// Worth sending again unchanged later: no answer at all, or the Portal or the gateway in front
    /// of it is briefly down (502, 503, 504).
    /// </summary>
    public bool IsTransient => Outcome == SupportOutcome.Offline || StatusCode is 502 or 503 or 504;
}
