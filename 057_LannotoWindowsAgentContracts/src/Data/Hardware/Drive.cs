/*
 * Maps a drive type name to a DriveTypes value by exact, case-sensitive match.
 */
namespace Lannoto.WindowsAgent.Contracts.Data.Hardware
{
    public class Drive
    {
        /// <summary>
        /// Any other name, including null, gives Unknown. For example, "localdisk" gives Unknown
        /// because the match is case-sensitive.
        /// </summary>
        public static DriveTypes GetDriveType(string driveTypeName)
        {
            switch (driveTypeName)
            {
                case "NoRoot":
                    return DriveTypes.NoRoot;
                case "RemovableDisk":
                    return DriveTypes.RemovableDisk;
                case "LocalDisk":
                    return DriveTypes.LocalDisk;
                case "NetworkDrive":
                    return DriveTypes.NetworkDrive;
                case "CdRom":
                    return DriveTypes.CdRom;
                case "RamDisk":
                    return DriveTypes.RamDisk;
                default:
                    return DriveTypes.Unknown;
            }
        }
    }
}
