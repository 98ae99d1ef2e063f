/*
 * Immutable result returned by an IVoiceActivityDetector's Process method.
 */
namespace GarvaRio.Core.Voice;

public readonly record struct VadSnapshot(
    bool SpeechDetected,
    TimeSpan TrailingSilence,
    TimeSpan TotalAudio,
    double LastProbability);
