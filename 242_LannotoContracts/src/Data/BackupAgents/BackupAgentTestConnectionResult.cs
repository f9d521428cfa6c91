/*
 * Data contract with the result of a connection test to a backup agent: its status, protocol
 * version, agent id and host name.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.BackupAgents
{
    [DataContract]
    public class BackupAgentTestConnectionResult
    {
        public BackupAgentTestConnectionResult()
        {
            // Unknown is member 0, the enum's default, so this matches an unset field.
            BackupAgentConnectionStatus = BackupAgentConnectionStatus.Unknown;
        }

        /// <summary>
        /// Creates an instance of the class.
        /// </summary>
        /// <param name="protocolVersion">Protocol version of the agent.</param>
        public BackupAgentTestConnectionResult(string protocolVersion, BackupAgentConnectionStatus backupAgentConnectionStatus)
        {
            // This constructor leaves AgentId and HostName null; callers set them afterwards.
            ProtocolVersion = protocolVersion;
            BackupAgentConnectionStatus = backupAgentConnectionStatus;
        }

        [DataMember]
        public BackupAgentConnectionStatus BackupAgentConnectionStatus { get; set; }

        [DataMember]
        public string ProtocolVersion { get; set; }

        [DataMember]
        public string AgentId { get; set; }

        [DataMember]
        public string HostName { get; set; }
    }
}
