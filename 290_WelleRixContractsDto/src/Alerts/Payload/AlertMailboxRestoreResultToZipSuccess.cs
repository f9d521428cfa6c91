/*
 * Success alert for a mailbox restore written to a file. It carries the file destination and the
 * link expiry as text.
 */
using System;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums;
using WelleRix.Contracts.Dto.Office.Operation;

namespace WelleRix.Contracts.Dto.Alerts.Payload
{
    [Serializable]
    [DataContract]
    public class AlertMailboxRestoreResultToZipSuccess : AlertMailboxRestoreResultBaseSuccess
    {
        [DataMember] public ToFileRestoreDestination MailboxRestoreDestinationPayload { get; set; }
        
        /// <summary>
        /// The spelling is part of the serialized member name, so renaming the property changes the
        /// wire name.
        /// </summary>
        [DataMember] public string DownloadLinkExpiryDateFormated { get; set; }
    }
}
