/*
 * Block address naming a page number in a PPF, union key 0, with equality by PPFPage after the
 * base type check. Both the field initialiser and the optional constructor argument default the
 * page to 16777215.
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
    public class PageBlockAddress : BlockAddress, IEquatable<PageBlockAddress>
    {
        /// <summary>
        /// new PageBlockAddress() binds to this parameterless constructor, which keeps the field
        /// initialiser's page.
        /// </summary>
        public PageBlockAddress()
        {
        }

        public PageBlockAddress(uint ppfPage = 16777215u) : this()
        {
            PPFPage = ppfPage;
        }

        [Key(0)]
        [DataMember]
        public uint PPFPage = 16777215u;

        public override void RenderTo(IDictionary<string, object> props)
        {
            props[nameof(PPFPage)] = PPFPage;
        }

        public override string ToString()
        {
            // E.g. page 12 renders as "PPF12".
            return $"PPF{PPFPage}";
        }

        public bool Equals(PageBlockAddress other)
        {
            if (!base.Equals(other))
                return false;

            return true;
        }

        protected override bool MemberwiseEquals(BlockAddress blockAddress)
        {
            var otherAddress = (PageBlockAddress)blockAddress;
            return PPFPage == otherAddress.PPFPage;
        }

        public override int GetHashCode()
        {
            // Equal pages give equal hashes, as Equals requires.
            return PPFPage.GetHashCode() * 397;
        }
    }
}
