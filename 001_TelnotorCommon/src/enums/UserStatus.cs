/*
 * Presence states a user can show, including a separate in-call state.
 */
namespace Telnotor.Common.enums;

public enum UserStatus
{
    Online,
    Offline,
    Busy,
    DoNotDisturb,
    BeRightBack,
    Away,
    AppearOffline,
    /// <summary>In a call.</summary>
    OnAcall
}
