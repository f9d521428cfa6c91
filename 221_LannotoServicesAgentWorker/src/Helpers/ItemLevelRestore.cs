/*
 * Parses restore timestamps in one of two fixed formats, one for Exchange items and one for
 * file-level items, and re-renders them in a format chosen by the caller; Sortable and
 * TextualShort are formats callers can pass.
 */
using System;
using System.Globalization;

namespace Lannoto.Services.Agent.Worker.Helpers
{
    public static class ItemLevelRestore
    {
        private const string FileLevelRestorePattern = "MM/dd/yyyy HH:mm:ss";

        private const string ExchangeLevelRestorePattern = "dd MMM yyyy, HH:mm";

        public static CultureInfo Culture = CultureInfo.InvariantCulture;

        public static string Sortable = "yyyy-MM-dd HH:mm:ss";

        public static string TextualShort = "ddd, dd MMM yyyy HH:mm";

        public static string FormatDateTime(string dateTime, string format, bool isExchange, CultureInfo culture = null)
        {
            // The optional culture only affects parsing; the output is always formatted with the
            // invariant culture.
            return ConvertToDateTime(dateTime, isExchange, culture).ToString(format, CultureInfo.InvariantCulture);
        }

        private static DateTime ConvertToDateTime(string dateTime, bool isExchange, CultureInfo culture = null)
        {
            DateTime result;

            if (isExchange)
            {
                // The result of TryParseExact is not checked, so text that doesn't match gives
                // DateTime.MinValue. The Exchange value is returned unconverted.
                DateTime.TryParseExact(dateTime, ExchangeLevelRestorePattern, culture ?? Culture, DateTimeStyles.None, out result);

                return result;
            }

            DateTime.TryParseExact(dateTime, FileLevelRestorePattern, culture ?? Culture, DateTimeStyles.None, out result);

            // The parsed value has an unspecified kind, and ToLocalTime treats such values as UTC,
            // so file-level times are shifted into the local time zone.
            return result.ToLocalTime();
        }
    }
}
