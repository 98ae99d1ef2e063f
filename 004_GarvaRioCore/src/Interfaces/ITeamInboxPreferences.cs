namespace GarvaRio.Core.Interfaces;

/// <summary>
/// Which records-team notifications the user has switched on, persisted on this device. Read by
/// each platform's notifier that survives with its app closed.
/// </summary>
public interface ITeamInboxPreferences
{
    /// <summary>
    /// Whether records-team notifications are on; TeamInboxSince holds the moment they were
    /// switched on.
    /// </summary>
    bool TeamInboxNotifications { get; set; }

    /// <summary>ISO timestamp of the moment notifications were switched on; "" if never.</summary>
    string TeamInboxSince { get; set; }
}
