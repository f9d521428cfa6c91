using System;
using System.Globalization;

namespace Lannoto.Common.Core
{
    /// <summary>
    /// Formats interpolated strings whose numbers are byte counts. A number with no format, or with
    /// the format "?iB", is shown in binary units, for example 1536 as "1.50 KiB" (tabular) or
    /// "1.5 KiB" (default); any other format applies as usual. Everything is in the invariant
    /// culture. Tabular output keeps two decimals and pads the unit to three letters, so columns
    /// line up.
    /// </summary>
    public static class ByteQuantityFormatter
    {
        private static readonly string[] Units = { "B", "KiB", "MiB", "GiB", "TiB", "PiB", "EiB" };

        public static string ApplyTabular(FormattableString text) => text.ToString(new Formatter(tabular: true));

        public static string ApplyDefault(FormattableString text) => text.ToString(new Formatter(tabular: false));

        private static string FormatBytes(double bytes, bool tabular)
        {
            int unit = 0;
            while (Math.Abs(bytes) >= 1024 && unit < Units.Length - 1)
            {
                bytes /= 1024;
                unit++;
            }

            return tabular
                ? bytes.ToString(unit == 0 ? "0" : "0.00", CultureInfo.InvariantCulture) + " " + Units[unit].PadRight(3)
                : bytes.ToString("0.##", CultureInfo.InvariantCulture) + " " + Units[unit];
        }

        private sealed class Formatter : IFormatProvider, ICustomFormatter
        {
            private readonly bool tabular;

            public Formatter(bool tabular)
            {
                this.tabular = tabular;
            }

            public object GetFormat(Type formatType) => formatType == typeof(ICustomFormatter) ? this : null;

            public string Format(string format, object arg, IFormatProvider formatProvider)
            {
                bool isNumber = arg is long || arg is int || arg is double || arg is ulong || arg is uint || arg is float || arg is decimal;
                if (isNumber && (format == null || format == "?iB"))
                {
                    return FormatBytes(Convert.ToDouble(arg, CultureInfo.InvariantCulture), tabular);
                }

                return arg is IFormattable formattable ? formattable.ToString(format, CultureInfo.InvariantCulture) : arg?.ToString() ?? "";
            }
        }
    }
}
