/*
 * Contract for showing a notification built from a sender name and a message preview.
 */
namespace GarvaRio.Core.Interfaces;

public interface INotificationService
{
    void ShowMessageNotification(string senderName, string messagePreview);
}
