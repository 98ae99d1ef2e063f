namespace GarvaRio.Core.Interfaces;

/// <summary>
/// Desktop-specific preferences
/// </summary>
public interface IDesktopPreferences
{
    /// <summary>
    /// Each preference is a plain on/off flag, read and written directly.
    /// </summary>
    bool DesktopNotifications { get; set; }
    bool ShowMessageText { get; set; }
    bool FlashTaskbar { get; set; }
    bool KeepRunningInTray { get; set; }
    bool StartWithWindows { get; set; }

    /// <summary>Show my own camera mirrored in calls, as in a mirror.</summary>
    bool MirrorMyVideo { get; set; }
}
