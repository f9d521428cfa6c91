/*
 * Storage usage for one virtual machine source at an offsite server, keyed by server, end-user
 * entity, agent, cluster, system and host ids.
 */
namespace WelleRix.Contracts.Dto.BaasApi
{
    using System.Runtime.Serialization;

    [DataContract]
    public class VmOffsiteLocationStorageInfo
    {
        [DataMember]
        public string OffsiteServerId { get; set; }
        [DataMember]
        public string EndUserEntityId { get; set; }
        [DataMember]
        public string AgentId { get; set; }
        [DataMember]
        public string ClusterId { get; set; }
        [DataMember]
        public string SystemId { get; set; }
        [DataMember]
        public string HostId { get; set; }
        /// <summary>
        /// Kept beside ActualDeduplicatedBackupStorage so the protected source size can be compared
        /// with the storage it takes.
        /// </summary>
        [DataMember]
        public long SourceVmProtectedData { get; set; }
        [DataMember]
        public long ActualDeduplicatedBackupStorage { get; set; }
    }
}
