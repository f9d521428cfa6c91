using System;
using System.Globalization;

namespace WelleRix.Sdk.Mappers
{
    /// <summary>
    ///     Class for mapping <see cref="DateTime" /> objects.
    /// </summary>
    public static class DateTimeMapper
    {
        #region Public Static Methods
        /// <summary>
        ///     Maps a <see cref="DateTime" /> to a string with the format expected by the Cloud Management Console.
        /// </summary>
        /// <param name="dateTime"><see cref="DateTime" /> to be processed into a Cloud Management Console timestamp.</param>
        /// <returns>String representing a timestamp used by the Cloud Management Console.</returns>
        public static string ToCmcTimeStamp(this DateTime dateTime)
        {
            // ToUniversalTime treats Unspecified values as local time. At UTC+2, an Unspecified
            // 12:00 becomes 10:00, and Utc values are left as they are.
            if (dateTime.Kind != DateTimeKind.Utc)
            {
                dateTime = dateTime.ToUniversalTime();
            }

            // The invariant culture keeps the "-" and ":" separators fixed. Fractions of a second
            // and the offset are dropped, giving for example "2024-01-05 10:00:00".
            return dateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        ///     Maps a nullable <see cref="DateTime" /> to a nullable string with the format expected by the Cloud Management
        ///     Console.
        /// </summary>
        /// <param name="dateTime"><see cref="DateTime" /> to be processed into a Cloud Management Console timestamp.</param>
        /// <returns>Nullable string representing a timestamp used by the Cloud Management Console.</returns>
        public static string ToCmcTimeStamp(this DateTime? dateTime)
        {
            // A missing value maps to null instead of a timestamp, so absent dates stay absent.
            if (!dateTime.HasValue || !dateTime.HasValue) return null;
            return dateTime.Value.ToCmcTimeStamp();
        }
        #endregion
    }
}
