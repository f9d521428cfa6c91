/*
 * Reports the mount state of one virtual disk for a virtual machine as a serializable contract
 * with no logic. Identifiers, error text and drive letters travel together in one object.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto 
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

        [DataMember]
        public string IscsiSessionGuid { get; set; }

        /// <summary>
        /// ErrorMessage is independent of MountStatus, and nothing here keeps the two consistent.
        /// </summary>
        [DataMember]
        public string ErrorMessage { get; set; }

        /// <summary>
        /// MountStatus is an int, not an enum, so any value passes through without a check.
        /// </summary>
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
        /// DriveLetters is null unless set, and one mounted disk can expose several letters.
        /// </summary>
        [DataMember]
        public List<string> DriveLetters { get; set; }

        [DataMember]
        public string HostId { get; set; }

    }
}
