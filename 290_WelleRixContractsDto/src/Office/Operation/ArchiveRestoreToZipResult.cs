/*
 * Archive restore-to-zip result: everything from MailboxRestoreToZipResult plus one
 * ToFileRestoreDestination payload naming where the archive output goes.
 */
using System;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.Office.Operation
{
    [DataContract]
    [Serializable]
    public class ArchiveRestoreToZipResult : MailboxRestoreToZipResult
    {
        [DataMember]
        public ToFileRestoreDestination ArchiveRestoreDestinationPayload { get; set; }
    }
}
