using System.Collections;

namespace GarvaRio.Core.Interfaces;

/// <summary>
/// Platform-specific UI dispatcher and thread synchronization
/// </summary>
public interface IDispatcherService
{
    void Invoke(Action action);
    void ShowEmojiPicker();
    /// <summary>
    /// Awaitable form of Invoke for callers that must not block.
    /// </summary>
    Task InvokeAsync(Action action);
    void RefreshUI();
    void EnableCollectionSynchronization(IEnumerable collection, object lockObject);
}
