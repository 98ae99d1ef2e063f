using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using GarvaRio.Core.ViewModels;
using GarvaRio.Desktop.Services;
using Microsoft.Extensions.DependencyInjection;

namespace GarvaRio.Desktop.Views;

/// <summary>
/// Opens the Report-a-problem form and the My-reports window, one of each at a time, over the given
/// window or the main window while visible, else unowned (reports can be filed before sign-in).
/// </summary>
public static class SupportUi
{
    public static void OpenReport(string type, Window? owner)
    {
        // A second request brings the open form forward; an untouched one takes the new type.
        if (Open<ReportProblemWindow>() is { } open)
        {
            if (open.DataContext is ReportProblemViewModel { IsEditing: true, IsSending: false } vm
                && string.IsNullOrWhiteSpace(vm.Title) && string.IsNullOrWhiteSpace(vm.Description))
                vm.Initialize(type);
            open.Activate();
            return;
        }

        var viewModel = DesktopServices.Services.GetRequiredService<ReportProblemViewModel>();
        viewModel.Initialize(type);
        Show(new ReportProblemWindow(viewModel), owner);
    }

    public static void OpenMyReports(Window? owner)
    {
        if (Open<MyReportsWindow>() is { } open)
        {
            open.Activate();
            return;
        }
        Show(new MyReportsWindow(DesktopServices.Services.GetRequiredService<MyReportsViewModel>()), owner);
    }

    /// <summary>The red line a support window shows an error in; hidden until it has text.</summary>
    public static TextBlock Error() => new TextBlock
    {
        FontSize = 12,
        TextWrapping = TextWrapping.Wrap,
        Foreground = MeetingDialogWindow.ErrorBrush,
        Margin = new Thickness(0, 0, 0, 6),
        IsVisible = false,
    };

    private static T? Open<T>() where T : Window =>
        (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Windows.OfType<T>().FirstOrDefault();

    private static void Show(Window window, Window? owner)
    {
        var parent = owner is { IsVisible: true } ? owner : MacPaths.MainWindow is { IsVisible: true } main ? main : null;
        if (parent is not null) window.Show(parent);
        else window.Show();
    }
}
