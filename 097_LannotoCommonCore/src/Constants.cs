using System;

namespace Lannoto.Common.Core
{
    /// <summary>
    /// DateTime bounds in UTC, used as "not yet set" markers so comparisons with UTC times keep
    /// their kind.
    /// </summary>
    public static class Constants
    {
        public static readonly DateTime MinValueUtc = DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc);
        public static readonly DateTime MaxValueUtc = DateTime.SpecifyKind(DateTime.MaxValue, DateTimeKind.Utc);
    }
}
