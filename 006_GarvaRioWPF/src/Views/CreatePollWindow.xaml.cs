using GarvaRio.Core.ViewModels;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GarvaRio.WPF.Views;

/// <summary>
/// Builds a question with two to twelve answers and posts it to the conversation with
/// <c>ChatViewModel.CreatePollAsync</c>.
/// </summary>
public partial class CreatePollWindow : Window
{
    /// <summary>
    /// The add button hides at the maximum and remove buttons hide at the minimum, so the row count
    /// stays within these bounds.
    /// </summary>
    public const int MinOptions = 2;
    public const int MaxOptions = 12;

    private readonly ChatViewModel? _vm;

    /// <summary>
    /// Hint is renumbered whenever rows change; Text is bound to the row's input box.
    /// </summary>
    public sealed class OptionRow
    {
        public string Text { get; set; } = string.Empty;
        public string Hint { get; set; } = "Option";
    }

    private readonly ObservableCollection<OptionRow> _options = new();

    public CreatePollWindow(ChatViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        OptionList.ItemsSource = _options;
        // A poll starts from the two blanks a poll needs rather than an empty checklist,
        // so the window opens ready to be typed into.
        for (var i = 0; i < MinOptions; i++) AddRow();
        Loaded += (_, _) => QuestionBox.Focus();
    }

    /// <summary>
    /// One window-level value shared by every row's remove button, so all of them appear or hide
    /// together.
    /// </summary>
    public Visibility CanRemoveVisibility
    {
        get => (Visibility)GetValue(CanRemoveVisibilityProperty);
        set => SetValue(CanRemoveVisibilityProperty, value);
    }
    public static readonly DependencyProperty CanRemoveVisibilityProperty =
        DependencyProperty.Register(nameof(CanRemoveVisibility), typeof(Visibility),
            typeof(CreatePollWindow), new PropertyMetadata(Visibility.Collapsed));

    private void AddRow()
    {
        _options.Add(new OptionRow());
        RefreshRows();
    }

    private void RefreshRows()
    {
        for (var i = 0; i < _options.Count; i++) _options[i].Hint = $"Option {i + 1}";
        // OptionRow has no change notification, so the list is refreshed to show renumbered hints.
        OptionList.Items.Refresh();
        CanRemoveVisibility = _options.Count > MinOptions ? Visibility.Visible : Visibility.Collapsed;
        AddOptionButton.Visibility = _options.Count < MaxOptions ? Visibility.Visible : Visibility.Collapsed;
    }

    private void AddOption_Click(object sender, RoutedEventArgs e)
    {
        // Guards against a click that lands before the button's visibility has been updated.
        if (_options.Count >= MaxOptions) return;
        AddRow();
    }

    private void RemoveOption_Click(object sender, RoutedEventArgs e)
    {
        // The row to drop comes from the clicked button's data context, and the minimum is
        // enforced here as well as by hiding the button.
        if (sender is not FrameworkElement { DataContext: OptionRow row } || _options.Count <= MinOptions) return;
        _options.Remove(row);
        RefreshRows();
    }

    private async void CreateButton_Click(object sender, RoutedEventArgs e)
    {
        var question = QuestionBox.Text?.Trim() ?? string.Empty;
        // Blank rows are dropped, so three rows with one left empty count as two options.
        var options = _options.Select(o => o.Text.Trim()).Where(t => t.Length > 0).ToList();

        if (question.Length == 0)
        {
            StatusText.Text = "Type the question you want to ask.";
            return;
        }
        if (options.Count < MinOptions)
        {
            StatusText.Text = "Give the poll at least two options.";
            return;
        }
        // Two rows that read the same can't both be meant — and a poll is a fixed set of
        // distinct answers to pick between, not a list with repeats in it.
        if (options.Distinct(StringComparer.OrdinalIgnoreCase).Count() != options.Count)
        {
            StatusText.Text = "Two options are the same — make each one different.";
            return;
        }

        StatusText.Text = string.Empty;
        CreateButton.IsEnabled = false;
        try
        {
            if (await _vm!.CreatePollAsync(question, options, AllowMultipleToggle.IsChecked == true))
            {
                DialogResult = true;
                Close();
            }
        }
        finally
        {
            // On success the window has already closed, so the button is only re-enabled while it
            // is still loaded.
            if (IsLoaded) CreateButton.IsEnabled = true;
        }
    }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
}
