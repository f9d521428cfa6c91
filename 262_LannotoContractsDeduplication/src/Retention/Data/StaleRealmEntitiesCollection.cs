/*
 * Holds the stale entity details together with their grouping by entity and the realms to process.
 * It picks, per entity, the entries that still need stale retention for one realm.
 * GetEntitiesFromInactiveRealm is a lazy iterator, so it reads the settable properties of each
 * detail at enumeration time, not at call time.
 */
using Lannoto.Common.Tracing.Formatters;
using Lannoto.Store.Contracts;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lannoto.Contracts.Deduplication.Retention.Data
{
    public class StaleRealmEntitiesCollection : IRenderableAsProperties
    {
        public readonly List<StaleEntityDetails> Entities;
        private readonly IEnumerable<IGrouping<EntityIdentifier, StaleEntityDetails>> _groupedEntities;

        public readonly List<RealmDetails> RealmsToProcess;

        public StaleRealmEntitiesCollection(List<StaleEntityDetails> entities,
            IEnumerable<IGrouping<EntityIdentifier, StaleEntityDetails>> groupedEntities,
            List<RealmDetails> realmsToProcess)
        {
            Entities = entities;
            _groupedEntities = groupedEntities;
            RealmsToProcess = realmsToProcess;
        }

        public IEnumerable<(DateTime lastSuccessfulAcrossRealms, EntityIdentifier entityId)> GetEntitiesFromInactiveRealm(Guid realmId)
        {
            foreach (var entity in _groupedEntities)
            {
                // SingleOrDefault throws if a group holds more than one detail for the same realm
                // id.
                var vmDetail = entity.SingleOrDefault(detail => detail.RealmDetails.RealmId == realmId);
                if (vmDetail == null || vmDetail.SkipStaleRetention) continue;

                if (vmDetail.LastSuccessfulAcrossRealms is null) continue;

                // An entry is skipped when the cross-realm time equals the realm's own approximate
                // last success.
                if (vmDetail.LastSuccessfulAcrossRealms.Equals(vmDetail.ApproximateLastSuccessful)) continue;

                // An entry is yielded only when it has never been processed or the cross-realm
                // time is strictly later. With the cross-realm time at 10:00 and
                // LastRetentionProcessed at 09:30 the entry is yielded, while at 10:00 for both it
                // is skipped.
                if (vmDetail.LastRetentionProcessed.HasValue &&
                    !(vmDetail.LastSuccessfulAcrossRealms.Value > vmDetail.LastRetentionProcessed.Value))
                    continue;

                yield return (vmDetail.LastSuccessfulAcrossRealms.Value, vmDetail.Entity);
            }
        }

        // 'why': For Traces.
        public void RenderTo(IDictionary<string, object> props)
        {
            props[nameof(Entities)] = Entities;
            // The grouping is stored as the raw, possibly unevaluated enumerable, not as a copy.
            props[nameof(_groupedEntities)] = _groupedEntities;
            props[nameof(RealmsToProcess)] = RealmsToProcess;
        }
    }
}
