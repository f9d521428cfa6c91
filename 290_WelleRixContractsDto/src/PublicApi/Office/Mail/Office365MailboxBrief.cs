/*
 * Describes one Office 365 mailbox: its domain, tenant and entity, display name and SMTP address,
 * backup and subscription flags, latest backup and restore times and errors, and a status value.
 * No member is Required and none has logic, so any field may arrive null or at its default.
 */
using System;
using WelleRix.Contracts.Dto.Enums;
using WelleRix.Contracts.Dto.Enums.Common;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Office.Mail
{
    [DataContract]
    public class Office365MailboxBrief : BaseBrief
    {
        [DataMember]
        public string DomainId { get; set; }




        [DataMember]
        public string TenantId { get; set; }




        [DataMember]
        public string DisplayName { get; set; }




        [DataMember]
        public string SmtpAddress { get; set; }




        /// <summary>
        /// BackupEnabled, IncludedInSubscription, BackupSuspended and SuppressedDueToSubscription
        /// are independent flags. This class does not keep them consistent with each other or with
        /// Status.
        /// </summary>
        [DataMember]
        public bool BackupEnabled { get; set; }




        [DataMember]
        public bool IncludedInSubscription { get; set; }




        [DataMember]
        public bool BackupsCleanedUp { get; set; }




        [DataMember]
        public bool BackupSuspended { get; set; }




        [DataMember]
        public bool UserNoLongerActive { get; set; }




        [DataMember]
        public bool NoMailbox { get; set; }




        [DataMember]
        public string EntityId { get; set; }


        [DataMember]
        public string EntityName { get; set; }




        [DataMember]
        public string DomainName { get; set; }




        [DataMember]
        public string LastBackupError { get; set; }




        [DataMember]
        public bool HasWarningItemsToRetry { get; set; }




        /// <summary>
        /// These last-event timestamps are all nullable; null means no time is recorded for that
        /// kind of backup or restore.
        /// </summary>
        [DataMember]
        public DateTime? LastSuccessfulBackup { get; set; }




        [DataMember]
        public DateTime? LastFailedBackup { get; set; }




        [DataMember]
        public DateTime? LastSuccessfulRestore { get; set; }




        [DataMember]
        public DateTime? LastFailedRestore { get; set; }




        [DataMember]
        public DateTime? LastWarningBackup { get; set; }

        [DataMember]
        public string LastRestoreError { get; set; }



        [DataMember]
        public bool SuppressedDueToSubscription { get; set; }


        [DataMember]
        public OfficeMailboxStatus Status { get; set; }
    }
}
