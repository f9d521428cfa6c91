/*
 * Combines integer hash codes, either pairwise with a shift-add-xor step or across a sequence with
 * a mixing loop. Null sequences hash to 0.
 */
using System.Collections.Generic;
using System.Linq;

namespace Lannoto.WindowsAgent.Contracts.Data
{
    public static class ObjectHash
    {
        public static int CombineHashCodes(int h1, int h2)
        {
            // Computes (h1 * 33) xor h2. For example, h1 = 1 and h2 = 2 give 33 ^ 2 = 35.
            return ((h1 << 5) + h1) ^ h2;
        }

        /// <summary>
        /// Folds pairwise, so the result differs from passing the same three values as an array.
        /// </summary>
        public static int CombineHashCodes(int h1, int h2, int h3)
        {
            return CombineHashCodes(CombineHashCodes(h1, h2), h3);
        }

        public static int CombineHashCodes(IEnumerable<int> hashes)
        {
            if (hashes == null)
            {
                return 0;
            }
            return CombineHashCodes(hashes.ToArray());
        }

        /// <summary>
        /// Order matters. An empty array runs the final steps on 0 and returns 0.
        /// </summary>
        public static int CombineHashCodes(params int[] hashes)
        {
            if (hashes == null)
            {
                return 0;
            }

            var code = 0;
            unchecked
            {
                foreach (var h in hashes)
                {
                    code += h;
                    code += code << 10;
                    code ^= code >> 6;
                }

                code += code << 3;
                code ^= code >> 11;
                code += code << 15;
            }
            return code;
        }
    }
}
