/*
 * Converts text taken from request URIs into booleans and integers.
 */
using System;

namespace Lannoto.Services.OffsiteServer.Library.Helpers
{
    public static class RestServiceHelpers
    {
        /// <summary>
        /// Case-insensitive: "Y", "yes", "TRUE" and "1" give true; any other value, such as "no" or
        /// "0", gives false, and null throws NullReferenceException.
        /// </summary>
        public static bool ConvertUriStringToBoolean(string value)
        {
            return value.Equals("y", StringComparison.OrdinalIgnoreCase)
                || value.Equals("yes", StringComparison.OrdinalIgnoreCase)
                || value.Equals("true", StringComparison.OrdinalIgnoreCase)
                || value.Equals("1", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Parse uses the current culture and throws FormatException or OverflowException on bad
        /// input; for example "3000000000" overflows Int32 but fits Int64.
        /// </summary>
        public static int ConvertUriStringToInt32(string value)
        {
            return Int32.Parse(value);
        }

        public static long ConvertUriStringToInt64(string value)
        {
            return Int64.Parse(value);
        }
    }
}
