using System.Diagnostics;
using GarvaRio.Core.Interfaces;

namespace GarvaRio.Desktop.Services;

/// <summary>
/// Team-inbox notices as macOS notifications, plus a process check for the email app, which shows
/// them itself while it runs.
/// </summary>
public sealed class MacTeamInboxNotifier : ITeamInboxNotifier
{
    private readonly INotificationService _notifications;

    public MacTeamInboxNotifier(INotificationService notifications)
    {
        _notifications = notifications;
    }

    /// <summary>Matches by process name; an unreadable process list reports false.</summary>
    public bool EmailAppIsRunning
    {
        get
        {
            try { return Process.GetProcessesByName("TelnotorEmailApp").Length != 0; }
            catch { return false; }
        }
    }

    public void Show(string title, string line) => _notifications.ShowMessageNotification(title, line);
}
