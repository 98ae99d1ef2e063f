using CommunityToolkit.Mvvm.Input;
using Telnotor.Common.Models;
using GarvaRio.Core.Services;

namespace GarvaRio.Core.ViewModels;

/// <summary>
/// The bar above the open chat while a call is running in it: the call the store maps onto the
/// selected chat row (<see cref="ActiveCallsStore.ForRow"/>), kept current from the store's
/// <see cref="ActiveCallsStore.Changed"/> and from the selection, with a Join button.
/// </summary>
public sealed class ActiveCallBarViewModel : ViewModelBase
{
    private readonly ActiveCallsStore _store;
    private readonly Func<string> _currentUserId;
    private string? _chatRowId;
    private HappeningNowItem? _item;
    private bool _isJoining;

    public ActiveCallBarViewModel(ActiveCallsStore store, Func<string> currentUserId, Action<Action> ui)
    {
        _store = store;
        _currentUserId = currentUserId;
        JoinCommand = new AsyncRelayCommand(JoinAsync, () => _item is { CanJoin: true } && !_isJoining);
        // The store raises Changed on whatever thread changed it.
        _store.Changed += () => ui(Refresh);
    }

    /// <summary>Asks the owner to join the call; the owner sets <see cref="IsJoining"/> meanwhile.</summary>
    public event Func<ActiveCallDto, Task>? JoinRequested;

    public IAsyncRelayCommand JoinCommand { get; }

    /// <summary>The selected chat row (<see cref="ChatUser.StringId"/>), or null with no selection.</summary>
    public string? ChatRowId
    {
        get => _chatRowId;
        set
        {
            if (_chatRowId == value) return;
            _chatRowId = value;
            OnPropertyChanged();
            Refresh();
        }
    }

    /// <summary>The running call of the selected row, or null when there is none.</summary>
    public HappeningNowItem? Item => _item;

    public bool IsVisible => _item != null;

    public bool IsJoining
    {
        get => _isJoining;
        set
        {
            if (_isJoining == value) return;
            _isJoining = value;
            OnPropertyChanged();
            JoinCommand.NotifyCanExecuteChanged();
        }
    }

    private void Refresh()
    {
        var call = string.IsNullOrWhiteSpace(_chatRowId) ? null : _store.ForRow(_chatRowId, _currentUserId());
        _item = call == null ? null : new HappeningNowItem(call, _currentUserId());
        OnPropertyChanged(nameof(Item));
        OnPropertyChanged(nameof(IsVisible));
        JoinCommand.NotifyCanExecuteChanged();
    }

    private Task JoinAsync()
        => _item is { CanJoin: true } item && !_isJoining && JoinRequested is { } join
            ? join(item.Call)
            : Task.CompletedTask;
}
