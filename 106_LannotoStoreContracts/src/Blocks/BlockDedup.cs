/*
 * Record pairing a block address with the PPFId it belongs to and a sanity-checked flag,
 * serialised through DataContract. Equality and hashing cover all three fields, and the address is
 * compared through BlockAddress.Equals, so two records match only when their addresses have the
 * same subtype and contents.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Lannoto.Common.Tracing.Formatters;
using System.Runtime.Serialization;

namespace Lannoto.Store.Contracts.Blocks
{
    [DataContract]
    public class BlockDedup : IEquatable<BlockDedup>, IRenderableAsProperties
    {
        // Needed for Serialization
        [DataMember]
        public int PPFId;

        [DataMember]
        public BlockAddress BlockAddress;

        [DataMember]
        public bool SanityChecked;

        public BlockDedup()
        {
        }

        public BlockDedup(int ppfId, BlockAddress blockAddress, bool sanityChecked)
        {
            PPFId = ppfId;
            BlockAddress = blockAddress;
            SanityChecked = sanityChecked;
        }

        public bool IsLocationInRestrictedPPF(uint restrictedPpf)
        {
            // The int PPFId and the uint argument are both widened to long before comparing, so a
            // negative PPFId never matches.
            return PPFId == restrictedPpf;
        }

        public override bool Equals(object other)
        {
            BlockDedup otherAsBlockAndLocation = other as BlockDedup;
            if (otherAsBlockAndLocation == null)
                return false;

            return Equals(otherAsBlockAndLocation);
        }

        public bool Equals(BlockDedup other)
        {
            return other == this ||
                (other != null && PPFId == other.PPFId &&
                SanityChecked == other.SanityChecked &&
                EqualityComparer<BlockAddress>.Default.Equals(BlockAddress, other.BlockAddress));
        }

        public override int GetHashCode()
        {
            var hashCode = -403545526;
            hashCode = hashCode * -1521134295 + EqualityComparer<BlockAddress>.Default.GetHashCode(BlockAddress);
            hashCode = hashCode * -1521134295 + PPFId.GetHashCode();
            hashCode = hashCode * -1521134295 + SanityChecked.GetHashCode();
            return hashCode;
        }

        public virtual void RenderTo(IDictionary<string, object> props)
        {
            // The address writes its own keys first with the indexer; the Add calls after it throw
            // if props already holds SanityChecked or PPFId.
            BlockAddress?.RenderTo(props);

            props.Add(nameof(SanityChecked), SanityChecked);
            props.Add(nameof(PPFId), PPFId);
        }

        public override string ToString()
        {
            // E.g. page address 12 in PPF 3, sanity checked, prints "Loc:PPF12 PPFID:3 San:T".
            return $"Loc:{BlockAddress} PPFID:{PPFId} San:{(SanityChecked ? 'T' : 'F')}";
        }
    }
}
