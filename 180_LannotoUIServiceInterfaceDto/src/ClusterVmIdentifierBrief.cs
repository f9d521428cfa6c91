/*
 * Identifies one virtual machine by its cluster, its host and the machine itself, using both an id
 * and a display name at each level. Every property is a data member, so all eight travel when the
 * object is serialized.
 */
namespace Lannoto.UI.Service.Interface.Dto
{
    using System.Runtime.Serialization;

    [DataContract]
    public class ClusterVmIdentifierBrief
    {
        [DataMember]
        public string ClusterId { get; set; }

        [DataMember]
        public string HostId { get; set; }

        [DataMember]
        public int HostType { get; set; }

        [DataMember]
        public string HostName { get; set; }

        [DataMember]
        public string HostLabel { get; set; }

        [DataMember]
        public string VirtualMachineSystemId { get; set; }

        [DataMember]
        public string VirtualMachineDbId { get; set; }

        [DataMember]
        public string VirtualMachineName { get; set; }

        /// <summary>
        /// This empty constructor sets nothing, so a new instance starts with null strings and a
        /// HostType of zero.
        /// </summary>
        public ClusterVmIdentifierBrief()
        {
        }
    }
}
