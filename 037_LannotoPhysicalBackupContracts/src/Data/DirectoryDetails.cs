/*
 * Describes one directory by its name, its own and its parent's full path, and whether it has
 * child directories.
 */
namespace Lannoto.PhysicalBackup.Contracts.Data
{
    public class DirectoryDetails
    {
        public string ParentDirectoryFullPath { get; set; }
        public string DirectoryName { get; set; }
        public string DirectoryFullPath { get; set; }
        public bool HasChildDirectories { get; set; }
    }
}
