using Serilog;
using Serilog.Events;
using Serilog.Formatting.Compact;
using Telnotor.Logging.Enrichers;

namespace Telnotor.Logging;

/// <summary>
/// Entry point used by every desktop client (and reusable for tests). Configures a file-backed
/// Serilog logger that writes both a human-readable text file and a structured (compact JSON) file,
/// masks secrets, adds correlation/machine/process context, and supports an optional Seq sink.
/// </summary>
public static class TelnoTorLogging
{
    /// <summary>
    /// A minimal logger to use during process start-up (e.g., before DI is built). Replaced by
    /// <see cref="ConfigureClient"/> once the real configuration is available.
    /// </summary>
    public static Serilog.ILogger CreateBootstrapLogger(string serviceName) =>
        new LoggerConfiguration()
            .MinimumLevel.Information()
            .Enrich.FromLogContext()
            .Enrich.WithProperty(LogConstants.ServiceProperty, serviceName)
            .Enrich.With(new SecretMaskingEnricher())
            .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
            .CreateBootstrapLogger();

    /// <summary>Configure the app's global logger: file sinks plus Debug, and Seq when a URL is given.</summary>
    public static void ConfigureClient(
        string serviceName,
        string logFolder,
        string? seqUrl = null,
        string? seqApiKey = null,
        LogEventLevel minimumLevel = LogEventLevel.Information)
    {
        // The folder must exist before the file sinks open their paths.
        Directory.CreateDirectory(logFolder);
        // The trailing underscore is where the rolling file sink inserts the date (and a sequence
        // number on size rolls), e.g. "app_log_20240101.txt".
        var textPath = Path.Combine(logFolder, "app_log_.txt");
        var jsonPath = Path.Combine(logFolder, "app_log_.json");

        // The masking enricher runs after the context enrichers so properties pushed by those are
        // scrubbed as well.
        var configuration = new LoggerConfiguration()
            .MinimumLevel.Is(minimumLevel)
            .Enrich.FromLogContext()
            .Enrich.WithProperty(LogConstants.ServiceProperty, serviceName)
            .Enrich.WithMachineName()
            .Enrich.WithEnvironmentUserName()
            .Enrich.WithProcessId()
            .Enrich.WithThreadId()
            .Enrich.With(new SecretMaskingEnricher())
            .WriteTo.Debug(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
            .WriteTo.File(
                path: textPath,
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 7,
                fileSizeLimitBytes: 10 * 1024 * 1024,
                rollOnFileSizeLimit: true,
                shared: true,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {CorrelationId} {Message:lj} {Properties:j}{NewLine}{Exception}")
            .WriteTo.File(
                path: jsonPath,
                formatter: new CompactJsonFormatter(),
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 7,
                fileSizeLimitBytes: 10 * 1024 * 1024,
                rollOnFileSizeLimit: true,
                shared: true);

        // Whitespace-only URLs count as absent, so a blank setting never adds the Seq sink; the
        // API key is passed through unchanged and may be null.
        if (!string.IsNullOrWhiteSpace(seqUrl))
        {
            configuration = configuration.WriteTo.Seq(
                serverUrl: seqUrl!,
                apiKey: seqApiKey);
        }

        // Replaces the bootstrap logger; anything still holding the old instance keeps writing to
        // it.
        Serilog.Log.Logger = configuration.CreateLogger();
    }

    /// <summary>Default log folder for desktop clients.</summary>
    public static string DefaultDesktopLogFolder(string appName)
    {
        string path;
        try
        {
            // Both branches pick LocalApplicationData, so every OS gets the same folder kind;
            // MyDocuments is used only when that comes back empty.
            path = Environment.GetFolderPath(OperatingSystem.IsWindows() ? Environment.SpecialFolder.LocalApplicationData : Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrEmpty(path))
            {
                path = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            }
        }
        catch
        {
            // If folder lookup throws, logs go under the temp directory, which the OS may clean.
            path = Path.GetTempPath();
        }

        return Path.Combine(path, appName, "Logs");
    }
}
