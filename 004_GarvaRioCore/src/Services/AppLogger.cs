/*
 * Sets up process-wide Serilog logging once, when an instance is constructed. After that, each
 * ILoggerService call is forwarded to the static Serilog Log. The caller's text is passed as the
 * value of a {Msg} property, never as the message template itself.
 */
using System;
using GarvaRio.Core.Interfaces;
using Serilog;
using Serilog.Events;
using Telnotor.Logging;

namespace GarvaRio.Core.Services
{
    /// <summary>
    /// Thin wrapper around Serilog for the Chat app. Local file plus an optional Seq ingest
    /// configured through environment variables.
    /// </summary>
    public class AppLogger : ILoggerService
    {
        /// <summary>
        /// The parameterless form only supplies a default service name, so the setup is the same
        /// either way.
        /// </summary>
        public AppLogger() : this("GarvaRio.WPF") { }

        public AppLogger(string serviceName)
        {
            string logDir = TelnoTorLogging.DefaultDesktopLogFolder("GarvaRio");
            // Either variable may be unset; the possibly-null values are handed on to the
            // configuration call unchanged.
            string? seqUrl = Environment.GetEnvironmentVariable("RNCHAT_SEQ_URL");
            string? seqKey = Environment.GetEnvironmentVariable("RNCHAT_SEQ_APIKEY");

            TelnoTorLogging.ConfigureClient(serviceName, logDir, seqUrl, seqKey, LogEventLevel.Information);

            Log.Information("[App] logging started: service={Service} version={Version} os={Os}",
                serviceName,
                typeof(AppLogger).Assembly.GetName().Version,
                Environment.OSVersion);
        }

        /// <summary>
        /// Passing the message as an argument keeps any braces inside it from being read as
        /// template placeholders.
        /// </summary>
        public void LogInformation(string message) => Log.Information("{Msg}", message);
        public void LogWarning(string message) => Log.Warning("{Msg}", message);
        public void LogError(string message, Exception? ex = null)
        {
            // With an exception, Serilog attaches it to the event so its details are logged;
            // without one, only the message is logged.
            if (ex != null) Log.Error(ex, "{Msg}", message);
            else Log.Error("{Msg}", message);
        }
    }
}
