/*
 * Carries one notification configuration as a serializable contract with no logic joining its
 * parts. It holds outcome flags, digest and status email timing, SMTP settings, a remote event log
 * target and credentials.
 */
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
    [DataContract]
    public class NotificationSettingsBrief
    {
        [DataMember]
        public string Id { get; set; }

        /// <summary>
        /// NotificationType is an int, and nothing here checks which other members apply to a given
        /// value.
        /// </summary>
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
        /// Trigger times are strings, so this type enforces no time format.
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

        /// <summary>
        /// SmtpPort is a plain int with no range check, so zero or out-of-range ports pass through.
        /// </summary>
        [DataMember]
        public int SmtpPort { get; set; }

        [DataMember]
        public string SmtpFrom { get; set; }

        /// <summary>
        /// Recipients are one string rather than a list, and nothing here splits or checks the
        /// addresses in it.
        /// </summary>
        [DataMember]
        public string SmtpRecipients { get; set; }

        [DataMember]
        public bool SmtpEnableSsl { get; set; }

        [DataMember]
        public string HostAddress { get; set; }

        [DataMember]
        public string CredentialsId { get; set; }

        [DataMember]
        public string Domain { get; set; }

        [DataMember]
        public string Username { get; set; }
        /// <summary>
        /// Password is serialized like any other member, so it travels with the rest of the
        /// settings.
        /// </summary>
        [DataMember]
        public string Password { get; set; }

        [DataMember]
        public bool SendStatusEmail { get; set; }

        [DataMember]
        public string StatusEmailTriggerTime { get; set; }
    }
}
