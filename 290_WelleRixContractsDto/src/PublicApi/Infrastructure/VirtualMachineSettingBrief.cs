/*
 * Serializable settings of one virtual machine: template assignment, continuous protection
 * frequency, replication, muting and an account link, on top of the inherited BaseBrief fields.
 */
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.PublicApi.Infrastructure
{
    [DataContract]
    public class VirtualMachineSettingBrief : BaseBrief
    {
        [DataMember]
        public string EntityId { get; set; }
        [DataMember]
        public string ClusterId { get; set; }
        [DataMember]
        public string AgentId { get; set; }
        [DataMember]
        public string AssignedTemplate { get; set; }
        /// <summary>
        /// Nullable, so a machine can carry no frequency at all rather than a default enum value.
        /// </summary>
        [DataMember]
        public CdpMaxFrequency? CdpFrequency { get; set; }
        /// <summary>
        /// Enabled and active are separate flags; nothing here ties one to the other.
        /// </summary>
        [DataMember]
        public bool ReplicationEnabled { get; set; }
        [DataMember]
        public bool ReplicationActive { get; set; }
        [DataMember]
        public string ReplicationHostId { get; set; }
        [DataMember]
        public string SystemId { get; set; }
        [DataMember]
        public bool Mute { get; set; }
        [DataMember]
        public bool StartFromScratchGranted { get; set; }
        [DataMember]
        public bool ApplyingTemplate { get; set; }
        [DataMember]
        public string BaasAccountId { get; set; }
    }
}
