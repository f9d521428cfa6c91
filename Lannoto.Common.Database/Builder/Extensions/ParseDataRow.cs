using System;
using System.ComponentModel;
using System.Data;
using System.Globalization;

namespace Lannoto.Common.Database.Builder.Extensions
{
    /// <summary>
    /// Reads a column as T, undoing what QueryBuilder stored: enums and booleans come back from
    /// numbers (or names), Guids and TimeSpans from text. A null or missing value gives default(T).
    /// </summary>
    public static class ParseDataRow
    {
        public static T ParseDataRowMember<T>(this DataRow row, string column, bool customEnum = false)
        {
            if (!row.Table.Columns.Contains(column))
            {
                return default(T);
            }
            return Convert<T>(row[column], customEnum);
        }

        public static T ParseDataRowMember<T>(this IDataReader reader, string column, bool customEnum = false)
        {
            return Convert<T>(reader[column], customEnum);
        }

        /// <summary>
        /// customEnum: the enum was stored by name rather than by number; both forms are read.
        /// </summary>
        public static T Convert<T>(object value, bool customEnum = false)
        {
            if (value == null || value is DBNull)
            {
                return default(T);
            }
            Type type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            if (value is byte[] text && (type.IsPrimitive || type.IsEnum))
            {
                // SQLite hands a number kept in a BLOB-declared column back as the bytes of its text.
                value = long.Parse(System.Text.Encoding.ASCII.GetString(text), CultureInfo.InvariantCulture);
            }
            if (type.IsInstanceOfType(value))
            {
                return (T)value;
            }
            if (type.IsEnum)
            {
                return (T)(customEnum || value is string
                    ? Enum.Parse(type, value.ToString(), true)
                    : Enum.ToObject(type, System.Convert.ToInt64(value, CultureInfo.InvariantCulture)));
            }
            if (type == typeof(bool) && !(value is string))
            {
                return (T)(object)(System.Convert.ToInt64(value, CultureInfo.InvariantCulture) != 0);
            }
            if (type == typeof(Guid) && value is byte[] bytes)
            {
                return (T)(object)new Guid(bytes);
            }
            if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(type) && type != typeof(bool))
            {
                return (T)System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            }
            return (T)TypeDescriptor.GetConverter(type).ConvertFromInvariantString(System.Convert.ToString(value, CultureInfo.InvariantCulture));
        }
    }
}
