using System;
using System.Collections.Generic;

namespace Lannoto.Common.Core
{
    /// <summary>
    /// IEC binary prefixes (Ki, Mi, Gi, Ti, Pi, Ei), each 1024 times the one before.
    /// </summary>
    public static class IEC
    {
        private static readonly Dictionary<string, long> PrefixValues = new Dictionary<string, long>(StringComparer.Ordinal)
        {
            { "", 1L },
            { "Ki", 1L << 10 },
            { "Mi", 1L << 20 },
            { "Gi", 1L << 30 },
            { "Ti", 1L << 40 },
            { "Pi", 1L << 50 },
            { "Ei", 1L << 60 },
        };

        /// <summary>
        /// The multiple that a prefix stands for, for example "Ki" gives 1024; an empty prefix
        /// gives 1. False for null or an unknown prefix.
        /// </summary>
        public static bool TryGetPrefixValue(string prefix, out long value)
        {
            value = 0;
            return prefix != null && PrefixValues.TryGetValue(prefix, out value);
        }
    }
}
