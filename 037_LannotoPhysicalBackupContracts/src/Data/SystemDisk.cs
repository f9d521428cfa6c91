/*
 * Describes a disk or volume. The constructor sets every string to empty and IsSupported to false;
 * sizes start at 0 and IsSystemVolume at false, so no property starts null. ProtectedDisk extends
 * this class with a protection flag.
 */
namespace Lannoto.PhysicalBackup.Contracts.Data
{
    public class SystemDisk
    {
        public SystemDisk()
        {
            IsSupported = false;
            DeviceId = "";
            FileSystem = "";
            Description = "";
            VolumeId = "";
            VolumeName = "";
            VolumeSerialNumber = "";
        }

        public bool IsSupported { get; set; }
        public string DeviceId { get; set; }
        public long FreeSpace { get; set; }
        public long DiskSize { get; set; }
        public string FileSystem { get; set; }
        public string Description { get; set; }
        public string VolumeName { get; set; }
        public string VolumeSerialNumber { get; set; }
        public string VolumeId { get; set; }
        public bool IsSystemVolume { get; set; }
    }
}
