/*
 * Reports the mount state of one virtual disk: the owning virtual machine's ids, cluster, host and
 * name, the disk identifier and iSCSI session, the resulting drive letters or mounted disk id, an
 * int status code and an error message.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
{
    [DataContract]
    public class MountedDriveStatusBrief
    {
        [DataMember]
        public string VirtualMachineId { get; set; }

        [DataMember]
        public string VirtualMachineSystemId { get; set; }

        [DataMember]
        public string VirtualMachineClusterId { get; set; }

        [DataMember]
        public string VirtualMachineHostId { get; set; }

        [DataMember]
        public string VirtualDiskIdentifier { get; set; }

        /// <summary>
        /// Held as a string, so the GUID format is not checked by this class.
        /// </summary>
        [DataMember]
        public string IscsiSessionGuid { get; set; }

        [DataMember]
        public string ErrorMessage { get; set; }

        [DataMember]
        public int MountStatus { get; set; }

        [DataMember]
        public string VirtualMachineName { get; set; }

        [DataMember]
        public string HostLabel { get; set; }

        [DataMember]
        public string PlatformFilename { get; set; }

        [DataMember]
        public string MountedDiskId { get; set; }

        /// <summary>
        /// Not initialized here, so a disk with no drive letters may arrive with a null list rather
        /// than an empty one.
        /// </summary>
        [DataMember]
        public List<string> DriveLetters { get; set; }

        [DataMember]
        public string HostId { get; set; }
    }
}
