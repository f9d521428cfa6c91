using Lannoto.Vmb.SharedContracts.Data.Config;
using System.Linq;
using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Jobs
{
    /// <summary>
    /// This class is used to BMR a VMs virtual disks from backup by allowing the destination
    /// of a restore of its virtual disk to the user's preferred destination
    /// </summary>
    [DataContract]
    public class VirtualDiskRestoreDestination
    {
        /// <summary>
        /// BackupLocationId, BackupLocationDisplayName and BackupLocationNetworkPathId
        /// </summary>
        [DataMember]
        public BackupLocation Location { get; set; }

        /// <summary>
        /// This is the destination path that the virtual disk should be restored to
        /// This should be populated after the end user chooses the destination path for each virtual disk
        /// that they want to restore from backup
        /// </summary>
        [DataMember]
        public string SelectedDestinationPath { get; set; }

        /// <summary>
        /// This is the name of the destination datastore that the user wishes to restore the VMDK to.
        /// If not set then no restore to a datastore folder will take place.
        /// </summary>
        [DataMember]
        public string DatastoreName { get; set; }

        /// <summary>
        /// This is the ID of the destination disk that the user wishes to restore the virtual disk to 
        /// its original location i.e. its original disk layout terms
        /// </summary>
        [DataMember]
        public string MountedDiskId { get; set; }

        /// <summary>
        /// This is the filename that the virtual disk should be restored to
        /// This should be populated after the end user chooses the destination filename for each virtual disk
        /// that they want to restore from backup
        /// </summary>
        [DataMember]
        public string PlatformFilename { get; set; }
    }
}
