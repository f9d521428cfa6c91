/*
 * Contract for getting a secondary backup connection for a backup location over an IAosConnection,
 * and for handing it back.
 */
using Lannoto.Store.AosV7.Contracts;
using Lannoto.Store.Operation.Contracts.Backup;
using Lannoto.Store.Contracts.Locations;

namespace Lannoto.Store.Operation.Contracts.Factories
{
    public interface ISecondaryBackupConnectionFactory
    {
        ISecondaryBackupConnection GetSecondaryBackupConnection(BackupLocation backupLocation, IAosConnection aosConnection);
        /// <summary>
        /// Takes back a connection obtained from GetSecondaryBackupConnection.
        /// </summary>
        void Release(ISecondaryBackupConnection secondaryBackupConnectionFactory);
    }
}
