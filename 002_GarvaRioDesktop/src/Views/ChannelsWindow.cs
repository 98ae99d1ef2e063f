/*
 * Builds a code-only channel browser over a ChannelsViewModel, with a message line, a channel list
 * and a create form. The constructor subscribes Render to the view model's Channels collection
 * changes and to four of its property changes, and Render rebuilds every row from the current
 * state. Loading starts only when the window opens, so the first Render call shows the empty state
 * until data arrives. The create button copies the form fields into the view model before running
 * its create command, so the command reads the current input.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;
using GarvaRio.Core.ViewModels;
using Telnotor.Common.enums;

namespace GarvaRio.Desktop.Views;

/// <summary>
/// Create a channel, and browse/join/leave the ones you can see.
/// </summary>
public sealed class ChannelsWindow : Window
{
    private readonly ChannelsViewModel _vm;
    private readonly StackPanel _list;
    private readonly TextBlock _message;
    private readonly StackPanel _create;

    public ChannelsWindow(ChannelsViewModel vm)
    {
        _vm = vm;

        Title  = "Channels — GarvaRio";
        Width  = 560;
        Height = 600;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        this[!BackgroundProperty] = new DynamicResourceExtension("SidebarBrush");

        _list    = new StackPanel();
        _message = ParityUi.Text("", size: 12);

        var name        = new TextBox { PlaceholderText = "Channel name, e.g. sales-team" };
        var description = new TextBox { PlaceholderText = "What it is for (optional)" };
        var announce    = new CheckBox { Content = "Announcement channel (only admins post)" };
        var createBtn   = new Button { Content = "Create channel", HorizontalAlignment = HorizontalAlignment.Left };
        // After the command runs, the form is cleared unless a message is showing while NewName
        // still holds text. In that case the typed input stays on screen for the user to correct.
        createBtn.Click += async (_, _) =>
        {
            vm.NewName = name.Text ?? "";
            vm.NewDescription = description.Text ?? "";
            vm.NewIsAnnouncement = announce.IsChecked == true;
            await vm.CreateCommand.ExecuteAsync(null);
            if (!vm.HasMessage || vm.NewName.Length == 0)
            {
                name.Text = ""; description.Text = ""; announce.IsChecked = false;
            }
        };

        _create = new StackPanel
        {
            Spacing = 6,
            IsVisible = false,
            Children =
            {
                ParityUi.Text("New channel", size: 13, bold: true),
                name, description, announce, createBtn,
            },
        };

        var body = new StackPanel
        {
            Spacing = 10,
            Margin = new Thickness(16),
            Children =
            {
                ParityUi.Text("Join a channel to see its messages in your chat list.",
                              size: 12, opacity: 0.7),
                _message, _list, _create,
            },
        };
        Content = new ScrollViewer { Content = body };

        // Any change to the collection redraws the whole list, not just the affected row.
        vm.Channels.CollectionChanged += (_, _) => Render();
        vm.PropertyChanged += (_, e) =>
        {
            // Only these four properties affect what Render draws, so changes to any other
            // property are ignored.
            if (e.PropertyName is nameof(ChannelsViewModel.Message)
                    or nameof(ChannelsViewModel.HasMessage)
                    or nameof(ChannelsViewModel.CanCreate)
                    or nameof(ChannelsViewModel.HasNone))
                Render();
        };
        // The task from LoadAsync is not awaited. Its results reach the window through the
        // collection and property handlers above.
        Opened += (_, _) => vm.LoadAsync();
        Render();
    }

    /// <summary>
    /// Clears and recreates every child control on each call. No state is kept between renders
    /// beyond the view model.
    /// </summary>
    private void Render()
    {
        _message.Text = _vm.Message ?? "";
        _message.IsVisible = _vm.HasMessage;
        _create.IsVisible = _vm.CanCreate;

        _list.Children.Clear();
        // The wording depends on CanCreate because the create form beneath the list is visible
        // only when CanCreate is true.
        if (_vm.Channels.Count == 0)
        {
            _list.Children.Add(ParityUi.Text(
                _vm.CanCreate ? "No channels yet. Create the first one below."
                              : "No channels yet.",
                size: 13, opacity: 0.7));
            return;
        }

        foreach (var ch in _vm.Channels)
        {
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };

            var text = new StackPanel { Spacing = 2 };
            text.Children.Add(ParityUi.Text(
                (ch.IsAnnouncement ? "📢 " : "# ") + ch.Name +
                (ch.IsCompanyChannel ? "  (whole company)" : ""),
                size: 14, bold: true));
            if (!string.IsNullOrWhiteSpace(ch.Description))
                text.Children.Add(ParityUi.Text(ch.Description, size: 12, opacity: 0.7));
            // Picks singular or plural by count, for example 1 gives "1 member" and 0 gives "0
            // members".
            text.Children.Add(ParityUi.Text(ch.MemberCount + (ch.MemberCount == 1 ? " member" : " members"),
                                            size: 11, opacity: 0.6));
            row.Children.Add(text);

            // There are three cases. A company channel the user is in gets plain text and no Leave
            // link. Any other channel the user is in gets a Leave link in the danger style. A
            // channel the user is not in, including a company channel, gets Join.
            Control action = ch.IsCompanyChannel && ch.IsMember
                ? ParityUi.Text("Everyone is in it", size: 12, opacity: 0.6)
                : ch.IsMember
                    ? ParityUi.Link("Leave", () => _vm.LeaveCommand.ExecuteAsync(ch), WpfMenu.Danger)
                    : ParityUi.Link("Join", () => _vm.JoinCommand.ExecuteAsync(ch), null);
            action.VerticalAlignment = VerticalAlignment.Center;
            // Column 1 is the Auto column, so the action sits at the right and the text takes the
            // remaining width.
            Grid.SetColumn(action, 1);
            row.Children.Add(action);

            _list.Children.Add(ParityUi.Row(row));
        }
    }
}
