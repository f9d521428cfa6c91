using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SQLite;
using Lannoto.Contracts.Interfaces.Logging;
using System.Reflection;
using static Lannoto.Contracts.Data.DataTransfer.Treatment;
using Lannoto.Contracts.Interfaces.PathBuilders;
using System.Linq;
using static Lannoto.Providers.V6DT.Databases.Descriptors.DataBase;
using static Lannoto.Providers.V6DT.Databases.Descriptors.Table;
using System.Data.Common;
using System.IO;

namespace Lannoto.Providers.V6DT.Databases {
	/// <summary>
	/// This class will provide access to the Restore database and all its data
	/// </summary>
	internal class Restore : BaseController {
		readonly IPathTimestampProvider timestampProvider;
		private long maxOffset;
		private bool getAllEntriesActive;
		private bool disposed;

		public Restore(string databasePath, IPathTimestampProvider timestampProvider, ILogProvider logProvider = null) : base(databasePath, logProvider) {
			this.timestampProvider = timestampProvider;
			maxOffset = 0;
		}

		/// <summary>
		/// Open a database, if this fails we are all done
		/// </summary>
		/// <param name="append">True if we can append to this DB, if it already exists, False if we want to be sure we only create</param>
		public void Open(bool append) {
			OpenBase(append, DataBaseType.RestoreData);
		}

		/// <summary>
		/// Drop the indexes on the restore tables
		/// </summary>
		/// <returns></returns>
		public void DropIndexes() {
			// The drop runs with no IF EXISTS, and the catch swallows every error, not only the
			// one for a missing index.
			try {
				using (SQLiteCommand command = new SQLiteCommand(
					$"drop index origOffset_index", DbConnection)) {
					command.ExecuteNonQuery();
				}
			} catch {
				//This is allowed to fail, if the indexes does not exist.
			}
		}

		/// <summary>
		/// Create the indexes on the restore tables
		/// </summary>
		/// <returns></returns>
		public void CreateIndexes() {
			try {
				using (SQLiteCommand command = new SQLiteCommand(
										$"create index origOffset_index on {TableType.RestoreLookup.ToString()}(origOffset)",
										DbConnection)) {
					command.ExecuteNonQuery();
				}
			} catch (Exception) {
				//This is allowed to fail, if the index already exists.
			}
		}

		#region Write functions

		/// <summary>
		/// Write new row to the lookup table. This function is optimized for speed, but assume that transaction is already started and the 
		/// data steam is blocked.
		/// </summary>
		/// <param name="origOffset">The original offset</param>
		/// <param name="treatedOffset">The treated offset</param>
		/// <param name="origLength">The original length</param>
		/// <param name="treatedLength">The treated length</param>
		/// <param name="timestamp">The timestamp of this file version.</param>
		/// <param name="plainHash">The hash of the plain data</param>
		/// <param name="treatedHash">The hash of the treated data</param>
		public void ConversionWriteDeltaEntry(long origOffset, long treatedOffset, int origLength, int treatedLength, string timestamp, string plainHash, string treatedHash) {
			// The first call in a transaction opens it and builds one prepared insert. Later calls
			// only rebind values, which is why seqCommand must survive between calls.
			if (!TransactionOpen) {
				StartWriteTransaction();

				// seqCommand is shared with VerificationGetNextOffsetForTimestamp. Running a
				// conversion and a sequential read at the same time would overwrite each other's
				// command.
				seqCommand = new SQLiteCommand(DbConnection);
				seqCommand.CommandText = $@"INSERT INTO [{ TableType.RestoreLookup.ToString() }] " +
					$@"([origOffset], [treatedOffset], [origLength], [treatedLength], [timestamp], [plainHash], [treatedHash]) " +
					$@"VALUES(?, ?, ?, ?, ?, ?, ?)";
				seqCommand.Parameters.Add(new SQLiteParameter("origOffset", origOffset));
				seqCommand.Parameters.Add(new SQLiteParameter("treatedOffset", treatedOffset));
				seqCommand.Parameters.Add(new SQLiteParameter("origLength", origLength));
				seqCommand.Parameters.Add(new SQLiteParameter("treatedLength", treatedLength));
				seqCommand.Parameters.Add(new SQLiteParameter("timestamp", timestamp));
				seqCommand.Parameters.Add(new SQLiteParameter("plainHash", plainHash));
				seqCommand.Parameters.Add(new SQLiteParameter("treatedHash", treatedHash));

				// Prepare it to make it faster
				seqCommand.Prepare();
			}

			// Values are set by position, so their order must match the column list in the INSERT
			// above.
			seqCommand.Parameters[0].Value = origOffset;
			seqCommand.Parameters[1].Value = treatedOffset;
			seqCommand.Parameters[2].Value = origLength;
			seqCommand.Parameters[3].Value = treatedLength;
			seqCommand.Parameters[4].Value = timestamp;
			seqCommand.Parameters[5].Value = plainHash;
			seqCommand.Parameters[6].Value = treatedHash;

			// Write to the DB as quickly as possible
			seqCommand.ExecuteNonQuery();
		}

		/// <summary>
		/// Called when the conversion is completed
		/// </summary>
		public void ConversionCompleted() {
			// This disposes the prepared insert but leaves the field set. A later call starting a
			// new transaction builds a fresh command anyway.
			if (seqCommand != null) {
				seqCommand.Dispose();
			}
		}

