/*
 * A file name and URL pair, both defaulting to empty strings.
 */
namespace Telnotor.Common.Models;

public class MeetingAttachment
{
    public string FileName { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
}
