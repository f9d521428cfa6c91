/*
 * Reads the milestone timestamps of an entity from its version list, keeping ascending order.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using System.Linq;
using Lannoto.Store.Foundation.Contracts.FileDetails;
using Lannoto.Store.Foundation.Contracts.FilePayloads;
using Lannoto.Store.Contracts;

namespace Lannoto.Store.Foundation.Contracts
{
    public static class RealmInfoProviderExtensions
    {
        [NotNull]
        public static IEnumerable<DateTime> ListAllSuccessfulMilestonesAsc([NotNull]this IRealmInfoProvider realmInfoProvider, EntityIdentifier entity)
        {
            // Only TimestampedFile entries are kept, and the cast requires each of them to carry
            // an EntityTimestampPayload. The order comes from ListEntityVersionsAsc.
            return realmInfoProvider.ListEntityVersionsAsc(entity)
                .Where((fm) => fm.Category == FileCategory.TimestampedFile)
                .Select((fm) => ((EntityTimestampPayload)fm.Payload).Timestamp);
        }
    }
}
