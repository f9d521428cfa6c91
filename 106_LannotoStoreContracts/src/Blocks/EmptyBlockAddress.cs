/*
 * Block address with no data, union key 2: all instances compare equal because MemberwiseEquals
 * returns true, they share the fixed hash 547, and Instance gives one shared object. RenderTo adds
 * no properties.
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
    public class EmptyBlockAddress : BlockAddress, IEquatable<EmptyBlockAddress>
    {
        public static readonly EmptyBlockAddress Instance = new EmptyBlockAddress();

        public override void RenderTo(IDictionary<string, object> props)
        {
        }

        public bool Equals(EmptyBlockAddress other)
        {
            if (!base.Equals(other))
                return false;
            return true;
        }

        protected override bool MemberwiseEquals(BlockAddress blockAddress)
        {
            // The base class has already matched the exact type, so nothing else is left to
            // compare.
            return true;
        }

        public override int GetHashCode()
        {
            return 547;
        }
    }
}
