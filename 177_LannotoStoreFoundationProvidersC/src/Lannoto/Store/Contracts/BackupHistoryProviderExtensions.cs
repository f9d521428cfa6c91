/*
 * Wraps each successful milestone version from a backup history provider in file metadata, one
 * timestamped-file entry per version.
 */
using System.Collections.Generic;
using Lannoto.Store.Contracts.Data.Enums;
using Lannoto.Store.Foundation.Contracts.FileDetails;
using Lannoto.Store.Foundation.Contracts.FilePayloads;
using System.Linq;
using JetBrains.Annotations;

namespace Lannoto.Store.Contracts
{
    public static class BackupHistoryProviderExtensions
    {
        [NotNull]
        public static IEnumerable<FileMetadata> GetAllSuccessfulMilestonesMetadata(this IBackupHistoryProvider backupHistoryProvider, EntityIdentifier entity, Order order, int limit = -1)
        {
            // Entity, order and limit go straight to GetAllSuccessfulMilestones. Each version it
            // yields is paired with the same entity in an EntityTimestampPayload, so the output
            // keeps that call's order and count.
            return backupHistoryProvider.GetAllSuccessfulMilestones(entity, order, limit)
                .Select((version) => new FileMetadata(FileCategory.TimestampedFile, new EntityTimestampPayload(entity, version)));
        }
    }
}
