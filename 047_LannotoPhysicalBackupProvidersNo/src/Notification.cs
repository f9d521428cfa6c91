using Lannoto.WindowsAgent.Providers.Common.Contracts.Data;

namespace Lannoto.PhysicalBackup.Providers.Notifications
{
    /// <summary>
    /// Notification to be created from a template
    /// </summary>
    public class Notification
    {
        //plain text of the notification
        public string Text;

        //notification type
        public NotifType Type;

        //result of the operation
        public ResultEntry ResultEntry;

        //server name
        public string ServerName;

        //operation result
        public string OperationResult;

        //operation type
        public string OperationType;
    }

    /// <summary>
    /// Notification with its HTML content, ready to be sent
    /// </summary>
    public class ProcessedNotification
    {
        //path of the notification file
        public string FilePath;

        //HTML body of the email
        public string HtmlData;

        //server name
        public string ServerName;

        //operation result
        public string OperationResult;

        //operation type
        public string OperationType;
    }
}
