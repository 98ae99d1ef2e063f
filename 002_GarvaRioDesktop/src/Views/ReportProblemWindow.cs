using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GarvaRio.Core.ViewModels;

namespace GarvaRio.Desktop.Views;

/// <summary>
/// The Report-a-problem form over <see cref="ReportProblemViewModel"/>: type, title, description,
/// how often (problems only), logs and a screenshot, then Send. Once sent (or queued while offline)
/// it shows the ticket number with My reports, New report and Close.
/// </summary>
public sealed class ReportProblemWindow : Window
{
    private readonly ReportProblemViewModel _vm;
    private readonly TextBlock _heading = new() { FontSize = 18, FontWeight = FontWeight.SemiBold };
    private readonly ComboBox _type = new() { HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly TextBox _title = new() { MaxLength = ReportProblemViewModel.TitleMax };
    private readonly TextBlock _titleInfo = Small();
    private readonly TextBox _description = new() { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 140, MaxLength = ReportProblemViewModel.DescriptionMax };
    private readonly TextBlock _descriptionInfo = Small();
    private readonly ComboBox _frequency = new() { PlaceholderText = "How often does it happen?", HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly CheckBox _logs = new() { Content = "Attach app logs" };
    private readonly Button _screenshot = new();
    private readonly Button _removeScreenshot = new() { Content = "Remove" };
    private readonly TextBlock _screenshotText = Small();
    private readonly TextBlock _offline = Small();
    private readonly TextBlock _error = SupportUi.Error();
    private readonly TextBlock _warning = Small();
    private readonly Button _send = new() { Classes = { "accent" }, MinWidth = 90 };
    private readonly StackPanel _form = new() { Spacing = 8 };
    private readonly StackPanel _done = new() { Spacing = 10 };
    private readonly TextBlock _result = new() { TextWrapping = TextWrapping.Wrap };

    public ReportProblemWindow(ReportProblemViewModel vm)
    {
        _vm = vm;
        DataContext = vm;
        Title = "Report a problem";
        Width = 520;
        Height = 640;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        _type.ItemsSource = vm.Types;
        _frequency.ItemsSource = vm.Frequencies;
        _type.SelectionChanged += (_, _) => { if (_type.SelectedItem is SupportOption o) vm.SelectedType = o; };
        _frequency.SelectionChanged += (_, _) => vm.SelectedFrequency = _frequency.SelectedItem as SupportOption;
        _title.TextChanged += (_, _) => { if (_title.Text != vm.Title) vm.Title = _title.Text ?? string.Empty; };
        _description.TextChanged += (_, _) => { if (_description.Text != vm.Description) vm.Description = _description.Text ?? string.Empty; };
        _logs.IsCheckedChanged += (_, _) => vm.AttachLogs = _logs.IsChecked == true;
        _screenshot.Command = vm.AttachScreenshotCommand;
        _removeScreenshot.Command = vm.RemoveScreenshotCommand;
        _send.Command = vm.SendCommand;

        var screenshotRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { _screenshot, _removeScreenshot, _screenshotText } };
        _form.Children.Add(Label("Type"));
        _form.Children.Add(_type);
        _form.Children.Add(Label("Title"));
        _form.Children.Add(_title);
        _form.Children.Add(_titleInfo);
        _form.Children.Add(Label("Description"));
        _form.Children.Add(_description);
        _form.Children.Add(_descriptionInfo);
        _form.Children.Add(_frequency);
        _form.Children.Add(_logs);
        _form.Children.Add(Small(ReportProblemViewModel.PrivacyNote));
        _form.Children.Add(screenshotRow);
        _form.Children.Add(_offline);
        _form.Children.Add(_error);
        _form.Children.Add(_warning);
        _form.Children.Add(new StackPanel { HorizontalAlignment = HorizontalAlignment.Right, Children = { _send } });

        var myReports = new Button { Content = "My reports" };
        myReports.Click += (_, _) =>
        {
            // The owner is read before Close, so My reports opens over the same window.
            var owner = Owner as Window;
            Close();
            SupportUi.OpenMyReports(owner);
        };
        var newReport = new Button { Content = "New report", Command = vm.NewReportCommand };
        var close = new Button { Content = "Close", Command = vm.CloseCommand };
        _done.Children.Add(_result);
        _done.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { myReports, newReport, close } });

        Content = new ScrollViewer
        {
            Content = new StackPanel { Margin = new Thickness(24), Spacing = 12, Children = { _heading, _form, _done } },
        };

        vm.RequestClose += Close;
        vm.PropertyChanged += OnVmChanged;
        Closed += (_, _) =>
        {
            vm.RequestClose -= Close;
            vm.PropertyChanged -= OnVmChanged;
        };
        Refresh();
        Opened += (_, _) => _title.Focus();
    }

    private void OnVmChanged(object? sender, PropertyChangedEventArgs e) => Dispatcher.UIThread.Post(Refresh);

    /// <summary>Sets every control from the view model; text boxes only when they differ, so typing keeps the caret.</summary>
    private void Refresh()
    {
        _heading.Text = _vm.Heading;
        Title = _vm.Heading;
        _type.SelectedItem = _vm.SelectedType;
        _frequency.SelectedItem = _vm.SelectedFrequency;
        _frequency.IsVisible = _vm.IsProblem;
        _title.PlaceholderText = _vm.TitlePlaceholder;
        if (_title.Text != _vm.Title) _title.Text = _vm.Title;
        if (_description.Text != _vm.Description) _description.Text = _vm.Description;
        _titleInfo.Text = string.IsNullOrEmpty(_vm.TitleError) ? _vm.TitleCounter : _vm.TitleError;
        _descriptionInfo.Text = string.IsNullOrEmpty(_vm.DescriptionError) ? _vm.DescriptionCounter : _vm.DescriptionError;
        _logs.IsChecked = _vm.AttachLogs;
        _screenshot.Content = _vm.ScreenshotLabel;
        _screenshot.IsVisible = _vm.CanAttachScreenshot && !_vm.HasScreenshot;
        _removeScreenshot.IsVisible = _vm.HasScreenshot;
        _screenshotText.Text = _vm.ScreenshotText;
        _offline.Text = _vm.IsOffline ? _vm.OfflineText : string.Empty;
        _error.Text = _vm.ErrorText;
        _error.IsVisible = _vm.HasError;
        _warning.Text = _vm.WarningText;
        _warning.IsVisible = _vm.HasWarning;
        _send.Content = _vm.SendButtonText;
        _form.IsVisible = _vm.IsEditing;
        _form.IsEnabled = !_vm.IsSending;
        _done.IsVisible = _vm.IsDone;
        _result.Text = _vm.ResultText;
    }

    private static TextBlock Label(string text) =>
        new TextBlock { Text = text, FontSize = 12, FontWeight = FontWeight.SemiBold }.Themed(TextBlock.ForegroundProperty, "TextSecondaryBrush");

    private static TextBlock Small(string text = "") =>
        new TextBlock { Text = text, FontSize = 11, TextWrapping = TextWrapping.Wrap }.Themed(TextBlock.ForegroundProperty, "TextSecondaryBrush");
}
