using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using GarvaRio.Core.ViewModels;
using Telnotor.Common.Models;

namespace GarvaRio.WPF.Views
{
    /// <summary>
    /// Backs <see cref="AddMemberDialog"/>: people sorted by name with a tick each, a search that
    /// filters by name or email (ticks survive the filter), and an optional "share chat history"
    /// choice. OK is possible once someone is ticked.
    /// </summary>
    public sealed class AddMemberDialogViewModel : ViewModelBase
    {
        private readonly List<Candidate> _all;
        private string _searchText = string.Empty;
        private bool _addToHistory;

        public AddMemberDialogViewModel(string title, IEnumerable<ChatUser> availableUsers, bool showHistoryOption)
        {
            Title = title;
            ShowHistoryOption = showHistoryOption;
            _all = availableUsers.OrderBy(u => u.DisplayName).Select(u => new Candidate(u, this)).ToList();
            Candidates = new ObservableCollection<Candidate>(_all);
            OkCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(() => RequestClose?.Invoke(true), () => _all.Any(c => c.IsSelected));
            CancelCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(() => RequestClose?.Invoke(false));
        }

        public string Title { get; }

        public bool ShowHistoryOption { get; }

        /// <summary>The people the search lets through.</summary>
        public ObservableCollection<Candidate> Candidates { get; }

        public string SearchText
        {
            get => _searchText;
            set
            {
                _searchText = value;
                OnPropertyChanged();
                var q = value.Trim();
                Candidates.Clear();
                foreach (var c in _all.Where(c => q.Length == 0
                                                  || c.User.DisplayName.Contains(q, StringComparison.OrdinalIgnoreCase)
                                                  || (c.User.Email ?? string.Empty).Contains(q, StringComparison.OrdinalIgnoreCase)))
                    Candidates.Add(c);
            }
        }

        public bool AddToHistory
        {
            get => _addToHistory;
            set { _addToHistory = value; OnPropertyChanged(); }
        }

        /// <summary>The ticked people, in name order.</summary>
        public List<ChatUser> SelectedUsers => _all.Where(c => c.IsSelected).Select(c => c.User).ToList();

        public string SelectionText
        {
            get
            {
                var count = _all.Count(c => c.IsSelected);
                return count == 0 ? "Nobody selected" : $"{count} selected";
            }
        }

        public IRelayCommand OkCommand { get; }

        public IRelayCommand CancelCommand { get; }

        /// <summary>Set by the window; called with true on OK and false on Cancel.</summary>
        public Action<bool?>? RequestClose { get; set; }

        private void OnSelectionChanged()
        {
            OnPropertyChanged(nameof(SelectionText));
            OkCommand.NotifyCanExecuteChanged();
        }

        /// <summary>One person in the list and whether they are ticked.</summary>
        public sealed class Candidate : ViewModelBase
        {
            private readonly AddMemberDialogViewModel _owner;
            private bool _isSelected;

            public Candidate(ChatUser user, AddMemberDialogViewModel owner)
            {
                User = user;
                _owner = owner;
            }

            public ChatUser User { get; }

            public bool IsSelected
            {
                get => _isSelected;
                set
                {
                    _isSelected = value;
                    OnPropertyChanged();
                    _owner.OnSelectionChanged();
                }
            }
        }
    }
}
