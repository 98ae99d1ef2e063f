using GarvaRio.Core.Interfaces;

namespace GarvaRio.WPF.Services
{
    /// <summary>
    /// WPF half of <see cref="ITeamInboxNotifier"/>: toasts plus a process check for the Email app.
    /// </summary>
    public sealed class WpfTeamInboxNotifier : ITeamInboxNotifier
    {
        private readonly INotificationService _notifications;

        public WpfTeamInboxNotifier(INotificationService notifications)
        {
            _notifications = notifications;
        }

        /// <summary>
        /// Matches by process name only. If the process list can't be read, this reports false.
        /// </summary>
        public bool EmailAppIsRunning
        {
            get
            {
                // Any process with this name counts, whoever started it.
                try { return System.Diagnostics.Process.GetProcessesByName("TelnotorEmailApp").Length != 0; }
                catch { return false; }
            }
        }

        public void Show(string title, string line) => _notifications.ShowMessageNotification(title, line);
    }
}
