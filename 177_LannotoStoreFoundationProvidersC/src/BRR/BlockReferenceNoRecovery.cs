/*
 * Stands in for block reference recovery where none applies: the check always reports that no
 * action is needed, recording an action does nothing, and the recovery method throws
 * NotSupportedException if it is called.
 */
using Lannoto.Store.Contracts;
using Lannoto.Store.Foundation.Contracts;

namespace Lannoto.Store.Foundation.Providers.Common.BRR
{
    public class BlockReferenceNoRecovery : IBlockReferenceRecovery
    {
        public bool CheckRecoveryActionRequired(EntityIdentifier entity,
            BackupOperationDescriptor backupDescriptor)
        {
            return false;
        }

        public void RecoverMissingBlockReferences(EntityIdentifier entity,
            BackupOperationDescriptor backupDescriptor)
        {
            throw new System.NotSupportedException("Unexpected code path");
        }

        public void SetActionTakenIfNotAny(EntityIdentifier entity, BRRActionType? actionTaken = null)
        {
        }
    }
}
