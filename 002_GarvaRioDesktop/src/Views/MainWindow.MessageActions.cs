/*
 * Turns message actions into work on the chat view model's commands (react, reply, forward, edit)
 * while keeping window-only effects here: composer focus, clipboard copying and the profile
 * dialog.
 */
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using GarvaRio.Core.ViewModels;
using Telnotor.Common.Models;

namespace GarvaRio.Desktop.Views;

public partial class MainWindow : Window
{
    private static void ReactToMessage(ChatViewModel chat, ChatMessage message, string emoji)
    {
        var args = new ReactionCommandArgs(message, emoji);
        // A reaction that the command refuses is dropped without notice.
        if (chat.ReactCommand.CanExecute(args))
        {
            chat.ReactCommand.Execute(args);
        }
    }

    private void ReplyToMessage(ChatViewModel chat, ChatMessage message)
    {
        chat.ReplyCommand.Execute(message);
        // Focus moves only after the reply target is set, so typing continues at the composer's
        // end.
        Composer.FocusEnd();
    }

    private static void ForwardMessage(ChatViewModel chat, ChatMessage message)
    {
        // The returned task is discarded, so this returns before forwarding finishes.
        _ = chat.ForwardCommand.ExecuteAsync(message);
    }

    private void CopyTextToClipboard(string text)
    {
        var clipboard = Clipboard;
        // Copying is silently skipped when the window has no clipboard.
        if (clipboard == null)
        {
            return;
        }

        _ = clipboard.SetTextAsync(text);
    }

    private static void EditMessage(ChatViewModel chat, ChatMessage message)
    {
        chat.EditCommand.Execute(message);
    }

    private void ShowProfile(ChatUser user)
    {
        // The dialog is owned by this window, and its result is not awaited.
        _ = new ProfileWindow(user).ShowDialog(this);
    }
}
