namespace GarvaRio.Core.RemoteControl;

/// <summary>The chat server's remote-control messages.</summary>
public enum RemoteInputKind { Move, ButtonDown, ButtonUp, Wheel, KeyDown, KeyUp, Text }

/// <summary>
/// Nothing is member zero, so default(RemoteControlTick) asks neither to renew nor to end.
/// </summary>
public enum RemoteControlTick
{
    Nothing,
    /// <summary>The shared two-minute window elapsed; the acting device should Renew if still wanted.</summary>
    AskToRenew,
    /// <summary>The window genuinely ended; treat the session as closed.</summary>
    End,
}
