using Telnotor.Common.Models;

namespace GarvaRio.Core.Interfaces;

public interface IDialogService
{
    void ShowMessage(string title, string message);
    void ShowError(string title, string error);
    bool AskQuestion(string title, string question);
    /// <summary>
    /// The argument order is message then title, the reverse of AskQuestion.
    /// </summary>
    bool AskConfirmation(string message, string title);
    Task<string> GetInputAsync(string title, string prompt, string defaultValue = "");
    /// <summary>
    /// The result is nullable, so callers must handle a missing time.
    /// </summary>
    Task<DateTime?> PickDateTimeAsync(string title, DateTime defaultTime);
    Task<bool> AskQuestionAsync(string title, string message);

    /// <summary>Opens the signature editor.</summary>
    void ShowSignatureEditor();

    /// <summary>Lets the user pick users from a list, optionally with an "add to history" choice.</summary>
    Task<(List<ChatUser> SelectedUsers, bool AddToHistory)> SelectUsersAsync(
        string title, IEnumerable<ChatUser> availableUsers, bool showHistoryOption = false);
}
