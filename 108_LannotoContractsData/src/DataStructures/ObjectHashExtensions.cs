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
            int combined = 0;
            foreach (int hash in hashes)
            {
                combined += hash;
                combined += combined << 10;
                combined ^= combined >> 6;
            }
            combined += combined << 3;
            combined ^= combined >> 11;
            return combined + (combined << 15);
        }
    }
}
