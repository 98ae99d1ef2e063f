using Avalonia.Controls;
using Avalonia.Threading;
using GarvaRio.Core.Interfaces;
using GarvaRio.Desktop.Services;
using Telnotor.Common.enums;
using Telnotor.Common.Models;

namespace GarvaRio.Desktop.Views;

/// <summary>
/// Reacts to incoming calls: rings, shows the accept/refuse screen, and only
/// launches the native LiveKit window once the recipient accepts.
/// </summary>
public sealed class IncomingCallOrchestrator
{
    private readonly ILiveKitCallService _calls;
    private readonly ILiveKitCallLauncher _launcher;
    private readonly IAudioService _audio;

    /// <summary>
    /// Keyed by call id so a cancel from the server can find the window still ringing for that
    /// call.
    /// </summary>
    private readonly Dictionary<string, IncomingCallWindow> _open = new(StringComparer.Ordinal);

    public IncomingCallOrchestrator(ILiveKitCallService calls, ILiveKitCallLauncher launcher, IAudioService audio)
    {
        _calls = calls;
        _launcher = launcher;
        _audio = audio;

        // Everything from here on is UI work, so hop onto the Avalonia thread
        // first.
        _calls.IncomingCall += invite => Dispatcher.UIThread.Post(() => _ = HandleAsync(invite));
        // A cancel for a call with no open window, or one already answered, is ignored.
        _calls.CallCancelled += callId => Dispatcher.UIThread.Post(() =>
        {
            if (_open.TryGetValue(callId, out var window))
            {
                window.CloseRemotely();
            }
        });
    }

    private async Task HandleAsync(CallInvite invite)
    {
        var window = new IncomingCallWindow(invite);
        // A repeated invite with the same call id replaces the earlier entry, so a later cancel
        // reaches only the newest window.
        _open[invite.CallId] = window;

        var closed = new TaskCompletionSource();
        // TrySetResult tolerates Closed being raised more than once.
        window.Closed += (_, _) => closed.TrySetResult();

        var owner = MacPaths.MainWindow;
        // The main window is used as owner only when it is visible, otherwise the prompt would be
        // tied to a hidden window.
        if (owner is not null && owner.IsVisible)
        {
            window.Show(owner);
        }
        else
        {
            window.Show();
        }
        window.Activate();

        Program.Log($"[Call] incoming from {invite.CallerDisplayName}");

        // Ringtone, best effort.
        try { _audio.PlayRingtone(); } catch { }

        try
        {
            await closed.Task;
        }
        finally
        {
            // Another invite might still be ringing – only stop when this was the
            // last screen.
            if (_open.Values.All(w => ReferenceEquals(w, window)))
            {
                try { _audio.StopRingtone(); } catch { }
            }
        }
        // Removed only after the ringtone check, which relies on this call still being counted.
        if (_open.TryGetValue(invite.CallId, out var current) && ReferenceEquals(current, window))
        {
            _open.Remove(invite.CallId);
        }

        try
        {
            // Accept and decline are sent only after the window closes, so the server hears of
            // acceptance before the session is launched.
            if (window.Accepted == true)
            {
                // This is the acceptance; launch the session once the server
                // hands it back.
                var session = await _calls.AcceptAsync(invite.CallId);
                // A null session launches nothing; the accept still counts as handled.
                if (session is not null)
                {
                    _launcher.Launch(session);
                }
            }
            else if (window.Accepted == false)
            {
                // A timeout is reported as no answer and a button press as a refusal, so the
                // caller can tell the two apart.
                await _calls.DeclineAsync(invite.CallId,
                    window.TimedOut ? CallDeclineReason.Timeout : CallDeclineReason.Declined);
            }
            // null == the caller cancelled while we were ringing; nothing to do.
        }
        catch (Exception ex)
        {
            // Failures are only logged. This method runs fire-and-forget from the dispatcher, so
            // an exception escaping it would go unobserved.
            Program.Log($"[Call] incoming call handling failed: {ex.Message}");
        }
    }
}
