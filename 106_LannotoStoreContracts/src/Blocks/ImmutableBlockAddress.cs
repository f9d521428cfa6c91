/*
 * Block address naming a stored object version by its VersionId string, union key 1. Equality is
 * an ordinal, case-sensitive comparison of VersionId after the base type check, and the hash is
 * derived from the same string.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Lannoto.Common.Core;
using MessagePack;
using System.Runtime.Serialization;

namespace Lannoto.Store.Contracts.Blocks
{
    [MessagePackObject]
    [DataContract]
    public class ImmutableBlockAddress : BlockAddress, IEquatable<ImmutableBlockAddress>
    {
        /// <summary>
        /// The parameterless constructor leaves VersionId null; only the string constructor rejects
        /// null.
        /// </summary>
        public ImmutableBlockAddress()
        {
        }

        [Key(0)]
        [DataMember]
        public string VersionId;

        public ImmutableBlockAddress(string versionId) : this()
        {
            if (versionId == null)
                throw new ArgumentNullException(nameof(versionId));

            VersionId = versionId;
        }

        public override void RenderTo(IDictionary<string, object> props)
        {
            props[nameof(VersionId)] = VersionId;
        }

        public override string ToString()
        {
            // No separator is added: VersionId "abc" renders as "Versionabc".
            return "Version" + VersionId;
        }

        public bool Equals(ImmutableBlockAddress other)
        {
            if (!base.Equals(other))
                return false;
            return true;
        }

        protected override bool MemberwiseEquals(BlockAddress blockAddress)
        {
            var otherAddress = (ImmutableBlockAddress)blockAddress;
            // string.Equals treats two null ids as equal.
            return string.Equals(VersionId, otherAddress.VersionId);
        }

        public override int GetHashCode()
        {
            return VersionId.GetHashCode() * 397;
        }
    }
}
