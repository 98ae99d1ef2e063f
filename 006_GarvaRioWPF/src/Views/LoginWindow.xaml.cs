/*
 * Shows the login view model taken from the service container, with a version label and the full
 * version as its tooltip. The view model closes the window through RequestClose. The close button
 * and Escape both end the dialog with false.
 */
using System.Windows;
using System.Windows.Input;
using GarvaRio.Core.ViewModels;
using GarvaRio.WPF.Services;
using Microsoft.Extensions.DependencyInjection;

namespace GarvaRio.WPF.Views;

public partial class LoginWindow : Window
{
    public LoginWindow()
    {
        InitializeComponent();
        VersionText.Text    = AppVersion.DisplayLabel;
        VersionText.ToolTip = AppVersion.Full;
        var viewModel = AppServices.Services.GetRequiredService<LoginViewModel>();
        // Setting DialogResult on a window opened with ShowDialog closes it.
        viewModel.RequestClose = result => DialogResult = result;
        DataContext = viewModel;
    }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Lets a left-button drag anywhere on the window move it.
        DragMove();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            DialogResult = false;
        }
    }
}
