/*
 * Extends restore input with per-disk destinations keyed by string, whether existing disks may be
 * overwritten, and whether and at which drive letter the result is mounted.
 */
using Lannoto.Contracts.Data.VirtualDiskRestore;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Jobs.OperationParameters
{
    [DataContract]
    public class DiskRestoreParameters : RestoreParameters
    {
        [DataMember]
        public Dictionary<string, VirtualDiskRestoreDestination> DiskList { get; set; }

        [DataMember]
        public bool OverwriteExistingDisks { get; set; }

        [DataMember]
        public DriveLetterInfo MountToDriveLetter { get; set; }

        [DataMember]
        public bool MountDrive { get; set; }
    }
}
