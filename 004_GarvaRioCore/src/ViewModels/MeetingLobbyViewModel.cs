using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using Telnotor.Common.Models;
using GarvaRio.Core.Interfaces;
using Serilog;

namespace GarvaRio.Core.ViewModels;

/// <summary>
/// The «in the waiting room» list, for the person already in the meeting.
///
/// Guests are admitted and refused explicitly, one at a time (or «Admit
/// all»).
///
/// It refreshes on three clocks rather than one: on «this list changed»
/// (instant), on «the connection came back» (in case a change was missed
/// while it was down), and every 15 seconds while someone is actually
/// waiting. That last one is also the backstop if «this list changed» ever
/// goes quiet.
/// </summary>
public sealed class MeetingLobbyViewModel : ViewModelBase, IDisposable
{
    private readonly IChatService _chat;
    private readonly IDispatcherService _dispatcher;
    private readonly string _roomName;
    private readonly Timer _refreshWhileWaiting;
    private int _loading;
    private int _refreshAgain;
    private bool _disposed;
    private string? _error;

    public ObservableCollection<MeetingLobbyGuest> Waiting { get; } = [];

    public MeetingLobbyViewModel(IChatService chat, IDispatcherService dispatcher, string roomName)
    {
        _chat = chat;
        _dispatcher = dispatcher;
        _roomName = roomName;

        AdmitCommand = new AsyncRelayCommand<MeetingLobbyGuest>(g => DecideAsync(g, admit: true));
        DenyCommand = new AsyncRelayCommand<MeetingLobbyGuest>(g => DecideAsync(g, admit: false));
        AdmitAllCommand = new AsyncRelayCommand(AdmitAllAsync);

        _chat.MeetingLobbyChanged += OnLobbyChanged;
        _chat.Reconnected += OnReconnected;

        // Only while somebody is actually waiting. The callback re-checks on
        // every tick, and RefreshAsync itself does nothing once disposed.
        _refreshWhileWaiting = new Timer(_ =>
        {
            // The callback runs on a thread-pool thread, and RefreshAsync moves the list update
            // onto the dispatcher.
            if (HasWaiting)
            {
                // RefreshAsync logs and swallows its own failures, so the discarded task never
                // carries an exception out.
                _ = RefreshAsync();
            }
        }, null, TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(15));
    }

    public bool HasWaiting => Waiting.Count > 0;

    public bool HasSeveral => Waiting.Count > 1;

    /// <summary>
    /// One line for the top of the banner, so a single guest while you are
    /// mid-reply is not a whole list to scan past.
    /// </summary>
    public string Headline => Waiting.Count switch
    {
        0 => string.Empty,
        1 => $"{Waiting[0].Name} (guest) is waiting to join",
        var n => $"{n} guests are waiting to join"
    };

    /// <summary>
    /// Set when an admit/deny did not go through at all — not when it simply
    /// found the guest no longer waiting, which is «the list is stale», not an
    /// error anyone can act on.
    /// </summary>
    public string? Error
    {
        get => _error;
        private set
        {
            _error = value;
            OnPropertyChanged(nameof(Error));
            OnPropertyChanged(nameof(HasError));
        }
    }

    public bool HasError => !string.IsNullOrEmpty(_error);

    public IAsyncRelayCommand<MeetingLobbyGuest> AdmitCommand { get; }

    public IAsyncRelayCommand<MeetingLobbyGuest> DenyCommand { get; }

    public IAsyncRelayCommand AdmitAllCommand { get; }

    /// <summary>
    /// Adopts the server's list as the truth, rather than patching it up
    /// entry by entry, so it cannot drift out of step with the server.
    /// Keeps the guests you have already seen in the same order they first
    /// appeared, so the list does not reshuffle under your hand.
    /// </summary>
    public async Task RefreshAsync()
    {
        // Only one refresh runs at a time. A call that arrives while another is in flight returns
        // at once, but leaves a mark so the running refresh goes round once more when it ends.
        Interlocked.Exchange(ref _refreshAgain, 1);
        if (_disposed || Interlocked.Exchange(ref _loading, 1) == 1)
        {
            return;
        }

        try
        {
            Interlocked.Exchange(ref _refreshAgain, 0);
            // A null from the service counts as an empty lobby, so Apply removes everyone.
            var list = await _chat.GetMeetingLobbyAsync(_roomName) ?? [];
            // Apply changes the collection the view is bound to, so it runs on the dispatcher.
            await _dispatcher.InvokeAsync(() => Apply(list));
        }
        catch (Exception ex)
        {
            // The failure is logged and swallowed, and the list keeps its last contents until a
            // later refresh succeeds.
            Log.Warning("[Lobby] refresh failed for {Room}: {Type}", _roomName, ex.GetType().Name);
        }
        finally
        {
            // This is released in finally, so a failed fetch cannot block every refresh after it.
            Interlocked.Exchange(ref _loading, 0);
            if (Volatile.Read(ref _refreshAgain) == 1)
            {
                _ = RefreshAsync();
            }
        }
    }

