// Stand-in for MaterialDesignThemes.Wpf.SnackbarMessageQueue (package MaterialDesignThemes, not served
// here): a first-in first-out queue of messages, each shown by the Snackbar for the queue's duration.
namespace MaterialDesignThemes.Wpf;

/// <summary>Messages waiting for a <see cref="Snackbar"/>; each stays on screen for <see cref="MessageDuration"/>.</summary>
public class SnackbarMessageQueue
{
    private readonly Queue<object> _pending = new();
    private readonly object _gate = new();

    public SnackbarMessageQueue(TimeSpan messageDuration)
    {
        MessageDuration = messageDuration;
    }

    public TimeSpan MessageDuration { get; }

    /// <summary>Raised after a message is queued, so a showing Snackbar can take it.</summary>
    internal event Action? MessageQueued;

    public void Enqueue(object content)
    {
        lock (_gate) _pending.Enqueue(content);
        MessageQueued?.Invoke();
    }

    internal bool TryDequeue(out object content)
    {
        lock (_gate)
        {
            if (_pending.Count > 0)
            {
                content = _pending.Dequeue();
                return true;
            }
        }
        content = null!;
        return false;
    }
}
