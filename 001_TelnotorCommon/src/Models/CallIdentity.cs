/*
 * Builds and parses call identities of the form user~suffix, where the text before the first
 * separator names the user and a random suffix marks an extra device; also holds join-mode and
 * device-kind values and the join request that carries them.
 */
using System.Security.Cryptography;

namespace Telnotor.Common.Models;

public static class CallIdentity
{
    public const char Separator = '~';
    public const int MaxDevicesPerUser = 2;

    public static string UserOf(string identity)
    {
        if (string.IsNullOrEmpty(identity)) return string.Empty;
        var i = identity.IndexOf(Separator);
        // Without a separator the whole identity is the user, so "ann~1a2b3c4d" and "ann" both
        // give "ann".
        return i < 0 ? identity : identity.Substring(0, i);
    }

    /// <summary>
    /// Requiring the index to be above zero means a leading separator with no user before it is not
    /// an added device.
    /// </summary>
    public static bool IsAddedDevice(string identity) => !string.IsNullOrEmpty(identity) && identity.IndexOf(Separator) > 0;
    public static bool IsUser(string identity, string userId) =>
        !string.IsNullOrEmpty(userId) && string.Equals(UserOf(identity), userId, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Four random bytes become eight lowercase hex characters after the separator.
    /// </summary>
    public static string NewDeviceIdentity(string userId) =>
        $"{userId}{Separator}{Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).ToLowerInvariant()}";
}

public static class CallJoinMode
{
    public const string Move = "move";
    public const string Add = "add";
    /// <summary>
    /// Any other value, null included, counts as not adding.
    /// </summary>
    public static bool IsAdd(string mode) => string.Equals(mode, Add, StringComparison.OrdinalIgnoreCase);
}

public static class CallDeviceKind
{
    public const string Phone = "phone";
    public const string Windows = "windows";
    public const string Mac = "mac";

    /// <summary>
    /// Lowercasing makes the match case-insensitive, and null or unknown kinds fall through to
    /// "another device".
    /// </summary>
    public static string Label(string kind) => (kind ?? string.Empty).ToLowerInvariant() switch
    {
        Phone => "your phone",
        Windows => "Windows",
        Mac => "your Mac",
        _ => "another device",
    };
}

public sealed class MyCallJoinRequest
{
    public string RoomName { get; set; } = string.Empty;
    public string? Mode { get; set; }
    public string? Device { get; set; }
}
