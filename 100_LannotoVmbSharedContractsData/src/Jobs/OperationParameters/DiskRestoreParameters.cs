using Lannoto.Vmb.SharedContracts.Data.VirtualDiskRestore;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters
{
    /// <summary>
    /// Parameters for restoring selected disks, built on the general restore parameters.
    /// </summary>
    [DataContract]
    public class DiskRestoreParameters : RestoreParameters
    {
        /// <summary>
        /// The list of disks to include in the restore operation, as well as any additional info about them, like SCSI position
        /// The key is the guid of the disk to restore. That must match one of the disks in the [DiskMap] of the backup
        /// The value is information about the additional data to the OssVolume object
        /// </summary>
        [DataMember]
        public Dictionary<string, VirtualDiskRestoreDestination> DiskList { get; set; }

        /// <summary>
        /// If set to false, no disk with conflicting target destination will be overwritten
        /// </summary>
        [DataMember]
        public bool OverwriteExistingDisks { get; set; }

        /// <summary>
        /// The drive letter to mount the volume on. If empty, it will use the first free drive letter starting at
        /// the value of: Properties.Settings.Default.DriveLetterToStartMountingRestored
        /// </summary>
        [DataMember]
        public DriveLetterInfo MountToDriveLetter { get; set; }

        /// <summary>
        /// Controls whether the restored volume is mounted. MountToDriveLetter picks the letter to
        /// use.
        /// </summary>
        [DataMember]
        public bool MountDrive { get; set; }

        /// <summary>
        /// Only the two flags are added. DiskList and MountToDriveLetter do not appear in the
        /// rendered properties.
        /// </summary>
        public override void RenderTo(IDictionary<string, object> props)
        {
            base.RenderTo(props);

            props[nameof(this.MountDrive)] = this.MountDrive;
            props[nameof(this.OverwriteExistingDisks)] = this.OverwriteExistingDisks;
        }
    }
}
