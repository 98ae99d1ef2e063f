namespace GarvaRio.Core.RemoteControl
{
    /// <summary>
    /// Why a <see cref="RemoteControlSession"/> ended; drives the toast shown to each side.
    /// </summary>
    public enum RemoteControlEndReason
    {
        /// <summary>The sharer ended the session from the screen-sharing banner.</summary>
        StoppedBySharer,
        /// <summary>The controller returned control (yielded), which always gives it back.</summary>
        ReleasedByController,
        /// <summary>The sharer stopped screen sharing, which ends remote control with it.</summary>
        ShareStopped,
        /// <summary>The controller's app was closed or the link dropped (heartbeat).</summary>
        ControllerLeft,
        /// <summary>The controller placed the sharer's screen under two minutes of inactivity.</summary>
        ControllerSilent,
        /// <summary>The two-hour cap was reached.</summary>
        TimeLimit,
        /// <summary>A second controller asked, and the sharer chose to replace the first.</summary>
        Replaced,
        /// <summary>The sharer locked or signed out of their computer — inputs are unroutable.</summary>
        WindowsLocked,
        /// <summary>The remote-controlled local call ended — nothing left to control.</summary>
        CallEnded,
    }
}
