using System;
using System.Collections.Generic;
using System.Text;

namespace Lannoto.Base.Utilities.String
{
    /// <summary>
    /// Human-readable renderings for logs, in the invariant culture.
    /// </summary>
    public static class StringUtilities
    {
        /// <summary>
        /// Binary units with up to two decimals, for example 1536 gives "1.5 KiB".
        /// </summary>
        public static string FormatBytesAsHumanReadable(this long bytes) => Lannoto.Common.Core.StringUtilities.FormatBytesAsHumanReadable(bytes);

        /// <summary>
        /// Ticks are TimeSpan ticks (100 ns).
        /// </summary>
        public static string FormatTicksAsHumanReadable(long ticks) => Lannoto.Common.Core.StringUtilities.FormatTicksAsHumanReadable(ticks);

        /// <summary>
        /// A size for the text of an error shown to the user, as FormatBytesAsHumanReadable.
        /// </summary>
        public static string ConvertToSizeString(long bytes) => Lannoto.Common.Core.StringUtilities.ConvertToSizeString(bytes);

        /// <summary>
        /// Compact by size: "250 ms", "12.5 s", "3m 07s", "2h 05m 09s", "4d 03h 10m". Negative
        /// spans get a leading "-".
        /// </summary>
        public static string FormatTimeSpanAsHumanReadable(this TimeSpan span)
        {
            if (span < TimeSpan.Zero)
            {
                return "-" + FormatTimeSpanAsHumanReadable(span.Duration());
            }
            if (span.TotalSeconds < 1)
            {
                return FormattableString.Invariant($"{span.TotalMilliseconds:0} ms");
            }
            if (span.TotalMinutes < 1)
            {
                return FormattableString.Invariant($"{span.TotalSeconds:0.0} s");
            }
            if (span.TotalHours < 1)
            {
                return FormattableString.Invariant($"{span.Minutes}m {span.Seconds:00}s");
            }
            if (span.TotalDays < 1)
            {
                return FormattableString.Invariant($"{span.Hours}h {span.Minutes:00}m {span.Seconds:00}s");
            }
            return FormattableString.Invariant($"{span.Days}d {span.Hours:00}h {span.Minutes:00}m");
        }

        /// <summary>
        /// The values' own text joined by the separator, for example "a, b, c".
        /// </summary>
        public static string Join<T>(string separator, IEnumerable<T> values)
        {
            return string.Join(separator, values);
        }

        /// <summary>
        /// Appends one formatted line, as log renderings write each field.
        /// </summary>
        public static StringBuilder AppendLine(this StringBuilder builder, string format, object arg0)
        {
            return builder.AppendFormat(format, arg0).AppendLine();
        }

        /// <summary>
        /// Puts separator between every interval characters of value, e.g. ("3071642f", ":", 2)
        /// gives "30:71:64:2f".
        /// </summary>
        public static string InsertStringAtInterval(string value, string separator, int interval)
        {
            if (value == null)
                throw new ArgumentNullException(nameof(value));
            if (interval <= 0)
                throw new ArgumentOutOfRangeException(nameof(interval));

            var builder = new StringBuilder(value.Length + value.Length / interval * (separator?.Length ?? 0));
            for (int i = 0; i < value.Length; i += interval)
            {
                if (i > 0)
                    builder.Append(separator);
                builder.Append(value, i, Math.Min(interval, value.Length - i));
            }
            return builder.ToString();
        }

        /// <summary>
        /// True when value is a GUID in any of the formats Guid.Parse accepts; result is empty
        /// otherwise.
        /// </summary>
        public static bool TryParseGuid(string value, out Guid result)
        {
            return Guid.TryParse(value, out result);
        }

        /// <summary>
        /// The value with every white-space character (spaces, tabs, line breaks) taken out.
        /// </summary>
        public static string RemoveAllWhitespace(string value)
        {
            var builder = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                if (!char.IsWhiteSpace(c))
                    builder.Append(c);
            }
            return builder.ToString();
        }

        /// <summary>
        /// The MD5 digest of the value's UTF-8 bytes as 32 lowercase hex digits.
        /// </summary>
        public static string CalculateMd5Hash(string value)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                var builder = new StringBuilder(32);
                foreach (byte b in md5.ComputeHash(Encoding.UTF8.GetBytes(value)))
                    builder.Append(b.ToString("x2"));
                return builder.ToString();
            }
        }
    }
}
