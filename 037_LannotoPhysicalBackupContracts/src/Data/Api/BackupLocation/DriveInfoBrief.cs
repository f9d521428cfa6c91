/*
 * Plain description of one drive: its device id, file system, description, volume name and serial,
 * and free space as a long.
 */
namespace Lannoto.PhysicalBackup.Contracts.Data.Api.BackupLocation
{
    public class DriveInfoBrief
    {
        public string DeviceId { get; set; }

        public long FreeSpace { get; set; }

        public string FileSystem { get; set; }

        public string Description { get; set; }

        public string VolumeName { get; set; }

        public string VolumeSerialNumber { get; set; }
    }
}
