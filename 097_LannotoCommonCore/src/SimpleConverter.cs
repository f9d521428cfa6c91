using System;

namespace Lannoto.Common.Core
{
    /// <summary>
    /// Small conversions between on-disk and .NET representations.
    /// </summary>
    public static class SimpleConverter
    {
        private static readonly DateTime UnixEpochUtc = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Seconds since 1970-01-01 UTC, as a UTC DateTime.
        /// </summary>
        public static DateTime UnixTimeToDateTime(ulong unixTimeSeconds)
        {
            return UnixEpochUtc.AddSeconds(unixTimeSeconds);
        }
    }
}
