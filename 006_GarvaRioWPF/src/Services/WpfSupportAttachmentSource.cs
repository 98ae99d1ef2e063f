/*
 * Supplies attachments for a problem report: either a PNG render of the application's main window
 * or a file of up to 10 MB chosen by the user. GetScreenshotAsync hides the report form, waits for
 * the screen to settle, renders the target window through Capture, and always shows and activates
 * the form again afterwards. PickFileAsync reads the chosen file into memory and labels it with a
 * content type from SupportFile. Both return null when nothing is attached, whether because the
 * dialog was cancelled, the file is too large or the window cannot be rendered.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GarvaRio.WPF.Views;
using GarvaRio.Core.Interfaces;
using GarvaRio.Core.Support;
using Microsoft.Win32;

namespace GarvaRio.WPF.Services
{
    /// <summary>
    /// WPF half of <see cref="ISupportAttachmentSource"/>: screenshots of the support window, files
    /// picked through the standard dialog.
    /// </summary>
    public sealed class WpfSupportAttachmentSource : ISupportAttachmentSource
    {
        public string ScreenshotLabel => "Attach a screenshot of this window";

        public async Task<SupportFile?> GetScreenshotAsync(CancellationToken ct = default)
        {
            var app = Application.Current;
            // The Report Problem window itself is usually what's open — capture the main window;
            // fall back to the form's owner if there isn't one.
            var form = app.Windows.OfType<ReportProblemWindow>().FirstOrDefault(w => w.IsActive)
                       ?? app.Windows.OfType<ReportProblemWindow>().FirstOrDefault();
            // Capture is refused when there is no target, when the target is the form itself, or
            // when the target is not visible; if the target were the form, hiding it below would
            // leave nothing visible to render.
            var target = app.MainWindow ?? form?.Owner;
            if (target == null || ReferenceEquals(target, form) || !target.IsVisible) return null;

            form?.Hide();
            try
            {
                // Let the window repaint, then render it directly.
                await app.Dispatcher.InvokeAsync(static () => { }, System.Windows.Threading.DispatcherPriority.Background);
                await Task.Delay(150, ct);

                var png = Capture(target);
                return png == null ? null : new SupportFile("screenshot.png", "image/png", png);
            }
            finally
            {
                // The dialog comes back whatever happened.
                if (form != null) { form.Show(); form.Activate(); }
            }
        }

        /// <summary>
        /// Renders the window's root element to PNG.
        /// </summary>
        private static byte[]? Capture(Window window)
        {
            if (window.Content is not FrameworkElement root || root.ActualWidth < 1 || root.ActualHeight < 1)
            {
                return null;
            }

            // ActualWidth and ActualHeight are in device-independent units, so they are multiplied
            // by the DPI scale: an 800x600 root at 150% gives a 1200x900 bitmap.
            var dpi = VisualTreeHelper.GetDpi(root);
            var bitmap = new RenderTargetBitmap(
                (int)Math.Ceiling(root.ActualWidth * dpi.DpiScaleX),
                (int)Math.Ceiling(root.ActualHeight * dpi.DpiScaleY),
                dpi.PixelsPerInchX,
                dpi.PixelsPerInchY,
                PixelFormats.Pbgra32);
            bitmap.Render(root);

            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using var ms = new MemoryStream();
            encoder.Save(ms);
            return ms.ToArray();
        }

        public async Task<SupportFile?> PickFileAsync(CancellationToken ct = default)
        {
            var dialog = new OpenFileDialog
            {
                Title = "Add a file to the report",
                Filter = "Images, PDF, text, ZIP|*.png;*.jpg;*.jpeg;*.pdf;*.txt;*.log;*.zip|All files|*.*",
            };
            if (dialog.ShowDialog() != true) return null;

            var info = new FileInfo(dialog.FileName);
            if (info.Length > 10L * 1024 * 1024)
            {
                WpfToastService.NotifyError("The file is larger than 10 MB. Please choose a smaller one.");
                return null;
            }

            var bytes = await File.ReadAllBytesAsync(dialog.FileName, ct);
            return new SupportFile(info.Name, SupportFile.ContentTypeFor(info.Name), bytes);
        }
    }
}
