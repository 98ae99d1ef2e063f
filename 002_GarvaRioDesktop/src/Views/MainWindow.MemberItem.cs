/*
 * Builds in code the visual for one member-list row: a profile button showing an avatar and the
 * member's name, and a remove button beside it. The template makes a fresh row per item and
 * ignores its arguments, so every binding reads from the data context that the list assigns to the
 * row. The avatar stacks an initials circle under a picture circle. Clicking the profile runs
 * OnMemberClick, and removing runs the window view model's command for that member.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;

namespace GarvaRio.Desktop.Views;

public partial class MainWindow : Window
{
    /// <summary>The member list's item template: <see cref="BuildMemberItem"/> per member.</summary>
    public IDataTemplate MemberItemTemplate => new FuncDataTemplate<Telnotor.Common.Models.ChatUser>((_, _) => BuildMemberItem());

    private Control BuildMemberItem()
    {
        var root = new Grid
        {
            Margin = new Thickness(0, 2, 0, 2),
        };
        // Columns are auto, star and auto, so the profile button can take all free width and the
        // remove button keeps its natural width on the right.
        root.ColumnDefinitions = new ColumnDefinitions
        {
            new ColumnDefinition(new GridLength(0, GridUnitType.Auto)),
            new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
            new ColumnDefinition(new GridLength(0, GridUnitType.Auto)),
        };

        // Profile entry: avatar and display name
        var profileButton = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(4),
        };
        root.Children.Add(profileButton);
        // Spanning columns 0 and 1 lets the profile button stretch across every column except the
        // one held by the remove button.
        Grid.SetColumnSpan(profileButton, 2);
        profileButton.Classes.Add("attachment");
        profileButton.Click += OnMemberClick;
        ToolTip.SetTip(profileButton, "View profile");

        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
        };
        profileButton.Content = content;

        var avatar = new Panel
        {
            Width = 32,
            Height = 32,
        };
        content.Children.Add(avatar);

        // Initials on a coloured circle
        var initialsCircle = new Border
        {
            Width = 32,
            Height = 32,
            CornerRadius = new CornerRadius(16),
        };
        avatar.Children.Add(initialsCircle);
        // The fill colour comes from the display name through a converter, so it depends only on
        // that name.
        initialsCircle.Bind(Border.BackgroundProperty, new Binding("DisplayName") { Converter = Conv.AvatarBrush });

        var initialsText = new TextBlock
        {
            Foreground = Brushes.White,
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        initialsCircle.Child = initialsText;
        initialsText.Bind(TextBlock.TextProperty, new Binding("DisplayName") { Converter = Conv.Initials });

        // Stored picture, shown only when the file exists
        var pictureCircle = new Border
        {
            Width = 32,
            Height = 32,
            CornerRadius = new CornerRadius(16),
            ClipToBounds = true,
        };
        // The picture circle is added after the initials, so it draws on top. When it is hidden
        // because the file is missing, the initials show through.
        avatar.Children.Add(pictureCircle);
        pictureCircle.Bind(Visual.IsVisibleProperty, new Binding("FullProfilePictureUrl") { Converter = Conv.LocalFileExists });

        var picture = new Image
        {
            Stretch = Stretch.UniformToFill,
        };
        pictureCircle.Child = picture;
        picture.Bind(Image.SourceProperty, new Binding("FullProfilePictureUrl") { Converter = Conv.LocalBitmap });

        var nameText = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 190,
        };
        content.Children.Add(nameText);
        nameText.Bind(TextBlock.TextProperty, new Binding("DisplayName"));

        // Remove button
        var removeButton = new Button
        {
            Padding = new Thickness(6),
            VerticalAlignment = VerticalAlignment.Center,
        };
        root.Children.Add(removeButton);
        Grid.SetColumn(removeButton, 2);
        removeButton.Classes.Add("attachment");
        ToolTip.SetTip(removeButton, "Remove");
        // The row's own data context is the member, so the command is looked up through the
        // ancestor Window's data context instead.
        removeButton.Bind(Button.CommandProperty, new Binding("DataContext.ChatVm.RemoveMemberCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) },
        });
        // A path-less binding passes the row's data context, the member itself, as the command
        // parameter.
        removeButton.Bind(Button.CommandParameterProperty, new Binding());

        removeButton.Content = new MaterialIcon
        {
            Kind = MaterialIconKind.Close,
            Width = 14,
            Height = 14,
            Opacity = 0.6,
        };

        return root;
    }
}
