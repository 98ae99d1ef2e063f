using System.Windows;
using System.Windows.Input;
using GarvaRio.Core.ViewModels;
using Telnotor.Common.Models;

namespace GarvaRio.WPF.Views;

/// <summary>
/// "In this chat" - find a past message in the current conversation and jump to
/// where it lives in the chat.
/// </summary>
public partial class MessageSearchWindow : Window
{
    private readonly ChatViewModel _chat;

    public MessageSearchWindow(MessageSearchViewModel search, ChatViewModel chat)
    {
        InitializeComponent();
        DataContext = search;
        _chat = chat;

        // Land ready to use: focus + select-all in the query.
        Loaded += (_, _) =>
        {
            QueryBox.Focus();
            QueryBox.SelectAll();
        };
    }

    private async void Result_Open(object sender, MouseButtonEventArgs e)
    {
        await OpenSelectedAsync();
    }

    private async void Result_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Marking the key as handled stops Enter from going on to other handlers while the
            // result opens.
            e.Handled = true;
            await OpenSelectedAsync();
        }
    }

    private async Task OpenSelectedAsync()
    {
        if (ResultsList.SelectedItem is not MessageSearchHit hit)
            return;

        // Bring the main chat window forward first, so the result does not
        // land behind other windows.
        Owner?.Activate();
        await _chat.OpenSearchResultAsync(hit);
    }
}
