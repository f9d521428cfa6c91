/*
 * Holds a serializable record of one virtual machine that a backup location scan flagged, with its
 * cluster, host, location and latest corrupted version.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
{
    [DataContract]
    public class AffectedVirtualMachineBrief
    {
        [DataMember]
        public string ClusterId { get; set; }
        [DataMember]
        public string VirtualMachineSystemId { get; set; }
        [DataMember]
        public string VirtualMachineName { get; set; }
        [DataMember]
        public string HostId { get; set; }
        [DataMember]
        public string HostName { get; set; }
        [DataMember]
        public string BackupLocationId { get; set; }
        [DataMember]
        public string LatestCorruptedVersion { get; set; }
        /// <summary>
        /// The date is kept as a string, so this type does no parsing or time-zone handling.
        /// </summary>
        [DataMember]
        public string LatestCorruptedVersionDate { get; set; }
        [DataMember]
        public bool Dismissing { get; set; }
    }
}
