/*
 * Records, for one deduplicated block, where its original copy lives and whether it has passed a
 * sanity check, as a serializable data contract. Equality and hashing both use exactly these two
 * fields. Two instances are equal when their flags match and their locations are equal under
 * BlockLocation's default comparer, which keeps Equals and GetHashCode consistent for sets and
 * dictionary keys. RenderTo and ToString expose the same two values for tracing.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.Tracing.Formatters;

namespace Lannoto.Store.Contracts
{
    [DataContract]
    public class BlockDedup : IEquatable<BlockDedup>, IRenderableAsProperties
    {
        /// <summary>
        /// If this block is a duplicate (indicated by null <see cref="BlockLocation.Path"/>), this specifies where the original block resides.
        /// </summary>
        [DataMember]
        public BlockLocation Location;

        [DataMember]
        public bool SanityChecked;

        public override bool Equals(object other)
        {
            var otherAsDedup = other as BlockDedup;
            // A null argument or an object of another type gives false rather than throwing.
            if (otherAsDedup == null) { return false; }
            return Equals(otherAsDedup);
        }

        public bool Equals(BlockDedup other)
        {
            return (ReferenceEquals(other, this)) ||
                   ((other != null) &&
                   (SanityChecked == other.SanityChecked) &&
                   (EqualityComparer<BlockLocation>.Default.Equals(Location, other.Location)));
        }

        public override int GetHashCode()
        {
            var hashCode = -403545526;
            hashCode = hashCode * -1521134295 + EqualityComparer<BlockLocation>.Default.GetHashCode(Location);
            hashCode = hashCode * -1521134295 + SanityChecked.GetHashCode();
            return hashCode;
        }

        public virtual void RenderTo(IDictionary<String, Object> props)
        {
            Location.RenderTo(props);
            props.Add("SanityChecked", SanityChecked);
        }

        public override String ToString()
        {
            // Renders the flag as one character, for example "Loc:<location> San:T" when
            // SanityChecked is true.
            return $"Loc:{Location} San:{(SanityChecked ? 'T' : 'F')}";
        }
    }

}
