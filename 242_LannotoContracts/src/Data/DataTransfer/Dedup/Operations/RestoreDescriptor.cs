/*
 * A backup descriptor fixed to the Restore job type, with no backup location and an empty realm
 * id. One constructor takes customer, cluster and VM ids separately, the other a ready-made entity
 * identifier. Both pass the timestamp, session folder, optional encryption key and logger through
 * unchanged.
 */
using Lannoto.Common.Encryption;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Store.Contracts;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using System;

namespace Lannoto.Contracts.Data.DataTransfer.Dedup.Operations
{
    public class RestoreDescriptor : BackupDescriptor
    {
        public RestoreDescriptor(
            DateTime backupTimestamp, string customerId, string clusterId, string vmId,
            string sessionFolder, EncryptionKey encryptionKey, ILogProvider logger)
            : base(
                location: null,
                realmId: Guid.Empty,
                backupTimestamp: backupTimestamp,
                customerId: customerId,
                clusterId: clusterId,
                vmId: vmId,
                sessionFolder: sessionFolder,
                encryptionKey: encryptionKey,
                logger: logger,
                operationType: JobOperationType.Restore)
        { }

        public RestoreDescriptor(
            DateTime backupTimestamp, EntityIdentifier entity, string sessionFolder, EncryptionKey encryptionKey, ILogProvider logger)
            : base(
                location: null,
                realmId: Guid.Empty,
                backupTimestamp: backupTimestamp,
                entity: entity,
                sessionFolder: sessionFolder,
                encryptionKey: encryptionKey,
                logger: logger,
                operationType: JobOperationType.Restore)
        { }
    }
}
