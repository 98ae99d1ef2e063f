using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using GarvaRio.Core.Interfaces;
using GarvaRio.Core.Support;
using GarvaRio.Desktop.Views;

namespace GarvaRio.Desktop.Services;

/// <summary>
/// Attachment provider for the support form: renders the app's main window into a PNG
/// in memory (no disk I/O) via RenderTargetBitmap, and opens a native file picker for
/// adding a single file. The support form may be open while we capture, so it is hidden
/// during the capture and brought back afterwards.
/// </summary>
public sealed class MacSupportAttachmentSource : ISupportAttachmentSource
{
    public string ScreenshotLabel => "Attach a screenshot of this window";

    private static IClassicDesktopStyleApplicationLifetime? Lifetime =>
        Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;

    public async Task<SupportFile?> GetScreenshotAsync(CancellationToken ct = default)
    {
        // The support form (preferably the active one) is hidden while the visible main
        // window is captured.
        var form = Lifetime?.Windows.OfType<ReportProblemWindow>().FirstOrDefault(w => w.IsActive)
                   ?? Lifetime?.Windows.OfType<ReportProblemWindow>().FirstOrDefault();
        // Only a visible main window is captured; with none, null is returned before the form is
        // hidden.
        var target = Lifetime?.Windows.OfType<MainWindow>().FirstOrDefault(w => w.IsVisible);
        if (target is null) return null;

        form?.Hide();
        try
        {
            // Give the form a moment to finish hiding before rendering.
            await Task.Delay(150, ct);
            // Yield one turn to the dispatcher at background priority before rendering.
            await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);

            var size = target.ClientSize;
            // A window with no client area cannot be rendered into a bitmap.
            if (size.Width < 1 || size.Height < 1) return null;

            var scale = target.RenderScaling;
            // Pixel size is the client size in device-independent units times the render scaling,
            // rounded up, e.g. 800x600 at scale 2 gives 1600x1200; DPI 96*scale keeps the drawing
            // at its logical size.
            using var bitmap = new RenderTargetBitmap(
                new PixelSize(
                    (int)Math.Ceiling(size.Width * scale),
                    (int)Math.Ceiling(size.Height * scale)),
                new Vector(96 * scale, 96 * scale));

            bitmap.Render(target);

            // The PNG is built in memory only; nothing is written to disk.
            using var stream = new MemoryStream();
            bitmap.Save(stream, new PngBitmapEncoderOptions());
            return new SupportFile("screenshot.png", "image/png", stream.ToArray());
        }
        finally
        {
            // Runs on every exit path, including cancellation and the early return for a
            // zero-sized window, so the form never stays hidden.
            if (form is not null)
            {
                form.Show();
                form.Activate();
            }
        }
    }

    public async Task<SupportFile?> PickFileAsync(CancellationToken ct = default)
    {
        // The reports window owns the picker when open, otherwise whichever window is active; with
        // neither, null is returned without showing a picker.
        var owner = Lifetime?.Windows.OfType<MyReportsWindow>().FirstOrDefault()
                    ?? Lifetime?.Windows.FirstOrDefault(w => w.IsActive);
        if (owner is null) return null;

        var picked = await owner.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Add a file to the report",
            AllowMultiple = false
        });

        var file = picked.FirstOrDefault();
        // An empty selection means the user cancelled the picker.
        if (file is null) return null;

        await using var source = await file.OpenReadAsync();
        // The 10 MB limit is checked only when the stream reports a length; a non-seekable source
        // is copied in full with no size check.
        if (source.CanSeek && source.Length > 10L * 1024 * 1024)
        {
            await MessageDialog.ShowAsync(
                "Add a file",
                "The file is larger than 10 MB. Please choose a smaller one.");
            return null;
        }

        using var buffer = new MemoryStream();
        await source.CopyToAsync(buffer, ct);
        return new SupportFile(
            file.Name,
            SupportFile.ContentTypeFor(file.Name),
            buffer.ToArray());
    }
}
