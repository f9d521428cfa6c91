/*
 * Describes one volume: its name, file system and drive type, drive letter, capacity and free
 * space as longs, block size, and whether it is the system volume. FileSystemType comes from the
 * nested type brought in by the static using.
 */
using Lannoto.WindowsAgent.Contracts.Data.Hardware;
using static Lannoto.WindowsAgent.Contracts.Data.Hardware.FileSystem;

namespace Lannoto.PhysicalBackup.Contracts.Data.Api.Restore
{
    public class VolumeDetailsBrief
    {
        public string VolumeName { get; set; }

        public FileSystemType FileSystemType { get; set; }

        public DriveTypes DriveType { get; set; }

        public long ActualVolumeCapacity { get; set; }

        public string DriveLetter { get; set; }

        public long FreeSpace { get; set; }

        public int BlockSize { get; set; }

        public bool IsSystemVolume { get; set; }
    }
}
