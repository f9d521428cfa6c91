/*
 * Defines the CUSTOMNOCASE collation, which SQLite uses to compare text by ordinal .NET comparison
 * ignoring case.
 */
using System.Data.SQLite;
using Lannoto.Common.Database.Contract.Interface;

namespace Lannoto.Common.Database.SqliteManagement
{
	[SQLiteFunction(Name = "CUSTOMNOCASE", FuncType = FunctionType.Collation)]
	internal class SQLiteCaseInsensitiveCollation : SQLiteFunction
	{
		public override int Compare(string x, string y)
		{
			return string.Compare(x, y, System.StringComparison.OrdinalIgnoreCase);
		}
	}
}
