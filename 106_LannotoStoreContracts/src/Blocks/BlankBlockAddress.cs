/*
 * Block address that carries only a block length, one of the four BlockAddress subtypes,
 * serialised under union key 3. Equality goes through the base class, which requires the exact
 * same type before MemberwiseEquals compares the lengths.
 */
using System;
using System.Collections.Generic;
using Lannoto.Common.Core;
using MessagePack;
using System.Runtime.Serialization;

namespace Lannoto.Store.Contracts.Blocks
{
    [MessagePackObject]
    [DataContract]
    public class BlankBlockAddress : BlockAddress, IEquatable<BlankBlockAddress>
    {
        public override void RenderTo(IDictionary<string, object> props)
        {
            props[nameof(BlockLength)] = BlockLength;
        }

        public BlankBlockAddress(int blockLength)
        {
            BlockLength = blockLength;
        }

        public override string ToString()
        {
            return String.Format("{0}: {1}", nameof(BlockLength), BlockLength);
        }

        public bool Equals(BlankBlockAddress other)
        {
            // Base Equals handles same reference, null and type mismatch, then calls
            // MemberwiseEquals, so the length is compared there.
            if (!base.Equals(other))
                return false;
            return true;
        }

        protected override bool MemberwiseEquals(BlockAddress blockAddress)
        {
            var otherAddress = (BlankBlockAddress)blockAddress;
            return BlockLength == otherAddress.BlockLength;
        }

        public override int GetHashCode()
        {
            // Equal lengths give equal hashes, matching MemberwiseEquals; e.g. length 2 hashes to
            // 4678.
            return BlockLength.GetHashCode() * 2339;
        }

        [Key(0)]
        [DataMember]
        public int BlockLength;
    }
}
