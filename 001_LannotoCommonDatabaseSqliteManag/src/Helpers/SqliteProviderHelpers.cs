using System;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Text;
using Lannoto.Contracts.Data.Database;

namespace Lannoto.Common.Database.SqliteManagement.Helpers
{
	public static class SqliteProviderHelpers
	{
		public static void CreateDatabase(string dataSource)
		{
			// create the folder if it doesn't exists yet
			if (!string.IsNullOrEmpty(Path.GetDirectoryName(dataSource)) && !Directory.Exists(Path.GetDirectoryName(dataSource)))
			{
				Directory.CreateDirectory(Path.GetDirectoryName(dataSource));
			}


			// create the database if it doesnt exists yet
			if (!File.Exists(dataSource))
			{
				SQLiteConnection.CreateFile(dataSource);
			}
		}


		/// <summary>
		///  Read a sql command and push the data into a table
		/// </summary>
		/// <param name="command">Command to execute</param>
		/// <returns>returns the results table</returns>
		public  static DataTable ReadIntoTable(SQLiteCommand command)
		{
			//  execute the query and get the data
			IDataReader dataReader = command.ExecuteReader();

			// build a data-set
			DataSet dataSet = new DataSet();

			// read data into the table
			dataSet.Load(dataReader, LoadOption.PreserveChanges, new string[] { "Result" });
			// Closing the reader before returning frees the command for reuse on the same
			// connection.
			dataReader.Close();

			return dataSet.Tables["Result"];
		}

		/// <summary>
		///  Initialize command from sql query
		/// </summary>
		/// <param name="db">Database instance to create the command at</param>
		/// <param name="sql">The command query</param>
		/// <returns>Returns the defined command</returns>
		public static SQLiteCommand InstantiateCommand(SQLiteConnection db, string sql)
		{
			return new SQLiteCommand(db) { CommandText = sql };
		}

		public static string GetTableLastInsertRowId(string tableName)
		{
			// With no table name the statement is just the function call; with one it returns a
			// row per row of that table.
			return string.IsNullOrEmpty(tableName) ? Statements.LastInsertRowId : $"{ Statements.LastInsertRowId } FROM { tableName }";
		}

		public static int ExecuteWithParameters(SQLiteCommand command, params object[] parameters)
		{
			// Parameters are positional: the i-th value binds to the i-th placeholder in the
			// command text.
			SQLiteParameter[] queryParams = new SQLiteParameter[parameters.Length];

			// add all the given params
			for (int i = 0; i < parameters.Length; i++)
			{
				SQLiteParameter param = command.CreateParameter();
				param.Value = parameters[i];
				command.Parameters.Add(param);
				queryParams[i] = param;
			}

			// execute the query
			return command.ExecuteNonQuery();
		}

		public static string GetSqliteConnectionString(ConnectionStringDetails connectionStringDetails)
		{
			StringBuilder rawConnectionString = new StringBuilder();

			if (!string.IsNullOrEmpty(connectionStringDetails.DataSource))
			{
				rawConnectionString.Append($"Data Source={connectionStringDetails.DataSource};");
			}

			if (!string.IsNullOrEmpty(connectionStringDetails.Password))
			{
				// Added only when set, so unencrypted files open without a Password key.
				rawConnectionString.Append($"Password={connectionStringDetails.Password};");
			}

			if (connectionStringDetails.ForeignKeySupport)
			{
				// Written only when enabled, so it always yields "foreign keys=true;".
				rawConnectionString.Append(string.Format("foreign keys={0};", connectionStringDetails.ForeignKeySupport.ToString().ToLower()));
			}

			//always add version
			rawConnectionString.Append("Version=3;");

			// Mono's WCF leaves a transaction scope on the threads that open a service host or make a
			// call, and the product opens none of its own: under Mono connections do not enlist in it.
			if (Type.GetType("Mono.Runtime") != null)
			{
				rawConnectionString.Append("Enlist=False;");
			}

			return rawConnectionString.ToString();
		}
	}
}
