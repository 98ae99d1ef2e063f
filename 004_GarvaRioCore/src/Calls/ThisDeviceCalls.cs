namespace GarvaRio.Core.Calls;

/// <summary>
/// The call rooms open in a call window on this device. A window claims its room when it opens and
/// releases it when it closes; while a room is open here, a ring for that same room is not shown
/// again (<see cref="GarvaRio.Core.Services.LiveKitCallService"/>).
/// </summary>
public static class ThisDeviceCalls
{
    // Room name → number of windows holding it.
    private static readonly Dictionary<string, int> Open = new(StringComparer.Ordinal);

    /// <summary>Claims <paramref name="roomName"/> for a window; null or empty is ignored.</summary>
    public static void Opened(string? roomName)
    {
        if (string.IsNullOrEmpty(roomName)) return;
        lock (Open) Open[roomName] = Open.TryGetValue(roomName, out var n) ? n + 1 : 1;
    }

    /// <summary>Releases one claim on <paramref name="roomName"/>; null or empty is ignored.</summary>
    public static void Closed(string? roomName)
    {
        if (string.IsNullOrEmpty(roomName)) return;
        lock (Open)
        {
            if (!Open.TryGetValue(roomName, out var n)) return;
            if (n <= 1) Open.Remove(roomName);
            else Open[roomName] = n - 1;
        }
    }

    /// <summary>True while a window on this device holds <paramref name="roomName"/>.</summary>
    internal static bool IsOpen(string? roomName)
    {
        if (string.IsNullOrEmpty(roomName)) return false;
        lock (Open) return Open.ContainsKey(roomName);
    }
}
