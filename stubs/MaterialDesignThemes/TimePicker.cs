// Stand-in for MaterialDesignThemes.Wpf.TimePicker (package MaterialDesignThemes, not served
// here): a text box holding a time of day in the culture's short time form; a typed time is taken on Enter
// or when the box loses focus, keeping the date part of the previous value.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MaterialDesignThemes.Wpf;

/// <summary>Edits a time; <see cref="SelectedTime"/> holds it, <see cref="SelectedTimeChanged"/> reports changes.</summary>
public class TimePicker : TextBox
{
    public static readonly DependencyProperty SelectedTimeProperty = DependencyProperty.Register(
        nameof(SelectedTime), typeof(DateTime?), typeof(TimePicker),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectedTimeChanged));

    public static readonly RoutedEvent SelectedTimeChangedEvent = EventManager.RegisterRoutedEvent(
        nameof(SelectedTimeChanged), RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<DateTime?>), typeof(TimePicker));

    public DateTime? SelectedTime
    {
        get => (DateTime?)GetValue(SelectedTimeProperty);
        set => SetValue(SelectedTimeProperty, value);
    }

    public event RoutedPropertyChangedEventHandler<DateTime?> SelectedTimeChanged
    {
        add => AddHandler(SelectedTimeChangedEvent, value);
        remove => RemoveHandler(SelectedTimeChangedEvent, value);
    }

    private static void OnSelectedTimeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var picker = (TimePicker)d;
        picker.Text = picker.SelectedTime?.ToString("t", CultureInfo.CurrentCulture) ?? string.Empty;
        picker.RaiseEvent(new RoutedPropertyChangedEventArgs<DateTime?>(
            (DateTime?)e.OldValue, (DateTime?)e.NewValue, SelectedTimeChangedEvent));
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Key == Key.Enter) TakeTypedTime();
    }

    protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnLostKeyboardFocus(e);
        TakeTypedTime();
    }

    private void TakeTypedTime()
    {
        var text = Text.Trim();
        if (text.Length == 0)
        {
            SelectedTime = null;
            return;
        }
        if (DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.NoCurrentDateDefault, out var typed)
            || DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.NoCurrentDateDefault, out typed))
        {
            var date = (SelectedTime ?? DateTime.Today).Date;
            var time = date + typed.TimeOfDay;
            if (time != SelectedTime) SelectedTime = time;
            else Text = time.ToString("t", CultureInfo.CurrentCulture);
        }
        else
        {
            // Not a time: show the held value again.
            Text = SelectedTime?.ToString("t", CultureInfo.CurrentCulture) ?? string.Empty;
        }
    }
}