    public void Apply(IReadOnlyList<MeetingLobbyGuest> list)
    {
        // Removed (admitted, denied, or gone) first, so a guest the server
        // still has is not removed and re-added in the same pass.
        foreach (var guest in Waiting.Where(w => list.All(g => g.RequestId != w.RequestId)).ToList())
        {
            // The entries to remove were copied with ToList first, because removing from Waiting
            // while enumerating it would throw.
            Waiting.Remove(guest);
        }

        // The filter is evaluated lazily against the growing list. If the server sends the same
        // request id twice, only the first copy is added.
        foreach (var guest in list.Where(g => Waiting.All(w => w.RequestId != g.RequestId)))
        {
            // A request id not seen before is simply a new entry, added at
            // the end.
            Waiting.Add(guest);
        }

        // These are computed from Waiting.Count and raise nothing themselves, so every pass
        // announces them.
        OnPropertyChanged(nameof(HasWaiting));
        OnPropertyChanged(nameof(HasSeveral));
        OnPropertyChanged(nameof(Headline));
    }

    private async Task DecideAsync(MeetingLobbyGuest? guest, bool admit)
    {
        if (guest is null)
        {
            return;
        }

        Error = null;
        // A null result sets no error, and the refresh below still runs.
        LobbyDecisionResult? result = await SendDecisionAsync(guest, admit);
        if (result is not null && !result.Ok)
        {
            // «No longer waiting» is the benign, common case — the guest left,
            // or someone else decided first. Showing that as an error would
            // only make the banner cry wolf about harmless timing.
            var error = result.Error;
            // The match is on the message text, ignoring case. A failed result with a null error
            // also shows nothing.
            if (error is not null && !error.Contains("no longer waiting", StringComparison.OrdinalIgnoreCase))
            {
                Error = error;
            }
        }

        // Don't wait for the broadcast round trip — it may be delayed, or
        // lost entirely while the connection is mid-recovery.
        await RefreshAsync();
    }

    private async Task AdmitAllAsync()
    {
        // Decided one at a time, over a copy of the list as of the last
        // refresh. Individual answers are not reported here; the refresh
        // afterwards shows whoever is still waiting.
        foreach (var guest in Waiting.ToList())
        {
            // Each result is ignored. A guest who already left simply stays off the refreshed
            // list.
            await SendDecisionAsync(guest, admit: true);
        }

        await RefreshAsync();
    }

    /// <summary>
    /// The server's answer, or null. A decision that cannot be sent at all (the connection is
    /// gone) is logged and shown in <see cref="Error"/> instead of escaping the command.
    /// </summary>
    private async Task<LobbyDecisionResult?> SendDecisionAsync(MeetingLobbyGuest guest, bool admit)
    {
        try
        {
            return await _chat.DecideMeetingGuestAsync(_roomName, guest.RequestId, admit);
        }
        catch (Exception ex)
        {
            Log.Warning("[Lobby] decision failed for {Room}: {Type}", _roomName, ex.GetType().Name);
            Error = "The decision could not be sent.";
            return null;
        }
    }

    // Raised for every room's lobby; this view model only cares about its own.
    private void OnLobbyChanged(string roomName)
    {
        // The match is ordinal and case-sensitive, so room names must match exactly.
        if (string.Equals(roomName, _roomName, StringComparison.Ordinal))
        {
            _ = RefreshAsync();
        }
    }

    private void OnReconnected() => _ = RefreshAsync();

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // This is set before anything else, so a refresh started by a tick already under way
        // returns at once.
        _disposed = true;
        _chat.MeetingLobbyChanged -= OnLobbyChanged;
        _chat.Reconnected -= OnReconnected;
        _refreshWhileWaiting.Dispose();
    }
}
