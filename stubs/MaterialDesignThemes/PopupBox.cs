// Stand-in for MaterialDesignThemes.Wpf.PopupBox (package MaterialDesignThemes, not served here): a
// toggle button showing ToggleContent that opens its Content in a popup below it and raises Opened.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace MaterialDesignThemes.Wpf;

/// <summary>A button that opens its content in a popup.</summary>
public class PopupBox : ContentControl
{
    public static readonly DependencyProperty ToggleContentProperty = DependencyProperty.Register(
        nameof(ToggleContent), typeof(object), typeof(PopupBox), new PropertyMetadata("..."));

    public static readonly DependencyProperty IsPopupOpenProperty = DependencyProperty.Register(
        nameof(IsPopupOpen), typeof(bool), typeof(PopupBox),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
            (d, e) =>
            {
                if ((bool)e.NewValue) ((PopupBox)d).RaiseEvent(new RoutedEventArgs(OpenedEvent));
            }));

    public static readonly RoutedEvent OpenedEvent = EventManager.RegisterRoutedEvent(
        nameof(Opened), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(PopupBox));

    public PopupBox()
    {
        var isOpen = new Binding(nameof(IsPopupOpen)) { RelativeSource = RelativeSource.TemplatedParent, Mode = BindingMode.TwoWay };

        var toggle = new FrameworkElementFactory(typeof(ToggleButton));
        toggle.SetValue(ContentControl.ContentProperty, new TemplateBindingExtension(ToggleContentProperty));
        toggle.SetBinding(ToggleButton.IsCheckedProperty, isOpen);

        var panel = new FrameworkElementFactory(typeof(Border));
        panel.SetResourceReference(Border.BackgroundProperty, "MaterialDesignPaper");
        panel.SetValue(Border.BorderBrushProperty, SystemColors.ActiveBorderBrush);
        panel.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        panel.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));

        var popup = new FrameworkElementFactory(typeof(Popup));
        popup.SetBinding(Popup.IsOpenProperty, isOpen);
        // A click outside closes the popup, but a button clicked inside it does not. The package
        // closes on such a click unless StaysOpen is set.
        popup.SetValue(Popup.StaysOpenProperty, false);
        popup.SetValue(Popup.PlacementProperty, PlacementMode.Bottom);
        popup.AppendChild(panel);

        var root = new FrameworkElementFactory(typeof(Grid));
        root.AppendChild(toggle);
        root.AppendChild(popup);
        Template = new ControlTemplate(typeof(PopupBox)) { VisualTree = root };
    }

    public object ToggleContent
    {
        get => GetValue(ToggleContentProperty);
        set => SetValue(ToggleContentProperty, value);
    }

    public bool IsPopupOpen
    {
        get => (bool)GetValue(IsPopupOpenProperty);
        set => SetValue(IsPopupOpenProperty, value);
    }

    public event RoutedEventHandler Opened
    {
        add => AddHandler(OpenedEvent, value);
        remove => RemoveHandler(OpenedEvent, value);
    }
}
