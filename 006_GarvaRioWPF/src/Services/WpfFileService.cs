/*
 * Lets the user choose files through the standard Windows open and save dialogs, and turns a
 * chosen image into a small square JPEG for a profile photo. Each picker returns the selected
 * path, or an empty string (null for the save dialog) when the dialog is cancelled, so callers
 * check the result rather than catching exceptions. PickImageFileAsync first asks through
 * PhotoSourceWindow whether to use the camera or a file, then goes to CameraCaptureWindow or the
 * image picker. PrepareProfilePhotoAsync takes a path from those pickers and returns the bytes to
 * upload.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GarvaRio.Core.Interfaces;
using GarvaRio.WPF.Views;
using Microsoft.Win32;

namespace GarvaRio.WPF.Services
{
    public class WpfFileService : IFileService
    {
        public string PickFile()
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Select a file to attach",
                Filter = "All Files (*.*)|*.*|Images|*.jpg;*.jpeg;*.png|Documents|*.pdf;*.docx;*.txt",
                Multiselect = false
            };

            // ShowDialog returns a nullable bool, and only an explicit true means a file was
            // chosen, so both false and null fall through to the cancel result.
            if (dialog.ShowDialog() == true)
            {
                return dialog.FileName;
            }

            return string.Empty; // User cancelled
        }

        /// <summary>
        /// Shows the same dialog as PickFile, synchronously on the calling thread, and wraps the
        /// result in an already completed task.
        /// </summary>
        public Task<string> PickFileAsync()
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Select a file to attach",
                Filter = "All Files (*.*)|*.*|Images|*.jpg;*.jpeg;*.png|Documents|*.pdf;*.docx;*.txt",
                Multiselect = false
            };

            if (dialog.ShowDialog() == true)
            {
                return Task.FromResult(dialog.FileName);
            }

            return Task.FromResult(string.Empty); // User cancelled
        }

        public string? GetSaveFilePath(string defaultFileName)
        {
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                FileName = defaultFileName,
                Title = "Save Attachment"
            };

            if (dialog.ShowDialog() == true)
            {
                return dialog.FileName;
            }

            return null; // User cancelled
        }

        public Task<string> PickImageFileAsync()
        {
            var choice = GarvaRio.WPF.Views.PhotoSourceWindow.Ask();
            // Choice 0 means the camera and 1 means the file picker; any other value gives an
            // empty string, and a null from the camera window is also mapped to empty.
            string result = choice switch
            {
                0 => GarvaRio.WPF.Views.CameraCaptureWindow.Capture() ?? string.Empty,
                1 => PickImageFile(),
                _ => string.Empty
            };
            return Task.FromResult(result);
        }

        public string PickImageFile()
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Select a profile picture",
                Filter = "Image Files|*.jpg;*.jpeg;*.png;*.bmp;*.gif|All Files (*.*)|*.*",
                Multiselect = false
            };
            return dialog.ShowDialog() == true ? dialog.FileName : string.Empty;
        }

        public async Task<byte[]?> PrepareProfilePhotoAsync(string imagePath)
        {
            try
            {
                // Heavy decode + resize + JPEG encode off the UI thread so a 5+ MB Android camera photo
                // doesn't hang the app while the dialog is up.
                return await Task.Run(() =>
                {
                    using var fileStream = new MemoryStream(File.ReadAllBytes(imagePath));

                    // Decode the source image, center-crop it to a square, and scale it down.
                    var decoder = BitmapDecoder.Create(fileStream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                    var frame = decoder.Frames[0];

                    // Worked example: a 4000x3000 photo gives side 3000, x 500 and y 0, so the
                    // middle 3000x3000 square is kept.
                    int side = Math.Min(frame.PixelWidth, frame.PixelHeight);
                    int x = (frame.PixelWidth - side) / 2;
                    int y = (frame.PixelHeight - side) / 2;

                    BitmapSource cropped = new CroppedBitmap(frame, new System.Windows.Int32Rect(x, y, side, side));

                    // Scale the square down to at most 512px on a side.
                    double scale = Math.Min(1.0, 512.0 / side);
                    if (scale < 1.0)
                        cropped = new TransformedBitmap(cropped, new ScaleTransform(scale, scale));

                    var encoder = new JpegBitmapEncoder { QualityLevel = 85 };
                    encoder.Frames.Add(BitmapFrame.Create(cropped));

                    using var outputStream = new MemoryStream();
                    encoder.Save(outputStream);
                    return outputStream.ToArray();
                });
            }
            catch
            {
                // When WPF can't decode it, still upload the raw file bytes.
                try { return await File.ReadAllBytesAsync(imagePath); }
                catch { return null; }
            }
        }
    }
}
