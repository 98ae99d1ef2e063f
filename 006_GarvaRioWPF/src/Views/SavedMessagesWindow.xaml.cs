using System.Windows;
using System.Windows.Controls;
using Telnotor.Common.Models;
using GarvaRio.Core.ViewModels;

namespace GarvaRio.WPF.Views;

public partial class SavedMessagesWindow : Window
{
    private readonly ChatViewModel _vm;

    public SavedMessagesWindow(ChatViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;

        // Swap empty-state hint in/out with the list (bound to the same
        // collection, so it stays in sync for the lifetime of the window).
        void UpdateEmptyState() =>
            EmptyText.Visibility = vm.HasSavedMessages ? Visibility.Collapsed : Visibility.Visible;
        // The handler stays on the view model's collection after close, keeping this window
        // reachable while the view model lives.
        vm.SavedMessages.CollectionChanged += (_, _) => UpdateEmptyState();
        // Sets the hint once for the starting contents, since no change event has fired yet.
        UpdateEmptyState();
    }

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        // Only elements whose Tag is a saved message act; other clicks are ignored.
        if (sender is FrameworkElement el && el.Tag is SavedMessageInfo info)
        {
            _vm.GoToSavedCommand.Execute(info);
            Close();
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
