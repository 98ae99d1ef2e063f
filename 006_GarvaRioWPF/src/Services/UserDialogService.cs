/*
 * Shows error messages as a modal RichDialogWindow, marshalled onto the application's UI thread
 * through its Dispatcher so callers on any thread can use it.
 */
using GarvaRio.Core.Services;
using GarvaRio.WPF.Views;
using System.Windows;
using GarvaRio.Core.ViewModels;

namespace GarvaRio.WPF.Services
{
    public class UserDialogService : IUserDialogService
    {
        public void ShowError(string message, string caption)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                var dialog = new RichDialogWindow(caption, message, DialogType.Question, "");
                dialog.ShowDialog();
            });
        }
    }
}
