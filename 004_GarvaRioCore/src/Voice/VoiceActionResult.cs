namespace GarvaRio.Core.Voice
{
    /// <summary>
    /// What a voice-initiated action did (or refused to do) — shaped for both the
    /// on-screen status line and the spoken reply, so the two never disagree.
    /// </summary>
    public sealed record VoiceActionResult(
        bool Success,
        string StatusText,
        string? SpokenText = null);
}
