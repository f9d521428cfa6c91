using System;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.Office.General
{
    /// <summary>
    /// A mailbox found by discovery, with its status.
    /// </summary>
    [DataContract]
    [Serializable]
    public class DiscoveredMailbox
    {
        [DataMember]
        public string MailboxDisplayName { get; set; }

        [DataMember]
        public MailboxDiscoveryStatus MailboxDiscoveryStatus { get; set; }
    }
}
