/*
 * Formats a byte count as the raw number followed by its human-readable form in parentheses.
 */
using Lannoto.Common.Core;

namespace Lannoto.Store.Utils
{
    public static class StringUtils
    {
        public static string FormatBytesNicely(long size)
        {
            return $"{size} ({size.FormatBytesAsHumanReadable()})";
        }
    }
}
