/*
 * Builds in code, not markup, the row shown for each shared file: a stretched, left-aligned button
 * holding an icon and the file name. AttachmentTemplate calls BuildAttachmentButton once per list
 * item, and each row's bindings resolve against that item's chat message.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Markup.Xaml.MarkupExtensions;
using GarvaRio.Core;
using GarvaRio.Core.ViewModels;
using Serilog;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Layout;
using System;
using Material.Icons.Avalonia;

namespace GarvaRio.Desktop.Views;

public partial class MainWindow : Window
{
    /// <summary>The shared-files list's item template: <see cref="BuildAttachmentButton"/> per file.</summary>
    public static IDataTemplate AttachmentTemplate { get; } =
        new FuncDataTemplate<Telnotor.Common.Models.ChatMessage>((_, _) => BuildAttachmentButton());

    private static Control BuildAttachmentButton()
    {
        var button = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(6, 4, 6, 4)
        };
        button.Classes.Add("attachment");
        ToolTip.SetTip(button, "Go to message");

        // The command lives on the window's view model; the attachment itself is the parameter.
        button.Bind(Button.CommandProperty, new Binding($"{nameof(DataContext)}.ChatVm.GoToMessageCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(Window)
            }
        });
        // A Binding with no path yields the data context itself, the whole message.
        button.Bind(Button.CommandParameterProperty, new Binding());

        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };
        button.Content = panel;

        var icon = new MaterialIcon
        {
            Width = 18,
            Height = 18
        };
        // Conv.AttachmentIcon maps the message's IsAudio value to the icon kind.
        icon.Bind(MaterialIcon.KindProperty, new Binding("IsAudio")
        {
            Converter = Conv.AttachmentIcon
        });
        // A dynamic resource keeps the colour following AccentTextBrush if that resource changes
        // later, such as on a theme switch.
        icon.Bind(MaterialIcon.ForegroundProperty, new DynamicResourceExtension("AccentTextBrush"));
        panel.Children.Add(icon);

        // With MaxWidth 240, long names are cut with an ellipsis instead of widening the row.
        var name = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 240,
            VerticalAlignment = VerticalAlignment.Center
        };
        name.Bind(TextBlock.TextProperty, new Binding("FileName"));
        panel.Children.Add(name);

        return button;
    }
}
