/*
 * Binds the ticket list view model, loads it when the window appears, and opens a ticket by Id
 * whenever the list selection changes to a ticket summary.
 */
using System.Windows;
using GarvaRio.Core.Support;
using GarvaRio.Core.ViewModels;

namespace GarvaRio.WPF.Views;

public partial class MyReportsWindow : Window
{
    private readonly MyReportsViewModel _vm;

    public MyReportsWindow(MyReportsViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
        Loaded += async (_, _) => await vm.LoadAsync();
    }

    private async void TicketList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // A cleared selection yields null and opens nothing.
        if (TicketList.SelectedItem is SupportTicketSummary selected)
        {
            await _vm.OpenAsync(selected.Id);
        }
    }
}
