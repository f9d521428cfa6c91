using System;

namespace Lannoto.Providers.Deduplication.Providers
{
    internal static class Helper
    {
        internal static string LogDateTime(this DateTime dateTime)
        {
            // Literal separators in quotes keep the output fixed regardless of culture; "K"
            // appends "Z" for UTC values and the local offset for local ones, and nothing for
            // Unspecified.
            return dateTime.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK") ?? "";
        }

        // The method returns the corresponding DateTime in UniversalTime if the given
        // DateTime (representing checkpoint in time from CDP) is equal or after the beginning of the day
        // (CDP dates now includes Time, which needs to be excluded as we are comparing to other providers).
        // Input example: dtUniversal = 2017-02-01 05:37:00Z, assuming timezone is PST, is connvert to PST time zone
        // = 2017-02-01 (PST) in local time and then the beginning of the day is 2017-02-01 00:00 in local time
        // that on UTC market is 2017-02-01 08:00 UTC. This returns a UTC DateTime that can be compared to
        // all other versions in the system correctly.
        internal static DateTime GetDateTimeToBeginningOfDay(this DateTime dateTime)
        {
            // ToLocalTime treats an Unspecified value as UTC, so the input's Kind decides whether
            // it is shifted before truncating to the local date.
            DateTime dtLocalMidnight = dateTime.ToLocalTime().Date;
            DateTime dtUniversal = dtLocalMidnight.ToUniversalTime();

            return dtUniversal;
        }
    }
}
