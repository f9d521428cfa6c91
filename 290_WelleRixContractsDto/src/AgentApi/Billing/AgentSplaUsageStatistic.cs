/*
 * Records one virtual machine's Spla usage for a month and year, identified by cluster, system id,
 * name and path, with its hypervisor type.
 */
using System;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.AgentApi.Billing
{
    [Serializable]
    [DataContract]
    public class AgentSplaUsageStatistic
    {
        [DataMember]
        public string ClusterId { get; set; }

        [DataMember]
        public string VmSystemId { get; set; }

        [DataMember]
        public string VmName { get; set; }

        /// <summary>
        /// Month and Year are plain ints with no range check here.
        /// </summary>
        [DataMember]
        public int Month { get; set; }

        [DataMember]
        public int Year { get; set; }

        [DataMember]
        public HostType HypervisorType { get; set; }

        [DataMember]
        public string VmPath { get; set; }
    }
}
