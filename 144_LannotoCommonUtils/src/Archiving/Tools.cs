/*
 * Brings a threshold into UTC so it can be compared with files' UTC write times. Local values are
 * converted, UTC values pass through unchanged, and an unspecified kind throws ArgumentException.
 */
using System;
using Lannoto.Common.Core;

namespace Lannoto.Common.Utils.Archiving
{
    internal static class Tools
    {
        public static DateTime NormaliseThreshold(DateTime threshold)
        {
            switch (threshold.Kind)
            {
                case DateTimeKind.Local:
                    threshold = threshold.ToUniversalTime();
                    break;
                case DateTimeKind.Utc:
                    break;
                default:
                    throw new ArgumentException($"Ambiguous threshold ({threshold.Kind})", nameof(threshold));
            }

            return threshold;
        }
    }
}
