/*
 * Extension helpers that format a DateTime as UTC for logging. They also truncate a DateTime to
 * the start of its hour, day, week, month or year, keeping its Kind.
 */
using System;
using Lannoto.Contracts.Interfaces.BackupData;

namespace Lannoto.Providers.Deduplication.Providers
{
    static class DateHelper
    {
        internal static string LogDateTime(this DateTime dateTime) => dateTime.ToUniversalTime().ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK");

        internal static DateTime GetDateTimeToBeginningOfHour(this DateTime dateTime)
        {
            const long hourTicks = TimeSpan.TicksPerHour;
            // Subtracts the ticks past the whole hour, so 14:37:12 becomes 14:00:00.
            return new DateTime(dateTime.Ticks - (dateTime.Ticks % hourTicks), dateTime.Kind);
        }

        internal static DateTime GetDateTimeToBeginningOfDay(this DateTime dateTime) => dateTime.Date;

        internal static DateTime GetDateTimeToBeginningOfWeek(this DateTime dateTime)
        {
            // Weeks start on Monday. Sunday (0) gives (7-1)%7 = 6 days back, Monday (1) gives 0
            // and Saturday (6) gives 5.
            var offset = (7 + ((int) dateTime.DayOfWeek - 1)) % 7;
            return GetDateTimeToBeginningOfDay(dateTime).AddDays(-offset);
        }

        internal static DateTime GetDateTimeToBeginningOfMonth(this DateTime dateTime)
        {
            var dayInMonthBeginning = GetDateTimeToBeginningOfDay(dateTime);
            return dayInMonthBeginning.AddDays(-dayInMonthBeginning.Day + 1);
        }

        internal static DateTime GetDateTimeToBeginningOfYear(this DateTime dateTime)
        {
            var monthInYearBeginning = GetDateTimeToBeginningOfMonth(dateTime);
            return monthInYearBeginning.AddMonths(-monthInYearBeginning.Month + 1);
        }
    }
}
