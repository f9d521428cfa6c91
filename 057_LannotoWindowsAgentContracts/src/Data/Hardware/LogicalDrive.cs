/*
 * Describes a logical drive. Most values are kept as strings, and DriveType is a display label
 * derived from DriveTypeId.
 */
namespace Lannoto.WindowsAgent.Contracts.Data.Hardware
{
    public class LogicalDrive
    {
        public string Description { get; set; }
        public string DeviceId { get; set; }
        public DriveTypes DriveTypeId { get; set; }

        /// <summary>
        /// The getter always derives the label from DriveTypeId, and the setter discards any value,
        /// so assigning the property changes nothing.
        /// </summary>
        public string DriveType
        {
            get
            {
                switch (DriveTypeId)
                {
                    case DriveTypes.RemovableDisk:
                        return "Removable Disk";
                    case DriveTypes.LocalDisk:
                        return "Local Disk";
                    case DriveTypes.NetworkDrive:
                        return "Network Drive";
                    case DriveTypes.CdRom:
                        return "Optical Drive";
                    case DriveTypes.RamDisk:
                        return "Ram Disk";
                    // NoRoot and any unlisted value land here and show as "Unknown".
                    default:
                        return "Unknown";
                }
            }
            set { }
        }

        public string FileSystem { get; set; }
        public string FreeSpace { get; set; }
        public string Name { get; set; }
        public string Size { get; set; }
        public string VolumeName { get; set; }
        public string VolumeSerialNumber { get; set; }
    }
}
