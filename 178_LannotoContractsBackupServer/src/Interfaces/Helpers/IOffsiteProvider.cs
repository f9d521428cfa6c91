/*
 * Defines offsite operations over a connection. GetConnectionDetails turns a backup location into
 * a ConnectionDetail, OpenConnection turns that into an AuthenticationResult, and PerformRollback
 * takes both. Retention, folder deletion, folder sizing and restore-detail lookup each work on a
 * host and a virtual machine through the same ConnectionDetail.
 */
using System;
using System.Collections.Generic;
using Lannoto.Contracts.BackupServer.Data.Protocol;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.DataTransfer;

namespace Lannoto.Contracts.BackupServer.Interfaces.Helpers
{
    public interface IOffsiteProvider
    {
        ConnectionDetail GetConnectionDetails(ServerBackupLocation backupLocation);

        AuthenticationResult OpenConnection(ConnectionDetail connectionDetail);

        /// <summary>
        /// Outcome comes back through the error flag, an error code and a separate close-session
        /// error. friendlyNames and sessionRepositoryDetails default to null, so callers may omit
        /// them.
        /// </summary>
        void PerformRollback(string vmGuid,
            ConnectionDetail connectionDetails,
            AuthenticationResult authenticationResult,
            DateTime operationTimestamp,
            string hostId,
            string hostName,
            out bool error,
            out string errorCode,
            out string closeSessionError,
            IList<KeyValuePair<string, string>> friendlyNames = null,
            SessionRepositoryDetails sessionRepositoryDetails = null);

        void Rollback(ConnectionDetail connectionDetails,
            Session session,
            out bool error,
            out string errorCode);

        void PerformRetention(ConnectionDetail connectionDetails,
            Host host,
            VirtualMachineRestoreDetails virtualMachine,
            DateTime cutoffDate);

        void DeleteFolder(ConnectionDetail connectionDetails,
            Host host,
            VirtualMachineRestoreDetails virtualMachine);

        long GetFolderSize(ConnectionDetail connectionDetails,
            Host host,
            VirtualMachineRestoreDetails virtualMachine);

        /// <summary>
        /// Selects restore details by a timestamp that is interpreted through timestampType.
        /// </summary>
        VirtualMachineRestoreDetails GetVirtualMachineRestoreDetails(ConnectionDetail connectionDetails,
            Host host,
            VirtualMachine virtualMachine,
            DateTime timestamp,
            TimestampType timestampType);
    }
}
