namespace GarvaRio.Core.Interfaces;

public interface IFileService
{
    string PickFile();

    /// <summary>
    /// Async version of PickFile() for the chat attachment picker.
    /// </summary>
    Task<string> PickFileAsync();

    string GetSaveFilePath(string defaultFileName);
    string PickImageFile();

    /// <summary>
    /// Async version of PickImageFile() for the profile-photo picker.
    /// Default falls back to the sync PickImageFile().
    /// </summary>
    public Task<string> PickImageFileAsync()
    {
        // The default runs the synchronous picker on the caller's thread. It returns an already
        // finished task, so the caller blocks until PickImageFile returns.
        return Task.FromResult(PickImageFile());
    }

    Task<byte[]?> PrepareProfilePhotoAsync(string imagePath);
}
