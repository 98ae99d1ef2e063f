using System.Windows;
using GarvaRio.Core.Voice;
using GarvaRio.WPF.Views;

namespace GarvaRio.WPF.Services
{
    /// <summary>
    /// A call is active while a <see cref="LiveKitCallWindow"/> is open: every call window is
    /// counted from its Loaded until its Closed, whoever opened it.
    /// </summary>
    public sealed class WpfCallStateService : ICallStateService
    {
        private readonly HashSet<LiveKitCallWindow> _open = new();
        private readonly object _gate = new();

        public WpfCallStateService()
        {
            EventManager.RegisterClassHandler(typeof(LiveKitCallWindow), FrameworkElement.LoadedEvent,
                new RoutedEventHandler((sender, _) => OnCallWindowLoaded((LiveKitCallWindow)sender)));
        }

        public bool IsCallActive
        {
            get { lock (_gate) return _open.Count > 0; }
        }

        public event Action? Changed;

        private void OnCallWindowLoaded(LiveKitCallWindow window)
        {
            lock (_gate)
            {
                // Loaded can fire again for the same window; it is counted once.
                if (!_open.Add(window)) return;
            }
            window.Closed += (_, _) =>
            {
                lock (_gate) _open.Remove(window);
                Changed?.Invoke();
            };
            Changed?.Invoke();
        }
    }
}
