using GarvaRio.Core.Interfaces;

namespace GarvaRio.Desktop.Services;

/// <summary>Team-inbox notification settings, in the app's preferences file.</summary>
public sealed class MacTeamInboxPreferences : ITeamInboxPreferences
{
    /// <summary>Nothing stored means on.</summary>
    public bool TeamInboxNotifications
    {
        get => MacPreferences.GetBool("TeamInbox.Notifications", true);
        set => MacPreferences.SetBool("TeamInbox.Notifications", value);
    }

    public string TeamInboxSince
    {
        get => MacPreferences.Get("TeamInbox.Since", string.Empty);
        set => MacPreferences.Set("TeamInbox.Since", value ?? string.Empty);
    }
}
