/*
 * Compares two DateTime values with mismatched kinds by first treating an unspecified time as UTC
 * and then converting both to UTC.
 */
using System;

namespace Lannoto.Contracts.Helpers
{
    public static class DateTimeExtensions
    {
        public static bool SafeLessThenOrEqual(this DateTime value1, DateTime value2)
        {
            // Only mixed kinds need converting. For example, Local 10:00 at UTC+2 against
            // Unspecified 09:00 becomes 08:00 UTC against 09:00 UTC, giving true.
            if (value1.Kind != value2.Kind)
            {
                if (value1.Kind == DateTimeKind.Unspecified)
                    value1 = DateTime.SpecifyKind(value1, DateTimeKind.Utc);

                if (value2.Kind == DateTimeKind.Unspecified)
                    value2 = DateTime.SpecifyKind(value2, DateTimeKind.Utc);

                return value1.ToUniversalTime() <= value2.ToUniversalTime();
            }

            // With equal kinds the built-in comparison is used, which compares ticks and ignores
            // Kind.
            return value1 <= value2;
        }
    }
}
