/*
 * Puts the version in the title and feeds the snackbar from the shared toast queue.
 */
using System.Windows;
using GarvaRio.WPF.Services;

namespace GarvaRio.WPF.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        Title = "GarvaRio " + AppVersion.Display;
        AppSnackbar.MessageQueue = WpfToastService.MessageQueue;
    }
}
