using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Telnotor.Common.Models;
using GarvaRio.Core.Interfaces;
using GarvaRio.Desktop.Services;
using Microsoft.Extensions.DependencyInjection;

namespace GarvaRio.Desktop.Ui;

/// <summary>
/// Loads a message's Vault-served image attachment into an
/// <see cref="Image"/>. <see cref="Avalonia.Controls.ListBox"/>
/// virtualises its rows, so a thumbnail is resolved when bound (the
/// <see cref="MessageProperty"/> trigger) rather than when the bubble is
/// first built. Bitmaps are cached per attachment URL so a scrolling
/// history doesn't re-download on every recycle.
/// </summary>
public static class AttachmentImage
{
    /// <summary>
    /// This cache is a static dictionary that is never evicted and has no lock; it is only safe
    /// while access stays on the UI thread.
    /// </summary>
    private static readonly Dictionary<string, Bitmap> Cache = new();

    // Stored on the Image rather than read back from DataContext: a
    // control's DataContext may already have moved on by the time the
    // async download returns (a reused ListBox container).
    public static readonly AttachedProperty<ChatMessage?> MessageProperty =
        AvaloniaProperty.RegisterAttached<Avalonia.Controls.Image, ChatMessage?>(
            "Message", typeof(AttachmentImage));

    public static ChatMessage? GetMessage(Avalonia.Controls.Image image) =>
        image.GetValue(MessageProperty);

    public static void SetMessage(Avalonia.Controls.Image image, ChatMessage? value) =>
        image.SetValue(MessageProperty, value);

    static AttachmentImage()
    {
        // Rebinding, including back to null, starts a new load; the returned task is discarded,
        // and failures are logged inside LoadAsync.
        MessageProperty.Changed.AddClassHandler<Avalonia.Controls.Image>((image, e) =>
            _ = LoadAsync(image, e.NewValue as ChatMessage));
    }

    private static async Task LoadAsync(Avalonia.Controls.Image image, ChatMessage? message)
    {
        // The old bitmap is cleared first, so a recycled row never shows the previous message's
        // picture while the new one loads.
        image.Source = null;
        if (message is not { IsImage: true } || string.IsNullOrEmpty(message.AttachmentUrl))
            return;

        var url = message.AttachmentUrl;
        if (Cache.TryGetValue(url, out var cached))
        {
            image.Source = cached;
            return;
        }

        try
        {
            var chat = DesktopServices.Services.GetRequiredService<IChatService>();
            var bytes = await chat.DownloadAttachmentAsync(url);
            using var stream = new MemoryStream(bytes);
            // Decoding to a width of 640 bounds the memory each cached bitmap takes, whatever size
            // the source image is.
            var bitmap = Bitmap.DecodeToWidth(stream, 640);
            // Cache under the URL actually loaded from, but only display
            // if this control is still showing the same message.
            Cache[url] = bitmap;
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Reference equality with the message bound now drops the result when the
                // container has been rebound to another message during the download.
                if (GetMessage(image) == message)
                    image.Source = bitmap;
            });
        }
        catch (Exception ex)
        {
            Program.Log($"[Image] could not load attachment: {ex.Message}");
        }
    }
}
