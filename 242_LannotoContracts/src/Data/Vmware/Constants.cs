/*
 * Fixed strings for VMware work: VixLib paths, the temporary backup snapshot's name and
 * description, and status tags.
 */
namespace Lannoto.Contracts.Data.Vmware
{
    public static class Constants
    {
        public const string VixLibPath = "VixLib";
        /// <summary>
        /// Lies inside the VixLibPath folder and uses a Windows backslash separator.
        /// </summary>
        public const string VixConfigPath = "VixLib\\VixConfig.txt";
        public const string LannotoBackupSnapshotName =
                    "LANNOTO_BACKUP_TEMP_SNAPSHOT_DO_NOT_MANUALLY_DELETE";
        public const string LannotoBackupSnapshotDescription =
                    "Lannoto Temporary Backup Snapshot. This is required for Lannoto to perform the backup operation. Do not delete manually as this snapshot will be automatically deleted when Lannoto backup has been completed.";
        /// <summary>
        /// Starts with a space so it can be appended directly after a name.
        /// </summary>
        public const string LannotoRestoring = " [Restoring]";
        public const string LannotoFailedRestore = " [Failed]";
    }
}
