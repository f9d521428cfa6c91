/*
 * Data contract that maps each host to its accessibility status, held in a dictionary keyed by
 * host.
 */
using Lannoto.Vmb.SharedContracts.Data.Config;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.BackupAgents
{
    [DataContract]
    public class BackupAgentConnectionStatusCallback
    {
        public BackupAgentConnectionStatusCallback()
        {
            // Starts empty so that new instances can take entries without a null check.
            HostAccessibilityPairs = new Dictionary<HostBase, HostAccessibilityStatus>();
        }
        [DataMember]
        public Dictionary<HostBase, HostAccessibilityStatus> HostAccessibilityPairs { get; set; }
    }
}
