namespace GarvaRio.Core.Voice;

/// <summary>
/// Runs the understood commands against the chat app and says whether each one
/// worked, without knowing how — calling the same code a tap would.
/// </summary>
public interface IChatVoiceActionService
{
    /// <summary>
    /// Only this method accepts a null person; SendMessageAsync and StartCallAsync require one.
    /// </summary>
    Task<VoiceActionResult> OpenChatWithAsync(string? personQuery);
    Task<VoiceActionResult> ShowUnreadAsync();
    Task<VoiceActionResult> ReadLatestAsync(int maxMessages);
    Task<VoiceActionResult> SendMessageAsync(string personQuery, string message);
    /// <summary>
    /// Takes no person, so the reply target is not chosen by this call.
    /// </summary>
    Task<VoiceActionResult> ReplyAsync(string message);
    Task<VoiceActionResult> SearchChatsAsync(string topic);
    Task<VoiceActionResult> ShowAllChatsAsync();
    Task<VoiceActionResult> OpenCalendarAsync();

    /// <summary>
    /// Starts an outgoing call. Never more than one at a time; the UI still asks
    /// before it actually dials.
    /// </summary>
    Task<VoiceActionResult> StartCallAsync(string personQuery, bool video, string replyLanguage);
}
