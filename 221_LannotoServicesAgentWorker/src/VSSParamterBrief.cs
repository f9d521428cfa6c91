/*
 * Data contract carrying the VSS agent's username, password and domain with host and virtual
 * machine identifiers; every property is a DataMember string, so all six serialize.
 */
using System.Runtime.Serialization;

namespace Lannoto.Services.Agent.Worker
{
    [DataContract]
    public class VSSParamterBrief
    {
        [DataMember]
        public string VssAgentUsername { get; set; }
        [DataMember]
        public string VssAgentPassword { get; set; }
        [DataMember]
        public string VssAgentDomain { get; set; }
        [DataMember]
        public string HostId { get; set; }
        [DataMember]
        public string VirtualMachineId { get; set; }
        [DataMember]
        public string VirtualMachineSystemId { get; set; }
    }
}
