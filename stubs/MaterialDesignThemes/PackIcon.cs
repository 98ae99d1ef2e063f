// Stand-in for MaterialDesignThemes.Wpf.PackIcon (package MaterialDesignThemes, not served here): draws
// its Kind's glyph from PackIconData, scaled to its size, in its Foreground.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MaterialDesignThemes.Wpf;

/// <summary>A vector icon chosen by <see cref="Kind"/>; 16x16 unless sized.</summary>
public class PackIcon : Control
{
    public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
        nameof(Kind), typeof(PackIconKind), typeof(PackIcon),
        new FrameworkPropertyMetadata(default(PackIconKind), FrameworkPropertyMetadataOptions.AffectsRender));

    static PackIcon()
    {
        ForegroundProperty.OverrideMetadata(typeof(PackIcon), new FrameworkPropertyMetadata(
            SystemColors.ControlTextBrush, FrameworkPropertyMetadataOptions.Inherits | FrameworkPropertyMetadataOptions.AffectsRender));
    }

    public PackIconKind Kind
    {
        get => (PackIconKind)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    protected override Size MeasureOverride(Size constraint) => new(16, 16);

    protected override Size ArrangeOverride(Size arrangeBounds) => arrangeBounds;

    protected override void OnRender(DrawingContext drawingContext)
    {
        // A kind without path data draws nothing here; the package has a glyph for every kind.
        if (!PackIconData.Paths.TryGetValue(Kind, out var data) || ActualWidth <= 0 || ActualHeight <= 0) return;
        var geometry = Geometry.Parse(data).Clone();
        var scale = Math.Min(ActualWidth, ActualHeight) / 24.0;
        geometry.Transform = new MatrixTransform(scale, 0, 0, scale,
            (ActualWidth - 24 * scale) / 2, (ActualHeight - 24 * scale) / 2);
        drawingContext.DrawGeometry(Foreground, null, geometry);
    }
}