		/// <summary>
		/// Delete a timestamp from all tables
		/// </summary>
		/// <param name="newTimestamp">The timestamp to delete</param>
		public void DeleteTimestamp(String newTimestamp, String oldTimestamp) {
			using (SQLiteCommand command = new SQLiteCommand(DbConnection)) {
				command.CommandText = $@"DELETE FROM [{TableType.RestoreFile.ToString()}] WHERE timestamp = @timestamp";
				command.Parameters.Add(new SQLiteParameter("@timestamp", newTimestamp));
				command.ExecuteNonQuery();
			}
			// Version rows are removed for newTimestamp, but lookup rows only for oldTimestamp,
			// and only when one is given.
			if (oldTimestamp != null) {
				//an old timestamp never means there were changes for that block, so it cannot be introduced if the backup failed.
				//and it should not be deleted when a backup may fail, since this will break the express chain. 
				using (SQLiteCommand command = new SQLiteCommand(DbConnection)) {
					command.CommandText = $@"DELETE FROM [{TableType.RestoreLookup.ToString()}] WHERE timestamp = @timestamp";
					command.Parameters.Add(new SQLiteParameter("@timestamp", oldTimestamp));
					command.ExecuteNonQuery();
				}
			}
		}

		/// <summary>
		/// Write new rows to the lookup table.
		/// </summary>
		/// <param name="entry">The delta entry to add to the database. Contains the original and new offset/length data</param>
		/// <param name="timestamp">The timestamp of this file version.</param>
		public void WriteDeltaEntry(DeltaEntry entry, String timestamp, string plainHash, string treatedHash) {
			if (!TransactionOpen) {
				StartWriteTransaction();
			}

			using (SQLiteCommand updateCommand = new SQLiteCommand(DbConnection)) {
				updateCommand.CommandText = $@"INSERT INTO [{ TableType.RestoreLookup.ToString() }] " +
												$@"([origOffset], [treatedOffset], [origLength], [treatedLength], [timestamp], [plainHash], [treatedHash]) " +
												$@"VALUES(?, ?, ?, ?, ?, ?, ?)";
				updateCommand.Parameters.Add(new SQLiteParameter("origOffset", entry.OrigOffset));
				updateCommand.Parameters.Add(new SQLiteParameter("treatedOffset", entry.TreatedOffset));
				updateCommand.Parameters.Add(new SQLiteParameter("origLength", entry.OrigLength));
				updateCommand.Parameters.Add(new SQLiteParameter("treatedLength", entry.TreatedLength));
				updateCommand.Parameters.Add(new SQLiteParameter("timestamp", timestamp));
				updateCommand.Parameters.Add(new SQLiteParameter("plainHash", plainHash));
				updateCommand.Parameters.Add(new SQLiteParameter("treatedHash", treatedHash));

				updateCommand.ExecuteNonQuery();
			}
		}

		public void WriteFileSizes(string timestamp, string sizeFullPlain, string sizeFullTreated, string sizeChangesPlain,
			string sizeChangesTreated, string sizeDeltaFilePlain, string sizeDeltaFileTreated, string sizeActiveAreas, string treatmentType, bool deltaReset, bool skipLog = false) {
			if (!skipLog) {
				DbLog(MethodBase.GetCurrentMethod().Name, "-- Writing File Sizes --");
				DbLog(MethodBase.GetCurrentMethod().Name, "timestamp = " + timestamp);
				DbLog(MethodBase.GetCurrentMethod().Name, "sizeFullPlain = " + sizeFullPlain);
				DbLog(MethodBase.GetCurrentMethod().Name, "sizeFullTreated = " + sizeFullTreated);
				DbLog(MethodBase.GetCurrentMethod().Name, "sizeChangesPlain = " + sizeChangesPlain);
				DbLog(MethodBase.GetCurrentMethod().Name, "sizeChangesTreated = " + sizeChangesTreated);
				DbLog(MethodBase.GetCurrentMethod().Name, "sizeDeltaFilePlain = " + sizeDeltaFilePlain);
				DbLog(MethodBase.GetCurrentMethod().Name, "sizeDeltaFileTreated = " + sizeDeltaFileTreated);
				DbLog(MethodBase.GetCurrentMethod().Name, "sizeActiveAreas = " + sizeActiveAreas);
				DbLog(MethodBase.GetCurrentMethod().Name, "treatmentType = " + treatmentType);
				DbLog(MethodBase.GetCurrentMethod().Name, "fullFileAvailable = " + 1.ToString());
				DbLog(MethodBase.GetCurrentMethod().Name, "deltaReset = " + (deltaReset ? 1 : 0).ToString());
			}
			
			
			using (SQLiteCommand command = new SQLiteCommand(DbConnection)) {
				command.CommandText = $@"INSERT INTO [{ TableType.RestoreFile.ToString() }] " +
					$@"([timestamp], [sizeFullPlain], [sizeFullTreated], [sizeChangesPlain], " +
					$@"[sizeChangesTreated], [sizeDeltaFilePlain], [sizeDeltaFileTreated], [sizeActiveAreas], [treatmentType], " +
					$@"[fullFileAvailable], [deltaReset]) " +
					$@"VALUES(?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)";
				command.Parameters.Add(new SQLiteParameter("timestamp", timestamp));
				command.Parameters.Add(new SQLiteParameter("sizeFullPlain", sizeFullPlain));
				command.Parameters.Add(new SQLiteParameter("sizeFullTreated", sizeFullTreated));
				command.Parameters.Add(new SQLiteParameter("sizeChangesPlain", sizeChangesPlain));
				command.Parameters.Add(new SQLiteParameter("sizeChangesTreated", sizeChangesTreated));
				command.Parameters.Add(new SQLiteParameter("sizeDeltaFilePlain", sizeDeltaFilePlain));
				command.Parameters.Add(new SQLiteParameter("sizeDeltaFileTreated", sizeDeltaFileTreated));
				command.Parameters.Add(new SQLiteParameter("sizeActiveAreas", sizeActiveAreas));
				command.Parameters.Add(new SQLiteParameter("treatmentType", treatmentType));
				command.Parameters.Add(new SQLiteParameter("fullFileAvailable", 1));
				command.Parameters.Add(new SQLiteParameter("deltaReset", deltaReset ? 1 : 0));

				command.ExecuteNonQuery();
			}
		}

