/*
 * Summarizes a mailbox operation for an alert: mailboxes, state, start and end times, result,
 * type, error codes, an optional download link with expiry, warnings and service principal type.
 * Every member is a plain settable property, and nothing here checks that they agree.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;
using WelleRix.Contracts.Dto.Office.Operation;
using WelleRix.Contracts.Dto.Enums;

namespace WelleRix.Contracts.Dto.OfficeApi.Alert
{
    /// <summary>
    /// KnownType lets DataContractSerializer write and read a MailboxRestoreResultAlertBrief
    /// through a member typed as this class; without it such an instance fails to serialize.
    /// </summary>
    [DataContract]
    [KnownType(typeof(MailboxRestoreResultAlertBrief))]
    public class MailboxResultAlertBrief
    {
        [DataMember]
        public List<Mailbox> Mailboxes { get; set; }

        [DataMember]
        public AlertState AlertState { get; set; }

        [DataMember]
        public DateTime? OperationStartTime { get; set; }

        [DataMember]
        public DateTime? OperationEndTime { get; set; }

        [DataMember]
        public OperationResult OperationResult { get; set; }

        [DataMember]
        public MailboxOperationType OperationType { get; set; }

        [DataMember]
        public List<string> OperationErrorCodes { get; set; }

        [DataMember]
        public string DownloadLink { get; set; }

        [DataMember]
        public DateTimeOffset? DownloadLinkExpirydate { get; set; }

        /// <summary>
        /// HasWarnings is set separately and is not derived from the Warnings list.
        /// </summary>
        [DataMember]
        public bool HasWarnings { get; set; }

        [DataMember]
        public List<OfficeRestoreItemWarning> Warnings { get; set; }

        [DataMember]
        public Office365ServicePrincipalType ServicePrincipalType { get; set; }

        [DataMember]
        public DateTime? OldestSuccessfulBackupTimestamp { get; set; }
    }
}
