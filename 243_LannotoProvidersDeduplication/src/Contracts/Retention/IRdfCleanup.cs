/*
 * An internal contract for cleaning up one realm, given its GUID, using a retention context and a
 * kill list service.
 */
namespace Lannoto.Providers.Deduplication.Contracts.Retention {
    using System;

    using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
    using Lannoto.Contracts.Interfaces.DataTransfer.Dedup.KillList;
    using Lannoto.Contracts.Interfaces.DataTransfer.Dedup.Retention;

    internal interface IRdfCleanup {
        void PerformRealmCleanup(Guid realmGuid, IRetentionContext retentionContext, IKillListService killListService);
    }
}
