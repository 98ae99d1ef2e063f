/*
 * Wraps the server's meeting, holiday, leave, calendar, availability and meeting-session endpoints
 * in typed async calls over one HttpClient owned by each instance. The constructor fixes the base
 * address and the optional bearer handler. Each method then builds a relative URL under
 * api/meetings, sends JSON through the System.Net.Http.Json helpers and reads a typed JSON reply.
 * Most write calls turn a non-success status into an InvalidOperationException carrying the
 * server's text. GetHolidaysAsync, GetCalendarAsync, CheckAvailabilityAsync and
 * GetMeetingSessionAsync instead use EnsureSuccessStatusCode, so their failures surface as
 * HttpRequestException.
 */
using System.Net.Http.Json;
using Telnotor.Common.Models;
using GarvaRio.Core.Auth;
using GarvaRio.Core.Interfaces;

namespace GarvaRio.Core.Services;

/// <summary>
/// Calls the meeting scheduling endpoints under <c>api/meetings</c>. When a token
/// provider is supplied, every request carries its bearer token.
/// </summary>
public sealed class MeetingService : IMeetingService
{
    /// <summary>
    /// Created once in the constructor and reused by every call. Its BaseAddress is what each
    /// relative path below resolves against.
    /// </summary>
    private readonly HttpClient _httpClient;

    public MeetingService(IAccessTokenProvider? tokenProvider = null)
    {
        // The trailing slash matters for relative resolution. A base ending in .../app without a
        // slash would have its last segment replaced by api/meetings, while with the slash the
        // path is appended after it.
        var baseUrl = SignalRChatService.ApiBaseUrl.EndsWith("/", StringComparison.Ordinal)
            ? SignalRChatService.ApiBaseUrl
            : SignalRChatService.ApiBaseUrl + "/";
        var baseUri = new Uri(baseUrl);
        if (tokenProvider is not null)
        {
            // With a provider, every request passes through BearerTokenHandler as the client's
            // message handler. Without one, the client uses the default handler and adds no token.
            _httpClient = new HttpClient(new BearerTokenHandler(tokenProvider, null)) { BaseAddress = baseUri };
        }
        else
        {
            _httpClient = new HttpClient { BaseAddress = baseUri };
        }
    }

    public async Task<CreateMeetingResponse> CreateMeetingAsync(CreateMeetingRequest request)
    {
        using var response = await _httpClient.PostAsJsonAsync("api/meetings", request);

        if (!response.IsSuccessStatusCode)
        {
            // A non-empty error body becomes the exception message. Trim('"') strips the quotes a
            // JSON-encoded string arrives in, so a body of "Slot taken" becomes Slot taken. An
            // empty or whitespace body falls back to the numeric status, e.g. Booking failed
            // (409).
            var err = await response.Content.ReadAsStringAsync();
            throw new InvalidOperationException(
                string.IsNullOrWhiteSpace(err) ? $"Booking failed ({(int)response.StatusCode})." : err.Trim('"'));
        }

        // A 2xx reply whose JSON deserialises to null, such as a literal null body, is reported as
        // an error rather than returned.
        return await response.Content.ReadFromJsonAsync<CreateMeetingResponse>()
               ?? throw new InvalidOperationException("Booking response was empty.");
    }

    public async Task UpdateMeetingAsync(long eventId, UpdateMeetingRequest request)
    {
        // The event id goes in the path. Failures use the same body-or-status message pattern as
        // CreateMeetingAsync, and no body is read on success.
        using var response = await _httpClient.PutAsJsonAsync($"api/meetings/{eventId}", request);

        if (!response.IsSuccessStatusCode)
        {
            var err = await response.Content.ReadAsStringAsync();
            throw new InvalidOperationException(
                string.IsNullOrWhiteSpace(err) ? $"Update failed ({(int)response.StatusCode})." : err.Trim('"'));
        }
    }

    public async Task CancelMeetingAsync(long eventId, string organizerId)
    {
        // organizerId is escaped with Uri.EscapeDataString so characters like &, = or spaces
        // cannot split or corrupt the query string.
        using var response = await _httpClient.DeleteAsync($"api/meetings/{eventId}?organizerId={Uri.EscapeDataString(organizerId)}");

        if (!response.IsSuccessStatusCode)
        {
            var err = await response.Content.ReadAsStringAsync();
            throw new InvalidOperationException(
                string.IsNullOrWhiteSpace(err) ? $"Cancel failed ({(int)response.StatusCode})." : err.Trim('"'));
        }
    }

    /// <inheritdoc />
    public async Task<ChatMessage> RespondToMeetingAsync(long eventId, string status)
    {
        using var response = await _httpClient.PostAsJsonAsync($"api/meetings/{eventId}/respond",
            new RespondToMeetingRequest { Status = status });

        if (!response.IsSuccessStatusCode)
        {
            var err = await response.Content.ReadAsStringAsync();
            // Unlike the other calls, a body longer than 200 characters is also replaced by the
            // generic text, so a long server reply is not shown verbatim.
            throw new InvalidOperationException(
                string.IsNullOrWhiteSpace(err) || err.Length > 200
                    ? $"Your answer wasn't saved ({(int)response.StatusCode})." : err.Trim('"'));
        }

        // The server returns the confirmation message so it can be shown at once.
        return (await response.Content.ReadFromJsonAsync<ChatMessage>())!;
    }

