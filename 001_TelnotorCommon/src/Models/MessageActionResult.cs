namespace Telnotor.Common.Models;

/// <summary>
/// Outcome of a message action; Error carries the reason when Ok is false.
/// </summary>
public sealed class MessageActionResult
{
    public bool Ok { get; set; }
    public string? Error { get; set; }

    /// <summary>Scheduled-message row Id on <c>Ok</c>.</summary>
    public Guid? Id { get; set; }
}
