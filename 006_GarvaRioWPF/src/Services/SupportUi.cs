using System.Runtime.InteropServices;
using System.Windows;
using GarvaRio.Core.Support;
using GarvaRio.Core.ViewModels;
using GarvaRio.WPF.Views;
using Microsoft.Extensions.DependencyInjection;

namespace GarvaRio.WPF.Services
{
    /// <summary>
    /// Opens the Report-a-problem form (single instance) and the My-reports window.
    /// Window owner is the given or main window when visible, else null (reports can be filed
    /// from the login screen).
    /// </summary>
    public static class SupportUi
    {
        /// <summary>
        /// Set by the host app; passed into each new report view model.
        /// </summary>
        public static Func<Task>? SaveLogsToFile { get; set; }

        public static void OpenReport(string type, Window? owner = null, bool? attachLogs = null)
        {
            // Only one report form exists at a time; a second request reuses it.
            if (Application.Current.Windows.OfType<ReportProblemWindow>().FirstOrDefault() is { } open)
            {
                // An untouched form is re-initialized with the new context; the open form
                // is brought forward either way.
                if (open.DataContext is ReportProblemViewModel openViewModel
                    && openViewModel.IsEditing
                    && !openViewModel.IsSending
                    && string.IsNullOrWhiteSpace(openViewModel.Title)
                    && string.IsNullOrWhiteSpace(openViewModel.Description))
                    openViewModel.Initialize(type, attachLogs);
                open.Activate();
                return;
            }

            // Services must already be built here; GetRequiredService throws otherwise.
            var viewModel = AppServices.Services.GetRequiredService<ReportProblemViewModel>();
            viewModel.SaveLogsToFile = SaveLogsToFile;
            viewModel.Initialize(type, attachLogs);
            // The owner is resolved at open time, and a hidden owner is never used.
            new ReportProblemWindow(viewModel) { Owner = OwnerOrMain(owner) }.Show();
        }

        public static void OpenMyReports(Window? owner = null)
        {
            // Single instance: the open window is activated, never duplicated.
            if (Application.Current.Windows.OfType<MyReportsWindow>().FirstOrDefault() is { } open)
            {
                open.Activate();
                return;
            }

            new MyReportsWindow(AppServices.Services.GetRequiredService<MyReportsViewModel>())
                { Owner = OwnerOrMain(owner) }.Show();
        }

        /// <summary>
        /// Returns the given owner if visible, else the main window if visible, else null, so the
        /// window opens unowned.
        /// </summary>
        private static Window? OwnerOrMain(Window? owner)
            => owner is { IsVisible: true } ? owner : Application.Current.MainWindow is { IsVisible: true } main ? main : null;

        /// <summary>
        /// Built once; the platform is fixed to "windows" even though update support covers macOS.
        /// </summary>
        public static SupportDeviceInfo Device { get; } = new()
        {
            Product = "chat",
            AppVersion = AppVersion.Display,
            Platform = "windows",
            OsVersion = RuntimeInformation.OSDescription,
            DeviceModel = $"Windows PC ({RuntimeInformation.OSArchitecture})"
        };
    }
}
