using System;

namespace Lannoto.Base.Utilities.DateHandling
{
    /// <summary>
    /// Calendar helpers of the schedule searcher.
    /// </summary>
    public static class DateTimeExtensions
    {
        /// <summary>
        /// The given day of the month, brought down to the last day of this date's month where the
        /// month is shorter (31 in a 30-day month gives 30).
        /// </summary>
        public static int FixDayAccordingToMonth(this DateTime date, int day)
        {
            return Math.Min(day, DateTime.DaysInMonth(date.Year, date.Month));
        }

        /// <summary>
        /// How many days from start to end, both included, fall on the given weekday.
        /// </summary>
        public static int CountNumberOfTimesDayOccurs(this DateTime date, DayOfWeek dayOfWeek, DateTime start, DateTime end)
        {
            int count = 0;
            for (var day = start.Date; day <= end.Date; day = day.AddDays(1))
            {
                if (day.DayOfWeek == dayOfWeek)
                {
                    count++;
                }
            }
            return count;
        }
    }
}
