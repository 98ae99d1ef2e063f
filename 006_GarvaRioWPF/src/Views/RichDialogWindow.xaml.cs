using System.Windows;
using System.Windows.Input;
using GarvaRio.Core.ViewModels;

namespace GarvaRio.WPF.Views;

public partial class RichDialogWindow : Window
{
    public RichDialogViewModel ViewModel => (RichDialogViewModel)DataContext;

    public RichDialogWindow(string title, string message, DialogType type = DialogType.Info, string defaultInput = "")
    {
        InitializeComponent();
        
        var vm = new RichDialogViewModel(title, message, type, defaultInput);
        // Setting DialogResult closes the window and is the value ShowDialog returns.
        vm.RequestClose = (result) =>
        {
            DialogResult = result;
        };

        DataContext = vm;

        // Focusing and selecting the default input lets the user type over it at once.
        if (type == DialogType.Input)
        {
            InputBox.Focus();
            InputBox.SelectAll();
        }
    }

    /// <summary>
    /// Closing from the title button counts as a cancel, never as acceptance.
    /// </summary>
    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        // Traffic Light style close is always "Cancel" or "No"
        ViewModel.CancelCommand.Execute(null);
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter accepts an input dialog and keeps the entered value; in any other dialog it runs
        // the cancel command, the same as the close button.
        if (e.Key == Key.Enter)
        {
            if (ViewModel.IsInputVisible) ViewModel.OkCommand.Execute(null);
            else ViewModel.CancelCommand.Execute(null);
        }
    }
}
