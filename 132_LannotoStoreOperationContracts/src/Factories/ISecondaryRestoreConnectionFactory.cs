/*
 * Contract for getting a secondary restore connection for a backup location over an
 * IAosConnection, and for handing it back.
 */
using Lannoto.Store.AosV7.Contracts;
using Lannoto.Store.Contracts.Locations;
using Lannoto.Store.Operation.Contracts.Restore;

namespace Lannoto.Store.Operation.Contracts.Factories
{
    public interface ISecondaryRestoreConnectionFactory
    {
        ISecondaryRestoreConnection GetSecondaryRestoreConnection(BackupLocation backupLocation, IAosConnection aosConnection);
        /// <summary>
        /// Takes back a connection obtained from GetSecondaryRestoreConnection.
        /// </summary>
        void Release(ISecondaryRestoreConnection secondaryRestoreConnectionFactory);
    }
}
