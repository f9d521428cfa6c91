/*
 * Selects upcoming activity by entity, host and agent, with three flags choosing whether results
 * are grouped by entity, host or virtual machine.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Widgets
{
    [DataContract]
    public class UpcomingActivityFilter
    {
        [DataMember]
        public List<string> EntityIds { get; set; }

        [DataMember]
        public List<string> HostIds { get; set; }

        [DataMember]
        public string AgentId { get; set; }

        [DataMember]
        public bool GroupEntity { get; set; }

        [DataMember]
        public bool GroupHost { get; set; }

        [DataMember]
        public bool GroupVirtualMachine { get; set; }
    }
}
