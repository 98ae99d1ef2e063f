using System.ComponentModel;
using System.Runtime.CompilerServices;
using GarvaRio.Core.Theming;

namespace GarvaRio.WPF.Services
{
    /// <summary>
    /// Bumps <see cref="Version"/> (a PropertyChanged) on every theme swap, so theme-dependent
    /// bindings whose other inputs don't change re-evaluate.
    /// </summary>
    public sealed class ThemeChangeNotifier : INotifyPropertyChanged
    {
        /// <summary>
        /// Singleton so XAML bindings can share one source; the constructor is private.
        /// </summary>
        public static ThemeChangeNotifier Instance { get; } = new();

        private int _version;

        public int Version
        {
            get => _version;
            // Raises the event even when the value is equal, though increments always differ
            // anyway.
            private set { _version = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Version))); }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        private ThemeChangeNotifier()
        {
            // The subscription to the static event keeps the instance alive for the whole process,
            // and it is never removed.
            WpfThemeService.ThemeApplied += _ => Version++;
        }
    }
}
