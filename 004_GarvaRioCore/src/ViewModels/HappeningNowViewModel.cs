using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using Telnotor.Common.Models;
using GarvaRio.Core.Services;

namespace GarvaRio.Core.ViewModels;

/// <summary>
/// "Happening now": every running call or meeting this account can see, oldest first, rebuilt from
/// the <see cref="ActiveCallsStore"/> whenever it changes. Join hands the call to the owner.
/// </summary>
public sealed class HappeningNowViewModel : ViewModelBase
{
    private readonly ActiveCallsStore _store;
    private readonly Func<string> _currentUserId;

    public HappeningNowViewModel(ActiveCallsStore store, Func<string> currentUserId, Action<Action> ui)
    {
        _store = store;
        _currentUserId = currentUserId;
        JoinCommand = new AsyncRelayCommand<HappeningNowItem>(JoinAsync, item => item is { CanJoin: true });
        // The store raises Changed on whatever thread changed it.
        _store.Changed += () => ui(Refresh);
        Refresh();
    }

    /// <summary>Asks the owner to join the call.</summary>
    public event Func<ActiveCallDto, Task>? JoinRequested;

    public ObservableCollection<HappeningNowItem> Items { get; } = [];

    public bool HasItems => Items.Count > 0;

    public IAsyncRelayCommand<HappeningNowItem> JoinCommand { get; }

    private void Refresh()
    {
        var me = _currentUserId();
        Items.Clear();
        foreach (var call in _store.Calls)
            Items.Add(new HappeningNowItem(call, me));
        OnPropertyChanged(nameof(HasItems));
    }

    private Task JoinAsync(HappeningNowItem? item)
        => item is { CanJoin: true } && JoinRequested is { } join ? join(item.Call) : Task.CompletedTask;
}
