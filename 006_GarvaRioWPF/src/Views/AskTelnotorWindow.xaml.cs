/*
 * Opens a window for the AskTelnotor view model, which is taken from the app container, and opens
 * the view model's link requests in the system shell.
 */
using System.Windows;
using GarvaRio.Core.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using GarvaRio.WPF.Services;
using System.Diagnostics;

namespace GarvaRio.WPF.Views;

public partial class AskTelnotorWindow : Window
{
    public AskTelnotorWindow()
    {
        InitializeComponent();
        // Resolved from the container rather than created here.
        var vm = AppServices.Services.GetRequiredService<AskTelnotorViewModel>();
        DataContext = vm;

        // Hyperlinks live in the view model but Process.Start lives here.
        Action<string> open = url =>
        {
            // Only absolute http, https and mailto addresses are opened. Anything else is ignored
            // without a message.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
                || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeMailto))
                return;
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        };
        vm.OpenUrlRequested += open;
        // The handler is removed on close, so the view model no longer holds this window's handler
        // afterwards.
        Closed += (_, _) => vm.OpenUrlRequested -= open;
    }
}
