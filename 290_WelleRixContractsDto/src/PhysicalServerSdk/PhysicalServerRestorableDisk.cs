/*
 * Describes one restorable disk or volume: id, sizes, volume name, file system and drive type,
 * drive letter, free space, block size, and whether it is the system volume.
 */
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.PhysicalServerSdk
{
    [DataContract]
    public class PhysicalServerRestorableDisk
    {
        [DataMember] public string Id { get; set; }
        [DataMember] public long OriginalSize { get; set; }
        [DataMember] public string VolumeName { get; set; }
        [DataMember] public FileSystemType FileSystemType { get; set; }
        [DataMember] public DriveTypes DriveType { get; set; }
        /// <summary>
        /// OriginalSize and ActualVolumeCapacity are separate longs set by the sender, and nothing
        /// here compares them.
        /// </summary>
        [DataMember] public long ActualVolumeCapacity { get; set; }
        [DataMember] public string DriveLetter { get; set; }
        [DataMember] public long FreeSpace { get; set; }
        [DataMember] public int BlockSize { get; set; }
        [DataMember] public bool IsSystemVolume { get; set; }
    }
}
