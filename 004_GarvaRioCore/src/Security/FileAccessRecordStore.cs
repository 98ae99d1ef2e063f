/*
 * Keeps one string in a single file, passing it through the protect function on write and the
 * unprotect function on read; when either is null, the text passes through unchanged.
 */
namespace GarvaRio.Core.Security;

/// <summary>
/// A file-backed one-value store with optional at-rest transforms applied to its contents.
/// </summary>
public sealed class FileAccessRecordStore : IAccessRecordStore
{
    private readonly string _path;
    private readonly Func<string, string>? _protect;
    private readonly Func<string, string>? _unprotect;

    public FileAccessRecordStore(string path, Func<string, string>? protect = null, Func<string, string>? unprotect = null)
    {
        _path = path;
        _protect = protect;
        _unprotect = unprotect;
    }

    public string? Read()
    {
        // A missing file reads as null; errors from reading or from unprotect reach the caller.
        if (!File.Exists(_path)) return null;
        var text = File.ReadAllText(_path);
        return (_unprotect ?? (static s => s))(text);
    }

    public void Write(string value)
    {
        // Creates the parent folder so the first write succeeds; each write replaces the whole
        // file.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, (_protect ?? (static s => s))(value));
    }

    public void Delete()
    {
        if (File.Exists(_path)) File.Delete(_path);
    }
}
