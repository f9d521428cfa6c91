/*
 * Holds one record that pairs a block location (PPFId plus BlockAddress) and its 16-byte plaintext
 * checksum with an optional second location; a nonzero GoodPPFId marks the record as healed. The
 * validating constructors set the fields, while the parameterless one leaves them at their
 * defaults. Equality and hashing use the same five fields and compare the checksum through
 * ByteArray.EqualityComparer. DbId is left out of both but included by RenderTo.
 */
using System;
using System.Collections.Generic;
using Lannoto.Common.Core.Collections;
using Lannoto.Store.Contracts.Blocks;
using Lannoto.Common.Tracing.Formatters;

namespace Lannoto.Store.Contracts
{
    public class BlockBlack : IEquatable<BlockBlack>, IRenderableAsProperties
    {
        public int PPFId;

        public BlockAddress BlockAddress;

        public byte[] PlaintextChecksum;

        public int GoodPPFId;

        public BlockAddress GoodBlockAddress;

        public long DbId;

        /// <summary>
        /// True for any nonzero GoodPPFId. The constructors only set positive values, but the
        /// public field can be assigned anything.
        /// </summary>
        public bool IsHealed => GoodPPFId != 0;

        public BlockBlack()
        {
        }

        public BlockBlack(int ppfId, BlockAddress blockAddress, byte[] plaintextChecksum)
        {
            if (ppfId <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(ppfId));
            }

            if (blockAddress == null)
            {
                throw new ArgumentNullException(nameof(blockAddress));
            }

            // The checksum must be exactly 16 bytes. The array reference is stored as passed.
            if (plaintextChecksum == null || plaintextChecksum.Length != 16)
            {
                throw new ArgumentException(nameof(plaintextChecksum));
            }

            PPFId = ppfId;
            BlockAddress = blockAddress;
            PlaintextChecksum = plaintextChecksum;
        }

        /// <summary>
        /// The three-argument checks run first. Unlike blockAddress, goodblockAddress is not
        /// null-checked.
        /// </summary>
        public BlockBlack(int ppfId, BlockAddress blockAddress, byte[] plaintextChecksum, int goodPPfId, BlockAddress goodblockAddress)
            : this(ppfId, blockAddress, plaintextChecksum)
        {
            if (goodPPfId <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(goodPPfId));
            }

            GoodPPFId = goodPPfId;
            GoodBlockAddress = goodblockAddress;
        }

        public override string ToString()
        {
            // Prints "null" for the checksum because the parameterless constructor can leave it
            // unset.
            return $"Id: {PPFId}; BlockAddress: {BlockAddress}; Checksum: {(PlaintextChecksum == null ? "null" : BitConverter.ToString(PlaintextChecksum))}; Good Id: {GoodPPFId}; Good Offset: {GoodBlockAddress}";
        }

        public void RenderTo(IDictionary<string, object> props)
        {
            // With a Dictionary, Add throws if any of these keys is already present.
            props.Add(nameof(PPFId), PPFId);
            props.Add(nameof(BlockAddress), BlockAddress);
            props.Add(nameof(PlaintextChecksum), PlaintextChecksum);
            props.Add(nameof(GoodPPFId), GoodPPFId);
            props.Add(nameof(GoodBlockAddress), GoodBlockAddress);
            props.Add(nameof(DbId), DbId);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as BlockBlack);
        }

        public bool Equals(BlockBlack other)
        {
            // The GetType check means a subclass instance never equals a plain BlockBlack with the
            // same fields.
            return ReferenceEquals(other, this)
                   || other != null && GetType() == other.GetType()
                   && MemberwiseEquals(other);
        }

        /// <summary>
        /// Assumes other is non-null. A direct call with null throws NullReferenceException.
        /// </summary>
        public bool MemberwiseEquals(BlockBlack other)
        {
            return PPFId == other.PPFId
                   && Equals(BlockAddress, other.BlockAddress)
                   && ByteArray.EqualityComparer.Equals(PlaintextChecksum, other.PlaintextChecksum)
                   && GoodPPFId.Equals(other.GoodPPFId)
                   && Equals(GoodBlockAddress, other.GoodBlockAddress);
        }

        public override int GetHashCode()
        {
            // Mixes the same fields MemberwiseEquals compares, so equal objects get equal hashes.
            var hash = new HashCode();
            hash.Add(PPFId);
            hash.Add(BlockAddress);
            hash.Add(PlaintextChecksum, ByteArray.EqualityComparer);
            hash.Add(GoodPPFId);
            hash.Add(GoodBlockAddress);
            return hash.ToHashCode();
        }
    }
}
