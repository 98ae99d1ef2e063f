namespace GarvaRio.Core.RemoteControl;

/// <summary>
/// One input event from the controller, normalised from an <c>RC_INPUT</c> message's
/// <c>events</c> entry (<see cref="RemoteControlScript"/>): <c>t</c> is the kind
/// (m, d, u, w, kd, ku, s), <c>x</c>/<c>y</c> the pointer position as 0..1 fractions of the
/// shared picture, <c>b</c> the button (0 left, 1 middle, 2 right), <c>dx</c>/<c>dy</c> the wheel
/// deltas in browser pixels, <c>c</c> the key's <c>KeyboardEvent.code</c> ("KeyA", "Enter") and
/// <c>text</c> typed text. Fields a kind does not carry stay at their defaults.
/// </summary>
public sealed record RemoteInputEvent(
    RemoteInputKind Kind,
    double X = 0,
    double Y = 0,
    int Button = 0,
    double DeltaX = 0,
    double DeltaY = 0,
    string? Code = null,
    string? Text = null);
