/*
 * Report for an instant-boot session on one virtual machine, with its cluster id, a success flag
 * and an ErrorNotificationBrief.
 */
using Lannoto.Contracts.Data.Jobs;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
{
    [DataContract]
    public class InstantBootCallbackBrief
    {
        [DataMember]
        public string ActiveInstantBootSessionId { get; set; }
        [DataMember]
        public string ClusterId { get; set; }
        [DataMember]
        public string VirtualMachineSystemId { get; set; }
        [DataMember]
        public bool Success { get; set; }
        [DataMember]
        public ErrorNotificationBrief ErrorMessage { get; set; }
    }
}
