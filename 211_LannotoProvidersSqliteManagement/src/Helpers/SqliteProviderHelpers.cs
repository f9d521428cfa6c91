using System;
using System.Data;
using System.Data.SQLite;
using Lannoto.Base.IO;
using Lannoto.Contracts.Data.Database;

namespace Lannoto.Providers.SqliteManagement.Helpers
{
    public static class SqliteProviderHelpers
    {
        #region SqliteProviderTools
        /// <summary>
        /// The folder is created first, since the file can only be created inside an existing
        /// folder. An existing file is left alone, because CreateFile would replace it with an
        /// empty database.
        /// </summary>
        public static void CreateDatabase(string dataSource)
        {
            if (!string.IsNullOrEmpty(Paths.GetDirectoryName(dataSource)) && !FolderOp.Exists(Paths.GetDirectoryName(dataSource)))
            {
                FolderOp.Create(Paths.GetDirectoryName(dataSource));
            }
            
            if (!FileOp.Exists(dataSource))
            {
                SQLiteConnection.CreateFile(dataSource);
            }
        }

        /// <summary>
        /// Loads the whole result into a DataSet table named "Result", closes the reader and
        /// returns that table.
        /// </summary>
        public static DataTable ReadIntoTable(this SQLiteCommand command)
        {
            IDataReader rd = command.ExecuteReader();
            var ds = new DataSet();
            ds.Load(rd, LoadOption.PreserveChanges, new[] { "Result" });
            rd.Close();
            return ds.Tables["Result"];
        }

        public static SQLiteCommand InstantiateCommand(this SQLiteConnection db, string sql)
        {
            return new SQLiteCommand(db) { CommandText = sql };
        }

        /// <summary>
        /// Without a table name this returns the connection's last rowid once. With a table name it
        /// returns the same value once per row of that table.
        /// </summary>
        public static string GetTableLastInsertRowId(string tableName)
        {
            if (!string.IsNullOrEmpty(tableName))
            {
                return $"{Statements.LastInsertRowId} FROM {tableName}";
            }
            return Statements.LastInsertRowId;
        }

        /// <summary>
        /// This executes SQL with given parameters by first creating and adding all parameters, then assigning values and executing.
        /// </summary>
        /// <param name="command">Command on which to execute.</param>
        /// <param name="parameters">Parameters to assign, in order. Set to null if value needing the DBNull type is needed.</param>
        public static int ExecuteWithParameters(this SQLiteCommand command, params object[] parameters)
        {
            //Create parameter collection so we can then assign values.
            var usedParameters = new SQLiteParameter[parameters.Length];
            // Parameters are unnamed and bound by position, so their number and order must match
            // the ? placeholders in the command text.
            for (var i = 0; i < parameters.Length; i++)
            {
                SQLiteParameter pm = command.CreateParameter();
                command.Parameters.Add(pm);
                usedParameters[i] = pm;
            }

            for (var i = 0; i < parameters.Length; i++)
            {
                usedParameters[i].Value = parameters[i] ?? DBNull.Value;
            }

            // Returns the number of rows changed.
            return command.ExecuteNonQuery();
        }

		public static string GetSqliteConnectionString(ConnectionStringDetails connectionStringDetails, bool isReadOnly)
		{
			var sqlite = new SQLiteConnectionStringBuilder
			{
				Version = 3,
				DataSource = connectionStringDetails.DataSource,
				Password = connectionStringDetails.Password,
				ForeignKeys = connectionStringDetails.ForeignKeySupport,
				ReadOnly = isReadOnly,
				// The product opens no transaction scope of its own, but Mono's WCF leaves one on the
				// threads that open a service host or make a call; a connection enlisted in it locks
				// its database against the next one, so under Mono connections do not enlist.
				Enlist = Type.GetType("Mono.Runtime") == null,
				// Columns declared Int (the configuration's keys, ids and texts) are read as stored,
				// as text (see AddTypeMapping where the connections are made).
				Flags = SQLiteConnectionFlags.Default | SQLiteConnectionFlags.UseConnectionTypes,
			};
			return sqlite.ConnectionString;
		}
		#endregion
	}
}
