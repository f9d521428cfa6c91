namespace Lannoto.Common.Tracing.Formatters
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Text;

    /// <summary>
    /// Basic formatter class, a collection of formatting rules common to all sorts of 
    /// trace formatters and detail renderers.
    /// </summary>
    public sealed class BasicFormatter : IBasicFormatter
    {
        /// <summary>
        /// The date/time format: yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fffffffK
        /// </summary>
        public const string DateTimeISO8601RoundtripPattern = @"yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fffffffK";

        /// <summary>
        /// The &quot;null&quot; text representation: "(null)"
        /// </summary>
        public const string NullStringText = "(null)";

        /// <summary>
        /// Returns a string that represents a null string, which is just the <see cref="NullStringText"/>.
        /// </summary>
        public string NullString
        {
            get { return NullStringText; }
        }

        /// <summary>
        /// The tab character: "\t"
        /// </summary>
        public const string TabStringText = "\t";

        /// <summary>
        /// Gets the tab character.
        /// </summary>
        public string TabString
        {
            get { return TabStringText; }
        }

        /// <summary>
        /// Formats a <see cref="DateTime"/> in a culture-independent ISO-8601 pattern 
        /// using the culture-invariant date time format described
        /// in <see cref="DateTimeISO8601RoundtripPattern"/>.
        /// </summary>
        /// <param name="value">The value to format.</param>
        /// <returns>The formatted string in ISO-8601 format: yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fffffffK</returns>
        public string Format(DateTime value)
        {
            // The invariant culture fixes separators and digits. 'K' writes "Z" for UTC, the local
            // offset such as "+02:00" for Local, and nothing for Unspecified kinds.
            return value.ToString(DateTimeISO8601RoundtripPattern, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Formats a <see cref="DateTimeOffset"/> in a culture-independent ISO-8601 pattern 
        /// using the culture-invariant date time format described
        /// in <see cref="BasicFormatter.DateTimeISO8601RoundtripPattern"/>.
        /// </summary>
        /// <param name="value">The value to format.</param>
        /// <returns>The formatted string in ISO-8601 format: yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fffffffK</returns>
        public string Format(DateTimeOffset value)
        {
            // For DateTimeOffset, 'K' always writes the stored offset, never "Z".
            return value.ToString(DateTimeISO8601RoundtripPattern, CultureInfo.InvariantCulture);
        }

        public static readonly char[] HexCharset = new char[] { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9', 'A', 'B', 'C', 'D', 'E', 'F' };

        /// <summary>
        /// Formats a byte array in a hexadecimal representation without any separators,
        /// e.g. "313233616263303132334141".
        /// </summary>
        /// <param name="data">The data to format.</param>
        /// <returns>The formatted hexified string.</returns>
        public string Format(IList<byte> data)
        {
            if (data == null)
            {
                // A null list becomes "(null)", while an empty list yields an empty string.
                return NullString;
            }

            // Two characters per byte, so the capacity is exact; for example, 12 bytes give 24
            // characters.
            var result = new StringBuilder(data.Count * 2);

            for (int i = 0; i < data.Count; ++i)
            {
                // The high nibble comes first in uppercase; for example, byte 0x3A gives "3A".
                result.Append(HexCharset[(data[i] >> 4) & 0xf]);
                result.Append(HexCharset[(data[i]) & 0xf]);
            }

            return result.ToString();
        }
    }
}
