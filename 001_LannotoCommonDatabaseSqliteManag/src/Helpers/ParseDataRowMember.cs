using System;
using System.ComponentModel;
using System.Data;

namespace Lannoto.Common.Database.SqliteManagement.Helpers
{
	public static class ParseDataRowMember
	{
		public static T Parse<T>(this DataRow row, string member)
		{
			// check if the column we're looking for even exists and if not, return the default
			if (!row.Table.Columns.Contains(member))
				return default(T);

			// if the value is null we'll return the default
			if (row[member] == null || row[member] == DBNull.Value)
				return default(T);
			
			// check if we are trying to parse a bool
			if (typeof(T) == typeof(bool) && row[member] is long)
				return (T)(object)((long)row[member] > 0); // this is how we'll determine the value of bool

			// in any other case we'll convert the value
			return (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(Convert.ToString(row[member], System.Globalization.CultureInfo.InvariantCulture));
		}
	}
}
