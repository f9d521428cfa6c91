/*
 * Formatting helpers for resource text, backup location descriptions, dates, durations and byte
 * sizes. GetResource reads the settable static ProductName on each call, so the placeholder is
 * filled only once ProductName is set. The date formatters use CultureInfoFormatting unless a
 * culture is passed. The duration and size helpers take their unit words from the UI string
 * resources in the requested culture.
 */
using Lannoto.Vmb.SharedContracts.Data.Config;
using System;
using System.Globalization;
using System.Resources;

namespace Lannoto.Services.OffsiteServer.Library.Helpers
{
    public static class Utilities
    {
        /// <summary>
        /// GetResource treats null as an empty string, so the placeholder is removed rather than
        /// left in the text.
        /// </summary>
        public static string ProductName { get; set; }

        /// <summary>
        /// Removes one occurrence of the suffix; a null input or suffix returns the input unchanged
        /// (as the CMC link's Utilities do).
        /// </summary>
        public static string TrimEnd(this string input, string suffixToRemove)
        {
            // For example, TrimEnd("backup.tmp", ".tmp") gives "backup", and "a.tmp.tmp" gives
            // "a.tmp". EndsWith here uses the current culture's comparison.
            if (input != null && suffixToRemove != null && input.EndsWith(suffixToRemove))
            {
                return input.Substring(0, input.Length - suffixToRemove.Length);
            }
            return input;
        }

        /// <summary>
        /// The resource text for a key, with [%PRODUCTNAME%] replaced; a missing key or a failed
        /// lookup gives the key itself (as the CMC link's and the UI service's Utilities do).
        /// </summary>
        public static string GetResource(Type resourceType, string resourceKey)
        {
            try
            {
                // A new ResourceManager is built on each call from the given type.
                var s = new ResourceManager(resourceType).GetString(resourceKey);
                if (s == null)
                {
                    return resourceKey;
                }
                return s.Replace("[%PRODUCTNAME%]", ProductName ?? string.Empty);
            }
            catch (Exception)
            {
                return resourceKey;
            }
        }

        /// <summary>
        /// Local gives the object's ToString, Network its UNC path, and Server its address with
        /// ":port" only when ControlPort is positive, so "backup01" with port 8443 gives
        /// "backup01:8443". A location whose object is not of the class its type implies, or a type
        /// with no case here such as San, gives an empty string.
        /// </summary>
        public static string FormatBackupLocationDescription(BackupLocation backupLocation)
        {
            string value = string.Empty;
            switch (backupLocation.LocationType)
            {
                case LocationType.Local:
                    var localBackupLocation = backupLocation as LocalBackupLocation;
                    if (localBackupLocation != null)
                    {
                        value = localBackupLocation.ToString();
                    }
                    break;
                case LocationType.Network:
                    var networkBackupLocation = backupLocation as NetworkBackupLocation;
                    if (networkBackupLocation != null)
                    {
                        value = networkBackupLocation.UncPath;
                    }
                    break;
                case LocationType.Server:
                    var bl = backupLocation as ServerBackupLocation;
                    if (bl != null)
                    {
                        value = bl.ServerAddress;
                        if (bl.ControlPort > 0)
                        {
                            value += string.Format(":{0}", bl.ControlPort.ToString(CultureInfo.InvariantCulture));
                        }
                    }
                    break;
                case LocationType.Unknown:
                    return string.Empty;
            }
            return value;
        }

        /// <summary>
        /// A fixed British English culture, used only by the fallback layout of the first
        /// FormatDateTime overload, so day and month names there do not follow the machine's
        /// culture.
        /// </summary>
        public static CultureInfo CultureInfoFormatting = new CultureInfo("en-GB");
        /// <summary>
        /// Returns nullText when there is no value. Otherwise the first true flag, checked in the
        /// order foolProof, fileNameFriendly, restoreFriendly, picks the layout: year-MM-dd
        /// HH:mm:ss, dd-MM-year then hour "h" minute "m" second, or year-MM-dd HH-mm. With no flag
        /// set it gives the short day name, day, short month name, year and HH:mm in en-GB.
        /// </summary>
        public static string FormatDateTime(DateTime? dateTime, string nullText, bool fileNameFriendly = false, bool foolProof = false, bool restoreFriendly = false)
        {
            if (!dateTime.HasValue)
            {
                return nullText;
            }

            DateTime parsedDateTime;
            // The value goes out through ToString and back through TryParse in the current
            // culture; if parsing fails, parsedDateTime is DateTime.MinValue, and that value is
            // what gets formatted.
            DateTime.TryParse(dateTime.ToString(), out parsedDateTime);

            if (foolProof)
            {
                return String.Format("{0}-{1}-{2} {3}:{4}:{5}", parsedDateTime.Year, parsedDateTime.Month.ToString("00"), parsedDateTime.Day.ToString("00"), DateTime.Parse(parsedDateTime.ToString("HH:mm:ss")).Hour.ToString("00"), parsedDateTime.Minute.ToString("00"), parsedDateTime.Second.ToString("00"));
            }

            if (fileNameFriendly)
            {
                return String.Format("{0}-{1}-{2} {3}h{4}m{5}", parsedDateTime.Day.ToString("00"), parsedDateTime.Month.ToString("00"), parsedDateTime.Year, DateTime.Parse(parsedDateTime.ToString("HH:mm")).Hour.ToString("00"), parsedDateTime.Minute.ToString("00"), parsedDateTime.Second.ToString("00"));
            }

            if (restoreFriendly)
            {
                return String.Format("{0}-{1}-{2} {3}-{4}", parsedDateTime.Year, parsedDateTime.Month.ToString("00"), parsedDateTime.Day.ToString("00"), DateTime.Parse(parsedDateTime.ToString("HH:mm:ss")).Hour.ToString("00"), parsedDateTime.Minute.ToString("00"));
            }
            return parsedDateTime.ToString("ddd, dd MMM yyyy HH:mm", CultureInfoFormatting);
        }

