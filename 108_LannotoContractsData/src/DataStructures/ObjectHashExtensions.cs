using System.Collections.Generic;

namespace Lannoto.Contracts.Data.DataStructures
{
    /// <summary>
    /// Extension form of combining hash codes, for sequences. Uses the same one-at-a-time mix as
    /// ObjectHash.CombineHashCodes(params int[]), so both give the same value; not for storing.
    /// </summary>
    public static class ObjectHashExtensions
    {
        /// <summary>
        /// A null sequence hashes to 0; order matters.
        /// </summary>
        public static int CombineHashCodes(this IEnumerable<int> hashes)
        {
            if (hashes == null)
            {
                return 0;
            }
            int num = 0;
            foreach (int hash in hashes)
            {
                num += hash;
                num += num << 10;
                num ^= num >> 6;
            }
            num += num << 3;
            num ^= num >> 11;
            return num + (num << 15);
        }
    }
}
