using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace GarvaRio.Core.ViewModels
{
    /// <summary>
    /// Base for the view models in this library: raises PropertyChanged.
    /// </summary>
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// When no name is passed, the calling member's name is used, so property setters can call
        /// this with no arguments.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
