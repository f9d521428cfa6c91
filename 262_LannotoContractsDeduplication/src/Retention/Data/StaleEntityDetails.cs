/*
 * Holds one entity's retention timestamps within one realm and renders them as trace properties.
 * The constructor fixes the entity, the realm and the two timestamps. LastSuccessfulAcrossRealms
 * and SkipStaleRetention stay settable afterwards, and StaleRealmEntitiesCollection reads them
 * when it picks entities.
 */
using Lannoto.Common.Tracing.Formatters;
using Lannoto.Store.Contracts;
using System;
using System.Collections.Generic;

namespace Lannoto.Contracts.Deduplication.Retention.Data
{
    public class StaleEntityDetails : IRenderableAsProperties
    {
        public readonly EntityIdentifier Entity;
        public readonly RealmDetails RealmDetails;
        public readonly DateTime? LastRetentionProcessed;
        public readonly DateTime? ApproximateLastSuccessful;
        /// <summary>
        /// It stays null until assigned. While it is null, StaleRealmEntitiesCollection skips this
        /// entry.
        /// </summary>
        public DateTime? LastSuccessfulAcrossRealms { get; set; }
        /// <summary>
        /// When true, the entry is skipped by StaleRealmEntitiesCollection, whatever its timestamps
        /// are.
        /// </summary>
        public bool SkipStaleRetention { get; set; }

        public StaleEntityDetails(EntityIdentifier entity, RealmDetails realmDetails,
            DateTime? approximateLastSuccessful, DateTime? lastRetentionProcessed)
        {
            Entity = entity;
            RealmDetails = realmDetails;
            ApproximateLastSuccessful = approximateLastSuccessful;
            LastRetentionProcessed = lastRetentionProcessed;
        }


        // 'why': For Traces.
        public void RenderTo(IDictionary<string, object> props)
        {
            // Each call overwrites existing keys of the same names. Null timestamps are stored as
            // null values, not left out.
            props[nameof(LastRetentionProcessed)] = LastRetentionProcessed;
            props[nameof(ApproximateLastSuccessful)] = ApproximateLastSuccessful;
            props[nameof(Entity)] = Entity;
            props[nameof(RealmDetails)] = RealmDetails;
            props[nameof(LastSuccessfulAcrossRealms)] = LastSuccessfulAcrossRealms;
            props[nameof(SkipStaleRetention)] = SkipStaleRetention;
        }
    }
}
