/*
 * Maps file system names to FileSystemType values.
 */
namespace Lannoto.WindowsAgent.Contracts.Data.Hardware
{
    public class FileSystem
    {
        public enum FileSystemType
        {
            NTFS,
            FAT32,
            ReFS,
            Other,
            /// <summary>
            /// Unknown, Exfat and Unsupported all share the value 4 with Other, so they compare
            /// equal and ToString cannot reliably tell them apart.
            /// </summary>
            Unknown = Other,
            Exfat = 4,
            Unsupported = Other
        }

        public static FileSystemType GetFileSystemType(string fileSystemName)
        {
            // Both "FAT" and "FAT32" give FAT32. Any other name, null included, gives Other.
            switch (fileSystemName)
            {
                case "NTFS":
                    return FileSystemType.NTFS;
                case "FAT":
                case "FAT32":
                    return FileSystemType.FAT32;
                case "ReFS":
                    return FileSystemType.ReFS;
                default:
                    return FileSystemType.Other;
            }
        }
    }
}
