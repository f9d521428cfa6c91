/*
 * Describes one disk or volume offered for protection: whether it is protected and supported, its
 * identity and names, file system, free and total size as long values, and a system-volume flag.
 */
namespace Lannoto.PhysicalBackup.Contracts.Data.Api.Configuration
{
    public class ProtectDiskBrief
    {
        public bool IsProtected { get; set; }
        public bool IsSupported { get; set; }

        public string Id { get; set; }
        public string Name { get; set; }
        public string FileSystem { get; set; }
        public long FreeSpace { get; set; }
        public long DiskSize { get; set; }
        public string Description { get; set; }
        public string VolumeId { get; set; }
        public string VolumeName { get; set; }
        public string VolumeSerialNumber { get; set; }
        public bool IsSystemVolume { get; set; }
    }
}
