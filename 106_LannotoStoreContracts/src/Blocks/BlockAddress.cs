/*
 * Abstract base for the block address kinds. The KnownType and Union attributes let both
 * DataContract and MessagePack serialise a BlockAddress field as whichever subtype it holds, with
 * union keys 0 to 3 as the MessagePack tags. Equality is defined here and finished by each
 * subtype's MemberwiseEquals.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Lannoto.Common.Tracing.Formatters;
using MessagePack;
using System.Runtime.Serialization;

namespace Lannoto.Store.Contracts.Blocks
{
    [DataContract]
    [KnownType(typeof(PageBlockAddress))]
    [KnownType(typeof(ImmutableBlockAddress))]
    [KnownType(typeof(EmptyBlockAddress))]
    [KnownType(typeof(BlankBlockAddress))]
    [Union(0, typeof(PageBlockAddress))]
    [Union(1, typeof(ImmutableBlockAddress))]
    [Union(2, typeof(EmptyBlockAddress))]
    [Union(3, typeof(BlankBlockAddress))]
    public abstract class BlockAddress : IRenderableAsProperties, IEquatable<BlockAddress>
    {
        public abstract void RenderTo(IDictionary<string, object> props);

        protected BlockAddress()
        {
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as BlockAddress);
        }

        public bool Equals(BlockAddress other)
        {
            // This is a reference comparison, as BlockAddress defines no == operator.
            if (other == this)
                return true;

            if (other == null)
                return false;

            // The exact-type check lets each MemberwiseEquals cast its argument to its own type
            // without failing.
            return GetType() == other.GetType() && MemberwiseEquals(other);
        }

        protected abstract bool MemberwiseEquals(BlockAddress other);
    }
}
