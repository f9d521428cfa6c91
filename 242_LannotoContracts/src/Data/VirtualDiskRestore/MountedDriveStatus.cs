/*
 * Data contract reporting one mounted virtual disk: the ids of its virtual machine, cluster, host
 * and customer, the disk identifier, an iSCSI session id, and a mount status with an error
 * message. It also carries display labels, the platform filename, the mounted disk id and the
 * assigned drive letters.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace Lannoto.Contracts.Data.VirtualDiskRestore
{
    [DataContract]
    public class MountedDriveStatus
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
        public string VirtualMachineCustomerId { get; set; }

        [DataMember]
        public string VirtualDiskIdentifier { get; set; }

        [DataMember]
        public Guid IscsiSessionGuid { get; set; }

        [DataMember]
        public string ErrorMessage { get; set; }

        [DataMember]
        public MountStatus Status { get; set; }

        [DataMember]
        public string VirtualMachineName { get; set; }

        [DataMember]
        public string HostLabel { get; set; }

        [DataMember]
        public string PlatformFilename { get; set; }

        /// <summary>
        /// This has no initializer, so it is null unless assigned or present in the received data;
        /// check it before enumerating.
        /// </summary>
        [DataMember]
        public List<string> DriveLetters { get; set; }

        [DataMember]
        public string MountedDiskId { get; set; }

        /// <summary>
        /// Stored separately from VirtualMachineHostId, and nothing here keeps the two in step.
        /// </summary>
        [DataMember]
        public string HostID { get; set; }
    }
}
