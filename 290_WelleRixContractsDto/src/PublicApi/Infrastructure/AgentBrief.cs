/*
 * Carries one agent's state as a data contract: its identity and owning entity, version and
 * upgrade details, time zone, public key, connection and refresh flags, and counts of hosts and
 * virtual machines. Every property is a DataMember, so each one is serialized.
 */
namespace WelleRix.Contracts.Dto.PublicApi.Infrastructure
{
    [System.Runtime.Serialization.DataContract]
    public class AgentBrief : BaseBrief
    {
        /// <summary>
        /// EntityId and the nested Entity brief are set separately, and nothing in this class keeps
        /// them in step.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string EntityId { get; set; }
        [System.Runtime.Serialization.DataMember]
        public PublicApi.Entity.EntityBrief Entity { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string Name { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string FriendlyName { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string Version { get; set; }
        [System.Runtime.Serialization.DataMember]
        public WelleRix.Contracts.Dto.Enums.Common.AgentType AgentType { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string UpgradeVersion { get; set; }
        /// <summary>
        /// VersionCode is nullable, so a missing code serializes as null rather than 0. HostCount
        /// and VirtualMachineCount default to 0 instead.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public int? VersionCode { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string TimezoneId { get; set; }
        [System.Runtime.Serialization.DataMember]
        public RsaParameterBrief PublicKey { get; set; }
        /// <summary>
        /// Connected, Stale, UpdatingData and UpdateError are independent booleans with no combined
        /// state, so a reader must check each one.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public bool Connected { get; set; }
        [System.Runtime.Serialization.DataMember]
        public bool Stale { get; set; }
        [System.Runtime.Serialization.DataMember]
        public bool UpdatingData { get; set; }
        [System.Runtime.Serialization.DataMember]
        public bool UpdateError { get; set; }
        /// <summary>
        /// Null when no infrastructure update time has been recorded.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public System.DateTime? LastInfrastructureUpdate { get; set; }
        /// <summary>
        /// RequiresUpgrade and UpgradeIncompatible are stored beside UpgradeVersion. This type
        /// derives none of them from another.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public bool RequiresUpgrade { get; set; }
        [System.Runtime.Serialization.DataMember]
        public bool UpgradeIncompatible { get; set; }
        [System.Runtime.Serialization.DataMember]
        public bool Active { get; set; }
        [System.Runtime.Serialization.DataMember]
        public int HostCount { get; set; }
        [System.Runtime.Serialization.DataMember]
        public int VirtualMachineCount { get; set; }
        [System.Runtime.Serialization.DataMember]
        public bool HasVmWare { get; set; }
    }
}
