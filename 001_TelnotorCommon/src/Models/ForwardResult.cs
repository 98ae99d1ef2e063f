/*
 * Reports a forward outcome: an Ok flag, an optional Error, the resulting message and the target.
 */
namespace Telnotor.Common.Models;

public sealed class ForwardResult
{
    public bool Ok { get; set; }
    public string? Error { get; set; }
    public ChatMessage? Message { get; set; }
    public string Target { get; set; } = string.Empty;
}
