/*
 * Block location inside a PPF, given by PPFId, a plaintext checksum and a BlockAddress that stays
 * null until the payload has been saved. Equality and hashing use all three values, with a null
 * checksum or address contributing 0 to the hash.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Lannoto.Common.Core.Collections;
using Lannoto.Common.DataTransfer.Core;
using MessagePack;

namespace Lannoto.Store.Contracts.Blocks
{
    public class PPFBlockLocation : BlockLocation, IEquatable<PPFBlockLocation>
    {
        public int PPFId { get; set; }

        public byte[] PlaintextChecksum { get; set; }

        public BlockAddress Address { get; set; }

        public override bool IsPayloadSaved => Address != null;

        public PPFBlockLocation()
        {
        }

        public PPFBlockLocation(int PpfId, byte[] plaintextChecksum, BlockAddress blockAddress)
        {
            PPFId = PpfId;
            PlaintextChecksum = plaintextChecksum;
            Address = blockAddress;
        }

        public bool Equals(PPFBlockLocation other)
        {
            // The checksum is compared with ByteArray.EqualityComparer, and Address with the
            // static object.Equals, which handles nulls before calling BlockAddress.Equals.
            return
                other == this
                || (other != null
                   && PPFId == other.PPFId
                   && ByteArray.EqualityComparer.Equals(PlaintextChecksum, other.PlaintextChecksum)
                   && Equals(Address, other.Address));
        }

        public override bool Equals(object obj) => Equals(obj as PPFBlockLocation);

        public override int GetHashCode()
        {
            return ((PPFId.GetHashCode() * 57427)
                ^ ((PlaintextChecksum == null) ? 0 : ByteArray.EqualityComparer.GetHashCode(PlaintextChecksum))) * 57427
                ^ ((Address == null) ? 0 : Address.GetHashCode());
        }

        public override void GetMappingRdfDetails(out long rawDataFileId, out long rawDataFileOffset)
        {
            // This location kind has no raw data file mapping; any call throws
            // NotSupportedException.
            throw new NotSupportedException();
        }

        public override bool IsLocationInRestrictedRdf(int restrictedRDF)
        {
            // The restriction id is checked against PPFId itself.
            return restrictedRDF == PPFId;
        }

        public override void RenderTo(IDictionary<string, object> props)
        {
            // The indexer overwrites keys already present rather than throwing.
            props[nameof(PPFId)] = PPFId;
            props[nameof(Address)] = Address;
            props[nameof(PlaintextChecksum)] = PlaintextChecksum;
        }
    }
}
