/*
 * Plain, unannotated description of one directory: its name, its own and parent paths, and whether
 * it contains subdirectories or files.
 */
namespace Lannoto.Contracts.Data.DriveManagement
{
    public class LannotoDirectoryInfo
    {
        public string ParentDirectoryFullPath { get; set; }
        public string DirectoryName { get; set; }
        public string DirectoryFullPath { get; set; }
        public bool HasChildDirectories { get; set; }
        public bool HasFiles { get; set; }
    }
}
