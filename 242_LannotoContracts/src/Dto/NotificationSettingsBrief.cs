/*
 * Holds one notification setup: which backup and restore outcomes to report, whether to batch them
 * into a daily digest, and delivery settings for SMTP or a remote event log with optional
 * credentials. The constructor sets only SmtpPort; every other member starts at its type default,
 * so flags are false, ints 0 and strings null.
 */
#region Using Directives

using System.Runtime.Serialization;

#endregion
namespace Lannoto.Contracts.Dto
{
    [DataContract]
    public class NotificationSettingsBrief
    {
        public NotificationSettingsBrief()
        {
            // Port 25 is the standard SMTP port, so an object created with new and never given a
            // port still uses the usual mail port, while SmtpEnableSsl stays false.
            SmtpPort = 25;
        }

        #region [-- Properties --]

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

        [DataMember]
        public bool SendAsDailyDigest { get; set; }

        /// <summary>
        /// Time will always be given in UTC Time
        /// </summary>
        [DataMember]
        public string TriggerTime { get; set; }

        [DataMember]
        public bool RemoteEventLog { get; set; }

        [DataMember]
        public string NotificationServerId { get; set; }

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

        [DataMember]
        public string HostAddress { get; set; }

        /// <summary>
        /// CredentialsId sits beside explicit Domain, Username and Password; the class does not
        /// require either form or check that they agree.
        /// </summary>
        [DataMember]
        public string CredentialsId { get; set; }

        [DataMember]
        public string Domain { get; set; }

        [DataMember]
        public string Username { get; set; }

        [DataMember]
        public string Password { get; set; }

        /// <summary>
        /// Daily Status Emails
        /// </summary>
        [DataMember]
        public bool SendStatusEmail { get; set; }

        /// <summary>
        /// Time will always be given in UTC Time
        /// </summary>
        [DataMember]
        public string StatusEmailTriggerTime { get; set; }

        #endregion 
    }
}
