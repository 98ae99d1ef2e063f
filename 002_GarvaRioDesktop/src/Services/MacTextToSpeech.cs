using System;
using System.Threading;
using System.Threading.Tasks;
using GarvaRio.Core.Voice;

namespace GarvaRio.Desktop.Services;

/// <summary>
/// Speaks replies through the native speech synthesiser (<see cref="MacNative"/>), in the chat
/// language's voice; the task ends when speaking ends, is replaced or is cancelled. Without the
/// native library nothing is spoken.
/// </summary>
public sealed class MacTextToSpeech : ITextToSpeechService
{
    private static readonly TimeSpan Poll = TimeSpan.FromMilliseconds(100);
    private int _utterance;

    public Task SpeakAsync(string text, CancellationToken ct = default) => SpeakAsync(text, null, ct);

    public async Task SpeakAsync(string text, string? languageCode, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(text) || !MacNative.IsAvailable) return;

        // A new utterance replaces one still playing.
        var mine = Interlocked.Increment(ref _utterance);
        MacNative.StopSpeaking();
        // An unknown or missing language is spoken in English.
        MacNative.Speak(text, VoiceLanguage.Normalize(languageCode) ?? VoiceLanguage.English);
        try
        {
            using var timer = new PeriodicTimer(Poll);
            while (await timer.WaitForNextTickAsync(ct))
            {
                if (mine != Volatile.Read(ref _utterance) || !MacNative.IsSpeaking) return;
            }
        }
        catch (OperationCanceledException)
        {
            if (mine == Volatile.Read(ref _utterance)) MacNative.StopSpeaking();
        }
    }

    public void Stop()
    {
        Interlocked.Increment(ref _utterance);
        MacNative.StopSpeaking();
    }
}
