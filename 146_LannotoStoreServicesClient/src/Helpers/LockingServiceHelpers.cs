using System;

using Lannoto.Store.Contracts;
using Lannoto.Store.Kernel;

namespace Lannoto.Store.Services.Client.Helpers
{
    internal static class LockingServiceHelpers
    {
        // Please make sure these IDs are the same as in the spec
        // Backup Location Management actions that are local only -> same for all backup locations
        private static readonly Guid _backupLocationManagementLockGroupId = Guid.Parse("8abef3f8-fe2b-4bce-be1e-a4c993561ea3");

        // This lock group ID can also be found in the spec
        // Prepare for data storage export (cross backup location locks)
        private static readonly Guid _startFromScratchLockGroupId = Guid.Parse("a83fe3b0-69df-4f43-9d78-9bc09d5b96de");


        public static string GetLockGroupId(IBasket basket)
        {
            if (basket.TryGetItem<LockGroupOverride>(out var lockGroupOverride))
            {
                return GetLockGroupId(lockGroupOverride);
            }

            return GetLockGroupId(basket.GetItem<SessionContext>().SessionDescriptor);
        }

        private static string GetLockGroupId(LockGroupOverride lockGroupOverride)
        {
            if (lockGroupOverride == LockGroupOverride.StartFromScratch)
            {
                // All locks are taken in the exact same group so they all block each other.
                var id = _startFromScratchLockGroupId;

                return id.ToString();
            }

            throw new NotSupportedException($"Lock group override {lockGroupOverride} not supported" );
        }

        private static string GetLockGroupId(OperationDescriptor sessionDescriptor)
        {
            switch (sessionDescriptor.SessionType)
            {
                case SessionType.BackupLocationManagement:
                    return _backupLocationManagementLockGroupId.ToString(); // Backup Location can only be accessed by one session at the same time

                case SessionType.BaseDirManagement:
                case SessionType.Backup:
                case SessionType.Restore:
                case SessionType.Patch:
                case SessionType.CloudTransfer:

                    // Group by realm ID when working with a backup location ( -> backup data)
                    var id = ((RealmSessionOperationDescriptor)sessionDescriptor).RealmId;

                    return id.ToString();

                default:
                    throw new NotSupportedException($"Session type {sessionDescriptor.SessionType} not supported");
            }
        }
    }
}
