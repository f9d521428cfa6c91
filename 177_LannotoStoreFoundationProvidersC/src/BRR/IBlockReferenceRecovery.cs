using Lannoto.Store.Contracts;

namespace Lannoto.Store.Foundation.Providers.Common.BRR
{
    public interface IBlockReferenceRecovery
    {
        /// <summary>
        /// Reports whether the entity needs block reference recovery for the given backup.
        /// </summary>
        bool CheckRecoveryActionRequired(
            EntityIdentifier entity, 
            BackupOperationDescriptor backupDescriptor);

        void RecoverMissingBlockReferences(
            EntityIdentifier entity, 
            BackupOperationDescriptor backupDescriptor);

        /// <summary>
        /// Sets ActionTaken in DB if there was no action taken for entity.
        /// </summary>
        void SetActionTakenIfNotAny(
            EntityIdentifier entity,
            BRRActionType? actionTaken = null);
    }
}