        /// <summary>
        /// Same layouts as the overload above, but foolProof defaults to true, so a caller that
        /// passes only a culture gets the numeric year-MM-dd HH:mm:ss form; the culture affects
        /// only the fallback layout.
        /// </summary>
        public static string FormatDateTime(DateTime? dateTime, string nullText, CultureInfo culture, bool fileNameFriendly = false, bool foolProof = true, bool restoreFriendly = false)
        {

            if (!dateTime.HasValue)
            {
                return nullText;
            }

            DateTime parsedDateTime;
            DateTime.TryParse(dateTime.ToString(), out parsedDateTime);

            if (foolProof)
            {
                return String.Format("{0}-{1}-{2} {3}:{4}:{5}", parsedDateTime.Year, parsedDateTime.Month.ToString("00"), parsedDateTime.Day.ToString("00"), DateTime.Parse(parsedDateTime.ToString("HH:mm:ss")).Hour.ToString("00"), parsedDateTime.Minute.ToString("00"), parsedDateTime.Second.ToString("00"));
            }

            if (fileNameFriendly)
            {
                return String.Format("{0}-{1}-{2} {3}h{4}m{5}", parsedDateTime.Day.ToString("00"), parsedDateTime.Month.ToString("00"), parsedDateTime.Year, DateTime.Parse(parsedDateTime.ToString("HH:mm")).Hour.ToString("00"), parsedDateTime.Minute.ToString("00"), parsedDateTime.Second.ToString("00"));
            }

            if (restoreFriendly)
            {
                return String.Format("{0}-{1}-{2} {3}-{4}", parsedDateTime.Year, parsedDateTime.Month.ToString("00"), parsedDateTime.Day.ToString("00"), DateTime.Parse(parsedDateTime.ToString("HH:mm:ss")).Hour.ToString("00"), parsedDateTime.Minute.ToString("00"));
            }
            return parsedDateTime.ToString("ddd, dd MMM yyyy HH:mm", culture);
        }

        /// <summary>
        /// Uses the largest unit that is above zero. Days fill a days, hours and minutes resource
        /// pattern, and hours fill an hours and minutes pattern. Below that it shows whole minutes,
        /// or seconds when there are no minutes, with the singular word only for exactly 1. So 90
        /// seconds gives 1 and the singular minute word, and the leftover seconds are dropped. A
        /// negative span falls through to the seconds branch.
        /// </summary>
        public static string FormatTimeSpanReadable(TimeSpan timeSpan, CultureInfo culture)
        {
            string timeSpanString;
            if (timeSpan.Days > 0)
            {
                timeSpanString = String.Format(Lannoto.Resources.Strings.AosUiStrings.ResourceManager.GetString("d_h_m", culture), timeSpan.Days, timeSpan.Hours, timeSpan.Minutes);
            }
            else if (timeSpan.Hours > 0)
            {
                timeSpanString = String.Format(Lannoto.Resources.Strings.AosUiStrings.ResourceManager.GetString("h_m", culture), timeSpan.Hours, timeSpan.Minutes);
            }
            else
            {
                if (timeSpan.Minutes > 0)
                {
                    timeSpanString = String.Format("{0} {1}", timeSpan.Minutes, (timeSpan.Minutes == 1 ? 
                        Lannoto.Resources.Strings.AosUiStrings.ResourceManager.GetString("str_minute", culture) :
                        Lannoto.Resources.Strings.AosUiStrings.ResourceManager.GetString("str_minutes", culture)));
                }
                else
                {
                    timeSpanString = String.Format("{0} {1}", timeSpan.Seconds, (timeSpan.Seconds == 1 ? 
                        Lannoto.Resources.Strings.AosUiStrings.ResourceManager.GetString("str_second", culture) :
                        Lannoto.Resources.Strings.AosUiStrings.ResourceManager.GetString("str_seconds", culture)));
                }
            }

            return timeSpanString;
        }

        public static string FormatBytesReadable(long bytes, CultureInfo culture)
        {
            string bytesString;
            // The limits are strict, so exactly 1024 bytes stays in bytes and 1073741824 bytes
            // shows as 1024 MB. Values are rounded to two decimals in the culture's number format,
            // so 1536 gives 1.5 and the KB word in en-GB.
            if (bytes > 1073741824)
            {
                bytesString = Math.Round(((double)bytes / 1073741824), 2).ToString(culture) + " " + Lannoto.Resources.Strings.AosUiStrings.ResourceManager.GetString("str_GB", culture);
            }
            else if (bytes > 1048576)
            {
                bytesString = Math.Round(((double)bytes / 1048576), 2).ToString(culture) + " " + Lannoto.Resources.Strings.AosUiStrings.ResourceManager.GetString("str_MB", culture);
            }
            else if (bytes > 1024)
            {
                bytesString = Math.Round(((double)bytes / 1024), 2).ToString(culture) + " " + Lannoto.Resources.Strings.AosUiStrings.ResourceManager.GetString("str_KB", culture);
            }
            else
            {
                bytesString = Math.Round(((double)bytes), 2).ToString(culture) + " " + Lannoto.Resources.Strings.AosUiStrings.ResourceManager.GetString("str_bytes", culture);
            }

            return bytesString;
        }
    }
}
