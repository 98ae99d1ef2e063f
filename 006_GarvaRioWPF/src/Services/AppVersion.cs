using System.Diagnostics;
using System.Reflection;

namespace GarvaRio.WPF.Services
{
    /// <summary>
    /// This build's version. <see cref="Full"/> is the informational version, falling back to the
    /// executable's file version; <see cref="Display"/> strips the "+" build metadata for human-facing
    /// UIs. "unknown" only appears when nothing at all is available.
    /// </summary>
    public static class AppVersion
    {
        static string Resolve()
        {
            // The informational version wins over the file version, and a blank attribute counts
            // as absent.
            if (Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                    ?.InformationalVersion is { } informational && !string.IsNullOrWhiteSpace(informational))
                return informational;

            // Only the file-version lookup is guarded; a missing path or an unreadable file falls
            // through to "unknown".
            try
            {
                var processPath = Environment.ProcessPath;
                if (!string.IsNullOrWhiteSpace(processPath))
                {
                    var fileVersion = FileVersionInfo.GetVersionInfo(processPath).FileVersion;
                    if (!string.IsNullOrWhiteSpace(fileVersion))
                        return fileVersion;
                }
            }
            catch
            {
                // The shown version is diagnostic only; never let version lookup disturb startup.
            }

            return "unknown";
        }

        public static string Full { get; } = Resolve();

        /// <summary>
        /// Split on '+' keeps "1.4.2" from "1.4.2+abc123"; a value with no '+' is returned whole.
        /// </summary>
        public static string Display { get; } = Full.Split('+')[0];

        public static string DisplayLabel { get; } = "Version " + Display;
    }
}
