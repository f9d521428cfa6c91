/*
 * Result of installing the VSS agent on one virtual machine, identified by host ID and virtual
 * machine system ID. It has a success flag, free-text details and solution, and a structured
 * error.
 */
using System.Runtime.Serialization;

namespace Lannoto.UI.Service.Interface.Dto {
    [DataContract]
    public class VssAgentInstallerOutcomeBrief {
        [DataMember]
        public string HostId { get; set; }

        [DataMember]
        public string VirtualMachineSystemId { get; set; }

        [DataMember]
        public bool Success { get; set; }

        [DataMember]
        public string Details { get; set; }

        [DataMember]
        public string Solution { get; set; }

        [DataMember]
        public ErrorNotificationBrief Error { get; set; }
    }
}
