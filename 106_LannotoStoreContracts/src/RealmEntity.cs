using Lannoto.Common.Tracing.Formatters;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Store.Contracts
{
    /// <summary>
    /// Defines the typed realm entity identifier.
    /// </summary>
    [DataContract]
    public class RealmEntity : IEquatable<RealmEntity>, IRenderableAsProperties
    {
        /// <summary>
        /// Creates new Realm entity.
        /// </summary>
        /// <param name="entityIdentifier">The realm entity identifier.</param>
        /// <param name="dedupSet">The dedup set identifier.</param>
        public RealmEntity(EntityIdentifier entityIdentifier, long? dedupSet)
        {
            EntityIdentifier = entityIdentifier;
            DedupSet = dedupSet;
        }

        /// <summary>
        /// The realm entity.
        /// </summary>
        [DataMember]
        public EntityIdentifier EntityIdentifier;

        /// <summary>
        /// Dedup set is the deduplication partition within realm. Objects can be deduplicated across <see cref="RealmEntity"/>s in the same dedup set.
        /// This could come handy when we want to separate backups targets for data addressing compliance, but still want to benefit
        /// from deduplication between them.
        /// </summary>
        [DataMember]
        public long? DedupSet;

        /// <inheritdoc />
        /// <summary>
        /// Return hash code for defined <see cref="RealmEntity"/>.
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode()
        {
            // HashCode comes from Microsoft.Bcl.HashCode; the hash is randomized per process, so
            // never persist it.
            HashCode hashCode = new HashCode();
            hashCode.Add(EntityIdentifier);
            hashCode.Add(DedupSet);
            return hashCode.GetHashCode();
        }

        /// <inheritdoc />
        /// <summary>
        /// Returns TRUE if defined objects are considered equal.
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        public bool Equals(RealmEntity other)
        {
            if (ReferenceEquals(other, this))
            {
                return true;
            }

            // Uses object.Equals so that two null identifiers compare equal.
            return !(other is null) &&
                object.Equals(EntityIdentifier, other.EntityIdentifier) &&
                DedupSet == other.DedupSet;
        }

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            return Equals(obj as RealmEntity);
        }

        /// <inheritdoc />
        /// <summary>
        /// Renders actual object as properties for logging purposes.
        /// </summary>
        /// <param name="props"></param>
        public void RenderTo(IDictionary<string, object> props)
        {
            props["EntityIdentifier"] = EntityIdentifier;
            props["DedupSet"] = DedupSet;
        }
    }
}
