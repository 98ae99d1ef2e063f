using System;
using System.Threading;
using GarvaRio.Core.Voice;

namespace GarvaRio.Desktop.Services;

/// <summary>
/// Whether a call window is open on this Mac. Each <c>CallWindow</c> reports its opening and
/// closing; several can be open at once.
/// </summary>
public sealed class MacCallState : ICallStateService
{
    private static int _openCalls;
    private static event Action? StateChanged;

    public MacCallState()
    {
        StateChanged += () => Changed?.Invoke();
    }

    public bool IsCallActive => Volatile.Read(ref _openCalls) > 0;

    public event Action? Changed;

    public static void CallOpened()
    {
        Interlocked.Increment(ref _openCalls);
        StateChanged?.Invoke();
    }

    public static void CallClosed()
    {
        Interlocked.Decrement(ref _openCalls);
        StateChanged?.Invoke();
    }
}
