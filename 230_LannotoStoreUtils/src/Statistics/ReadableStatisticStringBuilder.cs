using System;
using System.Globalization;
using System.Text;
using Lannoto.Common.Core;

namespace Lannoto.Store.Utils.Statistics
{
    /// <summary>
    /// Builder for the human-readable version of internal statistics
    /// </summary>
    public class ReadableStatisticStringBuilder
    {
        /// <summary>
        /// Appends a string value
        /// </summary>
        /// <param name="label">The label</param>
        /// <returns>This</returns>
        public ReadableStatisticStringBuilder Append(string label)
        {
            AppendSeparatorIfNotEmpty();
            _builder.Append(GetPaddedString(label));
            // This is cleared only after the separator check, so the first field gets no leading
            // bar.
            _empty = false;
            return this;
        }

        /// <summary>
        /// Appends an absolute number value
        /// </summary>
        /// <param name="value">The value</param>
        /// <returns>This</returns>
        public ReadableStatisticStringBuilder Append(long value)
        {
            return Append(GetCultureInvariantString(value));
        }

        /// <summary>
        /// Appends an absolute number of bytes value
        /// </summary>
        /// <param name="value">The value</param>
        /// <returns>This</returns>
        public ReadableStatisticStringBuilder AppendBytes(long value)
        {
            return Append(StringUtilities.FormatBytesAsHumanReadable(value));
        }

        /// <summary>
        /// Appends an absolute time value; format is hh:mm:ss.fffffff
        /// </summary>
        /// <param name="value">The value</param>
        /// <returns>This</returns>
        public ReadableStatisticStringBuilder Append(TimeSpan value)
        {
            // The "c" format is culture-invariant, for example 1:02:03.5 becomes
            // "01:02:03.5000000", with a day prefix when the span is a day or more.
            return Append(value.ToString("c", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Appends an absolute time value as a human-readable value
        /// </summary>
        /// <param name="value">The value</param>
        /// <returns>This</returns>
        public ReadableStatisticStringBuilder AppendReadable(TimeSpan value)
        {
            return Append(StringUtilities.FormatTimeSpanAsHumanReadable(value));
        }

        /// <summary>
        /// Appends a fractional string value
        /// </summary>
        /// <param name="value">The absolute value</param>
        /// <param name="total">The total</param>
        /// <returns>This</returns>
        public ReadableStatisticStringBuilder AppendFraction(long value, long? total)
        {
            // A null total yields the invariant "NaN" text, so a row keeps the same number of
            // fields whether or not a total is known.
            return Append(total.HasValue ? GetFractionString(value, total.Value) : double.NaN.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Appends a fractional string value for a time duration
        /// </summary>
        /// <param name="value">The absolute value</param>
        /// <param name="total">The total</param>
        /// <returns>This</returns>
        public ReadableStatisticStringBuilder AppendFraction(TimeSpan value, TimeSpan? total)
        {
            // Ticks keep full precision, and their ratio is the same as the ratio of the
            // durations.
            return AppendFraction(value.Ticks, total?.Ticks);
        }

        /// <inheritdoc />
        public override string ToString()
        {
            return _builder.ToString();
        }

        private void AppendSeparatorIfNotEmpty()
        {
            // The separator goes only between fields, so the text never starts or ends with a bar.
            if(!_empty)
            {
                _builder.Append(@" | ");
            }
        }

        private static string GetFractionString(long value, long total)
        {
            // A zero total gives NaN (0/0) or infinity rather than throwing, because the division
            // is done in double. For example, 1 of 4 gives 0.25, shown as "25.00 %".
            return GetFractionString((double)value / total);
        }

        private static string GetFractionString(double value)
        {
            return value.ToString(@"P2", CultureInfo.InvariantCulture);
        }

        private static string GetPaddedString(string value)
        {
            // Fields are right-aligned to at least 20 characters so rows line up in columns;
            // longer values are not cut, and they push the rest of the row right.
            return value.PadLeft(20, ' ');
        }

        private string GetCultureInvariantString(long value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        private readonly StringBuilder _builder = new StringBuilder();
        private bool _empty = true;
    }
}
