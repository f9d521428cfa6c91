/*
 * Classifies a BackupTargetTypes value as primary or secondary, and separately as local or remote.
 * Primary counts as local, so one value can pass two predicates at once; SecondaryLocal is both
 * secondary and local.
 */
namespace Lannoto.Store.Contracts
{
    /// <summary>
    /// A value outside the three named members makes every predicate here return false.
    /// </summary>
    public static class BackupTargetTypesExtension
    {
        public static bool IsPrimaryBackup(this BackupTargetTypes backupTargetType)
        {
            return backupTargetType == BackupTargetTypes.Primary;
        }

        public static bool IsSecondaryBackup(this BackupTargetTypes backupTargetType)
        {
            return (backupTargetType == BackupTargetTypes.SecondaryLocal ||
                   backupTargetType == BackupTargetTypes.SecondaryRemote);
        }

        public static bool IsLocalBackup(this BackupTargetTypes backupTargetType)
        {
            return backupTargetType == BackupTargetTypes.Primary ||
                   backupTargetType == BackupTargetTypes.SecondaryLocal;
        }

        public static bool IsRemoteBackup(this BackupTargetTypes backupTargetType)
        {
            return backupTargetType == BackupTargetTypes.SecondaryRemote;
        }
    }
}
