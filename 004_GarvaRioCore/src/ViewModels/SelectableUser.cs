using Telnotor.Common.Models;

namespace GarvaRio.Core.ViewModels
{
    /// <summary>
    /// A checkbox row in the user picker: wraps a ChatUser with an
    /// IsSelected flag.
    /// </summary>
    public class SelectableUser : ViewModelBase
    {
        public ChatUser User { get; }

        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            // Raises on every set, even when the value is unchanged.
            set { _isSelected = value; OnPropertyChanged(nameof(IsSelected)); }
        }

        public SelectableUser(ChatUser user)
        {
            // Stored as passed, so the row refers to the caller's ChatUser object.
            User = user;
        }
    }
}
