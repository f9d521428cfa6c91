using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Office.Operation
{
    /// <summary>
    /// Result of a mailbox restore; the payload's type says where it went.
    /// </summary>
    [DataContract]
    [Serializable]
    public class MailboxRestoreResult
    {
        [DataMember]
        public ToRestoreDestination MailboxRestoreDestinationPayload { get; set; }
    }
}
