/*
 * Describes one backup run of an entity, adding to the base entity description the time of this
 * backup and of the one before it, the session folder, the operation type, and the CDP and
 * replication flags.
 */
using System;
using System.Collections.Generic;
using Lannoto.Common.Encryption;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Store.Contracts;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Jobs;

namespace Lannoto.Contracts.Data.DataTransfer.Dedup.Operations
{
    public class BackupDescriptor : EntityDescriptor
    {
        public DateTime BackupTimestamp { get; set; }
        public DateTime? PreviousTimestamp { get; set; }
        /// <summary>
        /// True until a caller sets PreviousTimestamp, since neither constructor sets it; for
        /// example, a descriptor built with only a backup time reports a first backup.
        /// </summary>
        public bool FirstBackup => !PreviousTimestamp.HasValue;

        public CdpBackupType CdpBackupType { get; set; }

        public string SessionFolder { get; }
        public JobOperationType OperationType { get; }
        public bool CdpEnabledForVm { get; set; }
        public bool PerformReplication { get; set; }

        public BackupDescriptor(BackupLocation location, Guid realmId, DateTime backupTimestamp, EntityIdentifier entity,
            string sessionFolder, EncryptionKey encryptionKey, ILogProvider logger, JobOperationType operationType)
            : base(location, realmId, entity, encryptionKey, logger)
        {
            // SessionFolder and OperationType are get-only, so these assignments are the only
            // place they receive values.
            BackupTimestamp = backupTimestamp;
            SessionFolder = sessionFolder;
            OperationType = operationType;
        }

        /// <summary>
        /// For a virtual machine named by its ids.
        /// </summary>
        public BackupDescriptor(BackupLocation location, Guid realmId, DateTime backupTimestamp, string customerId, string clusterId, string vmId,
            string sessionFolder, EncryptionKey encryptionKey, ILogProvider logger, JobOperationType operationType)
            : this(location, realmId, backupTimestamp, new VirtualMachineIdentifier(vmId, clusterId, customerId), sessionFolder, encryptionKey, logger, operationType)
        {
        }

        /// <summary>
        /// Adds no keys of its own, so the backup timestamps and flags are not written to props
        /// here; only what the base writes ends up there.
        /// </summary>
        public override void RenderTo(IDictionary<string, object> props)
        {
            base.RenderTo(props);
        }
    }
}
