/*
 * Runs a dialog that collects a poll question, between two and twelve answer options and a
 * multiple-answer flag, then submits them through the chat view model. `_optionBoxes` holds the
 * option text boxes in order. `AddOption` and `RemoveOption` change that list and then call
 * `RenderOptions`, which rebuilds every visible row from it. `CreateAsync` trims the entries,
 * drops blank ones and validates them before the single submit call. On success the dialog closes;
 * on failure the form is unlocked again.
 */
namespace GarvaRio.Desktop.Views;

using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;
using GarvaRio.Core.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Services;
using System.Collections.Generic;
using System.Linq;

/// <summary>Dialog for creating a poll.</summary>
public sealed class CreatePollWindow : MeetingDialogWindow
{
    /// <summary>
    /// These bounds are enforced in several places. `AddOption` ignores requests past 12 and the
    /// add button is hidden at 12. `RemoveOption` ignores requests at 2 and every remove button is
    /// disabled at 2. `CreateAsync` checks the non-blank count against 2.
    /// </summary>
    private const int MinOptions = 2;
    private const int MaxOptions = 12;

    private readonly TextBox _questionBox;
    private readonly StackPanel _optionList;
    /// <summary>
    /// This list is the only record of option order, because `_optionList` is cleared and refilled
    /// from it on every render.
    /// </summary>
    private readonly List<TextBox> _optionBoxes;
    private readonly Button _addButton;
    private readonly CheckBox _multipleBox;
    private readonly TextBlock _status;
    private readonly Button _createButton;

    public CreatePollWindow()
        : base("Create poll", 440, 620)
    {
        _questionBox = new TextBox { PlaceholderText = "Ask a question", FontSize = 14, MaxLength = 300, Margin = new Thickness(0, 0, 0, 14) };

        // The option rows are rebuilt whenever one is added or removed; the boxes
        // themselves are kept separate so their text survives the rebuild.
        _optionList = new StackPanel { Spacing = 6 };
        _optionBoxes = new List<TextBox>();
        _multipleBox = new CheckBox { Content = "Allow multiple answers", Margin = new Thickness(0, 12, 0, 0) };
        _status = StatusLine();
        _createButton = PrimaryButton("Create");

        _addButton = new Button { Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Left }
            .WithControlTheme("MaterialFlatButton")
            .Themed(ForegroundProperty, "ThemePrimaryBrush");
        _addButton.Content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children =
            {
                new MaterialIcon { Kind = MaterialIconKind.Plus, Width = 16, Height = 16, VerticalAlignment = VerticalAlignment.Center },
                new TextBlock { Text = "Add option", Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center }
            }
        };
        _addButton.Click += (_, _) => AddOption(focus: true);

        _multipleBox.Themed(ForegroundProperty, "TextPrimaryBrush");

        _createButton.Click += async (_, _) => await CreateAsync();

        // A poll needs two options; start there rather than with one empty box.
        for (var i = 0; i < MinOptions; i++)
        {
            AddOption(focus: false);
        }

        var form = new StackPanel { Margin = new Thickness(0, 14, 0, 0) };
        form.Children.Add(Label("QUESTION"));
        form.Children.Add(_questionBox);
        form.Children.Add(Label("OPTIONS"));
        form.Children.Add(_optionList);
        form.Children.Add(_addButton);
        form.Children.Add(_multipleBox);
        form.Children.Add(_status);

