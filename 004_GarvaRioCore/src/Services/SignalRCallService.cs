using GarvaRio.Core.Auth;
using GarvaRio.Core.Interfaces;
using Microsoft.AspNetCore.SignalR.Client;
using Serilog;

namespace GarvaRio.Core.Services;

/// <summary>
/// The call hub connection: user-addressed call signalling (offer, answer, ICE candidates, end,
/// mute) on its own connection to <c>{ApiBaseUrl}/chathub</c>, carrying the same bearer token as
/// the chat connection.
///
/// <para>Hub methods invoked (client → server):</para>
/// <list type="bullet">
///   <item><c>ConnectUser(string userId)</c> → string: registers this connection for the user, on
///         connect and again after every reconnect;</item>
///   <item><c>SendCallOffer(string targetUserId, string sdpOffer, bool isVideoCall)</c>;</item>
///   <item><c>SendCallAnswer(string targetUserId, string sdpAnswer)</c>;</item>
///   <item><c>SendIceCandidate(string targetUserId, string candidate, int sdpMLineIndex, string sdpMid)</c>;</item>
///   <item><c>EndCall(string targetUserId)</c>;</item>
///   <item><c>SendMuteState(string targetUserId, bool isMuted)</c>.</item>
/// </list>
/// <para>Hub events handled (server → client):</para>
/// <list type="bullet">
///   <item><c>ReceiveCallOffer(string callerId, string callerName, string sdpOffer, bool isVideoCall)</c>;</item>
///   <item><c>ReceiveCallAnswer(string responderId, string sdpAnswer)</c>;</item>
///   <item><c>ReceiveIceCandidate(string senderId, string candidate, int sdpMLineIndex, string sdpMid)</c>;</item>
///   <item><c>CallEnded(string senderId)</c>;</item>
///   <item><c>MuteStateChanged(string senderId, bool isMuted)</c>.</item>
/// </list>
/// </summary>
public sealed class SignalRCallService : ICallService
{
    private readonly HubConnection _connection;
    private string? _currentUserId;

    public event Action<string, string, string, bool>? OnIncomingCallReceived;
    public event Action<string, string>? OnCallAnswerReceived;
    public event Action<string, string, int, string>? OnIceCandidateReceived;
    public event Action<string>? OnCallEnded;
    public event Action<string, bool>? OnMuteStateChanged;

    public SignalRCallService(IAccessTokenProvider? tokenProvider = null)
    {
        // The base URL is read once, here, exactly as the chat connection reads it.
        var baseUrl = SignalRChatService.ApiBaseUrl.EndsWith("/", StringComparison.Ordinal)
            ? SignalRChatService.ApiBaseUrl
            : SignalRChatService.ApiBaseUrl + "/";
        var hubUrl = new Uri(new Uri(baseUrl), "chathub").ToString();
        _connection = new HubConnectionBuilder()
            .WithUrl(hubUrl, options =>
            {
                if (tokenProvider is not null)
                    options.AccessTokenProvider = async () => await tokenProvider.GetAccessTokenAsync().ConfigureAwait(false);
            })
            .WithAutomaticReconnect()
            .Build();

        // A reconnect gets a new connection id on the server, so the user is registered again.
        _connection.Reconnected += async _ =>
        {
            if (string.IsNullOrEmpty(_currentUserId)) return;
            try { await _connection.InvokeAsync<string>("ConnectUser", _currentUserId); }
            catch (Exception ex) { Log.Warning(ex, "[Calls] re-registering after reconnect failed"); }
        };

        _connection.On<string, string, string, bool>("ReceiveCallOffer",
            (callerId, callerName, sdpOffer, isVideo) => OnIncomingCallReceived?.Invoke(callerId, callerName, sdpOffer, isVideo));
        _connection.On<string, string>("ReceiveCallAnswer",
            (responderId, sdpAnswer) => OnCallAnswerReceived?.Invoke(responderId, sdpAnswer));
        _connection.On<string, string, int, string>("ReceiveIceCandidate",
            (senderId, candidate, index, mid) => OnIceCandidateReceived?.Invoke(senderId, candidate, index, mid));
        _connection.On<string>("CallEnded", senderId => OnCallEnded?.Invoke(senderId));
        _connection.On<string, bool>("MuteStateChanged", (senderId, isMuted) => OnMuteStateChanged?.Invoke(senderId, isMuted));
    }

    /// <summary>
    /// Starts the connection (when it is not already up) and registers <paramref name="currentUserId"/>
    /// on it. A failure is logged, not thrown: the chat list must still load when only the call
    /// hub is down, and the automatic reconnect keeps trying.
    /// </summary>
    public async Task ConnectAsync(string currentUserId)
    {
        _currentUserId = currentUserId;
        try
        {
            if (_connection.State == HubConnectionState.Disconnected)
                await _connection.StartAsync();
            await _connection.InvokeAsync<string>("ConnectUser", currentUserId);
            Log.Information("[Calls] call hub connected");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[Calls] call hub connect failed");
        }
    }

    public async Task DisconnectAsync()
    {
        _currentUserId = null;
        await _connection.StopAsync();
    }

    public Task SendCallOfferAsync(string targetUserId, string sdpOffer, bool isVideoCall) =>
        _connection.InvokeAsync("SendCallOffer", targetUserId, sdpOffer, isVideoCall);

    public Task SendCallAnswerAsync(string targetUserId, string sdpAnswer) =>
        _connection.InvokeAsync("SendCallAnswer", targetUserId, sdpAnswer);

    public Task SendIceCandidateAsync(string targetUserId, string candidate, int sdpMlineIndex, string sdpMid) =>
        _connection.InvokeAsync("SendIceCandidate", targetUserId, candidate, sdpMlineIndex, sdpMid);

    public Task EndCallAsync(string targetUserId) =>
        _connection.InvokeAsync("EndCall", targetUserId);

    public Task SendMuteStateAsync(string targetUserId, bool isMuted) =>
        _connection.InvokeAsync("SendMuteState", targetUserId, isMuted);
}
