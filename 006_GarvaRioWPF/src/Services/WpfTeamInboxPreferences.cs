using GarvaRio.Core.Interfaces;

namespace GarvaRio.WPF.Services
{
    /// <summary>
    /// Persisted team-inbox preferences, backed by the same JSON file the voice preferences use.
    /// </summary>
    public sealed class WpfTeamInboxPreferences : ITeamInboxPreferences
    {
        public bool TeamInboxNotifications
        {
            // Any stored value other than exactly "true" reads as false. Nothing stored means
            // true.
            get => WpfPreferences.Get("TeamInbox.Notifications", "true") == "true";
            set => WpfPreferences.Set("TeamInbox.Notifications", value ? "true" : "false");
        }

        public string? TeamInboxSince
        {
            get
            {
                // A stored empty string stands for null, because the preferences file only holds
                // strings.
                string value = WpfPreferences.Get("TeamInbox.Since", "");
                return value.Length == 0 ? null : value;
            }
            set => WpfPreferences.Set("TeamInbox.Since", value ?? "");
        }
    }
}
