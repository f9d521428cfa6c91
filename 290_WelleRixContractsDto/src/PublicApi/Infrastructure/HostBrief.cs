/*
 * Summarizes one host: its identity and owning entity, its agent, its license and the licenses of
 * its virtual machines, its cluster, its backup, offsite copy and replication health, and agent
 * connection flags. Every property is a DataMember.
 */
namespace WelleRix.Contracts.Dto.PublicApi.Infrastructure
{
    [System.Runtime.Serialization.DataContract]
    public class HostBrief : BaseBrief
    {
        /// <summary>
        /// EntityId and EntityLabel are separate strings, and nothing here keeps the label in step
        /// with the id.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string EntityId { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string EntityLabel { get; set; }
        /// <summary>
        /// The agent appears as flat values (AgentId, AgentVersion, AgentLastUpdated and the Agent
        /// flags) rather than as a nested AgentBrief. They hold whatever the producer filled in.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string AgentId { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string Address { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string Name { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string FriendlyName { get; set; }
        /// <summary>
        /// Type, HostStatus, BackupStatus and OffsiteCopyStatus are plain ints rather than enums,
        /// so this type enforces no range on them.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public int Type { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string LicenseId { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string HardwareId { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string ExternalIdentifier { get; set; }
        /// <summary>
        /// Defaults to false, so a host reads as not removed unless a producer sets this flag.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public bool Removed { get; set; }
        [System.Runtime.Serialization.DataMember]
        public int VirtualMachineCount { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string Version { get; set; }
        [System.Runtime.Serialization.DataMember]
        public bool UpdateRequired { get; set; }
        /// <summary>
        /// License is the host's own license, and VmsLicenses is a separate list. Either may be
        /// null when unset.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public LicenseBrief License { get; set; }
        [System.Runtime.Serialization.DataMember]
        public System.Collections.Generic.List<LicenseBrief> VmsLicenses { get; set; }
        [System.Runtime.Serialization.DataMember]
        public int HostStatus { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string ClusterName { get; set; }
        [System.Runtime.Serialization.DataMember]
        public int BackupStatus { get; set; }
        [System.Runtime.Serialization.DataMember]
        public int OffsiteCopyStatus { get; set; }
        /// <summary>
        /// Null when the agent has no recorded update time.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public System.DateTime? AgentLastUpdated { get; set; }
        [System.Runtime.Serialization.DataMember]
        public bool AgentStale { get; set; }
        [System.Runtime.Serialization.DataMember]
        public bool AgentDisconnected { get; set; }
        [System.Runtime.Serialization.DataMember]
        public bool AgentUpdateError { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string AgentVersion { get; set; }
        /// <summary>
        /// The three health values share the BackupHealthStatus type from the Widgets namespace.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public PublicApi.Widgets.BackupHealthStatus BackupHealth { get; set; }
        [System.Runtime.Serialization.DataMember]
        public PublicApi.Widgets.BackupHealthStatus OffsiteCopyHealth { get; set; }
        [System.Runtime.Serialization.DataMember]
        public PublicApi.Widgets.BackupHealthStatus ReplicationHealth { get; set; }
        [System.Runtime.Serialization.DataMember]
        public bool IsFreeware { get; set; }
        [System.Runtime.Serialization.DataMember]
        public bool SmaActive { get; set; }
        [System.Runtime.Serialization.DataMember]
        public bool HasMuted { get; set; }
    }
}
