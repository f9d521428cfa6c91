/*
 * Holds the SQL templates that the builders fill through string.Format, where {0} is usually a
 * table, index or view name.
 */
namespace Lannoto.Common.Database.SqliteManagement.Helpers
{
	public static class Statements
	{
		public static string CreateTable = "CREATE TABLE [{0}] ({1})";
		public static string DropTable = "DROP TABLE '{0}'";
		public static string CreateTableIfNotExists = "CREATE TABLE IF NOT EXISTS [{0}] ({1})";
		/// <summary>
		/// LIKE matches the text anywhere in an index's stored CREATE statement, so a count above
		/// zero means some index's SQL contains it.
		/// </summary>
		public static string IndexExists = "SELECT COUNT(*) FROM `sqlite_master` WHERE type = 'index' AND sql LIKE '%{0}%'";
		public static string CreateIndex = "CREATE INDEX `{0}` ON `{1}` ({2})";
		public static string CreateView = "CREATE VIEW [{0}] ({1})";
		public static string DropView = "DROP VIEW '{0}'";
		public static string CreateViewIfNotExists = "CREATE VIEW IF NOT EXISTS {0} AS {1}";
		public static string AddColumn = "ALTER TABLE {0} ADD COLUMN {1} {2}";
		public static string TableInfo = "PRAGMA table_info({0})";		
		public static string TableExists = "SELECT name FROM sqlite_master WHERE type='table' AND name='{0}'";
		public static string DeleteAll = "DELETE FROM {0}";
		/// <summary>
		/// Removing a table's row from sqlite_sequence makes its AUTOINCREMENT numbering start
		/// again.
		/// </summary>
		public static string DeleteSequence = "DELETE FROM sqlite_sequence WHERE name='{0}'";
		public static string GetUserVersion = "PRAGMA user_version";
		public static string SetUserVersion = "PRAGMA user_version = {0}";
		public static string LastInsertRowId = "SELECT last_insert_rowid()";
	}

}
