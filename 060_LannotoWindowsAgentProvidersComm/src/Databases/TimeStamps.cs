/*
 * Turns a DateTime into a hyphen-separated year-month-day-hour-minute-second string with a
 * four-digit year and two-digit fields, appending Z only for UTC values. Sub-second parts are
 * dropped.
 */
using System;

namespace Lannoto.WindowsAgent.Providers.Common.Databases
{
    public static class TimeStamps
    {
        public static string GetPlainTimestampString(DateTime dateTime)
        {
            string postfix = dateTime.Year.ToString("0000") + "-" + dateTime.Month.ToString("00") + "-" + dateTime.Day.ToString("00") + "-" + dateTime.Hour.ToString("00") + "-" + dateTime.Minute.ToString("00") + "-" + dateTime.Second.ToString("00");

            if (dateTime.Kind == DateTimeKind.Utc)
            {
                postfix += "Z";
            }

            return postfix;
        }

    }
}
