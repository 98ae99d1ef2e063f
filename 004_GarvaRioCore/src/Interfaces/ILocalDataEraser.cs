namespace GarvaRio.Core.Interfaces;

/// <summary>
/// Erases everything this client has stored on the device itself.
/// </summary>
public interface ILocalDataEraser
{
    /// <summary>
    /// Await this before anything reads local data again.
    /// </summary>
    Task EraseAsync();
}
