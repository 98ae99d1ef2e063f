using Serilog;

namespace Telnotor.Logging;

/// <summary>
/// Last-chance crash capture for device logs support. Wires up the unhandled exception handlers so
/// crashes land in the log file (with the offending stack trace) instead of vanishing.
/// </summary>
public static class CrashHandler
{
    /// <summary>
    /// 0 means not installed and 1 means installed; the atomic exchange lets only the first caller,
    /// even across threads, attach the handlers, so events are not logged twice.
    /// </summary>
    private static int _installed;

    public static void Install(string appName)
    {
        if (Interlocked.Exchange(ref _installed, 1) == 1)
        {
            return;
        }

        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            Serilog.Log.Fatal(e.ExceptionObject as Exception,
                "[{App}] Unhandled AppDomain exception. Terminating={Terminating}", appName, e.IsTerminating);
            // The log is flushed only when the runtime is about to terminate; non-terminating
            // reports keep the logger open.
            if (e.IsTerminating)
            {
                try { Serilog.Log.CloseAndFlush(); } catch { /* best effort */ }
            }
        };

        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Serilog.Log.Error(e.Exception, "[{App}] Unobserved task exception", appName);
            // Marking the exception observed stops the runtime from escalating it once it has been
            // logged.
            e.SetObserved();
        };

        // Covers normal exits, so buffered events such as those waiting to go to Seq are written
        // out.
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try { Serilog.Log.CloseAndFlush(); } catch { /* best effort */ }
        };
    }

    /// <summary>Log a fatal error with context, then close+flush so it's on disk before exit.</summary>
    public static void ReportFatal(string appName, Exception ex, string context)
    {
        // Closing the logger here means later log calls are discarded, so this is meant to be the
        // last thing logged before exit.
        Serilog.Log.Fatal(ex, "[{App}] Fatal: {Context}", appName, context);
        try { Serilog.Log.CloseAndFlush(); } catch { /* best effort */ }
    }
}
