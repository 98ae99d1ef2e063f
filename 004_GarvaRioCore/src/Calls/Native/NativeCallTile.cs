using CommunityToolkit.Mvvm.ComponentModel;

namespace GarvaRio.Core.Calls.Native;

/// <summary>A participant's tile state.</summary>
public sealed partial class NativeCallTile : ObservableObject
{
    public NativeCallTile(string identity, string name, bool isLocal)
    {
        Identity = identity;
        Name = name;
        IsLocal = isLocal;
        // Takes the first letter of at most the first two space-separated words, upper-cased
        // invariantly. "ada mae lovelace" gives "AM". A blank or all-space name gives "".
        Initials = string.Concat(name.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Take(2)
            .Select(p => char.ToUpperInvariant(p[0])));
    }

    /// <summary>LiveKit participant identity ("{email}~{tag}").</summary>
    public string Identity { get; }

    public string Name { get; }

    public bool IsLocal { get; }

    /// <summary>Up to two capitals from the name, for the avatar.</summary>
    public string Initials { get; }

    /// <summary>Video track sid, or null when the camera is off.</summary>
    [ObservableProperty] private string? _videoTrackSid;

    /// <summary>Screen-share track sid, or null.</summary>
    [ObservableProperty] private string? _screenTrackSid;

    [ObservableProperty] private bool _hasVideo;

    [ObservableProperty] private bool _isSpeaking;

    [ObservableProperty] private bool _isMuted;

    [ObservableProperty] private bool _handRaised;

    /// <summary>unknown / excellent / good / poor / lost.</summary>
    [ObservableProperty] private string _quality = "unknown";

    /// <summary>
    /// The only in-assembly write path for IsMuted. It goes through the generated setter, so bound
    /// views get a change notice.
    /// </summary>
    internal void SetMuted(bool muted) => IsMuted = muted;
}
