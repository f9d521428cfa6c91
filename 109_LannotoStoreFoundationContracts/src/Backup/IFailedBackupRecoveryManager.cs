/*
 * Declares a check and a recovery step for a failed backup.
 */
namespace Lannoto.Store.Foundation.Contracts.Backup
{
    public interface IFailedBackupRecoveryManager
    {
        void EnsureRecoveryCanTakePlace();
        void RecoverFromFailedBackup();
    }
}
