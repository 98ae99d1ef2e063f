namespace GarvaRio.Core.Interfaces;

/// <summary>
/// Presents records-team notifications on the desktop, the same way the email notifier does (tray
/// balloon /Linux balloon or toast / popup window), with a click handler that opens the Records screen.
/// </summary>
public interface ITeamInboxNotifier
{
    /// <summary>
    /// Whether the Telnotor desktop (email) app process is running. The notifier yields to it: while
    /// the email app runs, it handles records notifications itself, so two apps don't both pop up — and so
    /// the app can be closed without the team inbox going silent. The chat app uses this to decide
    /// whether to surface a notification; the email app always runs its own notifier.
    /// </summary>
    bool EmailAppIsRunning { get; }

    /// <summary>Shows a notification with the given title and a single line of body text.</summary>
    void Show(string title, string line);
}
