using Lannoto.WindowsAgent.Contracts.Interfaces;
using System;
using System.Globalization;

namespace Lannoto.WindowsAgent.Providers.Paths
{
    public class PathTimeStamps : ITimeStamps
    {
        /// <summary>
        /// Gets a "plain" timestamp (for use in file and folder names)
        /// in format yyyy-MM-dd-HH-mm-ss
        /// </summary>
        public string GetPlainTimestampString(DateTime dateTime)
        {
            // Fixed-width fields, e.g. 2018-02-28-07-56-55, are 19 characters and sort
            // chronologically as text.
            string outStr = dateTime.Year.ToString("0000") + "-" +
                dateTime.Month.ToString("00") + "-" +
                dateTime.Day.ToString("00") + "-" +
                dateTime.Hour.ToString("00") + "-" +
                dateTime.Minute.ToString("00") + "-" +
                dateTime.Second.ToString("00");
            // Only UTC values get the "Z" suffix, so Local and Unspecified times produce identical
            // strings.
            if (dateTime.Kind == DateTimeKind.Utc) outStr += "Z";
            return outStr;
        }

        /// <summary>
        /// Gets a timestamped log file name (Includes ".log" extension)
        /// </summary>
        public string GetLogFileWithTimestamp(string prefix = "")
        {
            // Local time, so log names never carry the "Z" suffix.
            DateTime now = DateTime.Now;
            return (string.IsNullOrEmpty(prefix) ? "" : prefix + "-") + GetPlainTimestampString(now) + ".log";
        }

        /// <summary>
        /// Gets a timestamped database file name (Includes ".altdb" extension)
        /// </summary>
        public string GetDbFileWithTimestamp(DateTime dateTime, string prefix = "")
        {
            return (string.IsNullOrEmpty(prefix) ? "" : prefix + "-") + GetPlainTimestampString(dateTime) + ".altdb";
        }

        /// <summary>
        /// Extracts the timestamp from a 'dateTime' string in the format "my-file-2018-02-28-07-56-55"
        /// where the timestamp is at the end of the string, i.e. in the format "yyyy-MM-dd-HH-mm-ss"
        /// prefix and extension are ignored
        /// </summary>
        public DateTime ExtractTimestamp(string fullString)
        {
            if (!fullString.Contains(".")) return DateTime.MinValue; // no extension
            // Only the last dot is cut, so dots inside the prefix survive.
            fullString = fullString.Substring(0, fullString.LastIndexOf(".", StringComparison.Ordinal)); // drop extension
            // Needs 19 timestamp characters plus a dash and at least one prefix character, so an
            // unprefixed name returns MinValue.
            if (fullString.Length < 21) return DateTime.MinValue; // Not long enough to include timestamp in plain format
            // "my-file-2018-02-28-07-56-55.log" parses from "2018-02-28-07-56-55". The result has
            // Kind Unspecified.
            if (DateTime.TryParseExact(fullString.Substring(fullString.Length - 19), "yyyy-MM-dd-HH-mm-ss", new CultureInfo("en-US"), DateTimeStyles.None, out var dt))
            {
                return dt;
            }

            return DateTime.MinValue;
        }

        /// <summary>
        /// Parses a string in the format "yyyy-MM-dd HH-mm-ss" into a datetime
        /// </summary>
        public DateTime ConvertString(string timestampString)
        {
            // Unlike the plain format, a space separates date and time here.
            if (DateTime.TryParseExact(timestampString, "yyyy-MM-dd HH-mm-ss", new CultureInfo("en-US"), DateTimeStyles.None, out var dt))
            {
                return dt;
            }

            return DateTime.MinValue;
        }

        /// <summary>
        /// Strips the extension and a trailing "-yyyy-MM-dd-HH-mm-ss" timestamp
        /// (the last 20 characters) from a formatted string
        /// </summary>
        public string StripTimestamp(string fullString)
        {
            int extensionIndex = fullString.LastIndexOf(".", StringComparison.Ordinal);
            if (extensionIndex >= 0) fullString = fullString.Substring(0, extensionIndex);
            // Names of 20 characters or fewer come back unchanged, minus any extension.
            if (fullString.Length <= 20) return fullString; // Not long enough to include timestamp in plain format
            // 20 is the 19-character timestamp plus its leading dash.
            return fullString.Substring(0, fullString.Length - 20);
        }
    }
}
