namespace GarvaRio.Core.Security;

/// <summary>
/// Whether chat text may be shown outside the open conversation (notification banners, the voice
/// assistant). The lock screen sets both flags: while the PIN lock is on and the app has not been
/// unlocked, no message text is shown.
/// </summary>
public static class NotificationPrivacy
{
    private static volatile bool _pinLockOn;
    private static volatile bool _openAndUnlocked;

    /// <summary>The app is protected by a PIN lock.</summary>
    public static bool PinLockOn
    {
        get => _pinLockOn;
        set => _pinLockOn = value;
    }

    /// <summary>The PIN was entered and the app is open.</summary>
    public static bool OpenAndUnlocked
    {
        get => _openAndUnlocked;
        set => _openAndUnlocked = value;
    }

    /// <summary>False only while the PIN lock is on and the app is still locked.</summary>
    public static bool ShowMessageText => !PinLockOn || OpenAndUnlocked;
}
