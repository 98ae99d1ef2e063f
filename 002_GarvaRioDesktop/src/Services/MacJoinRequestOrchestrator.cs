using System;
using System.Threading.Tasks;
using Avalonia.Threading;
using GarvaRio.Core.Interfaces;
using GarvaRio.Desktop.Views;
using Telnotor.Common.Models;

namespace GarvaRio.Desktop.Services;

/// <summary>
/// Answers people asking to join a group call this user is in: rings, shows
/// <see cref="JoinRequestWindow"/>, and sends the answer once the window closes. Anything but an
/// explicit Accept, including the window's own time-out, is sent as a refusal.
/// </summary>
public sealed class MacJoinRequestOrchestrator
{
    private readonly ILiveKitCallService _calls;
    private readonly IAudioService _audio;

    public MacJoinRequestOrchestrator(ILiveKitCallService calls, IAudioService audio)
    {
        _calls = calls;
        _audio = audio;
        _calls.JoinRequested += request => Dispatcher.UIThread.Post(() => _ = HandleAsync(request));
    }

    private async Task HandleAsync(JoinCallRequest request)
    {
        var window = new JoinRequestWindow(request);
        var closed = new TaskCompletionSource();
        window.Closed += (_, _) => closed.TrySetResult();

        var owner = MacPaths.MainWindow;
        if (owner is { IsVisible: true }) window.Show(owner);
        else window.Show();
        window.Activate();

        try { _audio.PlayRingtone(); } catch { }
        try
        {
            await closed.Task;
        }
        finally
        {
            try { _audio.StopRingtone(); } catch { }
        }

        try
        {
            await _calls.RespondToJoinRequestAsync(request.RequestId, window.Accepted == true);
        }
        catch (Exception ex)
        {
            // Runs fire-and-forget from the dispatcher, so a failure is only logged.
            Program.Log($"[Call] join request answer failed: {ex.Message}");
        }
    }
}
