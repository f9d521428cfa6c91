/*
 * Declares read-only queries over one realm, identified by RealmId. The queries list PPFs by
 * integer id, entities and their versions, interims and files, and fetch the FileMetadata of
 * single per-entity and per-PPF files. Several queries take an optional DateTime? until that
 * bounds the search. The milestone version that GetLastMilestone yields can feed
 * ListEntityInterimsFollowingLastMilestoneAsc.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Store.Contracts;
using Lannoto.Store.Foundation.Contracts.FileDetails;

namespace Lannoto.Store.Foundation.Contracts
{
    public interface IRealmInfoProvider
    {
        Guid RealmId { get; }
        IEnumerable<int> ListPPFs();
        IEnumerable<EntityIdentifier> ListEntities();
        IEnumerable<FileMetadata> ListEntityVersionsAsc(EntityIdentifier entity);
        IEnumerable<string> ListCfgIdsForEntityVersion(EntityIdentifier entity, DateTime version);
        IEnumerable<FileMetadata> ListEntityInterimsFollowingLastMilestoneAsc(
            EntityIdentifier entity,
            DateTime milestoneVersion,
            DateTime? until = null);
        IEnumerable<FileMetadata> ListLastMappingFilesForAllEntities();
        FileMetadata GetLastMilestone(EntityIdentifier entity, DateTime? until = null);
        FileMetadata GetMetadataForVersion(EntityIdentifier entity, DateTime version);
        FileMetadata GetCustomFile(EntityIdentifier entity, CustomFileDescriptor fileDescriptor);
        FileMetadata GetLastSuccessfulFile(EntityIdentifier entity);
        FileMetadata GetLifespan(EntityIdentifier entity);
        FileMetadata GetLinkMaster(int ppfId);
        FileMetadata GetPPFStatistics();
        FileMetadata GetCloudPPFMetadata(int ppfId);
        FileMetadata GetBlackListMetadata();
        FileMetadata GetHealthContinuationMonitorMetadata(int ppfId);
        /// <summary>
        /// Returns a nullable DateTime, so callers must handle the no-value case.
        /// </summary>
        DateTime? GetLastLinkSoloVersion(int ppfId, EntityIdentifier entity);
        IEnumerable<FileMetadata> ListLastRetentionCleanupCutoffForPPF(int ppfId);
        FileMetadata GetLastRetentionCleanupCutoffForEntityPPF(int ppfId, EntityIdentifier entity);
        /// <summary>
        /// Each entity maps to an IOrderedEnumerable, so callers can refine a group's order with
        /// ThenBy without re-sorting it.
        /// </summary>
        Dictionary<EntityIdentifier, IOrderedEnumerable<FileMetadata>> ListLinkSolosGroupedByEntityAsc(int ppfId);
        IEnumerable<FileMetadata> ListEntityFiles(EntityIdentifier entity);
        IEnumerable<FileMetadata> ListAllFiles();
    }
}
