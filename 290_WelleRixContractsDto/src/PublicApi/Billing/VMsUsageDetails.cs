/*
 * Describes one VM's usage for a month and year by name, path and AgentType enum value.
 */
using System;
using System.Runtime.Serialization;

using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.PublicApi.Billing
{
    [Serializable]
    [DataContract]
    public class VMsUsageDetails 
    {        
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public int Year { get; set; }
        [DataMember]
        public int Month { get; set; }
        [DataMember]
        public string Path { get; set; }
        [DataMember]
        public AgentType AgentType { get; set; }
    }
}
