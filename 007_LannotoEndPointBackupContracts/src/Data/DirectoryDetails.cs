/*
 * Plain data holder for one directory's name, full path, parent's full path and whether it has
 * subdirectories.
 */
namespace Lannoto.EndPointBackup.Contracts.Data
{
    public class DirectoryDetails
    {
        public string ParentDirectoryFullPath { get; set; }
        public string DirectoryName { get; set; }
        public string DirectoryFullPath { get; set; }
        public bool HasChildDirectories { get; set; }
    }
}
