/*
 * Notification severities numbered Info zero, Success one, Warning two, Danger three.
 */
namespace Lannoto.EndPointBackup.Contracts.Data.Api
{
    public enum NotificationSeverity
    {
        Info,
        Success,
        Warning,
        Danger
    }
}
