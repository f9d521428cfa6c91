/*
 * Groups the mailboxes discovery found in one tenant under its TenantId.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Office.General
{
    /// <summary>
    /// Mailboxes found in one tenant.
    /// </summary>
    [DataContract]
    [Serializable]
    public class MailboxDiscoveryParameters
    {
        [DataMember]
        public string TenantId { get; set; }

        /// <summary>
        /// No constructor sets it, so it is null until assigned.
        /// </summary>
        [DataMember]
        public List<DiscoveredMailbox> DiscoveredMailboxes { get; set; }
    }
}
