namespace GarvaRio.Core.Voice;

/// <summary>
/// Why a voice start was refused. Only these two reasons exist, and the UI may show exactly
/// these two — phrasing that names a paid plan, reveals another user's data or
/// suggests an attack is not among them by construction.
/// </summary>
public enum VoiceFailureReason
{
    /// <summary>Recognition or the network is not available. No retry screen, no log, no details.</summary>
    Unavailable,

    /// <summary>A missing paid capability, which the server also describes in user terms.</summary>
    NotEntitled,
}
