using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using Telnotor.Common.Models;
using GarvaRio.Core.Interfaces;
using Serilog;

namespace GarvaRio.Core.ViewModels;

/// <summary>
/// A search box over the chat history.
///
/// One query in and a list of hits out, with a further page to be had
/// through <see cref="MoreCommand"/> rather than starting over.
/// </summary>
public partial class MessageSearchViewModel : ViewModelBase
{
    private readonly IChatService _chat;
    private readonly IDispatcherService _dispatcher;
    private DateTime? _nextBefore;
    public bool HasMore => _nextBefore != null;
    private string _lastQuery = string.Empty;
    private string _query = string.Empty;
    private bool _isBusy;
    private string? _status;

    public MessageSearchViewModel(IChatService chat, IDispatcherService dispatcher)
    {
        _chat = chat;
        _dispatcher = dispatcher;
        SearchCommand = new AsyncRelayCommand(() => RunAsync(fresh: true), () => !IsBusy);
        MoreCommand = new AsyncRelayCommand(() => RunAsync(fresh: false), () => !IsBusy && HasMore);
    }

    /// <summary>
    /// Set before the dialog opens, to scope the search to the conversation the
    /// user is reading; left unset, the search covers every chat they are in.
    /// </summary>
    public string? ConversationId { get; set; }

    public string Scope => ConversationId is null ? "Search messages in all chats" : "Search messages in this chat";

    public string Query
    {
        get => _query;
        set
        {
            _query = value ?? string.Empty;
            OnPropertyChanged(nameof(Query));
        }
    }

    public ObservableCollection<MessageSearchHit> Results { get; } = new();

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            _isBusy = value;
            OnPropertyChanged(nameof(IsBusy));
            SearchCommand.NotifyCanExecuteChanged();
            MoreCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Why the list is empty or why search could not run — shown in place of the
    /// results rather than as a modal, so the dialog stays open for another try.
    /// </summary>
    public string? Status
    {
        get => _status;
        private set
        {
            _status = value;
            OnPropertyChanged(nameof(Status));
            OnPropertyChanged(nameof(HasStatus));
        }
    }

    public bool HasStatus => !string.IsNullOrEmpty(Status);

    public IAsyncRelayCommand SearchCommand { get; }

    public IAsyncRelayCommand MoreCommand { get; }

    private async Task RunAsync(bool fresh)
    {
        // «More» reuses the query of the last fresh search, not the box, so paging continues the
        // same results even after the text has been edited.
        var query = fresh ? Query.Trim() : _lastQuery;
        // The length is checked after trimming, so " a " becomes "a" and is refused. Results and
        // the cursor are left untouched.
        if (query.Length < 2)
        {
            Status = "Type at least 2 characters.";
            return;
        }

        IsBusy = true;
        try
        {
            // A fresh search passes no cursor and gets the first page. «More» continues from the
            // NextBefore of the last page.
            MessageSearchPage? page = await _chat.SearchMessagesAsync(query, ConversationId, fresh ? null : _nextBefore);
            _dispatcher.Invoke(() =>
            {
                if (fresh)
                {
                    Results.Clear();
                    // The query is remembered only once an answer arrives, so a search that throws
                    // leaves «More» on the previous query.
                    _lastQuery = query;
                }

                if (page is null)
                {
                    // A null page means the server offers no search, so the cursor is cleared
                    // along with the list.
                    _nextBefore = null;
                    Status = "Search isn't available yet on your company's server.";
                    return;
                }

                foreach (MessageSearchHit hit in page.Hits)
                {
                    Results.Add(hit);
                }

                _nextBefore = page.NextBefore;
                // This counts everything loaded so far, not the last page: 20 loaded and then 15
                // more shows "35 results".
                Status = Results.Count == 0
                    ? "No messages found."
                    : Results.Count == 1 ? "1 result" : $"{Results.Count} results";
            });
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[Search] failed");
            Status = "Search didn't work. Check the connection and try again.";
        }
        finally
        {
            IsBusy = false;
            // «More» can run only when HasMore allows it, and the cursor may have just changed, so
            // both are raised again here.
            OnPropertyChanged(nameof(HasMore));
            MoreCommand.NotifyCanExecuteChanged();
        }
    }
}
