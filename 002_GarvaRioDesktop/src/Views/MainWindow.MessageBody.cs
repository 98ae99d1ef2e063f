/*
 * Builds, in code, the visual tree for one chat message and binds every part to that message's
 * properties by name. The same tree serves every kind of message: each section's visibility is
 * bound to a flag such as IsDeleted, IsImage, IsAudio or IsCollapsed, and only the matching parts
 * show. Buttons reach commands on the window's DataContext.ChatVm through WindowCommand, and pass
 * the message itself as the parameter. Reaction chips do the same but pass their ReactionGroup.
 * MessageBodyTemplate calls BuildMessageBody once for each displayed message, so no controls are
 * shared between messages.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Telnotor.Common.Models;
using Material.Icons.Avalonia;
using GarvaRio.Desktop.Ui;

namespace GarvaRio.Desktop.Views;

public partial class MainWindow : Window
{
    /// <summary>Builds the body of a chat message: deleted notice, reply
    /// quote, attachments, voice player, cards, text, edited mark, read
    /// ticks and reactions.</summary>
    private static Control BuildMessageBody()
    {
        // The root holds three children: the deleted notice, the content panel and the reactions
        // row. The first two are mutually exclusive through IsDeleted and its negation.
        var root = new StackPanel { Spacing = 6 };

        var deletedText = new TextBlock
        {
            Text = "This message was deleted",
            FontStyle = FontStyle.Italic,
            Opacity = 0.6,
            FontSize = 13
        };
        deletedText.Bind(Visual.IsVisibleProperty, new Binding("IsDeleted"));
        root.Children.Add(deletedText);

        var content = new StackPanel { Spacing = 6 };
        // The "!" prefix negates the bound boolean, so a deleted message shows only the notice and
        // never its old content.
        content.Bind(Visual.IsVisibleProperty, new Binding("!IsDeleted"));
        root.Children.Add(content);

        // Reply quote
        var replyBorder = new Border
        {
            BorderThickness = new Thickness(3, 0, 0, 0),
            Background = new ImmutableSolidColorBrush(0x14000000),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(8, 4, 8, 4)
        };
        // GetResourceObservable keeps the accent border following theme resource changes instead
        // of taking the brush once at build time.
        replyBorder.Bind(Border.BorderBrushProperty, replyBorder.GetResourceObservable("ThemePrimaryBrush"));
        // Visibility depends on ReplyToMessageId being set, not on ReplyToContentPreview. The quote
        // frame appears even when ReplyToContentPreview is null, with the text left to the converter.
        replyBorder.Bind(Visual.IsVisibleProperty, new Binding("ReplyToMessageId") { Converter = ObjectConverters.IsNotNull });
        var replyText = new TextBlock
        {
            FontSize = 12,
            Opacity = 0.8,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxLines = 2,
            TextWrapping = TextWrapping.Wrap
        };
        replyText.Bind(TextBlock.TextProperty, new Binding("ReplyToContentPreview") { Converter = Conv.ReplyPreview });
        replyBorder.Child = replyText;
        content.Children.Add(replyBorder);

        // Image attachment
        var imageButton = new Button { Padding = new Thickness(0) };
        imageButton.Classes.Add("attachment");
        imageButton.Bind(Visual.IsVisibleProperty, new Binding("IsImage"));
        // WindowCommand resolves the command from the enclosing Window's data context, because
        // this control's own data context is the message, not the view-model.
        imageButton.Bind(Button.CommandProperty, WindowCommand("OpenFileCommand"));
        // A Binding with no path binds the whole data context, so OpenFileCommand receives the
        // ChatMessage object.
        imageButton.Bind(Button.CommandParameterProperty, new Binding());
        var image = new Image
        {
            MaxWidth = 320,
            MaxHeight = 240,
            Stretch = Stretch.Uniform
        };
        // The image gets the whole message through the AttachmentImage.MessageProperty attached
        // property; no Source binding is set here.
        image.Bind(AttachmentImage.MessageProperty, new Binding());
        imageButton.Content = image;
        content.Children.Add(imageButton);

        // Voice message player
        var voiceGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Width = 260
        };
        voiceGrid.Bind(Visual.IsVisibleProperty, new Binding("IsAudio"));
        var playButton = new Button
        {
            Width = 36,
            Height = 36,
            CornerRadius = new CornerRadius(18),
            Padding = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        // The play button background follows the theme's primary brush, and the icon's foreground
        // uses OnPrimaryBrush to contrast with it.
        playButton.Bind(TemplatedControl.BackgroundProperty, playButton.GetResourceObservable("ThemePrimaryBrush"));
        ToolTip.SetTip(playButton, "Play voice message");
        playButton.Bind(Button.CommandProperty, WindowCommand("PlayAudioCommand"));
        playButton.Bind(Button.CommandParameterProperty, new Binding());
        var playIcon = new MaterialIcon { Width = 20, Height = 20 };
        // The icon switches between play and pause as IsPlaying changes, and the button runs
        // one command for both states.
        playIcon.Bind(MaterialIcon.KindProperty, new Binding("IsPlaying") { Converter = Conv.PlayPauseIcon });
        playIcon.Bind(TemplatedControl.ForegroundProperty, playIcon.GetResourceObservable("OnPrimaryBrush"));
        playButton.Content = playIcon;
        voiceGrid.Children.Add(playButton);
        var voiceProgress = new ProgressBar
        {
            Margin = new Thickness(10, 0, 4, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Height = 4,
            MinHeight = 4,
            Minimum = 0
        };
        // The progress bar sits in the star column, so it takes the space left after the fixed
        // 36-wide button within the 260 width.
        Grid.SetColumn(voiceProgress, 1);
        // The fill is AudioProgress over the range from 0 to AudioMaximum. For example, a maximum
        // of 30 and progress of 15 fills half the bar.
        voiceProgress.Bind(Avalonia.Controls.Primitives.RangeBase.MaximumProperty, new Binding("AudioMaximum"));
        voiceProgress.Bind(Avalonia.Controls.Primitives.RangeBase.ValueProperty, new Binding("AudioProgress"));
        voiceGrid.Children.Add(voiceProgress);
        content.Children.Add(voiceGrid);

        // File attachment
        var fileButton = new Button { Padding = new Thickness(10, 6, 10, 6) };
        fileButton.Classes.Add("attachment");
        // The file row runs the same OpenFileCommand as the image, with the message as the
        // parameter.
        fileButton.Bind(Button.CommandProperty, WindowCommand("OpenFileCommand"));
        fileButton.Bind(Button.CommandParameterProperty, new Binding());
        // On my own bubble the accent is the bubble's colour, so the icon and name take its text colour.
        fileButton.Bind(TemplatedControl.ForegroundProperty, new Binding("IsMe")
        {
            Converter = new FuncValueConverter<bool, IBrush>(mine => ThemeExtensions.Brush(mine ? "SentBubbleTextBrush" : "AccentTextBrush"))
        });
        // All three inputs must be true for the row to show. An audio message that also has a file
        // name shows only the voice player, and an image shows only the picture, so the attachment
        // is never shown twice.
        fileButton.Bind(Visual.IsVisibleProperty, new MultiBinding
        {
            Converter = BoolConverters.And,
            Bindings =
            {
                new Binding("AttachmentFileName") { Converter = StringConverters.IsNotNullOrEmpty },
                new Binding("!IsImage"),
                new Binding("!IsAudio")
            }
        });
        var filePanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var fileIcon = new MaterialIcon { Width = 22, Height = 22 };
        fileIcon.Bind(MaterialIcon.KindProperty, new Binding("IsAudio") { Converter = Conv.AttachmentIcon });
        filePanel.Children.Add(fileIcon);
        var fileName = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 360
        };
        fileName.Bind(TextBlock.TextProperty, new Binding("AttachmentFileName"));
        filePanel.Children.Add(fileName);
        fileButton.Content = filePanel;
        content.Children.Add(fileButton);

        // The three cards get no visibility binding here. They inherit the message as their data
        // context from this tree, and each card's own code decides whether it shows.
        content.Children.Add(new MeetingCard());
        content.Children.Add(new PollCard());
        content.Children.Add(new EventCard());

        // Message text
        var messageText = new SelectableTextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 14,
            ClipToBounds = true,
            // Without the text's own Copy menu, a right-click reaches the message menu (which copies too).
            ContextFlyout = null
        };
        // The text goes in through the RichTextView.ContentProperty attached property on this
        // block, not through its Text property.
        messageText.Bind(RichTextView.ContentProperty, new Binding("Content"));
        // A collapsed message gets a maximum height from the converter. ClipToBounds on this block
        // cuts off any text beyond that height instead of letting it overflow the bubble.
        messageText.Bind(Layoutable.MaxHeightProperty, new Binding("IsCollapsed") { Converter = Conv.CollapsedHeight });
        // Meeting invites, polls and events show their text on their own cards, so the plain text is
        // hidden for them. It is also hidden when the converter finds no text.
        messageText.Bind(Visual.IsVisibleProperty, new MultiBinding
        {
            Converter = BoolConverters.And,
            Bindings =
            {
                new Binding("Content") { Converter = Conv.HasText },
                new Binding("!IsMeetingInvite"),
                new Binding("!IsPoll"),
                new Binding("!IsEvent")
            }
        });
        content.Children.Add(messageText);

        var showMoreButton = new Button
        {
            Padding = new Thickness(0, 2, 0, 2),
            HorizontalAlignment = HorizontalAlignment.Left,
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            Opacity = 0.85,
            Content = "Show full message ▾"
        };
        showMoreButton.Classes.Add("attachment");
        // The two toggle buttons follow separate IsCollapsed and IsExpandedByUser flags. When neither
        // flag is set, as for short text, neither button shows.
        showMoreButton.Bind(Visual.IsVisibleProperty, new Binding("IsCollapsed"));
        // Both toggle buttons run ToggleFullMessageCommand with the message. Which one is visible
        // depends only on the flags the command's side sets.
        showMoreButton.Bind(Button.CommandProperty, WindowCommand("ToggleFullMessageCommand"));
        showMoreButton.Bind(Button.CommandParameterProperty, new Binding());
        content.Children.Add(showMoreButton);

        var showLessButton = new Button
        {
            Padding = new Thickness(0, 2, 0, 2),
            HorizontalAlignment = HorizontalAlignment.Left,
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            Opacity = 0.85,
            Content = "Show less ▴"
        };
        showLessButton.Classes.Add("attachment");
        // Binding to IsExpandedByUser, not to the negation of IsCollapsed, keeps "Show less"
        // hidden on short messages that were never collapsed.
        showLessButton.Bind(Visual.IsVisibleProperty, new Binding("IsExpandedByUser"));
        showLessButton.Bind(Button.CommandProperty, WindowCommand("ToggleFullMessageCommand"));
        showLessButton.Bind(Button.CommandParameterProperty, new Binding());
        content.Children.Add(showLessButton);

        // Edited mark and read ticks
        var statusPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        // The edited mark is independent of the sender, so it appears on anyone's edited message.
        var editedText = new TextBlock
        {
            Text = "(edited)",
            FontSize = 11,
            FontStyle = FontStyle.Italic,
            Opacity = 0.6
        };
        editedText.Bind(Visual.IsVisibleProperty, new Binding("IsEdited"));
        statusPanel.Children.Add(editedText);
        var readTicks = new TextBlock { FontSize = 11 };
        // The ticks show only on the user's own messages. Their text, colour and tooltip all come
        // from IsRead through three separate converters, so all three change together when IsRead
        // changes.
        readTicks.Bind(Visual.IsVisibleProperty, new Binding("IsMe"));
        readTicks.Bind(TextBlock.TextProperty, new Binding("IsRead") { Converter = Conv.ReadTicks });
        readTicks.Bind(TextBlock.ForegroundProperty, new Binding("IsRead") { Converter = Conv.ReadTickBrush });
        readTicks.Bind(ToolTip.TipProperty, new Binding("IsRead") { Converter = Conv.ReadTickTip });
        statusPanel.Children.Add(readTicks);
        content.Children.Add(statusPanel);

        // Reactions
        var reactions = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(BuildReactionsPanel),
            ItemTemplate = new FuncDataTemplate<ReactionGroup>((_, _) => BuildReactionChip())
        };
        reactions.Bind(ItemsControl.ItemsSourceProperty, new Binding("GroupedReactions"));
        // The reactions row lives in the root, not in the content panel, so it needs its own
        // negated IsDeleted binding to hide along with the content.
        reactions.Bind(Visual.IsVisibleProperty, new Binding("!IsDeleted"));
        root.Children.Add(reactions);

        return root;
    }

    /// <summary>The message list's body template: <see cref="BuildMessageBody"/> per message.</summary>
    public static IDataTemplate MessageBodyTemplate { get; } =
        new FuncDataTemplate<ChatMessage>((_, _) => BuildMessageBody());

    /// <summary>Reaction chips wrap under the message.</summary>
    private static Panel BuildReactionsPanel() => new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 0) };

    /// <summary>
    /// One reaction: the emoji and how many chose it, outlined in the primary colour when the user
    /// is among them. A click adds or takes back the user's own reaction.
    /// </summary>
    private static Control BuildReactionChip()
    {
        // MinHeight 0 lets the chip size to its small font and padding. The right and bottom
        // margins space chips apart when the wrap panel moves them onto new lines.
        var chip = new Button
        {
            Padding = new Thickness(6, 1, 6, 1),
            Margin = new Thickness(0, 0, 4, 4),
            MinHeight = 0,
            FontSize = 12,
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
        };
        chip.Bind(TemplatedControl.BackgroundProperty, chip.GetResourceObservable("SelectedBackgroundBrush"));
        // An unselected chip keeps its 1-pixel border but paints it transparent, so the chip does
        // not change size when the user adds or removes a reaction.
        chip.Bind(TemplatedControl.BorderBrushProperty, new Binding("ReactedByMe")
        {
            Converter = new FuncValueConverter<bool, IBrush>(mine => mine ? ThemeExtensions.Brush("ThemePrimaryBrush") : Brushes.Transparent)
        });
        // WindowCommand searches up from the chip to the window. The ReactionGroup is sent as the
        // parameter, so the command knows which emoji was clicked.
        chip.Bind(Button.CommandProperty, WindowCommand("ReactToChipCommand"));
        chip.Bind(Button.CommandParameterProperty, new Binding());
        var text = new TextBlock();
        // The two values are joined with a space. An Emoji of "👍" and a Count of 3 render as "👍
        // 3".
        text.Bind(TextBlock.TextProperty, new MultiBinding
        {
            StringFormat = "{0} {1}",
            Bindings = { new Binding("Emoji"), new Binding("Count") }
        });
        chip.Content = text;
        return chip;
    }

    /// <summary>Binds to a command on the current chat of the window's
    /// view-model.</summary>
    private static Binding WindowCommand(string commandName) =>
        new("DataContext.ChatVm." + commandName)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
        };
}
