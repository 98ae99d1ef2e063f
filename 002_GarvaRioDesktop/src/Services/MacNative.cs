/*
 * Wraps a native macOS helper library through P/Invoke so the desktop app can use notifications,
 * the Dock, Touch ID, speech, microphone capture, audio playback and recording, and the emoji
 * palette. Whether the library loaded is decided once, and most wrappers pass their native call
 * through Call or Safe, which turn a missing library or an exception into false or a default
 * value. Strings go across as NUL-terminated UTF-8 byte arrays that are pinned only while the call
 * runs. Native code reports results for asynchronous requests through static UnmanagedCallersOnly
 * methods, which complete the task or forward the samples held in static fields.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace GarvaRio.Desktop.Services;

/// Native macOS services. Every call is probed and a failure is logged, never
/// thrown, so playback / attachments / the app itself can't be broken by a probe that fails.
internal static unsafe partial class MacNative
{
    /// <summary>
    /// Library name used by every DllImport below; Probe loads the same library by its full .dylib
    /// path instead.
    /// </summary>
    private const string Lib = "libMacNative";

    /// <summary>
    /// The pending Touch ID request that OnTouchId completes; each AuthenticateAsync call replaces
    /// it.
    /// </summary>
    private static TaskCompletionSource<bool>? _touchId;
    private static TaskCompletionSource<bool>? _micPermission;
    /// <summary>
    /// Receives copied PCM blocks from OnPcm; it is set to null on stop so callbacks that arrive
    /// later are dropped.
    /// </summary>
    private static Action<ArraySegment<short>>? _onPcm;
    /// <summary>
    /// Session counter, incremented on each successful start and on each stop. Example:
    /// StartMicrophone returns 1, StopMicrophone(1) moves the counter to 2, and a repeated
    /// StopMicrophone(1) is then ignored.
    /// </summary>
    private static long _micSession;
    private static readonly object _micGate = new();

    /// <summary>
    /// Evaluated once when the type initializes; the wrappers below check it before touching native
    /// code.
    /// </summary>
    public static bool IsAvailable { get; } = Probe();

    private static bool Probe()
    {
        if (!OperatingSystem.IsMacOS()) return false;
        try
        {
            // The real library is packaged as a .dylib, but DllImport may map to a different
            // file name depending on the host. An actual load distinguishes "not packaged" from
            // "the platform won't accept it".
            return NativeLibrary.TryLoad(System.IO.Path.Combine(
                AppContext.BaseDirectory, "libMacNative.dylib"), out _);
        }
        catch { return false; }
    }

    /// <summary>False when the call was skipped or threw, so a caller waiting on a callback can stop waiting.</summary>
    private static bool Call(Action action, string what)
    {
        // When the library is unavailable the action is skipped without logging.
        if (!IsAvailable) return false;
        try { action(); return true; }
        catch (Exception ex) { Program.Log("[Native] " + what + " failed: " + ex.Message); return false; }
    }

    /// <summary>
    /// The native side reads C strings, so a terminating zero is appended; null is sent as an empty
    /// string.
    /// </summary>
    private static byte[] Utf8(string? s) => System.Text.Encoding.UTF8.GetBytes((s ?? string.Empty) + "\0");

    public static void RequestNotifications() => Call(mx_notify_request, "notification permission");

    public static void Notify(string title, string body) =>
        Call(() => { var t = Utf8(title); var b = Utf8(body);
                     // Both arrays are pinned so the GC cannot move them while native code reads
                     // the pointers.
                     fixed (byte* tp = t) fixed (byte* bp = b) mx_notify_post(tp, bp); }, "notification");

    public static void BounceDock(bool critical = false) =>
        Call(() => mx_dock_bounce(critical ? 1 : 0), "dock bounce");

    public static void SetDockBadge(string? text) =>
        Call(() => { var b = Utf8(text); fixed (byte* p = b) mx_dock_badge(p); }, "dock badge");

    /// <summary>
    /// Re-evaluated on every read; an exception from the native query reads as false.
    /// </summary>
    public static bool TouchIdAvailable => IsAvailable && Safe(() => mx_touchid_available() == 1);

    public static Task<bool> AuthenticateAsync(string reason)
    {
        // Returns an already-completed false without replacing the pending request.
        if (!TouchIdAvailable) return Task.FromResult(false);
        // With RunContinuationsAsynchronously, code awaiting the task does not run inline on the
        // native callback thread.
        _touchId = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The native call reports back through OnTouchId; this task stays pending until that
        // callback fires, or ends false when the call itself fails.
        if (!Call(() => { var b = Utf8(reason); fixed (byte* p = b) mx_touchid_authenticate(p, &OnTouchId); }, "Touch ID"))
            _touchId.TrySetResult(false);
        return _touchId.Task;
    }

    /// <summary>
    /// UnmanagedCallersOnly allows &amp;OnTouchId to be passed as an unmanaged function pointer.
    /// TrySetResult ignores a second completion, and any value other than 1 counts as a failure.
    /// </summary>
    [UnmanagedCallersOnly]
    private static void OnTouchId(int ok) => _touchId?.TrySetResult(ok == 1);

    public static void Speak(string text, string? language)
    {
        Call(() => { var t = Utf8(text); var l = Utf8(language);
                     fixed (byte* tp = t) fixed (byte* lp = l) mx_speak(tp, lp); }, "speech");
    }

    public static void StopSpeaking() => Call(mx_speak_stop, "stop speech");

    public static bool IsSpeaking => IsAvailable && Safe(() => mx_is_speaking() == 1);

    public static Task<bool> RequestMicrophoneAsync()
    {
        if (!IsAvailable) return Task.FromResult(false);
        _micPermission = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Follows the Touch ID pattern: the task completes through OnMicPermission, or completes
        // with false when the call is skipped or throws.
        if (!Call(() => mx_microphone_permission(&OnMicPermission), "microphone permission"))
            _micPermission.TrySetResult(false);
        return _micPermission.Task;
    }

    [UnmanagedCallersOnly]
    private static void OnMicPermission(int ok) => _micPermission?.TrySetResult(ok == 1);

    public static long StartMicrophone(Action<ArraySegment<short>> onPcm)
    {
        // 0 means no session; a valid id is never 0 because the counter is incremented before it
        // is returned.
        if (!IsAvailable) return 0;
        // One microphone, owned by one session at a time. Without this, a second capture's
        // tail can be mistaken for the first one we stop, and a real recording goes silent.
        lock (_micGate)
        {
            // The handler is set before starting so the first samples find it, and it is cleared
            // again if the start fails.
            _onPcm = onPcm;
            if (!Safe(() => mx_microphone_start(&OnPcm))) { _onPcm = null; return 0; }
            return ++_micSession;
        }
    }

    public static void StopMicrophone(long session)
    {
        lock (_micGate)
        {
            // Ignores 0 (a failed start) and any id that an earlier stop or a later start has
            // already superseded.
            if (session == 0 || session != _micSession) return;
            // Advancing the counter invalidates this id, so a repeated stop with it does nothing.
            _micSession++;
            _onPcm = null;
            Call(mx_mic_stop, "stop microphone");
        }
    }

    /// <summary>
    /// Runs the stop on the thread pool; the lock still orders it against StartMicrophone.
    /// </summary>
    public static Task StopMicrophoneLater(long session) => Task.Run(() => StopMicrophone(session));

    [UnmanagedCallersOnly]
    private static void OnPcm(short* samples, int count)
    {
        // The buffer behind `samples` is the caller's only until this returns.
        try
        {
            // The samples are copied because the native buffer is only valid during this callback.
            var copy = new short[count];
            new ReadOnlySpan<short>(samples, count).CopyTo(copy);
            // _onPcm is read outside the lock, so samples that arrive after a stop find null and
            // are dropped.
            _onPcm?.Invoke(new ArraySegment<short>(copy));
        }
        catch { }
    }

    /// <summary>
    /// Does not check IsAvailable or log; callers check availability themselves.
    /// </summary>
    private static bool Safe(Func<bool> f) { try { return f(); } catch { return false; } }

    public static double AudioPlay(string path)
    {
        // -1 signals that the library is unavailable or the call threw; otherwise the native
        // result is returned unchanged.
        if (!IsAvailable) return -1;
        var p = Utf8(path);
        try { fixed (byte* pp = p) return mx_audio_play(pp); }
        catch (Exception ex) { Program.Log("[Native] audio play failed: " + ex.Message); return -1; }
    }

    public static void AudioPause() => Call(mx_audio_pause, "audio pause");
    public static void AudioResume() => Call(mx_audio_resume, "audio resume");
    public static void AudioStop() => Call(mx_audio_stop, "audio stop");

    /// <summary>
    /// These return 0 and -1 when the library is unavailable.
    /// </summary>
    public static double AudioPosition => IsAvailable ? mx_audio_position() : 0;
    public static int AudioState => IsAvailable ? mx_audio_state() : -1;

    public static void RingStart(string? path)
    {
        // A null path is sent as an empty string.
        var p = Utf8(path);
        Call(() => { fixed (byte* pp = p) mx_ring_start(pp); }, "ringtone");
    }

    public static void RingStop() => Call(mx_ring_stop, "ringtone stop");

    public static void Beep() => Call(mx_beep, "message sound");

    public static bool RecordStart(string path)
    {
        if (!IsAvailable) return false;
        var p = Utf8(path);
        // Succeeds only when the native call returns exactly 1.
        try { fixed (byte* pp = p) return mx_rec_start(pp) == 1; }
        catch (Exception ex) { Program.Log("[Native] record failed: " + ex.Message); return false; }
    }

    public static double RecordTime => IsAvailable ? mx_rec_time() : 0;
    public static void RecordStop() => Call(mx_rec_stop, "record stop");

    public static void EmojiPalette() => Call(mx_emoji_palette, "emoji palette");

    /// <summary>
    /// Each callback pointer type must match the signature of the UnmanagedCallersOnly method
    /// passed to it.
    /// </summary>
    [DllImport(Lib, EntryPoint = "mx_notify_request")] private static extern void mx_notify_request();
    [DllImport(Lib, EntryPoint = "mx_notify_post")] private static extern unsafe void mx_notify_post(byte* title, byte* body);
    [DllImport(Lib, EntryPoint = "mx_dock_bounce")] private static extern void mx_dock_bounce(int critical);
    [DllImport(Lib, EntryPoint = "mx_dock_badge")] private static extern unsafe void mx_dock_badge(byte* text);
    [DllImport(Lib, EntryPoint = "mx_touchid_available")] private static extern int mx_touchid_available();
    [DllImport(Lib, EntryPoint = "mx_touchid_authenticate")] private static extern unsafe void mx_touchid_authenticate(byte* reason, delegate* unmanaged<int, void> done);
    [DllImport(Lib, EntryPoint = "mx_microphone_permission")] private static extern unsafe void mx_microphone_permission(delegate* unmanaged<int, void> done);
    [DllImport(Lib, EntryPoint = "mx_microphone_start")] private static extern unsafe bool mx_microphone_start(delegate* unmanaged<short*, int, void> onPcm);
    [DllImport(Lib, EntryPoint = "mx_speak")] private static extern unsafe void mx_speak(byte* text, byte* language);
    [DllImport(Lib, EntryPoint = "mx_speak_stop")] private static extern void mx_speak_stop();
    [DllImport(Lib, EntryPoint = "mx_is_speaking")] private static extern int mx_is_speaking();
    [DllImport(Lib, EntryPoint = "mx_mic_stop")] private static extern void mx_mic_stop();
    [DllImport(Lib, EntryPoint = "mx_audio_play")] private static extern unsafe double mx_audio_play(byte* path);
    [DllImport(Lib, EntryPoint = "mx_audio_pause")] private static extern void mx_audio_pause();
    [DllImport(Lib, EntryPoint = "mx_audio_resume")] private static extern void mx_audio_resume();
    [DllImport(Lib, EntryPoint = "mx_audio_stop")] private static extern void mx_audio_stop();
    [DllImport(Lib, EntryPoint = "mx_audio_position")] private static extern double mx_audio_position();
    [DllImport(Lib, EntryPoint = "mx_audio_state")] private static extern int mx_audio_state();
    [DllImport(Lib, EntryPoint = "mx_ring_start")] private static extern unsafe void mx_ring_start(byte* path);
    [DllImport(Lib, EntryPoint = "mx_ring_stop")] private static extern void mx_ring_stop();
    [DllImport(Lib, EntryPoint = "mx_beep")] private static extern void mx_beep();
    [DllImport(Lib, EntryPoint = "mx_rec_start")] private static extern unsafe int mx_rec_start(byte* path);
    [DllImport(Lib, EntryPoint = "mx_rec_time")] private static extern double mx_rec_time();
    [DllImport(Lib, EntryPoint = "mx_rec_stop")] private static extern void mx_rec_stop();
    [DllImport(Lib, EntryPoint = "mx_emoji_palette")] private static extern void mx_emoji_palette();
}
