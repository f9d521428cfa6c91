/*
 * Fixes Version9 as the newest backup format, with an extension that reports whether a given
 * format equals it exactly.
 */
using Lannoto.Vmb.SharedContracts.Data.BackupData;

namespace Lannoto.Contracts.Mappers.BackupData
{
    public static class BackupVersionFormatMapper
    {
        public static BackupVersionFormat LatestBackupVersionFormat =>
            BackupVersionFormat.Version9;

        public static bool IsLatestBackupVersionFormat(this BackupVersionFormat backupVersionFormat)
        {
            return backupVersionFormat == LatestBackupVersionFormat;
        }
    }
}
