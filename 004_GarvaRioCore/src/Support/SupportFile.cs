using System.Globalization;

namespace GarvaRio.Core.Support;

/// <summary>A file the user attaches to a report: a screenshot or one picked from disk.</summary>
public sealed class SupportFile
{
    public SupportFile(string fileName, string contentType, byte[] content)
    {
        FileName = fileName;
        ContentType = contentType;
        Content = content;
    }

    public string FileName { get; }
    public string ContentType { get; }
    public byte[] Content { get; }

    /// <summary>The size for display, for example "512 bytes", "84 KB" or "2.4 MB".</summary>
    public string SizeLabel => Content.Length switch
    {
        < 1024 => $"{Content.Length} bytes",
        < 1024 * 1024 => (Content.Length / 1024.0).ToString("0", CultureInfo.CurrentCulture) + " KB",
        _ => (Content.Length / (1024.0 * 1024)).ToString("0.0", CultureInfo.CurrentCulture) + " MB",
    };

    /// <summary>The MIME type for a file name's extension; unknown ones are sent as plain bytes.</summary>
    public static string ContentTypeFor(string fileName) =>
        Path.GetExtension(fileName ?? string.Empty).ToLowerInvariant() switch
        {
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".gif" => "image/gif",
            ".pdf" => "application/pdf",
            ".txt" or ".log" => "text/plain",
            ".json" => "application/json",
            ".zip" => "application/zip",
            _ => "application/octet-stream",
        };
}
