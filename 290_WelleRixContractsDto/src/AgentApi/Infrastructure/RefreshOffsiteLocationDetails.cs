/*
 * Carries the connection settings of one offsite location for an account, with the virtual
 * machines assigned to it. VirtualMachineAssignment is taken from the public API namespace.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.PublicApi.Infrastructure;

namespace WelleRix.Contracts.Dto.AgentApi.Infrastructure
{
    [DataContract]
    public class RefreshOffsiteLocationDetails
    {
        [DataMember]
        public string AccountId { get; set; }

        [DataMember]
        public string DisplayName { get; set; }

        [DataMember]
        public string ServerAddress { get; set; }

        [DataMember]
        public string Username { get; set; }

        /// <summary>
        /// Both ports are plain ints, so a port that is never set is sent as 0.
        /// </summary>
        [DataMember]
        public int DataPort { get; set; }

        [DataMember]
        public int ControlPort { get; set; }

        [DataMember]
        public string OffsiteServerId { get; set; }

        [DataMember]
        public List<VirtualMachineAssignment> VirtualMachineAssignments { get; set; }
    }
}
