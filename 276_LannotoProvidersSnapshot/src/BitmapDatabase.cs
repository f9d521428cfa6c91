/*
 * Stores snapshot metadata in a SQLite database with four tables: set snapshots, volumes, volume
 * snapshots that point to both and to an optional predecessor, and bitmap descriptors keyed by
 * their volume snapshot's Id. The add methods insert-or-ignore on the unique, case-insensitive
 * SystemId, then read back the row Id and write it onto the caller's detail object. Because of
 * that, a set snapshot and a volume must be added, and so get their Ids, before a volume snapshot
 * that references them. Reads join the four tables back into a VolumeSnapshotDetail graph one
 * predecessor deep. Cleanup removes a volume snapshot and its bitmap by Id, then removes set
 * snapshots no longer referenced by any volume snapshot.
 */
namespace Lannoto.Providers.Snapshot
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SQLite;
    using System.Reflection;
    using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;
    using Lannoto.Contracts.Data.VSS;
    using Lannoto.Contracts.Interfaces.Logging;
    using Lannoto.Providers.Deduplication.Stores.Databases;

    /// <summary>
    /// Uses the inherited PrepareSql, Logger and schema handling of the Database base class, which
    /// it feeds through the two overrides at the end.
    /// </summary>
    public class BitmapDatabase : Database, IBitmapDatabase
    {
        /// <summary>
        /// Reported to the base class by GetSchemaVersion together with the table definitions
        /// returned from GetSchemaItems.
        /// </summary>
        private const int CurrentVerison = 1;

        /// <summary>
        /// Passes the database path and logger straight to the base class and does no other setup.
        /// </summary>
        public BitmapDatabase(string path, ILogProvider logger)
            : base(path, logger)
        {
        }

        /// <summary>
        /// Add the snapshot details if not already present
        /// </summary>
        /// <param name="snapshotDetail">snapshot details to save</param>
        /// <returns>true if data was added</returns>
        public bool AddOrIgnoreSetSnapshot(SetSnapshotDetail snapshotDetail)
        {
            if (snapshotDetail == null)
            {
                throw new InvalidOperationException("SnapshotDetail is null.");
            }

            // The timestamp is stored as raw Ticks, which lose the DateTimeKind, and
            // GetVolumeSnapshotDetail rebuilds it as UTC, so only UTC values round-trip unchanged.
            if (snapshotDetail.Timestamp.Kind != DateTimeKind.Utc)
            {
                throw new InvalidOperationException("Timestamp should be in UTC.");
            }

            // SystemId is UNIQUE COLLATE NOCASE, so adding "ABC" after "abc" is ignored and
            // ExecuteNonQuery returns 0; the stored Timestamp of an existing row is not updated.
            int result = PrepareSql(
                "INSERT OR IGNORE INTO SetSnapshot (SystemId, Timestamp) VALUES (@SI, @TS)",
                new SqlParameter("@SI", DbType.String, snapshotDetail.SystemId),
                new SqlParameter("@TS", DbType.Int64, snapshotDetail.Timestamp.Ticks)).ExecuteNonQuery();

            Logger.TraceDebug(result == 1 ?
                "New snapshot details for SystemId " + snapshotDetail.SystemId + " inserted" :
                "Snapshot details for SystemId " + snapshotDetail.SystemId + " already exists");
            
            // Runs in both the inserted and the ignored case, so the caller's object always ends
            // up with the stored Id; the unique SystemId allows at most one row.
            using (var rdr = PrepareSql("SELECT    Id " +
                        "FROM     SetSnapshot "+
                        "WHERE    SystemId = @SI ",
                new SqlParameter("@SI", DbType.String, snapshotDetail.SystemId)).ExecuteReader())
            {
                if (rdr.HasRows)
                {
                    while (rdr.Read())
                    {
                        snapshotDetail.Id = rdr.GetInt64(0);
                    }
                }
            }

            // True only for a new row; an existing row still has its Id copied onto the detail
            // object above.
            return result == 1;
        }

        /// <summary>
        /// Add the volume details if not already present
        /// </summary>
        /// <param name="volumeDetail">volume details to save</param>
        /// <returns>true if data was added</returns>
        public bool AddOrIgnoreVolume(VolumeDetail volumeDetail)
        {
            if (volumeDetail == null)
            {
                throw new InvalidOperationException("VolumeDetail is null.");
            }

            // Same insert-or-ignore pattern as set snapshots; an existing row keeps its original
            // ClusterLabel even if a different one is passed.
            int result = PrepareSql(
                "INSERT OR IGNORE INTO Volume (SystemId, ClusterLabel) VALUES (@SI, @CL)",
                new SqlParameter("@SI", DbType.String, volumeDetail.SystemId),
                new SqlParameter("@CL", DbType.String, volumeDetail.ClusterLabel)).ExecuteNonQuery();

            Logger.TraceDebug(result == 1 ?
                "New volume details for SystemId " + volumeDetail.SystemId + " inserted":
                "Volume details for SystemId " + volumeDetail.SystemId + " already exists");

            // Copies the stored Id onto the detail object, which AddOrIgnoreVolumeSnapshot later
            // passes as the VolumeId column.
            using (var rdr = PrepareSql("SELECT    Id " +
                        "FROM     Volume " +
                        "WHERE    SystemId = @SI ",
                new SqlParameter("@SI", DbType.String, volumeDetail.SystemId)).ExecuteReader())
            {
                if (rdr.HasRows)
                {
                    while (rdr.Read())
                    {
                        volumeDetail.Id = rdr.GetInt64(0);
                    }
                }
            }

            return result == 1;
        }

        /// <summary>
        /// Add the volume snapshot details if not already present
        /// </summary>
        /// <param name="volumeSnapshotDetail">volume snapshot details to save</param>
        /// <returns>true if data was added</returns>
        public bool AddOrIgnoreVolumeSnapshot(VolumeSnapshotDetail volumeSnapshotDetail)
        {
            if (volumeSnapshotDetail == null)
            {
                throw new InvalidOperationException("VolumeSnapshotDetail is null.");
            }

            // The predecessor is resolved first so that its Id is filled in before the
            // PreviousVolumeSnapshotId parameter below is built.
            AddOrIgnorePreviousVolumeSnapshot(volumeSnapshotDetail.PreviousVolumeSnapshot);

            // SetSnapshot.Id and Volume.Id must already be set by the earlier add calls, and a
            // null SetSnapshot or Volume throws NullReferenceException here. A missing predecessor
            // is stored as 0, which the reader treats as none.
            int result = PrepareSql(
                "INSERT OR IGNORE INTO VolumeSnapshot (SystemId, SetSnapshotId, VolumeId, PreviousVolumeSnapshotId) VALUES (@SI, @SSSL, @VI, @PVSSI)",
                new SqlParameter("@SI", DbType.String, volumeSnapshotDetail.SystemId),
                new SqlParameter("@SSSL", DbType.Int64, volumeSnapshotDetail.SetSnapshot.Id),
                new SqlParameter("@VI", DbType.String, volumeSnapshotDetail.Volume.Id),
                new SqlParameter("@PVSSI", DbType.Int64, volumeSnapshotDetail.PreviousVolumeSnapshot?.Id ?? 0)).ExecuteNonQuery();

            object pkId;
            // A result of 1 means a new row; 0 means a row with this SystemId already existed.
            if (result == 1)
            {
                Logger.TraceDebug("New Volume Snapshot for SystemId " + volumeSnapshotDetail.SystemId + " inserted");
                // last_insert_rowid() returns the Id that AUTOINCREMENT assigned to the insert
                // just run on this connection.
                pkId = PrepareSql(
                        "SELECT last_insert_rowid() FROM VolumeSnapshot",
                        (Action<SQLiteParameterCollection>)null).ExecuteScalar();

                if (pkId == null)
                {
                    throw new InvalidOperationException("VolumeSnapshotDetail.Id insertion id didn't return from SQLite.");
                }

                // Bitmaps are written only when the volume snapshot row is new; for an existing
                // snapshot the passed bitmap is not stored. The bitmap row shares the volume
                // snapshot's Id, and that one-to-one link is what the left join in
                // GetVolumeSnapshot and the delete method rely on. The ulong values are cast to
                // long, so for example 2^63 is stored as long.MinValue and cast back to the same
                // bits on read.
                if (volumeSnapshotDetail.Bitmap != null)
                {
                    // for VolumeBitmaps you have to provide your own PK and thus do not use last_insert_rowid()
                    result = PrepareSql(
                            "INSERT OR IGNORE INTO VolumeBitmap (Id, BytesPerBit, BitmapHash, Format, CompressionAlgo, SizeInBytes) VALUES (@I, @BPB, @BH, @F, @CA, @SIB)",
                            new SqlParameter("@I", DbType.Int64, (long)pkId),
                            new SqlParameter("@BPB", DbType.Int64, (long)volumeSnapshotDetail.Bitmap.BytesPerBit),
                            new SqlParameter("@BH", DbType.Int64, (long)volumeSnapshotDetail.Bitmap.BitmapHash),
                            new SqlParameter("@F", DbType.Int64, (long)volumeSnapshotDetail.Bitmap.Format),
                            new SqlParameter("@CA", DbType.Int64, (long)volumeSnapshotDetail.Bitmap.CompressionAlgo),
                            new SqlParameter("@SIB", DbType.Int64, volumeSnapshotDetail.Bitmap.SizeInBytes)).ExecuteNonQuery();

                    // INSERT OR IGNORE returns 0 when a bitmap row with this Id already exists,
                    // and that case is treated as a failure, as is any other count.
                    if (result != 1)
                    {
                        throw new InvalidOperationException("Some wrong happened during VolumeBitmap insertion.");
                    }
                }
            }
            else
            {
                Logger.TraceDebug("Volume Snapshot for SystemId " + volumeSnapshotDetail.SystemId + " already exists");
                // For an existing snapshot the Id is looked up by the same unique SystemId that
                // caused the insert to be ignored.
                pkId = PrepareSql(
                        "SELECT Id From VolumeSnapshot WHERE SystemId = @SI",
                        new SqlParameter("@SI", DbType.String, volumeSnapshotDetail.SystemId)).ExecuteScalar();
            }

            // Convert.ToInt64 accepts the boxed value from either query branch.
            volumeSnapshotDetail.Id = Convert.ToInt64(pkId);
            return result == 1;
        }

        /// <summary>
        /// Check if the previous volume snapshot is already in the database and insert it if not
        /// </summary>
        /// <param name="previousVolumeSnapshot">volume snapshot details to save</param>
        private void AddOrIgnorePreviousVolumeSnapshot(VolumeSnapshotDetail previousVolumeSnapshot)
        {
            // No predecessor means there is nothing to resolve, and the caller stores 0 instead.
            if (previousVolumeSnapshot == null)
            {
                return;
            }

            // If the predecessor is already stored, only its Id is copied, and none of its other
            // fields are checked or written.
            long id = GetVolumeSnapshotId(previousVolumeSnapshot.SystemId);
            if (id > 0)
            {
                previousVolumeSnapshot.Id = id;
                return;
            }

            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Inserting non-existing previous volume snapshot " + previousVolumeSnapshot.SystemId);

            // A predecessor that has to be inserted must bring its own set snapshot and volume so
            // that their Ids can be obtained.
            if (previousVolumeSnapshot.SetSnapshot == null)
            {
                throw new ArgumentNullException(nameof(previousVolumeSnapshot.SetSnapshot));
            }

            if (previousVolumeSnapshot.Volume == null)
            {
                throw new ArgumentNullException(nameof(previousVolumeSnapshot.Volume));
            }

            // A new predecessor may carry no bitmap and no predecessor of its own. This keeps the
            // recursive AddOrIgnoreVolumeSnapshot call below to one level, because it calls back
            // here with null.
            if (previousVolumeSnapshot.Bitmap != null)
            {
                throw new ArgumentException(nameof(previousVolumeSnapshot.Bitmap));
            }

            if (previousVolumeSnapshot.PreviousVolumeSnapshot != null)
            {
                throw new ArgumentException(nameof(previousVolumeSnapshot.PreviousVolumeSnapshot));
            }

            // Order matters: the set snapshot and volume calls fill in the Ids that the volume
            // snapshot insert reads.
            this.AddOrIgnoreSetSnapshot(previousVolumeSnapshot.SetSnapshot);
            this.AddOrIgnoreVolume(previousVolumeSnapshot.Volume);
            this.AddOrIgnoreVolumeSnapshot(previousVolumeSnapshot);
        }

        /// <summary>
        /// Get the volume snapshot id by the given system id
        /// </summary>
        /// <param name="volumeSystemId">volume snapshot system id</param>
        /// <returns>pk id if exists, else 0</returns>
        private long GetVolumeSnapshotId(string volumeSystemId)
        {
            // ExecuteScalar yields null when no row matches; with AUTOINCREMENT Ids starting at 1,
            // the 0 returned for that case never collides with a real Id.
            object result = PrepareSql(
                          "select VolumeSnapshot.Id From VolumeSnapshot where VolumeSnapshot.SystemId = @Sid",
                          new SqlParameter("@Sid", DbType.String, volumeSystemId)).ExecuteScalar();

            if (result != DBNull.Value)
            {
                // Parsing the string form accepts the boxed numeric value whatever its runtime
                // type.
                return result == null ? 0 : long.Parse(result.ToString());
            }

            return 0;
        }

        /// <summary>
        /// Get the the volume snapshot information
        /// </summary>
        /// <param name="systemId">volume system id</param>
        /// <returns>volume snapshot details, or null if it isn't saved</returns>
        public VolumeSnapshotDetail GetVolumeSnapshot(string systemId)
        {
            // Both null and empty are rejected with ArgumentNullException.
            if (string.IsNullOrEmpty(systemId))
            {
                throw new ArgumentNullException(nameof(systemId), "Value should be provided.");
            }

            // The left outer join still returns a snapshot that has no bitmap, with NULL bitmap
            // columns. The inner joins drop a snapshot whose SetSnapshot or Volume row is missing,
            // which makes the result null. The column order must match the indexes used in
            // GetVolumeSnapshotDetail.
            SQLiteCommand cmd = PrepareSql(
                          "select VolumeSnapshot.Id, VolumeSnapshot.SetSnapshotId, VolumeSnapshot.SystemId,"
                          + "VolumeSnapshot.VolumeId,VolumeSnapshot.PreviousVolumeSnapshotId, VolumeBitmap.BitmapHash,"
                          + " VolumeBitmap.BytesPerBit, VolumeBitmap.CompressionAlgo, VolumeBitmap.Format, VolumeBitmap.SizeInBytes,"
                          + " SetSnapshot.Timestamp, Volume.ClusterLabel, SetSnapshot.SystemId, Volume.SystemId"
                          + " from VolumeSnapshot" +
                          $" left outer join VolumeBitmap on VolumeSnapshot.Id = VolumeBitmap.Id" +
                          $" Inner join SetSnapshot on VolumeSnapshot.SetSnapshotId = SetSnapshot.Id" +
                          $" Inner join Volume on VolumeSnapshot.VolumeId = Volume.Id" +
                          " where VolumeSnapshot.SystemId == @SI",
                          new SqlParameter("@SI", DbType.String, systemId));

            var volumeSnapshotDetail = GetVolumeSnapshotDetail(cmd);
            // At this point PreviousVolumeSnapshot holds only an Id stub from the reader, or null
            // when the stored value was 0.
            if (volumeSnapshotDetail == null
                || volumeSnapshotDetail.PreviousVolumeSnapshot == null)
            {
                return volumeSnapshotDetail;
            }

            // Loads the predecessor by its Id using the same column layout. Only one level is
            // loaded, so the predecessor's own PreviousVolumeSnapshot stays an Id stub.
            cmd = PrepareSql(
                          "select VolumeSnapshot.Id, VolumeSnapshot.SetSnapshotId, VolumeSnapshot.SystemId,"
                          + "VolumeSnapshot.VolumeId,VolumeSnapshot.PreviousVolumeSnapshotId, VolumeBitmap.BitmapHash,"
                          + " VolumeBitmap.BytesPerBit, VolumeBitmap.CompressionAlgo, VolumeBitmap.Format, VolumeBitmap.SizeInBytes,"
                          + " SetSnapshot.Timestamp, Volume.ClusterLabel, SetSnapshot.SystemId, Volume.SystemId"
                          + " from VolumeSnapshot" +
                          $" left outer join VolumeBitmap on VolumeSnapshot.Id = VolumeBitmap.Id" +
                          $" Inner join SetSnapshot on VolumeSnapshot.SetSnapshotId = SetSnapshot.Id" +
                          $" Inner join Volume on VolumeSnapshot.VolumeId = Volume.Id" +
                          $" where VolumeSnapshot.Id == '{volumeSnapshotDetail.PreviousVolumeSnapshot.Id}'",
                          (Action<SQLiteParameterCollection>)null);

            // Replaces the stub with the full record, or with null if no row with that Id survives
            // the joins.
            volumeSnapshotDetail.PreviousVolumeSnapshot = GetVolumeSnapshotDetail(cmd);
            return volumeSnapshotDetail;
        }

        /// <summary>
        /// Convert the sql command to it's expected data types.
        /// </summary>
        /// <param name="cmd">Prepared sql command</param>
        /// <returns>volume snapshot details</returns>
        private static VolumeSnapshotDetail GetVolumeSnapshotDetail(SQLiteCommand cmd)
        {
            // Reads only the first row; the column indexes are 0 Id, 1 SetSnapshotId, 2 SystemId,
            // 3 VolumeId, 4 PreviousVolumeSnapshotId, 5 BitmapHash, 6 BytesPerBit, 7
            // CompressionAlgo, 8 Format, 9 SizeInBytes, 10 Timestamp, 11 ClusterLabel, 12 set
            // SystemId and 13 volume SystemId.
            using (var rdr = cmd.ExecuteReader())
            {
                if (rdr.HasRows)
                {
                    while (rdr.Read())
                    {
                        var volumeSnapshotDetail = new VolumeSnapshotDetail
                        {
                            Id = rdr.GetInt64(0),
                            SystemId = rdr.GetString(2)
                        };

                        // VolumeId is declared TEXT in the schema, so it is read as a string and
                        // converted, for example "7" becomes 7.
                        volumeSnapshotDetail.Volume = new VolumeDetail
                        {
                            Id = Convert.ToInt64(rdr.GetString(3)),
                            ClusterLabel = rdr.GetString(11),
                            SystemId = rdr.GetString(13)
                        };

                        // 0 is the value stored when there was no predecessor; any other value
                        // becomes an Id-only stub that GetVolumeSnapshot may fill in.
                        volumeSnapshotDetail.PreviousVolumeSnapshot = rdr.GetInt64(4) != 0 ?
                            new VolumeSnapshotDetail { Id = rdr.GetInt64(4) } : null;

                        // A NULL Format means the left join found no bitmap row. The constructor
                        // takes format, null, BytesPerBit (6), CompressionAlgo (7), BitmapHash (5)
                        // and SizeInBytes (9), not the column order, and SizeInBytes is narrowed
                        // to int.
                        volumeSnapshotDetail.Bitmap = rdr.IsDBNull(8)
                            ? null
                            : new VolumeBitmap(
                                (VolumeBitmap.BitmapFormat)rdr.GetInt64(8),
                                null,
                                (ulong)rdr.GetInt64(6),
                                (VolumeBitmap.CompressionAlgorithm)rdr.GetInt64(7),
                                (ulong)rdr.GetInt64(5),
                                (int)rdr.GetInt64(9));

                        // SetSnapshotId is also a TEXT column and is converted the same way; the
                        // ticks are rebuilt with UTC kind to match the check on insert.
                        volumeSnapshotDetail.SetSnapshot = new SetSnapshotDetail
                        {
                            Id = Convert.ToInt64(rdr.GetString(1)),
                            Timestamp = new DateTime(rdr.GetInt64(10),
                            DateTimeKind.Utc),
                            SystemId = rdr.GetString(12)
                        };

                        // Returns after the first row, so any further rows are ignored.
                        return volumeSnapshotDetail;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Get the volume snapshots older than the given date time
        /// </summary>
        /// <param name="olderThan">date and time to start searching from</param>
        /// <returns>KeyValue pair of Volume Snapshot id and system id</returns>
        public IEnumerable<KeyValuePair<long, string>> GetVolumeSnapshots(DateTime olderThan)
        {
            // Compares raw ticks with no Kind conversion, so olderThan is treated as UTC. The test
            // is strict, so a snapshot stamped exactly at olderThan is excluded, and results come
            // oldest first.
            SQLiteCommand cmd = PrepareSql(
                "SELECT   vs.Id, vs.SystemId as VolumeSnapshotSystemId " +
                "From     VolumeSnapshot vs, SetSnapshot ss " +
                "Where    vs.SetSnapshotId = ss.Id " +
                "AND      ss.TimeStamp < @timeLimit " +
                "ORDER BY ss.TimeStamp asc",
                new SqlParameter("@timeLimit", DbType.Int64, olderThan.Ticks));

            // As an iterator, the query runs only when enumeration starts, and the reader stays
            // open until enumeration finishes or the enumerator is disposed.
            using (var reader = cmd.ExecuteReader())
            {
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        yield return new KeyValuePair<long, string>(
                            reader.GetInt64(0),
                            reader.GetString(1));
                    }
                }
            }
        }

        /// <summary>
        /// Delete the volume snapshot details based on the given Volume Snapshot primary key id
        /// </summary>
        /// <param name="volumeSnapshotPkId">volume snapshot details to delete</param>
        public void DeleteVolumeSnapshotDetails(long volumeSnapshotPkId)
        {
            try
            {
                // The bitmap row shares the volume snapshot's Id and is removed first; 0 rows is
                // allowed because a snapshot may have no bitmap.
                int bitmapAffectedRows = PrepareSql(
                        "DELETE FROM   VolumeBitmap " +
                        "WHERE  Id = @R ",
                    new SqlParameter("@R", DbType.Int64, volumeSnapshotPkId)).ExecuteNonQuery();

                if (bitmapAffectedRows != 0 && bitmapAffectedRows != 1)
                {
                    throw new InvalidOperationException(string.Format("Delete affected an incorrect number of rows when removing bitmaps: {0}", bitmapAffectedRows));
                }

                // 0 rows is also accepted, so an unknown Id passes silently. SetSnapshot and
                // Volume rows are left in place; DeleteOrphanSetSnapshots removes the set
                // snapshots this leaves unreferenced.
                int volumeAffectedRows = PrepareSql(
                        "DELETE FROM   VolumeSnapshot " +
                        "WHERE  Id = @R ",
                    new SqlParameter("@R", DbType.Int64, volumeSnapshotPkId)).ExecuteNonQuery();

                if (volumeAffectedRows != 0 && volumeAffectedRows != 1)
                {
                    throw new InvalidOperationException(string.Format("Delete affected an incorrect number of rows when removing volume snapshots: {0}", volumeAffectedRows));
                }

                Logger.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Removed {0} bitmaps and {1} volume snapshots", bitmapAffectedRows, volumeAffectedRows));
            }
            catch (Exception ex)
            {
                // Logs the key and message, then rethrows with throw; so the caller sees the
                // original exception and stack.
                Logger.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Failed to remove volume snapshot details PK: {0} with exception: {1}", volumeSnapshotPkId, ex.Message));
                throw;
            }
        }

        /// <summary>
        /// Delete all set snapshots that are not associated with any volume snapshots
        /// </summary>
        /// <returns>rows affected</returns>
        public int DeleteOrphanSetSnapshots()
        {
            try
            {
                // The left join matches set snapshots against volume snapshots, and since
                // vs.SystemId is NOT NULL, a null there means no volume snapshot references that
                // set snapshot.
                int affectedRows = PrepareSql(
                        "DELETE FROM   SetSnapshot " +
                        "WHERE Id IN (Select    ss.Id " +
                        " FROM      SetSnapshot ss " +
                        " LEFT JOIN VolumeSnapshot vs " +
                        " ON        ss.Id = vs.SetSnapshotId " +
                        " WHERE     vs.SystemId is null) ",
                    (Action<SQLiteParameterCollection>)null).ExecuteNonQuery();

                if (affectedRows < 0)
                {
                    throw new InvalidOperationException(string.Format("Delete affected a negative number of rows when removing set snapshots: {0}", affectedRows));
                }

                Logger.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Removed {0} set snapshots", affectedRows));
                // Returns the number of set snapshots removed, which is 0 when none were orphaned.
                return affectedRows;
            }
            catch (Exception ex)
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "Failed to remove orphan set snapthosts with exception: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Supplies the constant above as the schema version to the base class.
        /// </summary>
        protected override uint GetSchemaVersion()
        {
            return CurrentVerison;
        }

        /// <summary>
        /// The UNIQUE COLLATE NOCASE SystemId columns are what let the insert-or-ignore methods
        /// dedupe. VolumeBitmap has no AUTOINCREMENT because its Id is copied from VolumeSnapshot.
        /// PreviousVolumeSnapshotId is NOT NULL, so 0 marks the absence of a predecessor.
        /// </summary>
        protected override DatabaseSchemaItem[] GetSchemaItems()
        {
            return new[]
            {
                new DatabaseSchemaItem(
                    "VolumeSnapshot",
                    "VolumeSnapshot",
                    DatabaseSchemaItemType.Table,
                    "CREATE TABLE VolumeSnapshot " +
                    "( Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT," +
                    " SystemId TEXT NOT NULL COLLATE NOCASE UNIQUE," +
                    " SetSnapshotId TEXT NOT NULL COLLATE NOCASE," +
                    " VolumeId TEXT NOT NULL COLLATE NOCASE," +
                    " PreviousVolumeSnapshotId INTEGER NOT NULL " +
                    ")"),
                new DatabaseSchemaItem(
                    "VolumeBitmap",
                    "VolumeBitmap",
                    DatabaseSchemaItemType.Table,
                    "CREATE TABLE VolumeBitmap " +
                    "( Id INTEGER NOT NULL PRIMARY KEY," +
                    " BytesPerBit INTEGER NOT NULL," +
                    "BitmapHash INTEGER NOT NULL," +
                    "Format INTEGER NOT NULL," +
                    "CompressionAlgo INTEGER NOT NULL," +
                    "SizeInBytes INTEGER NOT NULL " +
                    ")"),
                new DatabaseSchemaItem(
                    "SetSnapshot",
                    "SetSnapshot",
                    DatabaseSchemaItemType.Table,
                    "CREATE TABLE SetSnapshot " +
                    "( Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT," +
                    " SystemId TEXT NOT NULL COLLATE NOCASE UNIQUE," +
                    " Timestamp INTEGER NOT NULL " +
                    ")"),
                new DatabaseSchemaItem(
                    "Volume",
                    "Volume",
                    DatabaseSchemaItemType.Table,
                    "CREATE TABLE Volume " +
                    "( Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT," +
                    " SystemId TEXT NOT NULL COLLATE NOCASE UNIQUE," +
                    " ClusterLabel TEXT NOT NULL COLLATE NOCASE " +
                    ")")
            };
        }
    }
}
