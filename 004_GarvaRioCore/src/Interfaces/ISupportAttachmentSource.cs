using GarvaRio.Core.Support;

namespace GarvaRio.Core.Interfaces;

/// <summary>
/// Supplies files the user attaches to a support ticket that are not on disk yet: a
/// screenshot, and one chosen from a file browser. Each platform implements this with its
/// own capture and picker APIs.
/// </summary>
public interface ISupportAttachmentSource
{
    /// <summary>A short label for the screenshot button, which varies by platform.</summary>
    string ScreenshotLabel { get; }

    /// <summary>Captures the screen. May be slow by design — the app hides first so it is not itself captured.</summary>
    Task<SupportFile> GetScreenshotAsync(CancellationToken ct = default);

    /// <summary>Asks the user to choose a file. Returns <c>null</c> if the picker is cancelled.</summary>
    Task<SupportFile> PickFileAsync(CancellationToken ct = default);
}
