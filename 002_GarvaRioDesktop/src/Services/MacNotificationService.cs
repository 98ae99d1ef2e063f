using GarvaRio.Core.Interfaces;
using GarvaRio.Core.Security;

namespace GarvaRio.Desktop.Services;

/// <summary>
/// Message notices as macOS notifications, with a Dock bounce, as the desktop settings ask. The
/// message text is left out when the user turned it off or while the PIN lock hides chat text.
/// </summary>
public sealed class MacNotificationService : INotificationService
{
    private readonly IDesktopPreferences _prefs;

    public MacNotificationService(IDesktopPreferences prefs)
    {
        _prefs = prefs;
    }

    public void ShowMessageNotification(string senderName, string messagePreview)
    {
        if (!_prefs.DesktopNotifications) return;
        var body = _prefs.ShowMessageText && NotificationPrivacy.ShowMessageText ? messagePreview : "New message";
        MacNative.Notify(senderName, body);
        if (_prefs.FlashTaskbar) MacNative.BounceDock();
    }
}