		public void UpdateFullFileAvailable(string timestamp, bool fullFileAvailable) {
			DbLog(MethodBase.GetCurrentMethod().Name, "Updating full file available to " + fullFileAvailable + " for timestamp " + timestamp);
			using (SQLiteCommand command = new SQLiteCommand(DbConnection)) {
				// The flag is written into the SQL as the literal 0 or 1, and only the timestamp
				// is bound as a parameter.
				command.CommandText = String.Format($@"UPDATE " + TableType.RestoreFile.ToString() +
					" SET fullFileAvailable = {0} " +
					"WHERE timestamp = @timestamp", fullFileAvailable ? 1 : 0);
				command.Parameters.Add(new SQLiteParameter("@timestamp", timestamp));
				// Exactly one version row must match. Zero or several matches throw, and the
				// update is not rolled back here.
				if (command.ExecuteNonQuery() != 1)
				{
					throw new Exception("ALTERR_SQLITE_017");
				}

			}
		}

		#endregion Write functions

		#region Restore functions

		/// <summary>
		/// Get the list of versions for this original offset
		/// </summary>
		/// <param name="originalOffset">The offset to return the list of timestamps for</param>
		/// <param name="getHashes">Whether to get the hashes as well</param>
		/// <returns>A enumerator over all entries in the lookup table with the correct offset</returns>
		public IEnumerable GetTimestampsForOffset(long originalOffset, bool getHashes = false) {
			String cmdText;
			if (getHashes) {
				cmdText = String.Format($@"SELECT * FROM " +
					TableType.RestoreLookup.ToString() +
					" WHERE origOffset = {0}", originalOffset);
			} else {
				cmdText = String.Format($@"SELECT origOffset, treatedOffset, origLength, " +
					$@"treatedLength, timestamp FROM " +
					TableType.RestoreLookup.ToString() +
					" WHERE origOffset = {0}", originalOffset);
			}
			using (SQLiteCommand command = new SQLiteCommand(DbConnection))
			{
				command.CommandText = cmdText;

				using (SQLiteDataReader reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						yield return new RestoreLookup(
							(long)reader["origOffset"],
							(long)reader["treatedOffset"],
							(int)reader["origLength"],
							(int)reader["treatedLength"],
							(string)reader["timestamp"],
							getHashes ? (string)reader["plainHash"] : "",
							getHashes ? (string)reader["treatedHash"] : ""
							);
					}
				}
			}
		}

