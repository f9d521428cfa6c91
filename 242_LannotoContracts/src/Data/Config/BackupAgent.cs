/*
 * Serializable description of a backup agent: where to reach it, its token, the host it runs on,
 * its connection status and node. The supported host OS types are not stored fields but are looked
 * up from the startup configuration for the node.
 */
using Lannoto.Contracts.Data.BackupAgents;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Config
{
    [DataContract]
    public class BackupAgent
    {
        /// <summary>
        /// Defaults make a new agent read as Unknown status and Invalid node until these are set.
        /// </summary>
        public BackupAgent()
        {
            ConnectionStatus = BackupAgentConnectionStatus.Unknown;
            Node = BackupAgentNodes.Invalid;
        }

        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public int Port { get; set; }

        [DataMember]
        public string AuthenticationToken { get; set; }

        [DataMember]
        public string Address { get; set; }

        [DataMember]
        public string RunsOnHostId { get; set; }

        [DataMember]
        public BackupAgentConnectionStatus ConnectionStatus { get; set; }

        [DataMember]
        public BackupAgentNodes Node { get; set; }

        /// <summary>
        /// Computed on each read by using the node's integer value as an index into AllConfigs, so
        /// every node value needs a matching entry at that position.
        /// </summary>
        [DataMember]
        public List<HostOperatingSystemType> HostOsTypes => BackupAgentStartupConfiguration.AllConfigs[(int)Node].SupportedOsTypes;

        public bool IsLocalHost()
        {
            // Address must be non-null. Only these two spellings match, without regard to case, so
            // "localhost" counts but other names for the local machine do not.
            return Address.Equals("LOCALHOST", StringComparison.OrdinalIgnoreCase) || Address.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase);
        }
    }
}
