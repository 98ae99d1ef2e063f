using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using GarvaRio.Core.ViewModels;

namespace GarvaRio.WPF.Views
{
    /// <summary>
    /// Backs <see cref="DateTimeDialog"/>: a day and a time of day ("HH:mm" or the culture's short
    /// time), starting at the given moment. OK is possible while both make a valid moment, which is
    /// then in <see cref="SelectedDateTime"/>.
    /// </summary>
    public sealed class DateTimeDialogViewModel : ViewModelBase
    {
        private DateTime? _selectedDate;
        private string _timeText;

        public DateTimeDialogViewModel(string title, DateTime defaultTime)
        {
            Title = title;
            _selectedDate = defaultTime.Date;
            _timeText = defaultTime.ToString("HH:mm", CultureInfo.InvariantCulture);
            OkCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(() => RequestClose?.Invoke(true), () => SelectedDateTime is not null);
            CancelCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(() => RequestClose?.Invoke(false));
        }

        public string Title { get; }

        public DateTime? SelectedDate
        {
            get => _selectedDate;
            set { _selectedDate = value; OnPropertyChanged(); Changed(); }
        }

        public string TimeText
        {
            get => _timeText;
            set { _timeText = value; OnPropertyChanged(); Changed(); }
        }

        /// <summary>The chosen day at the chosen time; null while either is missing or the time does not parse.</summary>
        public DateTime? SelectedDateTime
        {
            get
            {
                if (_selectedDate is not { } day) return null;
                var text = _timeText.Trim();
                return DateTime.TryParseExact(text, "H:mm", CultureInfo.InvariantCulture, DateTimeStyles.NoCurrentDateDefault, out var time)
                       || DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.NoCurrentDateDefault, out time)
                    ? day.Date + time.TimeOfDay
                    : null;
            }
        }

        public IRelayCommand OkCommand { get; }

        public IRelayCommand CancelCommand { get; }

        /// <summary>Set by the window; called with true on OK and false on Cancel.</summary>
        public Action<bool?>? RequestClose { get; set; }

        private void Changed()
        {
            OnPropertyChanged(nameof(SelectedDateTime));
            OkCommand.NotifyCanExecuteChanged();
        }
    }
}
