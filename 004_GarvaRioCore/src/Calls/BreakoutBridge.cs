using System.Text;
using System.Text.Json;
using Telnotor.Common.Models;
using GarvaRio.Core.Interfaces;

namespace GarvaRio.Core.Calls;

/// <summary>
/// The JS side of the breakout-room feature: translates UI requests into calls on the
/// call service and shapes the replies sent back.
/// </summary>
public static class BreakoutBridge
{
    /// <summary>
    /// NewSession is set only after a successful join, and Reply is then null; every other op
    /// returns a reply and no session.
    /// </summary>
    public sealed record Outcome(object? Reply, LiveKitSessionResponse? NewSession);

    /// <summary>
    /// Web defaults write camelCase names and match property names case-insensitively when reading
    /// the rooms array.
    /// </summary>
    private static readonly JsonSerializerOptions Camel = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The main room a call session is anchored to: itself for the original room, the
    /// parent for a breakout.
    /// </summary>
    public static string MainRoomOf(LiveKitSessionResponse session) =>
        session.BreakoutMainRoom ?? session.RoomName;

    /// <summary>
    /// Handles the "state", "open", "close" and "join" ops.
    /// Returns an empty outcome for anything else.
    /// </summary>
    public static async Task<Outcome> HandleAsync(ILiveKitCallService calls, LiveKitSessionResponse current, JsonElement message)
    {
        // A missing op becomes an empty string and falls through to the empty default outcome.
        var op = message.TryGetProperty("op", out var opEl) ? opEl.GetString() ?? "" : "";
        // Every op targets the main room, so state, open and close act on the parent room even
        // when called from inside a breakout.
        var main = MainRoomOf(current);

        switch (op)
        {
            case "state":
            {
                var state = await calls.GetBreakoutStateAsync(main);
                // A null state still sends an empty BreakoutState, with ok false, so the UI always
                // receives an object.
                return Reply(new
                {
                    type = "BREAKOUT_STATE",
                    ok = state != null,
                    state = state ?? new BreakoutState()
                });
            }

            case "open":
            {
                var plan = new BreakoutPlan
                {
                    MainRoom = main,
                    Rooms = message.TryGetProperty("rooms", out var roomsEl) && roomsEl.ValueKind == JsonValueKind.Array
                        ? JsonSerializer.Deserialize<List<BreakoutRoomInfo>>(roomsEl, Camel) ?? []
                        : [],
                    Minutes = message.TryGetProperty("minutes", out var minEl) && minEl.ValueKind == JsonValueKind.Number && minEl.TryGetInt32(out var m) ? m : 0
                };
                return Result(op, await calls.OpenBreakoutRoomsAsync(plan));
            }

            case "close":
                return Result(op, await calls.CloseBreakoutRoomsAsync(main));

            case "join":
            {
                var target = message.TryGetProperty("room", out var tEl) && tEl.ValueKind == JsonValueKind.String ? tEl.GetString() : null;
                // A missing, non-string or blank room is passed as null.
                var result = await calls.JoinBreakoutRoomAsync(main, string.IsNullOrWhiteSpace(target) ? null : target);
                if (result is { Ok: true, Session: { } session })
                {
                    // Carry the leave-coords across so LEAVE_CALL lands the user back in the
                    // conversation they came from, exactly as for a main-room call.
                    session.CallId = current.CallId;
                    session.StartWithVideo = current.StartWithVideo;
                    return new Outcome(null, session);
                }

                return Result(op, result);
            }

            default:
                return new Outcome(null, null);
        }
    }

    /// <summary>
    /// A null result is reported as no breakout support, e.g. {type:"BREAKOUT_RESULT", op:"close",
    /// ok:false, error:NoServer, state:null}.
    /// </summary>
    private static Outcome Result(string op, BreakoutResult? result) =>
        Reply(new
        {
            type = "BREAKOUT_RESULT",
            op,
            ok = result?.Ok ?? false,
            error = result == null ? NoServer : result.Error,
            state = result?.State
        });

    private static Outcome Reply(object payload) =>
        new(JsonSerializer.SerializeToElement(payload, Camel), null);

    private const string NoServer = "Breakout rooms aren't available on this server yet.";
}
