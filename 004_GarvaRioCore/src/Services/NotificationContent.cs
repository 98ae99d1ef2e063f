namespace GarvaRio.Core.Services;

/// <summary>
/// Composes the title/body of an incoming-message notification, honouring the
/// <c>ShowMessageInNotification</c> privacy preference.
/// </summary>
public static class NotificationContent
{
    /// <summary>Truncated message preview length (preview up to 100 chars).</summary>
    public const int MaxPreviewLength = 100;

    /// <summary>
    /// Returns "Title" + "Body". When <paramref name="showMessageText"/> is false the
    /// body is the constant "New message" so the preview never leaks on the OS
    /// notification banner. Otherwise the body is the message truncated to 100 chars.
    /// </summary>
    public static (string Title, string Body) Compose(string senderName, string messagePreview, bool showMessageText)
    {
        if (!showMessageText)
        {
            return (senderName, "New message");
        }

        // A null preview gives an empty body.
        var text = messagePreview ?? string.Empty;
        // The first 100 characters are kept plus "…", so a 150-character message yields a
        // 101-character body.
        var body = text.Length > MaxPreviewLength
            ? text[..MaxPreviewLength] + "…"
            : text;
        return (senderName, body);
    }
}
