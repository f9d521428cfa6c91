/*
 * Reads a DataRow column as T: a missing column or a null or DBNull value gives default(T), and
 * any other value is converted from its invariant-culture string form.
 */
using System;
using System.ComponentModel;
using System.Data;

namespace Lannoto.Providers.SqliteManagement.Extensions
{
	public static class ParseDataRowMember
	{
		public static T Parse<T>(this DataRow row, string member)
		{
			if (!row.Table.Columns.Contains(member))
			{
				return default(T);
			}
			if (row[member] == null || row[member] == DBNull.Value)
			{
				return default(T);
			}
			// SQLite integers arrive as long, so any value above zero reads as true.
			if (typeof(T) == typeof(bool) && row[member] is long)
			{
				return (T)(object)((long)row[member] > 0);
			}
			var typeConv = TypeDescriptor.GetConverter(typeof(T));
			return (T)typeConv.ConvertFromInvariantString(Convert.ToString(row[member], System.Globalization.CultureInfo.InvariantCulture));
		}
	}
}
