/*
 * Holds the state of an in-window dialog whose buttons and input box are set up once from its
 * DialogType in the constructor. The view binds to the text and visibility properties. OK copies
 * InputText into ResponseText and reports true through the host-supplied RequestClose callback,
 * while Cancel reports false. Every property setter raises PropertyChanged on each assignment,
 * even when the value is unchanged.
 */
using System;
using CommunityToolkit.Mvvm.Input;

namespace GarvaRio.Core.ViewModels
{
    /// <summary>
    /// Backs an in-window dialog: a title, a message, an optional input box
    /// and OK/Cancel buttons set up by the dialog type. OK passes true to
    /// <see cref="RequestClose"/> and stores the input in <see cref="ResponseText"/>;
    /// Cancel passes false.
    /// </summary>
    public class RichDialogViewModel : ViewModelBase
    {
        private string _title = string.Empty;
        private string _message = string.Empty;
        private DialogType _type;
        private string _okButtonText = "OK";
        private string _cancelButtonText = "Cancel";
        private bool _isCancelVisible = false;
        private bool _isInputVisible = false;
        private string _inputText = string.Empty;

        /// <summary>
        /// Stays empty until OK is pressed, and Cancel leaves it as it was, so callers should read
        /// it only after a true result.
        /// </summary>
        public string ResponseText { get; private set; } = string.Empty;

        public string Title
        {
            get => _title;
            set { _title = value; OnPropertyChanged(nameof(Title)); }
        }

        public string Message
        {
            get => _message;
            set { _message = value; OnPropertyChanged(nameof(Message)); }
        }

        public DialogType Type
        {
            get => _type;
            set { _type = value; OnPropertyChanged(nameof(Type)); }
        }

        public string OkButtonText
        {
            get => _okButtonText;
            set { _okButtonText = value; OnPropertyChanged(nameof(OkButtonText)); }
        }

        public string CancelButtonText
        {
            get => _cancelButtonText;
            set { _cancelButtonText = value; OnPropertyChanged(nameof(CancelButtonText)); }
        }

        public bool IsCancelVisible
        {
            get => _isCancelVisible;
            set { _isCancelVisible = value; OnPropertyChanged(nameof(IsCancelVisible)); }
        }

        public bool IsInputVisible
        {
            get => _isInputVisible;
            set { _isInputVisible = value; OnPropertyChanged(nameof(IsInputVisible)); }
        }

        public string InputText
        {
            get => _inputText;
            set { _inputText = value; OnPropertyChanged(nameof(InputText)); }
        }

        // Set by the host; called with the result when the dialog closes.
        public Action<bool?>? RequestClose { get; set; }

        public IRelayCommand OkCommand { get; }
        public IRelayCommand CancelCommand { get; }

        public RichDialogViewModel(string title, string message, DialogType type, string defaultInput = "")
        {
            Title = title;
            Message = message;
            Type = type;
            // Prefills the input box, which only the Input type shows.
            InputText = defaultInput;

            OkCommand = new RelayCommand(ExecuteOk);
            CancelCommand = new RelayCommand(ExecuteCancel);

            // Runs after the assignments above so the type-specific setup overrides the field
            // defaults.
            ConfigureForType(type);
        }

        private void ConfigureForType(DialogType type)
        {
            // A type without a case keeps the defaults: OK only, no Cancel, no input box.
            switch (type)
            {
                // Info, Error and Success are configured identically, with a lone OK button.
                case DialogType.Info:
                    OkButtonText = "OK";
                    IsCancelVisible = false;
                    break;
                case DialogType.Error:
                    OkButtonText = "OK";
                    IsCancelVisible = false;
                    break;
                case DialogType.Question:
                    // Yes and No reuse the OK and Cancel commands, so they report true and false.
                    OkButtonText = "Yes";
                    CancelButtonText = "No";
                    IsCancelVisible = true;
                    break;
                // Callers ask before a destructive step with a Warning and act only on OK.
                case DialogType.Warning:
                    OkButtonText = "OK";
                    CancelButtonText = "Cancel";
                    IsCancelVisible = true;
                    break;
                case DialogType.Success:
                    OkButtonText = "OK";
                    IsCancelVisible = false;
                    break;
                case DialogType.Input:
                    // Only this type makes the input box visible.
                    IsInputVisible = true;
                    OkButtonText = "OK";
                    IsCancelVisible = true;
                    break;
            }
        }

        private void ExecuteOk()
        {
            ResponseText = InputText;
            // When no host has set RequestClose, the response is still stored but nothing closes.
            RequestClose?.Invoke(true);
        }

        private void ExecuteCancel()
        {
            // ResponseText is not touched, so a cancelled input dialog yields no new text.
            RequestClose?.Invoke(false);
        }
    }
}
