/*
 * Notification settings. They hold success, warning and failure flags for backups and restores, an
 * error-message flag, daily digest timing, a remote event log flag and SMTP server settings. A
 * host address and credentials complete the set.
 */
namespace Lannoto.UI.Service.Interface.Dto
{
    using System.Runtime.Serialization;

    [DataContract]
    public class NotificationSettingsBrief
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public int NotificationType { get; set; }

        [DataMember]
        public bool NotifySuccess { get; set; }

        [DataMember]
        public bool NotifyWarnings { get; set; }

        [DataMember]
        public bool NotifyFailure { get; set; }

        [DataMember]
        public bool NotifyRestoreSuccess { get; set; }

        [DataMember]
        public bool NotifyRestoreWarnings { get; set; }

        [DataMember]
        public bool NotifyRestoreFailure { get; set; }

        [DataMember]
        public bool NotifyErrorMessage { get; set; }

        /// <summary>
        /// SendAsDailyDigest is paired with TriggerTime, which is a plain string; this class does
        /// not check or parse its format.
        /// </summary>
        [DataMember]
        public bool SendAsDailyDigest { get; set; }

        [DataMember]
        public string TriggerTime { get; set; }

        [DataMember]
        public bool RemoteEventLog { get; set; }

        [DataMember]
        public string NotificationServerId { get; set; }

        /// <summary>
        /// These SMTP members are independent values with no constructor. SmtpPort is zero until
        /// set, and SmtpRecipients is one string rather than a list.
        /// </summary>
        [DataMember]
        public bool SmtpRequiresAuthentication { get; set; }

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

        /// <summary>
        /// These connection fields mirror the credential set in HostBrief, but as plain properties
        /// with no switching.
        /// </summary>
        [DataMember]
        public string HostAddress { get; set; }

        [DataMember]
        public string CredentialsId { get; set; }

        [DataMember]
        public string Domain { get; set; }

        [DataMember]
        public string Username { get; set; }

        [DataMember]
        public string Password { get; set; }
    }
}
