// Stand-in for MaterialDesignThemes.Wpf.Snackbar (package MaterialDesignThemes, not served here): shows
// the messages of its MessageQueue one after another on a dark bar, each for the queue's duration.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace MaterialDesignThemes.Wpf;

/// <summary>A message bar fed by a <see cref="SnackbarMessageQueue"/>; hidden while nothing is queued.</summary>
public class Snackbar : ContentControl
{
    public static readonly DependencyProperty MessageQueueProperty = DependencyProperty.Register(
        nameof(MessageQueue), typeof(SnackbarMessageQueue), typeof(Snackbar),
        new PropertyMetadata(null, (d, e) => ((Snackbar)d).OnMessageQueueChanged(
            e.OldValue as SnackbarMessageQueue, e.NewValue as SnackbarMessageQueue)));

    private readonly DispatcherTimer _timer = new();

    public Snackbar()
    {
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
        border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(PaddingProperty));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
        border.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
        Template = new ControlTemplate(typeof(Snackbar)) { VisualTree = border };

        Background = new SolidColorBrush(Color.FromRgb(0x32, 0x32, 0x32));
        Foreground = Brushes.White;
        Padding = new Thickness(16, 10, 16, 10);
        Margin = new Thickness(8);
        Visibility = Visibility.Collapsed;
        _timer.Tick += (_, _) =>
        {
            _timer.Stop();
            Visibility = Visibility.Collapsed;
            Content = null;
            ShowNext();
        };
    }

    public SnackbarMessageQueue? MessageQueue
    {
        get => (SnackbarMessageQueue?)GetValue(MessageQueueProperty);
        set => SetValue(MessageQueueProperty, value);
    }

    private void OnMessageQueueChanged(SnackbarMessageQueue? oldQueue, SnackbarMessageQueue? newQueue)
    {
        if (oldQueue is not null) oldQueue.MessageQueued -= OnMessageQueued;
        if (newQueue is not null) newQueue.MessageQueued += OnMessageQueued;
        ShowNext();
    }

    private void OnMessageQueued() => Dispatcher.BeginInvoke(ShowNext);

    private void ShowNext()
    {
        if (_timer.IsEnabled || MessageQueue is not { } queue || !queue.TryDequeue(out var content)) return;
        // Content is shown as it is, without the action button or slide animation of the package's
        // Snackbar.
        Content = content;
        Visibility = Visibility.Visible;
        _timer.Interval = queue.MessageDuration;
        _timer.Start();
    }
}
