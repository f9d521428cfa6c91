/*
 * Implements ILifespanRebuildFromScratch for a setup where a full lifespan rebuild never happens:
 * the check always returns false, marking it not required does nothing, and asking for a rebuild
 * throws NotSupportedException.
 */
using Lannoto.Store.Contracts;
using Lannoto.Store.Foundation.Contracts.LifespanRecovery;
using System;

namespace Lannoto.Store.Foundation.Providers.Common.LifespanRecovery
{
    public class LifespanNoRebuildFromScratch : ILifespanRebuildFromScratch
    {
        public void SetRebuildFromScratchNotRequired(EntityIdentifier entity)
        { }

        public void RebuildFromScratch(EntityIdentifier entity)
        {
            throw new NotSupportedException("Unexpected code path");
        }

        public bool RebuildFromScratchRequired(EntityIdentifier entity, BackupOperationDescriptor backupDescriptor)
        {
            return false;
        }
    }
}
