/*
 * Classifies a notification as success, warning, failure or plain message; Success is zero.
 */
namespace Lannoto.Contracts.Data.Notifications
{
    public enum NotificationType
    {
        Success,
        Warning,
        Failure,
        Message
    }
}
