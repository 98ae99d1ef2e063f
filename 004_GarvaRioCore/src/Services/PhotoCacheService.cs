using GarvaRio.Core.Interfaces;

namespace GarvaRio.Core.Services;

/// <summary>
/// Orchestrates the per-user profile-photo cache — the only place that knows a
/// photo's bytes touch the disk at all. Everything else just asks
/// <see cref="GetCachedPath"/> and moves on.
/// </summary>
public class PhotoCacheService
{
    private readonly IdentityPhotoApiService _photoApi;
    private readonly IPhotoCacheStore _store;
    private readonly ILoggerService? _logger;

    public PhotoCacheService(IdentityPhotoApiService photoApi, IPhotoCacheStore store, ILoggerService? logger = null)
    {
        _photoApi = photoApi;
        _store = store;
        _logger = logger;
    }

    /// <summary>
    /// The path to the locally cached photo for <paramref name="userId"/>, or
    /// null if there is no cached file.
    /// </summary>
    public string? GetCachedPath(Guid userId)
    {
        var path = _store.GetCacheFilePath(userId);
        // File.Exists returns false rather than throwing for an invalid path or an unreadable
        // location.
        return File.Exists(path) ? path : null;
    }

    /// <summary>
    /// Re-fetches the photo for <paramref name="userId"/> and syncs the local
    /// cache with the result, returning the (possibly updated) local file path.
    /// </summary>
    public async Task<string?> RefreshAsync(Guid userId, CancellationToken cancellationToken = default)
    {
        // The token cancels only the download. ApplyAsync writes with no token, so a cancel
        // arriving after the bytes are in cannot abort the write.
        var (status, bytes) = await _photoApi.DownloadForUserAsync(userId, cancellationToken);
        return await ApplyAsync(userId, status, bytes);
    }

    /// <summary>
    /// Like <see cref="RefreshAsync"/>, but for the signed-in user's own photo —
    /// uses the caller-resolved <paramref name="selfUserId"/> as the cache key.
    /// </summary>
    public async Task<string?> RefreshSelfAsync(Guid selfUserId, CancellationToken cancellationToken = default)
    {
        // The download is for the signed-in account whatever the id is. selfUserId alone decides
        // which cache file is overwritten.
        var (status, bytes) = await _photoApi.DownloadSelfAsync(cancellationToken);
        return await ApplyAsync(selfUserId, status, bytes);
    }

    /// <summary>
    /// Applies a downloaded <paramref name="status"/> to the local cache —
    /// deletes the stale file on a confirmed NotFound, swallows a best-effort
    /// write failure on Found (falling back to whatever was already cached) —
    /// and returns the resulting local path.
    /// </summary>
    private async Task<string?> ApplyAsync(Guid userId, PhotoLookupStatus status, byte[]? bytes)
    {
        var path = _store.GetCacheFilePath(userId);

        switch (status)
        {
            // Found with null bytes falls through to default and keeps the existing file.
            case PhotoLookupStatus.Found when bytes is not null:
                try
                {
                    // CreateDirectory does nothing if the folder already exists.
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    await File.WriteAllBytesAsync(path, bytes, cancellationToken: default);
                    return path;
                }
                catch (Exception ex)
                {
                    _logger?.LogError($"[PhotoCacheService] Cache write failed: {ex.Message}", ex);
                    // After a failed write, the path is returned only if a file is still there.
                    return File.Exists(path) ? path : null;
                }

            case PhotoLookupStatus.NotFound:
                // Genuine confirmed absence — drop any stale cached file so the
                // next render doesn't show a photo the server has already said
                // doesn't exist.
                try
                {
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                    }
                }
                catch (Exception ex)
                {
                    _logger?.LogError($"[PhotoCacheService] Stale cache delete failed: {ex.Message}", ex);
                }

                return null;

            default:
                // Any other status, or a successful response with no bytes —
                // keep whatever is already cached rather than deleting it over
                // what is probably a temporary failure.
                return File.Exists(path) ? path : null;
        }
    }

    /// <summary>
    /// Uploads the signed-in user's own photo and, only on a confirmed success,
    /// writes those same bytes straight into the local cache, avoiding a second
    /// download.
    /// </summary>
    public async Task<bool> UploadSelfAsync(Guid selfUserId, byte[] jpegBytes, CancellationToken cancellationToken = default)
    {
        var ok = await _photoApi.UploadSelfAsync(jpegBytes, cancellationToken);
        if (ok)
        {
            try
            {
                var path = _store.GetCacheFilePath(selfUserId);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // This write uses the caller's token. A cancellation here is caught and logged
                // like any other failure.
                await File.WriteAllBytesAsync(path, jpegBytes, cancellationToken);
            }
            catch (Exception ex)
            {
                _logger?.LogError($"[PhotoCacheService] Post-upload cache write failed: {ex.Message}", ex);
            }
        }

        // The result reports the upload only; a failed cache write still returns true.
        return ok;
    }
}
