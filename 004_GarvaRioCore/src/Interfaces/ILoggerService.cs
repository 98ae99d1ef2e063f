/*
 * Logging contract: information, warning, and error with an optional exception.
 */
namespace GarvaRio.Core.Interfaces;

public interface ILoggerService
{
    void LogInformation(string message);
    void LogWarning(string message);
    void LogError(string message, Exception? ex = null);
}
