// Stand-in for MaterialDesignThemes.Wpf.HintAssist (package MaterialDesignThemes, not served here): the
// Hint attached property, drawn as grey placeholder text over an empty TextBox or ComboBox.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace MaterialDesignThemes.Wpf;

/// <summary>Placeholder text for input controls.</summary>
public static class HintAssist
{
    public static readonly DependencyProperty HintProperty = DependencyProperty.RegisterAttached(
        "Hint", typeof(object), typeof(HintAssist), new PropertyMetadata(null, OnHintChanged));

    public static object? GetHint(DependencyObject element) => element.GetValue(HintProperty);

    public static void SetHint(DependencyObject element, object? value) => element.SetValue(HintProperty, value);

    private static void OnHintChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not Control control || e.OldValue is not null) return;
        control.Loaded += (_, _) =>
        {
            // Loaded comes again each time the control re-enters the tree; one hint is enough.
            if (AdornerLayer.GetAdornerLayer(control) is not { } layer
                || layer.GetAdorners(control)?.OfType<HintAdorner>().Any() == true) return;
            var adorner = new HintAdorner(control);
            layer.Add(adorner);
            if (control is TextBox box) box.TextChanged += (_, _) => adorner.InvalidateVisual();
            if (control is ComboBox combo) combo.SelectionChanged += (_, _) => adorner.InvalidateVisual();
        };
    }

    /// <summary>Draws the hint while the control holds no text or selection.</summary>
    private sealed class HintAdorner : Adorner
    {
        private readonly Control _control;

        public HintAdorner(Control control) : base(control)
        {
            _control = control;
            IsHitTestVisible = false;
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            var empty = _control switch
            {
                TextBox box => box.Text.Length == 0,
                ComboBox combo => combo.SelectedItem is null && string.IsNullOrEmpty(combo.Text),
                _ => false
            };
            if (!empty || GetHint(_control)?.ToString() is not { Length: > 0 } hint) return;
            var text = new FormattedText(hint, CultureInfo.CurrentUICulture, _control.FlowDirection,
                new Typeface(_control.FontFamily, _control.FontStyle, _control.FontWeight, _control.FontStretch),
                _control.FontSize, Brushes.Gray, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            drawingContext.DrawText(text, new Point(_control.Padding.Left + 4,
                Math.Max(0, (_control.ActualHeight - text.Height) / 2)));
        }
    }
}