        Content = Layout(Heading("Create poll"), new ScrollViewer { Content = form }, Footer(_createButton, 16));
        // The question box gets focus only once the window has opened.
        Opened += (_, _) => _questionBox.Focus();
    }

    internal static TextBlock Label(string text) =>
        new TextBlock { Text = text, FontSize = 11, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 0, 0, 4) }
            .Themed(TextBlock.ForegroundProperty, "TextSecondaryBrush");

    private void AddOption(bool focus)
    {
        // At the cap the call does nothing, so pressing Enter in the twelfth box neither adds a
        // row nor moves focus.
        if (_optionBoxes.Count >= MaxOptions)
        {
            return;
        }

        // This placeholder is provisional, because `RenderOptions` renumbers every box straight
        // after the add.
        var box = new TextBox { PlaceholderText = $"Option {_optionBoxes.Count + 1}", MaxLength = 100 };

        // Enter steps down into the option below, adding one when at the end.
        box.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Return)
            {
                return;
            }

            e.Handled = true;
            // The position is looked up on each key press rather than captured, because removals
            // shift boxes. For example, with three boxes, Enter at index 2 adds a fourth, while
            // Enter at index 0 focuses index 1.
            var index = _optionBoxes.IndexOf(box);
            if (index == _optionBoxes.Count - 1)
            {
                AddOption(focus: true);
            }
            else if (index >= 0)
            {
                _optionBoxes[index + 1].Focus();
            }
        };

        _optionBoxes.Add(box);
        // Rendering runs before `Focus` so that the new box is already in the panel when it is
        // focused.
        RenderOptions();

        if (focus)
        {
            box.Focus();
        }
    }

    private void RemoveOption(TextBox box)
    {
        // At two boxes removal is refused, which backs up the disabled remove buttons.
        if (_optionBoxes.Count <= MinOptions)
        {
            return;
        }

        _optionBoxes.Remove(box);
        RenderOptions();
    }

    private void RenderOptions()
    {
        // Clearing drops the old row grids, but each box is still a child of its old grid until it
        // is detached below.
        _optionList.Children.Clear();

        for (var i = 0; i < _optionBoxes.Count; i++)
        {
            var box = _optionBoxes[i];
            box.PlaceholderText = $"Option {i + 1}";

            // The box moves between rows when one is removed; detach it first.
            (box.Parent as Panel)?.Children.Remove(box);

            // The enabled state is recomputed on every render, so removing the third box disables
            // all remaining remove buttons at once.
            var remove = new Button
            {
                Width = 32,
                Height = 32,
                Padding = new Thickness(0),
                Margin = new Thickness(6, 0, 0, 0),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                IsEnabled = _optionBoxes.Count > MinOptions,
                Content = new MaterialIcon { Kind = MaterialIconKind.Close, Width = 16, Height = 16 }
            }.WithControlTheme("MaterialFlatButton").Themed(ForegroundProperty, "TextSecondaryBrush");
            ToolTip.SetTip(remove, "Remove option");
            // The handler captures the box, not its index, so it still removes the right row after
            // renumbering.
            remove.Click += (_, _) => RemoveOption(box);

            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            row.Children.Add(box);
            Grid.SetColumn(remove, 1);
            row.Children.Add(remove);

            _optionList.Children.Add(row);
        }

        _addButton.IsVisible = _optionBoxes.Count < MaxOptions;
    }

    private async Task CreateAsync()
    {
        var question = _questionBox.Text?.Trim() ?? string.Empty;
        // Blank boxes are skipped rather than rejected. For example, "Yes", "", "No" yields two
        // options and passes.
        var options = _optionBoxes.Select(b => b.Text?.Trim() ?? string.Empty).Where(t => t.Length > 0).ToList();

        if (question.Length == 0)
        {
            SetStatus(_status, "Type a question.", ErrorBrush);
            _questionBox.Focus();
            return;
        }

        if (options.Count < MinOptions)
        {
            SetStatus(_status, "Add at least two options.", ErrorBrush);
            return;
        }

        // Duplicates are compared ignoring case, so "Yes" and "yes" fail this check.
        if (options.Distinct(StringComparer.OrdinalIgnoreCase).Count() != options.Count)
        {
            SetStatus(_status, "Each option must be different.", ErrorBrush);
            return;
        }

        // The button stays disabled while the request is awaited, which blocks a second
        // submission.
        _createButton.IsEnabled = false;
        SetStatus(_status, "Creating the poll…", NeutralBrush);

        // The view model is resolved from the app's service container at submit time. An
        // indeterminate checkbox counts as single-answer.
        var ok = await Services.DesktopServices.Services.GetRequiredService<ChatViewModel>()
            .CreatePollAsync(question, options, _multipleBox.IsChecked ?? false);

        if (ok)
        {
            CloseWith(true);
        }
        else
        {
            // On a false result the button is re-enabled and the status line is reset with null
            // text.
            _createButton.IsEnabled = true;
            SetStatus(_status, null, NeutralBrush);
        }
    }
}
