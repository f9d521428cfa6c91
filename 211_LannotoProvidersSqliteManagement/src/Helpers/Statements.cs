/*
 * Holds composite-format templates for SQLite statements whose {0}, {1} placeholders are filled by
 * string.Format, as StatementBuilder does, so substituted text enters the SQL unescaped. The
 * fields are public and writable, so assigning one changes every statement built from it
 * afterwards.
 */
namespace Lannoto.Providers.SqliteManagement.Helpers
{
	public static class Statements
	{
		public static string CreateTable = "CREATE TABLE [{0}] ({1})";
		public static string DropTable = "DROP TABLE '{0}'";

		public static string CreateTableIfNotExists = "CREATE TABLE IF NOT EXISTS [{0}] ({1})";
		/// <summary>
		/// Matches the name anywhere in the stored index SQL, so a name contained in another
		/// index's definition also counts.
		/// </summary>
		public static string IndexExists = "SELECT COUNT(*) FROM `sqlite_master` WHERE type = 'index' AND sql LIKE '%{0}%'";
		public static string CreateIndex = "CREATE INDEX `{0}` ON `{1}` ({2})";

		public static string CreateView = "CREATE VIEW [{0}] ({1})";
		public static string DropView = "DROP VIEW '{0}'";
		public static string CreateViewIfNotExists = "CREATE VIEW IF NOT EXISTS {0} AS {1}";

		public static string AddColumn = "ALTER TABLE {0} ADD COLUMN {1} {2}";
		public static string AddColumnDefault = "ALTER TABLE {0} ADD COLUMN {1} {2} NOT NULL Default {3}";
		public static string TableInfo = "PRAGMA table_info({0})";

		public static string TableExists = "SELECT name FROM sqlite_master WHERE type='table' AND name='{0}'";
		public static string DeleteAll = "DELETE FROM {0}";
		public static string DeleteSequence = "DELETE FROM sqlite_sequence WHERE name='{0}'";
		public static string GetUserVersion = "PRAGMA user_version";
		public static string SetUserVersion = "PRAGMA user_version = {0}";
		public static string LastInsertRowId = "SELECT last_insert_rowid()";
	}
}
