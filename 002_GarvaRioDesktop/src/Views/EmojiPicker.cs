/*
 * Builds a pop-up emoji picker with a row of category tabs above a vertically scrolling grid of
 * emoji cells. Clicking a tab rebuilds the grid through Show. Clicking a cell passes that emoji to
 * the caller's insert callback and moves it to the front of a recent list shared by every picker
 * instance. Callers construct a picker and then open it with ShowAt against an anchor control.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace GarvaRio.Desktop.Views;

public sealed class EmojiPicker
{
    private readonly System.Action<string> _insert;
    private readonly Flyout _flyout;
    private readonly WrapPanel _grid = new() { Orientation = Orientation.Horizontal };
    private readonly StackPanel _tabs = new() { Orientation = Orientation.Horizontal, Spacing = 2 };

    // Curated offline set, categorized.
    private static readonly (string Name, string Icon, string Emojis)[] Categories =
    [
        ("Smileys", "😀", "😀 😃 😄 😁 😆 😅 🤣 😂 🙂 🙃 😉 😊 😇 🥰 😍 🤩 😘 😗 😚 😙 😋 😛 😜 🤪 😝 🤑 🤗 🤭 🤫 🤔 🤐 🤨 😐 😑 😶 😏 😒 🙄 😬 😌 😔 😪 🤤 😴 😷 🤒 🤕 🤢 🤮 🥵 🥶 😵 🤯 🤠 🥳 😎 🤓 🧐 😕 😟 🙁 😮 😯 😲 😳 🥺 😦 😧 😨 😰 😥 😢 😭 😱 😖 😣 😞 😓 😩 😫 🥱 😤 😡 😠 🤬 😈 👿 💀 💩 🤡 👻 👽 🤖"),
        ("People", "👍", "👋 🤚 🖐 ✋ 🖖 👌 🤌 🤏 ✌️ 🤞 🤟 🤘 🤙 👈 👉 👆 👇 ☝️ 👍 👎 ✊ 👊 🤛 🤜 👏 🙌 👐 🤲 🤝 🙏 ✍️ 💅 💪 🧠 👀 👁 👄 👶 🧒 👦 👧 🧑 👨 👩 🧓 👴 👵 🙋 🙇 🤦 🤷 💁 🙆 🙅 🧑‍💻 👨‍💼 👩‍💼 🧑‍🏫 👨‍⚕️ 👩‍⚕️ 👮 💂 🕵️ 👷 🤴 👸 🧑‍🤝‍🧑 👪"),
        ("Hearts", "❤️", "❤️ 🧡 💛 💚 💙 💜 🖤 🤍 🤎 💔 ❣️ 💕 💞 💓 💗 💖 💘 💝 💟 ♥️ 💯 💢 💥 💫 💦 💨 🕳 💬 💭 💤"),
        ("Animals", "🐶", "🐶 🐱 🐭 🐹 🐰 🦊 🐻 🐼 🐨 🐯 🦁 🐮 🐷 🐸 🐵 🙈 🙉 🙊 🐔 🐧 🐦 🐤 🦆 🦅 🦉 🐴 🦄 🐝 🦋 🐌 🐞 🐢 🐍 🐙 🐬 🐳 🐟 🐘 🐪 🦒 🐄 🐕 🐈 🌸 🌹 🌺 🌻 🌼 🌷 🌱 🌳 🌴 🍀 🍁 🌈 ☀️ 🌙 ⭐ ⚡ 🔥 ❄️ 🌊"),
        ("Food", "🍕", "🍏 🍎 🍐 🍊 🍋 🍌 🍉 🍇 🍓 🍒 🍑 🥭 🍍 🥥 🥝 🍅 🥑 🌽 🌶 🥕 🥔 🍞 🧀 🥚 🍳 🥞 🍔 🍟 🍕 🌭 🥪 🌮 🌯 🍛 🍜 🍝 🍣 🍱 🥟 🍦 🍰 🎂 🍫 🍬 🍭 🍩 🍪 ☕ 🍵 🥤 🍺 🍻 🥂 🍷"),
        ("Activities", "🎉", "🎉 🎊 🎈 🎁 🎀 🎂 🏆 🥇 🥈 🥉 🏅 ⚽ 🏀 🏏 🏈 ⚾ 🎾 🏐 🏓 🏸 🥊 🎯 🎮 🎲 🧩 🎨 🎬 🎤 🎧 🎵 🎶 🎹 🥁 🎸 🪔 🎆 🎇 ✨"),
        ("Travel", "✈️", "🚗 🚕 🚙 🚌 🚎 🏎 🚓 🚑 🚒 🚚 🛵 🏍 🚲 🛺 🚆 🚇 🚊 ✈️ 🛫 🛬 🚀 🛰 🚢 ⛵ 🏠 🏡 🏢 🏬 🏥 🏦 🏨 🏫 🏛 🕌 🛕 ⛪ 🗽 🗼 🏰 🌍 🌏 🗺 🏖 🏝 ⛰ 🏔"),
        ("Objects", "💡", "⌚ 📱 💻 ⌨️ 🖥 🖨 🖱 💾 💿 📷 📹 🎥 📞 ☎️ 📺 📻 ⏰ ⏳ 🔋 🔌 💡 🔦 🕯 💰 💵 💳 💎 ⚖️ 🔧 🔨 🛠 ⚙️ 🔒 🔓 🔑 🗝 📦 📫 📬 📝 📄 📃 📑 📊 📈 📉 📅 📆 📌 📍 📎 🖇 ✂️ 🗂 📁 📂 🗑 📚 📖 🔖 ✏️ 🖊 🖋 🔍"),
        ("Symbols", "✅", "✅ ☑️ ✔️ ❌ ❎ ➕ ➖ ➗ ✖️ ❓ ❔ ❗ ❕ ‼️ ⁉️ ⚠️ 🚫 ⛔ 🔴 🟠 🟡 🟢 🔵 🟣 ⚫ ⚪ 🟥 🟩 🟦 ⬆️ ⬇️ ⬅️ ➡️ ↩️ ↪️ 🔄 🔁 ▶️ ⏸ ⏹ ⏺ ⏭ ⏮ 🔔 🔕 📣 📢 ℹ️ 🆗 🆕 🆒 🆓 🔟 #️⃣ *️⃣ ©️ ®️ ™️ 💲 🇮🇳"),
    ];

    /// <summary>
    /// Static, so every picker shares it. It holds the most recent pick first and is capped at 32
    /// entries by Insert.
    /// </summary>
    private static readonly List<string> Recent = [];

    public EmojiPicker(Action<string> insert)
    {
        _insert = insert;
        // Turning off horizontal scrolling gives the wrap panel a fixed width, so cells wrap into
        // rows. With the 352-wide panel, about nine 38-pixel cells fit per row (9 × 38 = 342), and
        // the 260 height scrolls vertically.
        var scroll = new ScrollViewer { Height = 260, Content = _grid, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        var panel = new DockPanel { Width = 352 };
        DockPanel.SetDock(_tabs, Dock.Top);
        // The bottom-only border draws a divider under the tabs. The scroll viewer, added last,
        // fills the rest of the dock panel.
        panel.Children.Add(new Border { BorderBrush = ThemeExtensions.Brush("DividerBrush"), BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(6, 4), Child = _tabs, [DockPanel.DockProperty] = Dock.Top });
        panel.Children.Add(scroll);
        _flyout = new Flyout { Placement = PlacementMode.TopEdgeAlignedLeft, ShowMode = FlyoutShowMode.Transient };
        _flyout.Content = new Border { Background = ThemeExtensions.Brush("SurfaceBrush"), CornerRadius = new CornerRadius(10), BorderBrush = ThemeExtensions.Brush("DividerBrush"), BorderThickness = new Thickness(1), BoxShadow = BoxShadows.Parse("0 4 16 0 #33000000"), Child = panel };
        _flyout.FlyoutPresenterClasses.Add("wpfMenu");

        // The list size is checked only here, so a picker built before any pick has no Recent tab.
        // Once the tab exists, its lambda shows the live list each time it is clicked.
        if (Recent.Count > 0) AddTab("Recent", "🕘", () => Show(Recent));
        foreach (var (name, icon, set) in Categories)
        {
            var list = set.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            AddTab(name, icon, () => Show(list));
        }
        // The grid opens on recent picks if there are any, and otherwise on the first category.
        Show(Recent.Count > 0 ? Recent : Categories[0].Emojis.Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    private void AddTab(string name, string icon, Action show)
    {
        var tab = new Border
        {
            Width = 34, Height = 30, CornerRadius = new CornerRadius(6), Background = Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = new TextBlock { Text = icon, FontSize = 16, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
        };
        ToolTip.SetTip(tab, name);
        tab.PointerEntered += (_, _) => tab.Background = ThemeExtensions.Brush("HoverBackgroundBrush");
        tab.PointerExited += (_, _) => tab.Background = Brushes.Transparent;
        // Marking the release handled keeps parent handlers from also acting on the tab click.
        tab.PointerReleased += (_, e) => { e.Handled = true; show(); };
        _tabs.Children.Add(tab);
    }

    private void Show(IEnumerable<string> emojis)
    {
        // Clearing first makes each call replace the grid rather than append to it.
        _grid.Children.Clear();
        foreach (var emoji in emojis.ToList())
        {
            var cell = new Border
            {
                Width = 38, Height = 38, CornerRadius = new CornerRadius(8), Background = Brushes.Transparent,
                Cursor = new Cursor(StandardCursorType.Hand),
                Child = new TextBlock { Text = emoji, FontSize = 22, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
            };
            cell.PointerEntered += (_, _) => cell.Background = ThemeExtensions.Brush("HoverBackgroundBrush");
            cell.PointerExited += (_, _) => cell.Background = Brushes.Transparent;
            // Each iteration has its own emoji variable, so every cell inserts its own emoji.
            cell.PointerReleased += (_, e) => { e.Handled = true; Insert(emoji); };
            _grid.Children.Add(cell);
        }
    }

    /// <summary>
    /// Worked example: with Recent [a, b, c], inserting b removes it and then puts it first, giving
    /// [b, a, c], so duplicates never build up. The open grid is not rebuilt, so a shown Recent
    /// view updates only when Show runs again.
    /// </summary>
    private void Insert(string emoji)
    {
        _insert(emoji);
        Recent.Remove(emoji);
        Recent.Insert(0, emoji);
        // A call adds at most one item, so dropping the single oldest entry keeps the list at 32.
        if (Recent.Count > 32) Recent.RemoveAt(Recent.Count - 1);
    }

    public void ShowAt(Control anchor) => _flyout.ShowAt(anchor);
}