		/// <summary>
		/// This is lazy: the query only runs when enumeration starts, and the reader stays open
		/// until enumeration ends or is disposed. Rows with a treated length of 0 are left out.
		/// </summary>
		public IEnumerable<RestoreLookup> VerificationGetOffsetsForTimestamp(string timestamp) {
			var cmdText =
				$"SELECT origOffset, treatedOffset, origLength, " +
				$"treatedLength, timestamp, plainHash, treatedHash FROM " +
				TableType.RestoreLookup.ToString() + $" WHERE timestamp = @timestamp AND treatedLength != 0 ORDER BY origOffset";
			using (SQLiteCommand command = new SQLiteCommand(DbConnection))
			{
				command.CommandText = cmdText;
				command.Parameters.Add(new SQLiteParameter("@timestamp", timestamp));

				using (SQLiteDataReader reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						yield return new RestoreLookup(
							(long)reader["origOffset"],
							(long)reader["treatedOffset"],
							(int)reader["origLength"],
							(int)reader["treatedLength"],
							(string)reader["timestamp"],
							(string)reader["plainHash"],
							(string)reader["treatedHash"]
							);
					}
				}
			}
		}

		/// <summary>
		/// Object that enables us to return all the rows
		/// </summary>
		private SQLiteDataReader seqReader;

		/// <summary>
		/// Command for the object
		/// </summary>
		private SQLiteCommand seqCommand;

		/// <summary>
		/// Get the next offset with the given timestamp
		/// </summary>
		/// <param name="timestamp">Timestamp to get offsets for</param>
		/// <returns>A getall enumerator over all entries in the lookup table for given timestamp</returns>
		public RestoreLookup VerificationGetNextOffsetForTimestamp(string timestamp) {
			// Make sure it is initialized
			if (!getAllEntriesActive) {
				string cmdText = string.Format($@"SELECT origOffset, treatedOffset, origLength, " +
					$@"treatedLength, timestamp, plainHash, treatedHash FROM " +
					TableType.RestoreLookup.ToString() + $" WHERE timestamp = @timestamp AND treatedLength != 0 ORDER BY origOffset");
				seqCommand = new SQLiteCommand(DbConnection)
				{
					CommandText = cmdText
				};
				seqCommand.Parameters.Add(new SQLiteParameter("@timestamp", timestamp));
				seqReader = seqCommand.ExecuteReader();
				getAllEntriesActive = true;
				DbLog(MethodBase.GetCurrentMethod().Name, "Started GetAllEntries");
			}
			// The end of the rows is signalled by an all-zero entry with empty strings, not by
			// null. Callers must test for it, for example by treated length 0, which the query
			// never returns.
			if (!seqReader.Read()) {
				// Done, no more rows to read
				EndGetAllEntries();
				return new RestoreLookup(0, 0, 0, 0, "", "", "");
			}

			return new RestoreLookup(
				(long)seqReader["origOffset"],
				(long)seqReader["treatedOffset"],
				(int)seqReader["origLength"],
				(int)seqReader["treatedLength"],
				(string)seqReader["timestamp"],
				(string)seqReader["plainHash"],
				(string)seqReader["treatedHash"]
				);
		}

		/// <summary>
		/// Cleanup after the GetAllEntries request
		/// </summary>
		private void EndGetAllEntries() {
			getAllEntriesActive = false;
			seqReader.Close();
			seqCommand.Dispose();
			DbLog(MethodBase.GetCurrentMethod().Name, "Ending GetAllEntries");
		}


		/// <summary>
		/// Perform a retention based on the timestamp
		/// </summary>
		/// <param name="timestampToDelete">A timestamp to be used as a basis for retention</param>
		/// <returns>The number of versions removed</returns>
		public int PerformRetention(DateTime timestampToDelete, out List<RestoreFile> deletedEntries) {
			int returnVal = 0;

			// Keys are DateTime, so two version rows that convert to the same time make Add throw
			// before anything is deleted.
			SortedList<DateTime, int> allTimestamps = new SortedList<DateTime, int>();
			deletedEntries = new List<RestoreFile>();

			string cmdText = string.Format($@"SELECT * FROM " +
				TableType.RestoreFile.ToString()
				);
			using (SQLiteCommand command = new SQLiteCommand(DbConnection))
			{
				command.CommandText = cmdText;

				using (SQLiteDataReader reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						allTimestamps.Add(timestampProvider.ConvertString((string)reader["timestamp"]), 1);
					}
				}
			}

			// Every version at or before the cutoff is removed, including the cutoff itself. Each
			// one is read with GetRestoreFile before deletion so the caller gets its sizes.
			foreach (KeyValuePair<DateTime, int> item in allTimestamps.Where(kvp => kvp.Key <= timestampToDelete)) {
				using (SQLiteCommand command = new SQLiteCommand(DbConnection)) {
					// The Substring(1) strips the first character of the extension to get the
					// stored timestamp string. The same text is built again for each statement
					// below.
					var deletedEntry = GetRestoreFile(timestampProvider.GetDateTimeExtension(item.Key).Substring(1));
					deletedEntries.Add(deletedEntry);
					command.CommandText = $@"DELETE FROM [{TableType.RestoreFile.ToString()}] " +
						$"WHERE timestamp = @timestamp";
					command.Parameters.Add(new SQLiteParameter("@timestamp", timestampProvider.GetDateTimeExtension(item.Key).Substring(1)));
					// Only version rows are counted; removed lookup rows are logged but not added
					// to the return value.
					returnVal += command.ExecuteNonQuery();
					DbLog(MethodBase.GetCurrentMethod().Name,
						"Deleted entry from RestoreFile table for timestamp: " + timestampProvider.GetDateTimeExtension(item.Key).Substring(1));
				}

				//Delete from the lookup table
				using (SQLiteCommand command = new SQLiteCommand(DbConnection)) {
					command.CommandText = $@"DELETE FROM [{TableType.RestoreLookup.ToString()}] WHERE timestamp = @timestamp";
					command.Parameters.Add(new SQLiteParameter("@timestamp", timestampProvider.GetDateTimeExtension(item.Key).Substring(1)));
					int rowsDeleted = command.ExecuteNonQuery();
					DbLog(MethodBase.GetCurrentMethod().Name, "Deleted: " + rowsDeleted.ToString() + " from RestoreLookup table for this timestamp");
				}
				//No need to prune the offsets table, because if this timestamp goes away that it depended on
				//that version of the block, then it will keep on writing the entries in the same spot anyway
				//and the dB will not grow. And getting offsets does not run the risk of getting higher offsets
				//than the latest timestamp.
			}

			return returnVal;
		}

		/// <summary>
		/// Get the closest timestamp to the requested timestamp that is newer or equal. Prefer always the newer one as this will most likely
		/// be what the user is looking for.
		/// </summary>
		/// <param name="timestamp">The timestamp to make a restore against</param>
		public DateTime GetClosestLatestTimeStamp(string timestamp) {
			SortedList<DateTime, int> allTimestamps = new SortedList<DateTime, int>();

			// Only versions whose full file is available can be restore targets.
			// GetNextNewerTimeStamp does not apply this filter.
			string cmdText = string.Format($@"SELECT * FROM " +
				TableType.RestoreFile.ToString() + $" WHERE fullFileAvailable = 1"
				);
			using (SQLiteCommand command = new SQLiteCommand(DbConnection))
			{
				command.CommandText = cmdText;

				using (SQLiteDataReader reader = command.ExecuteReader())
				{
					while (reader.Read())
						{
						allTimestamps.Add(timestampProvider.ConvertString((string)reader["timestamp"]), 1);
					}
				}
			}

			// Figure out if there is a match in our restore file table
			foreach (KeyValuePair<DateTime, int> item in allTimestamps.Where(kvp => kvp.Key >= timestampProvider.ConvertString(timestamp)))
			{ // Return the first (the earliest) match
				return item.Key;
			}

			return DateTime.MinValue;
		}


		/// <summary>
		/// Get the next timestamp to the requested timestamp
		/// </summary>
		/// <param name="timestamp">The timestamp to make a restore against</param>
		public DateTime GetNextNewerTimeStamp(string timestamp) {
			SortedList<DateTime, int> allTimestamps = new SortedList<DateTime, int>();

			string cmdText = string.Format($@"SELECT * FROM " +
				TableType.RestoreFile.ToString());
			using (SQLiteCommand command = new SQLiteCommand(DbConnection))
			{
				command.CommandText = cmdText;

				using (SQLiteDataReader reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						allTimestamps.Add(timestampProvider.ConvertString((string)reader["timestamp"]), 1);
					}
				}
			}

			// Figure out if there is a match in our restore file table
			foreach (KeyValuePair<DateTime, int> item in allTimestamps.Where(kvp => kvp.Key > timestampProvider.ConvertString(timestamp)))
			{ // Return the first (the earliest) match
				return item.Key;
			}

			return DateTime.MinValue;
		}

		#endregion Restore functions

		#region Express

		public List<RestoreFile> GetExpressTimestamps(int maxCount = 10) {
			List<RestoreFile> returnList = new List<RestoreFile>();

			// First decide if there is an extended express chain, by trying to get 3 later timestamps
			string cmdText;
			using (SQLiteCommand command = new SQLiteCommand(DbConnection)) {
				cmdText = $"SELECT rowid FROM {TableType.RestoreFile.ToString()} ORDER BY rowid DESC LIMIT 1";
				command.CommandText = cmdText;

				using (SQLiteDataReader reader = command.ExecuteReader()) {
					if (!reader.Read()) {
						return new List<RestoreFile>();
					} 
					
					// The highest rowid is used as a count of versions ever written. With the
					// default 10, fewer than 30 means no express chain and an empty list. Rowids
					// are not reused after deletes, so this is not the current row count.
					if ((long)reader["rowid"] < maxCount * 3) {
						return new List<RestoreFile>();
					}
				}
			}

			using (SQLiteCommand command = new SQLiteCommand(DbConnection)) {
				// The newest maxCount rows are read in descending order and each is inserted at
				// the front, so the list ends up oldest first.
				cmdText = $"SELECT * FROM {TableType.RestoreFile.ToString()} ORDER BY rowid DESC LIMIT {maxCount }";
				command.CommandText = cmdText;

				using (SQLiteDataReader reader = command.ExecuteReader()) {
					while (reader.Read()) {
						returnList.Insert(0, new RestoreFile() {
							SizeChangesPlain = (long)reader["sizeChangesPlain"],
							SizeChangesTreated = (long)reader["sizeChangesTreated"],
							SizeDeltaFilePlain = (long)reader["sizeDeltaFilePlain"],
							SizeDeltaFileTreated = (long)reader["sizeDeltaFileTreated"],
							SizeFullPlain = (long)reader["sizeFullPlain"],
							SizeFullTreated = (long)reader["sizeFullTreated"],
							SizeActiveAreas = (long)reader["sizeActiveAreas"],
							TreatmentType = (string)reader["treatmentType"],
							TimeStamp = (string)reader["timestamp"],
							FullFileAvailable = (int)reader["fullFileAvailable"],
							DeltaReset = (int)reader["deltaReset"]
						});
					}
				}
			}

			return returnList;
		}

		public IEnumerable GetExpressRows(string timestamp) {
			string cmdText;
			long rowId;
			using (SQLiteCommand command = new SQLiteCommand(DbConnection)) {
				// The first lookup row written for this timestamp marks where the chain starts. A
				// timestamp with no lookup rows throws.
				cmdText = $"SELECT rowid, timestamp FROM {TableType.RestoreLookup.ToString()} WHERE timestamp = @timestamp ORDER BY rowid limit 1";
				command.CommandText = cmdText;
				command.Parameters.Add(new SQLiteParameter("@timestamp", timestamp));

				using (SQLiteDataReader reader = command.ExecuteReader()) {
					if (!reader.Read()) {
						//This should never happen
						throw new Exception("ALTERR_SQLITE_674");
					} else {
						rowId = (long)reader["rowid"];
					}
				}
			}

			// Every lookup row from that rowid on is returned, including rows of later timestamps,
			// because the chain relies on insertion order.
			cmdText = $"SELECT * FROM {TableType.RestoreLookup.ToString()} WHERE rowid >= {rowId} ";
			using (SQLiteCommand command = new SQLiteCommand(DbConnection)) {
				command.CommandText = cmdText;

				using (SQLiteDataReader reader = command.ExecuteReader()) {
					while (reader.Read()) {
						yield return new RestoreLookup(
							(long)reader["origOffset"],
							(long)reader["treatedOffset"],
							(int)reader["origLength"],
							(int)reader["treatedLength"],
							(string)reader["timestamp"],
							(string)reader["plainHash"],
							(string)reader["treatedHash"]
							);
					}
				}
			}
		}

		public void WriteExpressEntry(long origOffset, long treatedOffset, int origLength, int treatedLength, string timestamp, string plainHash, string treatedHash) {
			if (!TransactionOpen) {
				StartWriteTransaction();
			}

			using (SQLiteCommand updateCommand = new SQLiteCommand(DbConnection)) {
				updateCommand.CommandText = $@"INSERT INTO [{ TableType.RestoreLookup.ToString() }] " +
												$@"([origOffset], [treatedOffset], [origLength], [treatedLength], [timestamp], [plainHash], [treatedHash]) " +
												$@"VALUES(?, ?, ?, ?, ?, ?, ?)";
				updateCommand.Parameters.Add(new SQLiteParameter("origOffset", origOffset));
				updateCommand.Parameters.Add(new SQLiteParameter("treatedOffset", treatedOffset));
				updateCommand.Parameters.Add(new SQLiteParameter("origLength", origLength));
				updateCommand.Parameters.Add(new SQLiteParameter("treatedLength", treatedLength));
				updateCommand.Parameters.Add(new SQLiteParameter("timestamp", timestamp));
				updateCommand.Parameters.Add(new SQLiteParameter("plainHash", plainHash));
				updateCommand.Parameters.Add(new SQLiteParameter("treatedHash", treatedHash));

				updateCommand.ExecuteNonQuery();
			}
		}

		#endregion Express

		#region Sqlite shrinking
		/// <summary>
		/// Get all the database rows from restore lookup table. This is for shrink usage only.
		/// </summary>
		public IEnumerable GetAllRestoreLookupRowsForShrink() {
			string cmdText = string.Format($@"SELECT * FROM " +
				TableType.RestoreLookup.ToString()
				);
			using (SQLiteCommand command = new SQLiteCommand(DbConnection)) {
				command.CommandText = cmdText;

				using (SQLiteDataReader reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						yield return new RestoreLookup(
							(long)reader["origOffset"],
							(long)reader["treatedOffset"],
							(int)reader["origLength"],
							(int)reader["treatedLength"],
							(string)reader["timestamp"],
							(string)reader["plainHash"],
							(string)reader["treatedHash"]
							);
					}
				}
			}
		}

		/// <summary>
		/// Get all the database rows from restore file table. This is for shrink usage only.
		/// </summary>
		public List<RestoreFile> GetAllRestoreFileRowsForShrink() {
			var returnResult = new List<RestoreFile>();

			string cmdText = string.Format($@"SELECT * FROM " + TableType.RestoreFile.ToString());
			using (SQLiteCommand command = new SQLiteCommand(DbConnection)) {
				command.CommandText = cmdText;

				using (SQLiteDataReader reader = command.ExecuteReader()) {
					while (reader.Read()) {
						returnResult.Add(new RestoreFile() {
							SizeChangesPlain = (long)reader["sizeChangesPlain"],
							SizeChangesTreated = (long)reader["sizeChangesTreated"],
							SizeDeltaFilePlain = (long)reader["sizeDeltaFilePlain"],
							SizeDeltaFileTreated = (long)reader["sizeDeltaFileTreated"],
							SizeFullPlain = (long)reader["sizeFullPlain"],
							SizeFullTreated = (long)reader["sizeFullTreated"],
							SizeActiveAreas = (long)reader["sizeActiveAreas"],
							TreatmentType = (string)reader["treatmentType"],
							TimeStamp = (string)reader["timestamp"],
							FullFileAvailable = (int)reader["fullFileAvailable"],
							DeltaReset = (int)reader["deltaReset"]
				});
					}
				}
			}

			return returnResult;
		}

		#endregion Sqlite shrinking

		#region Get info

		/// <summary>
		/// Get the latest timestamp of the file
		/// </summary>
		/// <returns>The latest timestamp of the file stored. If unsucessful it will return the min time</returns>
		public DateTime GetLatestTimestamp() {
			string cmdText;
			cmdText = $"SELECT rowid, timestamp FROM {TableType.RestoreFile.ToString()} ORDER BY rowid DESC LIMIT 1";
			
			using (SQLiteCommand command = new SQLiteCommand(DbConnection)) {
				command.CommandText = cmdText;
				using (SQLiteDataReader reader = command.ExecuteReader()) {
					// The parse format and culture match the ones used in OnePassRestoreBlocks.
					// Any other stored format throws here instead of returning MinValue.
					return reader.Read() ? DateTime.ParseExact((string)reader["timestamp"], "yyyy-MM-dd HH-mm-ss", new System.Globalization.CultureInfo("en-US")) : DateTime.MinValue;
				}
			}
		}

		/// <summary>
		/// Get the original file size in bytes of a file given a timestamp
		/// </summary>
		/// <param name="timestamp">The timestamp to lookup in the database</param>
		/// <returns>The file size to display to the end user</returns>
		public long GetOriginalFileSize(string timestamp) {
			string cmdText = string.Format($@"SELECT timestamp, sizeFullPlain FROM " +
				TableType.RestoreFile.ToString() +
				$" WHERE timestamp = @timestamp");
			using (SQLiteCommand command = new SQLiteCommand(DbConnection)) {
				command.CommandText = cmdText;
				command.Parameters.Add(new SQLiteParameter("@timestamp", timestamp));
				using (SQLiteDataReader reader = command.ExecuteReader()) {
					// Make sure we have some entries
					return reader.Read() ? (long)reader["sizeFullPlain"] : -1;
				}
			}
		}

		/// <summary>
		/// Get all the sizes and info about the file.
		/// </summary>
		/// <param name="timestamp">The timestamp to lookup in the database</param>
		/// <returns>Restore File object</returns>
		public RestoreFile GetRestoreFile(string timestamp) {
			string cmdText = string.Format($@"SELECT * FROM " +
				TableType.RestoreFile.ToString() +
				$" WHERE timestamp = @timestamp");
			using (SQLiteCommand command = new SQLiteCommand(DbConnection)) {
				command.CommandText = cmdText;
				command.Parameters.Add(new SQLiteParameter("@timestamp", timestamp));
				using (SQLiteDataReader reader = command.ExecuteReader()) {
					// Make sure we have some entries
					if (!reader.Read()) {
						throw new Exception($"ALTERR_SQLITE_555|^|{timestamp}");
					}

					return new RestoreFile() {
						SizeChangesPlain = (long)reader["sizeChangesPlain"],
						SizeChangesTreated = (long)reader["sizeChangesTreated"],
						SizeDeltaFilePlain = (long)reader["sizeDeltaFilePlain"],
						SizeDeltaFileTreated = (long)reader["sizeDeltaFileTreated"],
						SizeFullPlain = (long)reader["sizeFullPlain"],
						SizeFullTreated = (long)reader["sizeFullTreated"],
						SizeActiveAreas = (long)reader["sizeActiveAreas"],
						TreatmentType = (string)reader["treatmentType"],
						TimeStamp = timestamp,
						FullFileAvailable = (int)reader["fullFileAvailable"],
						DeltaReset = (int)reader["deltaReset"]
					};
				}
			}
		}

		/// <summary>
		/// Get all the sizes of the file
		/// </summary>
		/// <param name="timestamp">The timestamp to lookup in the database</param>
		public void GetRestoreFileSizes(string timestamp, out long sizeChangesPlain,
			out long sizeChangesTreated, out long sizeDeltaFilePlain, out long sizeDeltaFileTreated, out long sizeFullPlain,
			out long sizeFullTreated, out long sizeActiveAreas) {

			var response = GetRestoreFile(timestamp);
			sizeChangesPlain = response.SizeChangesPlain;
			sizeChangesTreated = response.SizeChangesTreated;
			sizeDeltaFilePlain = response.SizeDeltaFilePlain;
			sizeDeltaFileTreated = response.SizeDeltaFileTreated;
			sizeFullPlain = response.SizeFullPlain;
			sizeFullTreated = response.SizeFullTreated;
			sizeActiveAreas = response.SizeActiveAreas;
		}

		/// <summary>
		/// Get all the treatment type of the file for given timestamp
		/// </summary>
		/// <param name="timestamp">The timestamp to lookup in the database</param>
		/// <returns>The treatment type</returns>
		public TreatmentType GetTreatmentType(string timestamp) {
			string cmdText = $"SELECT timestamp, treatmentType FROM {TableType.RestoreFile.ToString()} WHERE timestamp = @timestamp";
			using (SQLiteCommand command = new SQLiteCommand(DbConnection)) {
				command.CommandText = cmdText;
				command.Parameters.Add(new SQLiteParameter("@timestamp", timestamp));
				using (SQLiteDataReader reader = command.ExecuteReader()) {
					// Make sure we have some entries
					if (!reader.Read()) {
						//The restore set is incomplete because the backup is still ongoing.
						return TreatmentType.None;
					}

					string treatmentTypeString = (string)reader["treatmentType"];


					if (treatmentTypeString == TreatmentType.Encrypt.ToString()) {
						return TreatmentType.Encrypt;
					}

					if (treatmentTypeString == TreatmentType.CompFullEncrypt.ToString()) {
						return TreatmentType.CompFullEncrypt;
					}
					if (treatmentTypeString == TreatmentType.CompRleEncrypt.ToString()) {
						return TreatmentType.CompRleEncrypt;
					}

					if (treatmentTypeString == TreatmentType.CompFull.ToString()) {
						return TreatmentType.CompFull;
					}
					if (treatmentTypeString == TreatmentType.CompRle.ToString()) {
						return TreatmentType.CompRle;
					}
					
					// Any treatment type text not listed above also maps to None.
					return TreatmentType.None;
				}
			}
		}

		#endregion Get info

		#region One Pass (GetAll)

		/// <summary>
		/// Sets the maximum offset in the file. This is required before making a one-pass restore
		/// </summary>
		/// <param name="maxOffsetToSet"></param>
		public void SetMaxOffset(long maxOffsetToSet) {
			this.maxOffset = maxOffsetToSet;
		}

		/// <summary>
		/// Fetch the restore data for the given timestamp and offset.
		/// </summary>
		/// <param name="timestamp"></param>
		/// <param name="latestTimestamp"></param>
		/// <param name="requestedOffset"></param>
		/// <returns></returns>
		public RestoreLookup GetEntryForOffset(string timestamp, string latestTimestamp, long requestedOffset) {

			if (!DateTime.TryParseExact(timestamp, "yyyy-MM-dd HH-mm-ss", new System.Globalization.CultureInfo("en-US"), System.Globalization.DateTimeStyles.None, out var timestampToRestore)) {
				throw new Exception("ALTERR_DBCONT_104");
			}

			//Find the info we need to create the delta restore map
			var timestampsReturned = new SortedList<DateTime, RestoreLookup>();

			// The last block is short: with maxOffset 300000 and requestedOffset 262144 the length
			// is 37856, while full blocks are capped at 131072 bytes.
			int length = (int)Math.Min(131072L, maxOffset - requestedOffset);

			// The latest version has no lookup rows, so it is answered before the query; the
			// treated offset and treated length stay 0 because no stored block is named.
			if (timestamp == latestTimestamp) {
				// That is the latest timestamp. It is not stored in the database, because it would be wasteful.
				return new RestoreLookup(requestedOffset, 0, length, 0, latestTimestamp, "", "");
			}

			// Get the timestamps for each offset in the file
			foreach (RestoreLookup timestampInfo in GetTimestampsForOffset(requestedOffset)) {

				// Lookup timestamps must have the form yyyy-MM-dd HH-mm-ss. A row that does not
				// parse stops the whole lookup instead of being skipped.
				if (!DateTime.TryParseExact(timestampInfo.TimeStamp, "yyyy-MM-dd HH-mm-ss", new System.Globalization.CultureInfo("en-US"), System.Globalization.DateTimeStyles.None, out var result)) {
					throw new Exception("ALTERR_DBCONT_141");
				} else if (result >= timestampToRestore) {
					// Only use times after the version we want to restore to
					timestampsReturned.Add(result, timestampInfo);
				}
			}

			// No row at or after the requested version means the block never changed afterwards,
			// so the latest version's copy is used.
			if (timestampsReturned.Count == 0) {
				// The timestamp is not stored in the DB because no changes were done, return the latest
				return new RestoreLookup(requestedOffset, 0, length, 0, latestTimestamp, "", "");
			} 
			
			// Values[0] holds the smallest key, so this is the oldest qualifying version. If two
			// rows share a timestamp for one offset, Add throws.
			return timestampsReturned.Values[0];
			
		}

		/// <summary>
		/// Make a one-pass restore using the database. This is essentially a database join between restore file and restore lookup.
		/// </summary>
		/// <param name="timestamp"></param>
		/// <param name="latestTimestamp"></param>
		/// <param name="getHashes"></param>
		/// <returns></returns>
		public IEnumerable OnePassRestoreBlocks(string timestamp, string latestTimestamp, bool getHashes = false) {

			// Offsets advance in fixed 131072 byte steps from zero. Lookup rows are only matched
			// when their origOffset equals one of these exact multiples.
			long currentOffset = 0;

			if (!DateTime.TryParseExact(timestamp, "yyyy-MM-dd HH-mm-ss", new System.Globalization.CultureInfo("en-US"), System.Globalization.DateTimeStyles.None, out var timestampToRestore)) {
				throw new Exception("ALTERR_DBCONT_004");
			}

			//Find the info we need to create the delta restore map
			var timestampsReturned = new SortedList<DateTime, RestoreLookup>();

			// Go through the entire file, 128k blocks
			while (currentOffset < maxOffset) {
				// The list is reused for each block, so it must be cleared, or the previous
				// block's versions would win the Values[0] pick.
				timestampsReturned.Clear();

				// Calculate the length to return for this block
				// If the maxOffset is between increments this will fix it to just that data remaining
				// up until that final point
				int length = (int)Math.Min(131072L, this.maxOffset - currentOffset);

				// This check does not depend on the block, so when the latest version is
				// requested, every block is yielded as the latest without any query.
				if (timestamp == latestTimestamp) {
					// That is the latest timestamp. It is not stored in the database, because it would be wasteful.
					yield return new RestoreLookup(currentOffset, 0, length, 0, latestTimestamp, "", "");
					// The step is the full block size even on the short last block. That makes
					// currentOffset reach or pass maxOffset and end the loop.
					currentOffset += 131072L;
					continue;
				}

				// Get the timestamps for each offset in the file
				foreach (RestoreLookup timestampInfo in GetTimestampsForOffset(currentOffset, getHashes)) {

					if (!DateTime.TryParseExact(timestampInfo.TimeStamp, "yyyy-MM-dd HH-mm-ss", new System.Globalization.CultureInfo("en-US"), System.Globalization.DateTimeStyles.None, out var result)) {
						throw new Exception($"ALTERR_DBCONT_011");
					} else if (result >= timestampToRestore) {
						timestampsReturned.Add(result, timestampInfo);
					}
				}

				// A block with no change after the requested version is read from the latest
				// version, as in GetEntryForOffset.
				if (timestampsReturned.Count == 0) {
					// The timestamp is not stored in the DB because no changes were done, return the latest
					yield return new RestoreLookup(currentOffset, 0, length, 0, latestTimestamp, "", "");
				} else {
					yield return timestampsReturned.Values[0];
				}

				currentOffset += 131072L;
			}
		}
		#endregion

		protected override void Dispose(bool disposing) {
			if (!disposed) {
				// does it because there is dirty code that calls GetAllEntries to control restore db
				if (getAllEntriesActive) {
					EndGetAllEntries();
				}

				disposed = true;
			}

			base.Dispose(disposing);
		}
	}
}
