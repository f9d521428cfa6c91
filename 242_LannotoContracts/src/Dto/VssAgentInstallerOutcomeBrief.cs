/*
 * Outcome record for one host and virtual machine pair: a Success flag, details and solution text,
 * and a nested ErrorNotificationBrief that stays null until set.
 */
using Lannoto.Contracts.Data.Jobs;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
{
    [DataContract]
    public class VssAgentInstallerOutcomeBrief
    {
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
