using Telnotor.Common.Models;
using GarvaRio.Core.Interfaces;

namespace GarvaRio.Core.Services;

/// <summary>
/// This account's muted conversations, as the server holds them: loaded with
/// <see cref="IChatService.GetMutedConversationsAsync"/>, changed with the mute and unmute calls,
/// and kept in step with other devices through <see cref="IChatService.ConversationMuteChanged"/>.
///
/// <para>
/// A timed mute ends on the client's clock; nothing is raised when it does, so callers re-ask
/// <see cref="IsMuted"/> while <see cref="AnyTimed"/> holds.
/// </para>
/// </summary>
public sealed class ConversationMuteService
{
    private readonly IChatService _chat;
    private readonly object _lock = new();
    /// <summary>Target id (user or group) to the end of its mute; null for "until unmuted".</summary>
    private readonly Dictionary<string, DateTime?> _mutes = new(StringComparer.OrdinalIgnoreCase);
    private bool _supported;

    public ConversationMuteService(IChatService chat)
    {
        _chat = chat;
        _chat.ConversationMuteChanged += OnMuteChanged;
    }

    /// <summary>
    /// Raised after the set of mutes changes or is reloaded, on whatever thread did it.
    /// </summary>
    public event Action? Changed;

    /// <summary>
    /// The server answered the mute list, so it has mutes. False until then, and after a load
    /// that got no answer (offline, or a server without them).
    /// </summary>
    public bool Supported => _supported;

    /// <summary>True while a mute with an end time is still running.</summary>
    public bool AnyTimed
    {
        get
        {
            var now = DateTime.UtcNow;
            lock (_lock)
                return _mutes.Values.Any(until => until is { } end && end > now);
        }
    }

    /// <summary>Replaces the held mutes with the server's list.</summary>
    public async Task LoadAsync()
    {
        List<MutedConversation>? list;
        try { list = await _chat.GetMutedConversationsAsync(); }
        catch (Exception ex)
        {
            Serilog.Log.Information("[Mute] loading mutes failed: {Type}", ex.GetType().Name);
            list = null;
        }

        _supported = list != null;
        if (list != null)
        {
            lock (_lock)
            {
                _mutes.Clear();
                foreach (var mute in list)
                    _mutes[mute.TargetId] = mute.MutedUntilUtc;
            }
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Whether <paramref name="targetId"/> is muted now; <paramref name="untilUtc"/> is the end
    /// of a timed mute, null otherwise. A mute ending exactly now has ended.
    /// </summary>
    public bool IsMuted(string targetId, out DateTime? untilUtc)
    {
        untilUtc = null;
        DateTime? until;
        lock (_lock)
            if (!_mutes.TryGetValue(targetId, out until)) return false;
        if (until is { } end && end <= DateTime.UtcNow) return false;
        untilUtc = until;
        return true;
    }

    /// <summary>Mutes for <paramref name="duration"/>, or until unmuted when null. Throws when the server does not.</summary>
    public async Task MuteAsync(string targetId, bool isGroup, TimeSpan? duration)
    {
        DateTime? untilUtc = duration is { } d ? DateTime.UtcNow + d : null;
        var muted = await _chat.MuteConversationAsync(targetId, isGroup, untilUtc)
                    ?? throw new InvalidOperationException("The server did not mute the conversation.");
        _supported = true;
        lock (_lock)
            _mutes[muted.TargetId] = muted.MutedUntilUtc;
        Changed?.Invoke();
    }

    /// <summary>Ends a mute. Throws when the server call fails.</summary>
    public async Task UnmuteAsync(string targetId, bool isGroup)
    {
        await _chat.UnmuteConversationAsync(targetId, isGroup);
        lock (_lock)
            _mutes.Remove(targetId);
        Changed?.Invoke();
    }

    /// <summary>A mute or unmute made on another device (or echoed for this one).</summary>
    private void OnMuteChanged(string targetId, bool isGroup, DateTime? untilUtc, bool isMuted)
    {
        lock (_lock)
        {
            if (isMuted) _mutes[targetId] = untilUtc;
            else _mutes.Remove(targetId);
        }
        Changed?.Invoke();
    }
}
