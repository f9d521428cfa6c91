/*
 * Provides tuple classes of one to four items whose equality and hash code come from their items
 * rather than from reference identity, so they can serve as composite dictionary or set keys. Each
 * tuple compares items with object.Equals and maps a null item to hash 0 before combining through
 * ObjectHash. The static LannotoTuple class only adds generic Create factories so item types are
 * inferred.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lannoto.Contracts.Data.DataStructures
{
    /// <summary>
    /// Items are settable and feed GetHashCode, so a tuple stored as a dictionary key or set
    /// element must not be changed while stored, or lookups will no longer find it.
    /// </summary>
    public class LannotoTuple<T1>
    {
        public LannotoTuple(T1 item1)
        {
            Item1 = item1;
        }

        public T1 Item1 { get; set; }

        public override bool Equals(Object obj)
        {
            // The as cast yields null for any other type, including a tuple with different type
            // arguments, so such comparisons return false.
            var other = obj as LannotoTuple<T1>;
            return other != null && object.Equals(Item1, other.Item1);
        }

        public override int GetHashCode()
        {
            // A null item hashes to 0, in step with Equals, which treats two null items as equal
            // through object.Equals.
            return Item1 != null ? Item1.GetHashCode() : 0;
        }
    }

    public class LannotoTuple<T1, T2>
    {
        public LannotoTuple(T1 item1, T2 item2)
        {
            Item1 = item1;
            Item2 = item2;
        }

        public T1 Item1 { get; set; }
        public T2 Item2 { get; set; }

        public override bool Equals(Object obj)
        {
            var other = obj as LannotoTuple<T1, T2>;
            return other != null &&
                    object.Equals(Item1, other.Item1) &&
                    object.Equals(Item2, other.Item2);
        }

        public override int GetHashCode()
        {
            // Two hashes go through the two-argument combiner: with item hashes 1 and 2 the result
            // is (1 * 33) ^ 2 = 35.
            return ObjectHash.CombineHashCodes(
                                Item1 == null ? 0 : Item1.GetHashCode(),
                                Item2 == null ? 0 : Item2.GetHashCode());
        }
    }

    public class LannotoTuple<T1, T2, T3>
    {
        public LannotoTuple(T1 item1, T2 item2, T3 item3)
        {
            Item1 = item1;
            Item2 = item2;
            Item3 = item3;
        }

        public T1 Item1 { get; set; }
        public T2 Item2 { get; set; }
        public T3 Item3 { get; set; }

        public override bool Equals(Object obj)
        {
            var other = obj as LannotoTuple<T1, T2, T3>;
            return other != null &&
                    object.Equals(Item1, other.Item1) &&
                    object.Equals(Item2, other.Item2) &&
                    object.Equals(Item3, other.Item3);
        }

        public override int GetHashCode()
        {
            return ObjectHash.CombineHashCodes(
                                Item1 == null ? 0 : Item1.GetHashCode(),
                                Item2 == null ? 0 : Item2.GetHashCode(),
                                Item3 == null ? 0 : Item3.GetHashCode());
        }
    }

    public class LannotoTuple<T1, T2, T3, T4>
    {
        public LannotoTuple(T1 item1, T2 item2, T3 item3, T4 item4)
        {
            Item1 = item1;
            Item2 = item2;
            Item3 = item3;
            Item4 = item4;
        }

        public T1 Item1 { get; set; }
        public T2 Item2 { get; set; }
        public T3 Item3 { get; set; }
        public T4 Item4 { get; set; }

        public override bool Equals(Object obj)
        {
            var other = obj as LannotoTuple<T1, T2, T3, T4>;
            return other != null &&
                    object.Equals(Item1, other.Item1) &&
                    object.Equals(Item2, other.Item2) &&
                    object.Equals(Item3, other.Item3) &&
                    object.Equals(Item4, other.Item4);
        }

        public override int GetHashCode()
        {
            // No four-argument overload exists, so this call binds to the params array overload
            // and mixes differently from the two- and three-item tuples.
            return ObjectHash.CombineHashCodes(
                Item1 == null ? 0 : Item1.GetHashCode(),
                Item2 == null ? 0 : Item2.GetHashCode(),
                Item3 == null ? 0 : Item3.GetHashCode(),
                Item4 == null ? 0 : Item4.GetHashCode());
        }
    }

    public static class LannotoTuple
    {
        public static LannotoTuple<T1> Create<T1>(T1 item1)
        {
            return new LannotoTuple<T1>(item1);
        }
        public static LannotoTuple<T1, T2> Create<T1, T2>(T1 item1, T2 item2)
        {
            return new LannotoTuple<T1, T2>(item1, item2);
        }
        public static LannotoTuple<T1, T2, T3> Create<T1, T2, T3>(T1 item1, T2 item2, T3 item3)
        {
            return new LannotoTuple<T1, T2, T3>(item1, item2, item3);
        }
        public static LannotoTuple<T1, T2, T3, T4> Create<T1, T2, T3, T4>(T1 item1, T2 item2, T3 item3, T4 item4)
        {
            return new LannotoTuple<T1, T2, T3, T4>(item1, item2, item3, item4);
        }
    }

    public static class ObjectHash
    {
        /// <summary>
        /// Multiplies h1 by 33 through a shift and an add, then XORs in h2; arithmetic wraps on
        /// overflow in the default unchecked context.
        /// </summary>
        public static int CombineHashCodes(int h1, int h2)
        {
            return ((h1 << 5) + h1) ^ h2;
        }

        public static int CombineHashCodes(int h1, int h2, int h3)
        {
            // Folds left: the first two are combined, then that result with h3, so argument order
            // changes the result.
            return CombineHashCodes(CombineHashCodes(h1, h2), h3);
        }

        public static int CombineHashCodes(IEnumerable<int> hashes)
        {
            // Materialises the sequence and uses the array overload; a null sequence yields 0.
            return hashes == null ? 0 : CombineHashCodes(hashes.ToArray());
        }

        public static int CombineHashCodes(params int[] hashes)
        {
            if (hashes == null)
            {
                return 0;
            }
            // Each value is added and then spread with a shift-add and a shift-xor, and the last
            // three steps mix the bits once more; an empty or null array gives 0, and a single
            // hash 1 is 1041 after the loop.
            int hash = 0;
            for (int i = 0; i < hashes.Length; i++)
            {
                hash += hashes[i];
                hash += hash << 10;
                hash ^= hash >> 6;
            }
            hash += hash << 3;
            hash ^= hash >> 11;
            return hash + (hash << 15);
        }
    }
}
