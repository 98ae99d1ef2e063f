/*
 * Contract for the calendar: creating, checking, updating and cancelling meetings, joining a
 * meeting's LiveKit session, and managing holidays, leave and calendar entries for a user.
 */
using Telnotor.Common.Models;

namespace GarvaRio.Core.Interfaces;

public interface IMeetingService
{
    Task<CreateMeetingResponse?> CreateMeetingAsync(CreateMeetingRequest request);
    Task<MeetingAvailabilityResponse?> CheckAvailabilityAsync(MeetingAvailabilityRequest request);
    /// <summary>
    /// Returns the LiveKit session for joining the meeting with this event id as the given user;
    /// the return type allows null.
    /// </summary>
    Task<LiveKitSessionResponse?> GetMeetingSessionAsync(long eventId, string userId);

    /// <summary>
    /// Loads the entries on a user's calendar between two instants.
    /// </summary>
    Task<List<CalendarEntryDto>?> GetCalendarAsync(string userId, DateTime startUtc, DateTime endUtc);

    Task UpdateMeetingAsync(long eventId, UpdateMeetingRequest request);
    Task CancelMeetingAsync(long eventId, string organizerId);

    /// <summary>
    /// Accept or decline the signed-in user's own meeting invitation.
    /// </summary>
    Task<ChatMessage?> RespondToMeetingAsync(long eventId, string status);

    /// <summary>
    /// Holidays are fetched per user and per calendar year.
    /// </summary>
    Task<List<HolidayDto>?> GetHolidaysAsync(string userId, int year);
    Task<HolidayDto?> CreateHolidayAsync(CreateHolidayRequest request);
    Task DeleteHolidayAsync(long holidayId, string userId);

    Task CreateLeaveAsync(CreateLeaveRequest request);
    Task<LeaveBalanceResponse?> GetLeaveBalanceAsync();
    Task DeleteCalendarEntryAsync(long eventId, string userId);
}
