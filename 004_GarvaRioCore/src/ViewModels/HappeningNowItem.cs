using Telnotor.Common.Models;
using GarvaRio.Core.Services;

namespace GarvaRio.Core.ViewModels;

/// <summary>
/// One running call as a row shows it: what it is, how many are in it, and whether this account
/// is one of them.
/// </summary>
public sealed class HappeningNowItem
{
    public HappeningNowItem(ActiveCallDto call, string currentUserId)
    {
        Call = call;
        IsInside = ActiveCallsStore.IsInside(call, currentUserId);
    }

    public ActiveCallDto Call { get; }

    public string Title => Call.Title;

    public string KindText => Call.Kind switch
    {
        ActiveCallKind.Meeting => "Meeting",
        ActiveCallKind.GroupCall => "Group call",
        _ => "Call",
    };

    /// <summary>"1 person" / "3 people".</summary>
    public string PeopleText => Call.ParticipantCount == 1 ? "1 person" : $"{Call.ParticipantCount} people";

    /// <summary>Local start time, e.g. "since 14:05".</summary>
    public string SinceText => $"since {DateTime.SpecifyKind(Call.StartedUtc, DateTimeKind.Utc).ToLocalTime():HH:mm}";

    /// <summary>The account is already in the call, so there is nothing to join.</summary>
    public bool IsInside { get; }

    public bool CanJoin => !IsInside;
}