    public async Task<List<HolidayDto>> GetHolidaysAsync(string userId, int year)
    {
        // A failure status throws HttpRequestException here rather than an
        // InvalidOperationException with the server's text. A null JSON body yields an empty list.
        using var response = await _httpClient.GetAsync($"api/meetings/holidays?userId={Uri.EscapeDataString(userId)}&year={year}");
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<List<HolidayDto>>() ?? [];
    }

    public async Task<HolidayDto> CreateHolidayAsync(CreateHolidayRequest request)
    {
        using var response = await _httpClient.PostAsJsonAsync("api/meetings/holidays", request);

        if (!response.IsSuccessStatusCode)
        {
            var err = await response.Content.ReadAsStringAsync();
            throw new InvalidOperationException(
                string.IsNullOrWhiteSpace(err) ? $"Could not create holiday ({(int)response.StatusCode})." : err.Trim('"'));
        }

        return await response.Content.ReadFromJsonAsync<HolidayDto>()
               ?? throw new InvalidOperationException("Holiday response was empty.");
    }

    public async Task DeleteHolidayAsync(long holidayId, string userId)
    {
        using var response = await _httpClient.DeleteAsync($"api/meetings/holidays/{holidayId}?userId={Uri.EscapeDataString(userId)}");

        if (!response.IsSuccessStatusCode)
        {
            var err = await response.Content.ReadAsStringAsync();
            throw new InvalidOperationException(
                string.IsNullOrWhiteSpace(err) ? $"Could not delete holiday ({(int)response.StatusCode})." : err.Trim('"'));
        }
    }

    public async Task CreateLeaveAsync(CreateLeaveRequest request)
    {
        using var response = await _httpClient.PostAsJsonAsync("api/meetings/leave", request);

        if (!response.IsSuccessStatusCode)
        {
            var err = await response.Content.ReadAsStringAsync();
            throw new InvalidOperationException(
                string.IsNullOrWhiteSpace(err) ? $"Could not save the leave ({(int)response.StatusCode})." : err.Trim('"'));
        }
    }

    public async Task<LeaveBalanceResponse?> GetLeaveBalanceAsync()
    {
        try
        {
            using var response = await _httpClient.GetAsync("api/meetings/leave/balance");
            // A non-success status and an HttpRequestException (for example, no connection) both
            // give null, so callers cannot tell them apart. Other exceptions, such as a malformed
            // JSON reply, still propagate.
            return response.IsSuccessStatusCode
                ? await response.Content.ReadFromJsonAsync<LeaveBalanceResponse>()
                : null;
        }
        catch (HttpRequestException)
        {
            return null;
        }
    }

    public async Task DeleteCalendarEntryAsync(long eventId, string userId)
    {
        using var response = await _httpClient.DeleteAsync($"api/meetings/calendar-entry/{eventId}?userId={Uri.EscapeDataString(userId)}");

        if (!response.IsSuccessStatusCode)
        {
            var err = await response.Content.ReadAsStringAsync();
            throw new InvalidOperationException(
                string.IsNullOrWhiteSpace(err) ? $"Could not delete the entry ({(int)response.StatusCode})." : err.Trim('"'));
        }
    }

    public async Task<List<CalendarEntryDto>> GetCalendarAsync(string userId, DateTime startUtc, DateTime endUtc)
    {
        // The times use the round-trip "O" format, which keeps fractional seconds and, for UTC
        // values, a trailing Z. That text contains ':' and can contain '+', so each value is
        // escaped before it goes into the query.
        var url = $"api/meetings/calendar?userId={Uri.EscapeDataString(userId)}"
                  + $"&startUtc={Uri.EscapeDataString(startUtc.ToString("O"))}"
                  + $"&endUtc={Uri.EscapeDataString(endUtc.ToString("O"))}";
        using var response = await _httpClient.GetAsync(url);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<List<CalendarEntryDto>>() ?? new List<CalendarEntryDto>();
    }

    public async Task<MeetingAvailabilityResponse> CheckAvailabilityAsync(MeetingAvailabilityRequest request)
    {
        using var response = await _httpClient.PostAsJsonAsync("api/meetings/availability", request);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<MeetingAvailabilityResponse>()
               ?? throw new InvalidOperationException("Availability response was empty.");
    }

    public async Task<LiveKitSessionResponse> GetMeetingSessionAsync(long eventId, string userId)
    {
        // The POST sends no content. Event and user travel only in the path and query.
        using var response = await _httpClient.PostAsync($"api/meetings/{eventId}/session?userId={Uri.EscapeDataString(userId)}", null);

        // A 404 is checked before EnsureSuccessStatusCode so the caller gets a readable
        // InvalidOperationException for a meeting that is gone. Any other failure status still
        // throws HttpRequestException.
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            throw new InvalidOperationException("This meeting has ended or no longer exists.");
        }

        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<LiveKitSessionResponse>()
               ?? throw new InvalidOperationException("Meeting session response was empty.");
    }
}
