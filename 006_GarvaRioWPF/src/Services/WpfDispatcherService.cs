using System.Collections;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using GarvaRio.Core.Interfaces;

namespace GarvaRio.WPF.Services
{
    /// <summary>Runs view-model work on the WPF UI thread.</summary>
    public sealed class WpfDispatcherService : IDispatcherService
    {
        private const byte VK_LWIN = 0x5B;
        private const byte VK_OEM_PERIOD = 0xBE;
        private const uint KEYEVENTF_KEYUP = 0x0002;

        [DllImport("user32.dll")]
        private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, UIntPtr dwExtraInfo);

        /// <summary>Runs inline on the UI thread; from another thread it waits until the action has run there.</summary>
        public void Invoke(Action action)
        {
            var dispatcher = Application.Current?.Dispatcher;
            // During shutdown there is no dispatcher left to run on, so the action runs here.
            if (dispatcher is null || dispatcher.CheckAccess()) action();
            else dispatcher.Invoke(action);
        }

        public Task InvokeAsync(Action action)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is null)
            {
                action();
                return Task.CompletedTask;
            }
            return dispatcher.InvokeAsync(action).Task;
        }

        /// <summary>Opens the Windows emoji panel (Win + .) for the focused text box.</summary>
        public void ShowEmojiPicker()
        {
            keybd_event(VK_LWIN, 0, 0, UIntPtr.Zero);
            keybd_event(VK_OEM_PERIOD, 0, 0, UIntPtr.Zero);
            keybd_event(VK_OEM_PERIOD, 0, KEYEVENTF_KEYUP, UIntPtr.Zero);
            keybd_event(VK_LWIN, 0, KEYEVENTF_KEYUP, UIntPtr.Zero);
        }

        /// <summary>Re-evaluates every command's CanExecute, so buttons follow state changed off the UI thread.</summary>
        public void RefreshUI() => Invoke(CommandManager.InvalidateRequerySuggested);

        /// <summary>Lets bound lists be changed from background threads under <paramref name="lockObject"/>.</summary>
        public void EnableCollectionSynchronization(IEnumerable collection, object lockObject) =>
            Invoke(() => BindingOperations.EnableCollectionSynchronization(collection, lockObject));
    }
}
