/*
 * Shows chat picture attachments in a WPF Image through the attached Attachment id: each change
 * clears the image, then fills it from an in-memory byte cache or a download. Requests for the
 * same id share one DownloadAsync through InFlight, successful downloads go into the size-capped
 * BytesCache, and Decode turns the bytes into a frozen bitmap that WpfAnimatedGif shows, animated
 * when it is a GIF.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using WpfAnimatedGif;
using GarvaRio.Core.Interfaces;
using Telnotor.Common.Helpers;
using GarvaRio.WPF.Services;
using Serilog;

namespace GarvaRio.WPF.Helpers;

public static class AsyncChatImage
{
    public static readonly DependencyProperty AttachmentProperty =
        DependencyProperty.RegisterAttached(
            "Attachment",
            typeof(string),
            typeof(AsyncChatImage),
            new PropertyMetadata(null, OnAttachmentChanged));

    /// <summary>
    /// Target pixel width for decoding pictures that are not GIFs, 640 by default; zero or less
    /// decodes them at full size.
    /// </summary>
    public static readonly DependencyProperty DecodeWidthProperty =
        DependencyProperty.RegisterAttached(
            "DecodeWidth",
            typeof(int),
            typeof(AsyncChatImage),
            new PropertyMetadata(640));

    // Concurrent requests for the same picture share a single download.
    private static readonly ConcurrentDictionary<string, Lazy<Task<byte[]?>>> InFlight = new();

    private static readonly BytesCache Cache = new(64L * 1024 * 1024);

    public static string? GetAttachment(DependencyObject o) => (string?)o.GetValue(AttachmentProperty);
    public static void SetAttachment(DependencyObject o, string? value) => o.SetValue(AttachmentProperty, value);
    public static int GetDecodeWidth(DependencyObject o) => (int)o.GetValue(DecodeWidthProperty);
    public static void SetDecodeWidth(DependencyObject o, int value) => o.SetValue(DecodeWidthProperty, value);

    private static async void OnAttachmentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not Image image)
        {
            return;
        }

        var id = e.NewValue as string;
        // Cleared before any loading, so the image never keeps showing the previous attachment
        // while the new one loads or fails.
        ImageBehavior.SetAnimatedSource(image, null);
        if (string.IsNullOrEmpty(id) || !AttachmentPath.IsServerId(id))
        {
            return;
        }

        // A cache hit skips the download; a miss awaits the shared fetch, which returns null on
        // any failure.
        var bytes = Cache.Get(id) ?? await FetchAsync(id);
        // If the property changed during the await, a newer call owns this image, so this stale
        // result is dropped.
        if (bytes is null || !string.Equals(GetAttachment(image), id, StringComparison.Ordinal))
        {
            return;
        }

        try
        {
            ImageBehavior.SetAnimatedSource(image, Decode(bytes, GetDecodeWidth(image)));
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[Image] could not show a picture");
        }
    }

    internal static BitmapImage Decode(byte[] bytes, int decodeWidth)
    {
        // A GIF keeps its own frame size, the others are decoded small.
        bool animated = bytes.Length > 3 && bytes[0] == 'G' && bytes[1] == 'I' && bytes[2] == 'F';
        var img = new BitmapImage();
        img.BeginInit();
        // OnLoad reads the whole stream during EndInit, and Freeze makes the bitmap immutable, so
        // the result no longer depends on the stream and can be used from other threads.
        img.CacheOption = BitmapCacheOption.OnLoad;
        img.StreamSource = new MemoryStream(bytes, writable: false);
        if (!animated && decodeWidth > 0)
        {
            img.DecodePixelWidth = decodeWidth;
        }

        img.EndInit();
        img.Freeze();
        return img;
    }

    private static async Task<byte[]?> FetchAsync(string id)
    {
        // The Lazy runs DownloadAsync only when its Value is read, so if two callers race in
        // GetOrAdd, the losing Lazy is discarded without ever starting a download.
        var mine = new Lazy<Task<byte[]?>>(() => DownloadAsync(id));
        var shared = InFlight.GetOrAdd(id, mine);
        try
        {
            return await shared.Value.ConfigureAwait(true);
        }
        finally
        {
            // Only the caller whose Lazy was stored removes the entry, and only while the key
            // still maps to that same Lazy; the next request after removal starts a new download.
            if (ReferenceEquals(shared, mine))
            {
                InFlight.TryRemove(new KeyValuePair<string, Lazy<Task<byte[]?>>>(id, mine));
            }
        }
    }

    private static async Task<byte[]?> DownloadAsync(string id)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            var chat = AppServices.Services?.GetService(typeof(IChatService)) as IChatService;
            if (chat is null)
            {
                return null;
            }

            // Runs off the UI thread, so the chat stays responsive.
            var bytes = await Task.Run(() => chat.DownloadAttachmentAsync(id)).ConfigureAwait(false);
            if (bytes is null || bytes.Length == 0)
            {
                return null;
            }

            // Null and empty results are not cached, so the next request for that id downloads
            // again.
            Cache.Add(id, bytes);
            Log.Debug("[Image] downloaded {Bytes} bytes in {Ms} ms", bytes.Length, sw.ElapsedMilliseconds);
            return bytes;
        }
        catch (Exception ex)
        {
            Log.Warning("[Image] download failed after {Ms} ms: {Error}", sw.ElapsedMilliseconds, ex.Message);
            return null;
        }
    }

    private sealed class BytesCache
    {
        private readonly long _capBytes;
        private readonly object _gate = new();
        private readonly LinkedList<(string Url, byte[] Bytes)> _order = new();
        private readonly Dictionary<string, LinkedListNode<(string Url, byte[] Bytes)>> _map =
            new(StringComparer.Ordinal);

        private long _size;

        public BytesCache(long capBytes) => _capBytes = capBytes;

        public byte[]? Get(string url)
        {
            lock (_gate)
            {
                if (!_map.TryGetValue(url, out var node))
                {
                    return null;
                }

                _order.Remove(node);
                _order.AddFirst(node);
                return node.Value.Bytes;
            }
        }

        public void Add(string url, byte[] bytes)
        {
            // With the 64 MiB cap, anything above 16 MiB is not cached, which also means a newly
            // added entry can never evict itself.
            if (bytes.Length > _capBytes / 4)
            {
                return;
            }

            lock (_gate)
            {
                if (_map.ContainsKey(url))
                {
                    return;
                }

                _map[url] = _order.AddFirst((url, bytes));
                _size += bytes.Length;
                // Evicts from the tail, the least recently used end, because Get moves hits to the
                // front; adding 10 MiB at 60 MiB used drops the oldest entries until at most 64
                // MiB remain.
                while (_size > _capBytes && _order.Last is { } last)
                {
                    _order.RemoveLast();
                    _map.Remove(last.Value.Url);
                    _size -= last.Value.Bytes.Length;
                }
            }
        }
    }
}
