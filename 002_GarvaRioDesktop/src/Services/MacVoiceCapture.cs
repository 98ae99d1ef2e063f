using System;
using System.Threading;
using System.Threading.Tasks;
using GarvaRio.Core.Voice;

namespace GarvaRio.Desktop.Services;

/// <summary>
/// The microphone as 16 kHz mono PCM through the native audio layer (<see cref="MacNative"/>).
/// Without the native library permission reads as refused and a start fails.
/// </summary>
public sealed class MacVoiceCapture : IVoiceAudioCapture
{
    private long _session;

    public Task<bool> EnsurePermissionAsync() => MacNative.RequestMicrophoneAsync();

    public Task StartAsync(Action<ArraySegment<short>> onPcm, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var session = MacNative.StartMicrophone(onPcm);
        if (session == 0) throw new InvalidOperationException("The microphone could not be started.");
        Interlocked.Exchange(ref _session, session);
        return Task.CompletedTask;
    }

    /// <summary>Stops only the capture this instance started.</summary>
    public Task StopAsync()
    {
        var session = Interlocked.Exchange(ref _session, 0);
        return session == 0 ? Task.CompletedTask : MacNative.StopMicrophoneLater(session);
    }
}
