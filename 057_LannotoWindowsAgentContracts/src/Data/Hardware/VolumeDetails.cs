
/*
 * Describes one volume: its flags, block size, free space, offset, capacity, names, drive type,
 * logical drive and file system type.
 */
namespace Lannoto.WindowsAgent.Contracts.Data.Hardware
{
    public class VolumeDetails
    {
        public bool IsSystemVolume { get; set; }
        public bool IsSpannedVolume { get; set; }
        public bool IsCompressedVolume { get; set; }
        public int BlockSize { get; set; }
        public long FreeSpace { get; set; }
        public long StartingOffset { get; set; }
        public long ActualVolumeCapacity { get; set; }
        public string VolumeName { get; set; }
        public string DriveLetter { get; set; }
        public DriveTypes DriveType { get; set; }
        public LogicalDrive LogicalDrive { get; set; }
        public FileSystem.FileSystemType FileSystemType { get; set; }

        /// <summary>
        /// The strings start empty rather than null and the enums start at Unknown and Other, so
        /// readers can use them without null checks. LogicalDrive still starts null.
        /// </summary>
        public VolumeDetails()
        {
            VolumeName = "";
            DriveLetter = "";
            DriveType = DriveTypes.Unknown;
            FileSystemType = FileSystem.FileSystemType.Other;
        }
    }
}
