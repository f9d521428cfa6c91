/*
 * Serializable record of one virtual machine with its host, its backup location and the latest
 * version flagged as corrupted, plus a flag for a dismissal in progress.
 */
using System.Runtime.Serialization;
using Lannoto.Contracts.Data.Config;

namespace Lannoto.Services.UserInterface.Interface.Dto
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
        /// A string, so its format is whatever the sender writes, and nothing here parses it.
        /// </summary>
        [DataMember]
        public string LatestCorruptedVersionDate { get; set; }

        [DataMember]
        public bool Dismissing { get; set; }
    }
}
