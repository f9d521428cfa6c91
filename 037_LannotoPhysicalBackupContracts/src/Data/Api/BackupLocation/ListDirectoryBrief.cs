/*
 * Request to list the directory at Path, optionally skipping hidden or system entries.
 */
namespace Lannoto.PhysicalBackup.Contracts.Data.Api.BackupLocation
{
    public class ListDirectoryBrief
    {
        public string Path { get; set; }

        public bool IgnoreHiddenOrSystem { get; set; }
    }
}
