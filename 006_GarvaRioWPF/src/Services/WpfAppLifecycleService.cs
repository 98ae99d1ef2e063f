using System.Diagnostics;
using System.Windows;
using GarvaRio.Core.Interfaces;

namespace GarvaRio.WPF.Services
{
    /// <summary>Restarts the WPF app: starts a fresh copy of this executable, then shuts this one down.</summary>
    public sealed class WpfAppLifecycleService : IAppLifecycleService
    {
        public void Restart()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                // The new copy must find the single-instance mutex free, or it would only wake
                // this one and exit.
                SingleInstance.Release();
                try
                {
                    if (Environment.ProcessPath is { } exe)
                        Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false });
                }
                catch (Exception ex)
                {
                    // The app still shuts down; the user starts it again by hand.
                    Serilog.Log.Warning(ex, "[App] restart could not start a new copy");
                }
                Application.Current.Shutdown();
            });
        }
    }
}
