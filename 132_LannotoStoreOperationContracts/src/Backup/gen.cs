/*
 * Declares the contracts for a secondary backup. A connection opens a session that yields a target
 * provider, takes any error, and closes with a result. An operation runs a whole backup with
 * progress reporting and cancellation. The provider receives VM configuration, a mapping database
 * and blocks, and raises events.
 */
using System;

namespace Lannoto.Store.Operation.Contracts.Backup
{
    public interface ISecondaryBackupConnection
    {
        /// <summary>
        /// The returned provider is the session's target, and the same OperationState type is also
        /// handed to the provider's Start.
        /// </summary>
        ISecondaryTargetBackupProvider StartSession(SecondaryBackupOpDescriptor descriptor, Lannoto.Store.Contracts.RealmDetails sourceRealmDetails, System.IProgress<Lannoto.Store.Operation.Essential.Contracts.Progress.SecondaryBackupProgress> progress, OperationState operationState);
        void SessionError(System.Exception ex);
        /// <summary>
        /// The flag reports whether the entity transfer succeeded.
        /// </summary>
        Lannoto.Store.Operation.Backup.Contracts.BackupOperationResult StopSession(bool entityTransferredSuccessfully);
    }
    public interface ISecondaryBackupOperation
    {
        OperationState State { get; }
        /// <summary>
        /// Only this contract takes a cancellation token.
        /// </summary>
        Lannoto.Store.Operation.Backup.Contracts.BackupOperationResult TakeBackup(SecondaryBackupOpDescriptor backupDescriptor, System.IProgress<Lannoto.Store.Operation.Essential.Contracts.Progress.SecondaryBackupProgress> progress, System.Threading.CancellationToken cancellationToken);
    }
    public interface ISecondaryTargetBackupProvider
    {
        bool Start(OperationState backupState);
        void TransferVmConfig(Lannoto.Store.Operation.Essential.Contracts.VmConfigDetails vmConfig);
        /// <summary>
        /// The mapping database is passed together with a temporary folder path.
        /// </summary>
        void TransferMapping(Lannoto.Store.Contracts.IMappingDatabase mapping, string tempFolder);
        event System.EventHandler<Lannoto.Store.Operation.Essential.Contracts.VmConfigDetailsEventArgs> TransferredVmConfigEvent;
        event System.EventHandler<Lannoto.Store.Operation.Essential.Contracts.Backup.BlockTransferBackupEventArgs> BlockRequestEvent;
        void TransferBlock(Lannoto.Common.DataTransfer.Core.BlockInfo block);
        event System.EventHandler<Lannoto.Store.Operation.Essential.Contracts.Progress.SecondaryBackupProgress> ProgressEvent;
        void AbortBackup();
        void End();
    }
}
