using Lannoto.Contracts.Data.Config;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Jobs
{
    /// <summary>
    /// Where a virtual disk restore is mounted: the backup location, the chosen share path and the
    /// identifiers used for the mount.
    /// </summary>
    [DataContract]
    public class VirtualDiskRestoreDestination
    {
        [DataMember]
        public BackupLocation Location { get; set; }

        /// <summary>
        /// Shared folder path of the selected backup 
        /// </summary>
        [DataMember]
        public string SelectedDestinationPath { get; set; }

        /// <summary>
        /// Hyper-V's datastore name used for mounting
        /// </summary>
        [DataMember]
        public string DatastoreName { get; set; }

        /// <summary>
        /// Hyper-V's MountedDiskID used for mounting
        /// </summary>
        [DataMember]
        public string MountedDiskId { get; set; }

        /// <summary>
        /// Hyper-V's platform filename used for mounting
        /// </summary>
        [DataMember]
        public string PlatformFilename { get; set; }
    }
}
