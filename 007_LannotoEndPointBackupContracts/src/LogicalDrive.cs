/*
 * Describes one logical drive, local or network, with its size, free space and identity values
 * kept as strings. It also holds optional access credentials and a display text for the drive
 * kind, which is derived from DriveTypeId.
 */
using Lannoto.EndPointBackup.Contracts.Data;
using System.Security;

namespace Lannoto.EndPointBackup.Contracts
{
    public class LogicalDrive
    {
        private string driveType = "";

        public string Description { get; set; } = "";
        public string DeviceId { get; set; } = "";
        public string FileSystem { get; set; } = "";
        public string FreeSpace { get; set; } = "";
        public string Name { get; set; } = "";
        /// <summary>
        /// Unlike the text fields above, UserName, Password and Domain have no initialiser, so they
        /// stay null until set.
        /// </summary>
        public string UserName { get; set; }
        public string Password { get; set; }
        public string Domain { get; set; }
        public string DriveType
        {
            get
            {
                // The text depends only on DriveTypeId. For example, NETWORK_DRIVE gives Network
                // Drive and CD_ROM gives Optical Drive, and any value not listed gives Unknown.
                switch(DriveTypeId)
                {
                    case Lannoto.EndPointBackup.Contracts.Data.DriveTypes.REMOVABLE_DISK:
                        return "Removable Disk";
                    case Lannoto.EndPointBackup.Contracts.Data.DriveTypes.LOCAL_DISK:
                        return "Local Disk";
                    case Lannoto.EndPointBackup.Contracts.Data.DriveTypes.NETWORK_DRIVE:
                        return "Network Drive";
                    case Lannoto.EndPointBackup.Contracts.Data.DriveTypes.CD_ROM:
                        return "Optical Drive";
                    case Lannoto.EndPointBackup.Contracts.Data.DriveTypes.RAM_DISK:
                        return "Ram Disk";
                    default:
                        return "Unknown";
                }
            }
            set
            {
                driveType = value;
            }
        }
        /// <summary>
        /// SubFolderPath, Size and HostId also default to null, while VolumeName,
        /// VolumeSerialNumber and UncPath start as empty strings.
        /// </summary>
        public string SubFolderPath { get; set; }
        public DriveTypes DriveTypeId { get; set; }
        public string Size { get; set; }
        public string VolumeName { get; set; } = "";
        public string VolumeSerialNumber { get; set; } = "";
        public string UncPath { get; set; } = "";
        public string HostId { get; set; }
    }
}
