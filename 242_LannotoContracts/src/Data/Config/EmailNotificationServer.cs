/*
 * Notification server that sends by SMTP. It holds the server, the port, the sender, the
 * recipients, the SSL flag and a credential.
 */
using Lannoto.Vmb.SharedContracts.Data.Config;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Config
{
    [DataContract]
    public class EmailNotificationServer : NotificationServer
    {
        [DataMember]
        public string SmtpServer { get; set; }

        [DataMember]
        public int SmtpPort { get; set; }

        [DataMember]
        public string SmtpFrom { get; set; }

        [DataMember]
        public string SmtpRecipients { get; set; }

        [DataMember]
        public bool SmtpEnableSsl { get; set; }

        [DataMember]
        public Lannoto.Vmb.SharedContracts.Data.Config.UserAccountCredential SmtpCredential { get; set; }

        /// <summary>
        /// Sets the type field inherited from the base class so that code reading
        /// NotificationServerType sees Email.
        /// </summary>
        public EmailNotificationServer()
        {
            NotificationServerType = NotificationServerType.Email;
        }

        /// <summary>
        /// Lists show the SMTP server name, or null if it has not been set.
        /// </summary>
        public override string ToString()
        {
            return SmtpServer;
        }
    }
}
