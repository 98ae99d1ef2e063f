/*
 * Declares one operation for showing the user an error, given a message and a caption.
 */
namespace GarvaRio.Core.Services;

public interface IUserDialogService
{
    void ShowError(string message, string caption);
}
