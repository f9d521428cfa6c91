/*
 * Declares three operations per entity: deciding from a BackupOperationDescriptor whether a
 * lifespan rebuild from scratch is needed, running the rebuild, and clearing that need.
 */
using Lannoto.Store.Contracts;

namespace Lannoto.Store.Foundation.Contracts.LifespanRecovery
{
    public interface ILifespanRebuildFromScratch
    {
        bool RebuildFromScratchRequired(EntityIdentifier entity, BackupOperationDescriptor backupDescriptor);
        void RebuildFromScratch(EntityIdentifier entity);
        void SetRebuildFromScratchNotRequired(EntityIdentifier entity);
    }
}
