/*
 * Chooses the lock group identifier used when a locking term is started for a session. A
 * LockGroupOverride item in the basket takes precedence over the session; otherwise the session
 * descriptor's type decides. Backup location management uses one fixed group, while realm-scoped
 * sessions use their realm id, so all such sessions on the same realm fall into one group.
 */
using Lannoto.Store.Contracts;
using Lannoto.Store.Kernel;
using JetBrains.Annotations;
using System;

namespace Lannoto.Store.Foundation.Providers.Common.Locking
{
    internal static class LockingServiceHelpers
    {
        private static readonly Guid _backupLocationManagementLockGroupId = Guid.Parse(input: "8abef3f8-fe2b-4bce-be1e-a4c993561ea3");
        private static readonly Guid _startFromScratchLockGroupId = Guid.Parse(input: "a83fe3b0-69df-4f43-9d78-9bc09d5b96de");

        [NotNull]
        public static string GetLockGroupId(IBasket basket)
        {
            if (basket.TryGetItem<LockGroupOverride>(out LockGroupOverride lockGroupOverride))
            {
                return GetLockGroupId(lockGroupOverride);
            }

            return GetLockGroupId(basket.GetItem<SessionContext>().SessionDescriptor);
        }

        private static string GetLockGroupId(LockGroupOverride lockGroupOverride)
        {
            // StartFromScratch is the only override value handled; any other value throws
            // NotSupportedException.
            if(lockGroupOverride == LockGroupOverride.StartFromScratch)
            {
                return _startFromScratchLockGroupId.ToString();
            }

            throw new NotSupportedException(message: $"Lock group override {lockGroupOverride} not supported");
        }

        [NotNull]
        private static string GetLockGroupId([NotNull] OperationDescriptor sessionDescriptor)
        {
            switch (sessionDescriptor.SessionType)
            {
                case SessionType.BackupLocationManagement:
                    return _backupLocationManagementLockGroupId.ToString();
                case SessionType.RealmManagement:
                case SessionType.Backup:
                case SessionType.Interim:
                case SessionType.FatMilestone:
                case SessionType.SlimMilestone:
                case SessionType.Retention:
                case SessionType.Maintenance:
                case SessionType.DeleteEntity:
                case SessionType.Restore:
                    // Every session type listed here must carry a RealmSessionOperationDescriptor;
                    // for any other descriptor the cast throws InvalidCastException.
                    var realmSessionOperationDescriptor = (RealmSessionOperationDescriptor)sessionDescriptor;

                    return realmSessionOperationDescriptor.RealmId.ToString();

                default:
                    // Any session type not listed above fails here instead of being given a
                    // default group.
                    throw new NotSupportedException(message: $"Session type {sessionDescriptor.SessionType} not supported");
            }
        }
    }
}
