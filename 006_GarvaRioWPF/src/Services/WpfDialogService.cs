using System.Windows;
using GarvaRio.Core.Interfaces;
using GarvaRio.Core.ViewModels;
using GarvaRio.WPF.Views;
using Telnotor.Common.Models;

namespace GarvaRio.WPF.Services
{
    /// <summary>
    /// The view models' dialogs as WPF windows: messages, questions and text input through
    /// <see cref="RichDialogWindow"/>, a date and time through <see cref="DateTimeDialog"/> and a
    /// choice of people through <see cref="AddMemberDialog"/>. Every dialog is modal on the UI
    /// thread, over the active window.
    /// </summary>
    public sealed class WpfDialogService : IDialogService
    {
        public void ShowMessage(string title, string message) =>
            OnUi(() => Show(new RichDialogWindow(title, message, DialogType.Info)));

        public void ShowError(string title, string error) =>
            OnUi(() => Show(new RichDialogWindow(title, error, DialogType.Error)));

        public bool AskQuestion(string title, string question) =>
            OnUi(() => Show(new RichDialogWindow(title, question, DialogType.Question)) == true);

        public bool AskConfirmation(string message, string title) => AskQuestion(title, message);

        public Task<bool> AskQuestionAsync(string title, string message) =>
            Application.Current.Dispatcher.InvokeAsync(() => AskQuestion(title, message)).Task;

        /// <summary>Null when the dialog is cancelled.</summary>
        public Task<string?> GetInputAsync(string title, string prompt, string defaultValue = "") =>
            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                var dialog = new RichDialogWindow(title, prompt, DialogType.Input, defaultValue);
                return Show(dialog) == true ? dialog.ViewModel.ResponseText : null;
            }).Task;

        /// <summary>Null when the dialog is cancelled.</summary>
        public Task<DateTime?> PickDateTimeAsync(string title, DateTime defaultTime) =>
            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                var dialog = new DateTimeDialog(title, defaultTime);
                return Show(dialog) == true ? dialog.ViewModel.SelectedDateTime : null;
            }).Task;

        /// <summary>The chat app keeps no signature, so there is nothing to edit (as on the Mac).</summary>
        public void ShowSignatureEditor() { }

        /// <summary>An empty list when the dialog is cancelled.</summary>
        public Task<(List<ChatUser> SelectedUsers, bool AddToHistory)> SelectUsersAsync(
            string title, IEnumerable<ChatUser> availableUsers, bool showHistoryOption = false) =>
            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                var dialog = new AddMemberDialog(title, availableUsers, showHistoryOption);
                return Show(dialog) == true
                    ? (dialog.ViewModel.SelectedUsers, dialog.ViewModel.AddToHistory)
                    : (new List<ChatUser>(), false);
            }).Task;

        private static bool? Show(Window dialog)
        {
            var owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
                        ?? Application.Current.MainWindow;
            if (owner is not null && owner != dialog && owner.IsVisible) dialog.Owner = owner;
            return dialog.ShowDialog();
        }

        private static T OnUi<T>(Func<T> work)
        {
            var dispatcher = Application.Current.Dispatcher;
            return dispatcher.CheckAccess() ? work() : dispatcher.Invoke(work);
        }

        /// <summary>From another thread the dialog is queued and the caller goes on without waiting.</summary>
        private static void OnUi(Action work)
        {
            var dispatcher = Application.Current.Dispatcher;
            if (dispatcher.CheckAccess()) work();
            else dispatcher.BeginInvoke(work);
        }
    }
}
