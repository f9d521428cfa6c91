/*
 * Result of a backup operation, carrying an optional immutable expiry date and the list of
 * affected entities, both added to the rendered properties after the base ones.
 */
using System;
using System.Collections.Generic;

namespace Lannoto.Store.Contracts.Operations
{
    public class BackupOperationResult : OperationResult
    {
        public readonly DateTime? ImmutableExpiryDate;
        public IList<AffectedEntity> AffectedEntities { get; }

        public BackupOperationResult(DateTime? immutableExpiryDate, IList<AffectedEntity> affectedEntities)
        {
            ImmutableExpiryDate = immutableExpiryDate;
            AffectedEntities = affectedEntities;
        }

        /// <summary>
        /// Gives no expiry date and an empty, writable list that callers can add entities to.
        /// </summary>
        public BackupOperationResult()
            : this(null, new List<AffectedEntity>())
        {
        }

        public override void RenderTo(IDictionary<string, object> props)
        {
            base.RenderTo(props);
            // Indexer assignment overwrites an existing key instead of throwing.
            props[nameof(ImmutableExpiryDate)] = ImmutableExpiryDate;
            props[nameof(AffectedEntities)] = AffectedEntities;
        }
    }
}
