/*
 * Describes a drive: its type, size, connection credentials and volume fields. DriveType turns the
 * DriveTypeId enum into display text. Most string properties start empty, but UserName, Password,
 * Domain, SubFolderPath, Size and HostId start null.
 */
using Lannoto.PhysicalBackup.Contracts.Data;

namespace Lannoto.PhysicalBackup.Contracts
{
    public class LogicalDrive
    {
        private string driveType = "";
        
        public string UserName { get; set; }
        /// <summary>
        /// Held as a plain string, unlike the LannotoEncryptedString passwords used elsewhere in
        /// these contracts.
        /// </summary>
        public string Password { get; set; }
        public string Domain { get; set; }
        public string SubFolderPath { get; set; }
        public DriveTypes DriveTypeId { get; set; }
        public string DriveType
        {
            // Computed from DriveTypeId on every read, e.g. CD_ROM gives "Optical Drive"; any
            // value outside the five listed cases gives "Unknown".
            get
            {
                switch (DriveTypeId)
                {
                    case DriveTypes.REMOVABLE_DISK:
                        return "Removable Disk";
                    case DriveTypes.LOCAL_DISK:
                        return "Local Disk";
                    case DriveTypes.NETWORK_DRIVE:
                        return "Network Drive";
                    case DriveTypes.CD_ROM:
                        return "Optical Drive";
                    case DriveTypes.RAM_DISK:
                        return "Ram Disk";
                    default:
                        return "Unknown";
                }
            }
            set => driveType = value;
        }
        public string Size { get; set; }
        public string HostId { get; set; }
        
        public string Description { get; set; } = "";
        public string DeviceId { get; set; } = "";
        public string FileSystem { get; set; } = "";
        public string FreeSpace { get; set; } = "";
        public string Name { get; set; } = "";
        public string VolumeName { get; set; } = "";
        public string VolumeSerialNumber { get; set; } = "";
        public string UncPath { get; set; } = "";
    }
}
