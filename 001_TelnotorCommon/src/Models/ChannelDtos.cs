using System;
using System.Collections.Generic;

namespace Telnotor.Common.Models;

/// <summary>A channel as the list endpoint reports it to the signed-in user.</summary>
public sealed class ChannelInfo
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public bool IsAnnouncement { get; set; }
    /// <summary>Joinable by the whole organization with no invitation needed.</summary>
    public bool IsCompanyChannel { get; set; }
    /// <summary>
    /// Counted for the user's view; IsMember tells whether the signed-in user has already joined.
    /// </summary>
    public int MemberCount { get; set; }
    public bool IsMember { get; set; }
}

/// <summary>The signed-in user's view of channels in one tenant.</summary>
public sealed class ChannelList
{
    public List<ChannelInfo> Channels { get; set; } = new();
    /// <summary>
    /// Whether the signed-in user may create channels in this tenant.
    /// </summary>
    public bool CanCreate { get; set; }
}
