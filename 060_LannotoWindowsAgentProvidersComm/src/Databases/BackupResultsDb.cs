/*
 * Stores and reads the outcome of each backup version in a SQLite database, where the version's
 * timestamp text links three tables: one global row per version, plus per-disk rows and
 * per-snapshot rows. Machine-wide values such as the machine name, key check value, GPT boot flag
 * and OS version are kept once as database metadata, not in the rows. Every read attaches these
 * same values to each version it returns. WriteResults writes the global row first, then the disk
 * and snapshot rows. GetResult and GetAllBackupResults build the global entry first and then fill
 * in its disk and snapshot lists. Every query runs on the inherited DbConnection, which Open
 * prepares through OpenBase.
 */
namespace Lannoto.WindowsAgent.Providers.Common.Databases
{
    using System;
    using System.Collections.Generic;
    using System.Data.SQLite;
    using System.Globalization;

    using Lannoto.Common.Backup;
    using Lannoto.WindowsAgent.Providers.Common.Contracts.Data;

    /// <summary>
    /// The backup results database.
    /// </summary>
    internal class BackupResultsDb : DbController
    {
        /// <summary>
        /// The metadata types.
        /// </summary>
        private enum MetadataTypes
        {
            /// <summary>
            /// The machine name.
            /// </summary>
            MachineName, 
            
            /// <summary>
            /// The GPT boot.
            /// </summary>
            GptBoot, 
            
            /// <summary>
            /// The os version.
            /// </summary>
            OsVersion, 

            /// <summary>
            /// The check value of the encryption key.
            /// </summary>
            KeyCheckValue
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BackupResultsDb"/> class. 
        /// </summary>
        /// <param name="databasePath">
        /// The database path.
        /// </param>
        public BackupResultsDb(string databasePath)
            : base(databasePath)
        {
        }

        #region Public Methods and Operators

        /// <summary>
        /// The open.
        /// </summary>
        /// <param name="append">
        /// The append.
        /// </param>
        public void Open(bool append)
        {
            // Passes the append flag straight to the base opener, with the database type fixed to
            // the results database.
            this.OpenBase(append, Descriptors.DataBase.DataBaseType.Results);
        }

        #endregion

        #region Methods

        /// <summary>
        /// The get global result.
        /// </summary>
        /// <param name="timeStamp">
        /// The time stamp.
        /// </param>
        /// <returns>
        /// The <see cref="BackupResultEntry"/>.
        /// </returns>
        private BackupResultEntry GetGlobalResult(string timeStamp)
        {
            // The OS version is read here but not by GetAllSuccessfulBackups or GetAllResults,
            // which build entries that carry no OS version.
            var osversion = this.GetDbMetadata(BackupResultsDb.MetadataTypes.OsVersion.ToString());
            var machineName = this.GetDbMetadata(BackupResultsDb.MetadataTypes.MachineName.ToString());
            var keyCheckValue = this.GetDbMetadata(BackupResultsDb.MetadataTypes.KeyCheckValue.ToString());
            // The flag is true only when the stored text equals bool.TrueString, which is what
            // WriteGlobalEntry stores through bool.ToString(). A missing or different value reads
            // as false.
            bool machineRequiresUefi =
                    this.GetDbMetadata(MetadataTypes.GptBoot.ToString()) == bool.TrueString;

            // Stored timestamps end in "Z", and the WHERE clause compares text exactly, so a
            // caller may pass the timestamp with or without the suffix.
            if (!timeStamp.EndsWith("Z"))
            {
                timeStamp += "Z";
            }

            using (var command = new SQLiteCommand(this.DbConnection))
            {
                command.CommandText = string.Format("SELECT * FROM {0} WHERE timestamp = @timestamp", Descriptors.Table.TableType.GlobalResults);
                // The timestamp is bound as a named parameter here, while the other queries build
                // their WHERE text by concatenation.
                command.Parameters.Add(new SQLiteParameter("@timestamp", timeStamp));

                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    // Returns the first matching row whose timestamp parses. If no row matches, or
                    // none parses, the loop ends and the method returns null.
                    while (reader.Read())
                    {
                        DateTime parsedDate;

                        // The format expects the year, month, day, hour, minute and second joined
                        // by hyphens with a trailing Z. AdjustToUniversal keeps the parsed value
                        // in UTC, and rows that fail to parse are silently skipped.
                        if (DateTime.TryParseExact((string)reader["timestamp"], "yyyy-MM-dd-HH-mm-ssZ", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out parsedDate))
                        {
                            return new BackupResultEntry()
                                {
                                    OsVersion = osversion, 
                                    ECHash = keyCheckValue, 
                                    MachineName = machineName, 
                                    VersionTimestamp = parsedDate, 
                                    MachineRequiresUefi = machineRequiresUefi, 
                                    DbErrorText = (string)reader["error"], 
                                    Result = (ResultType)reader["result"]
                                };
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// The get all successful backups.
        /// </summary>
        /// <returns>
        /// The <see cref="PhysicalMachineFileEntry"/>.
        /// </returns>
        public IEnumerable<PhysicalMachineFileEntry> GetAllSuccessfulBackups()
        {
            string machineName;
            string keyCheckValue;
            bool machineRequiredUefi;
            
            // This is an iterator, so these metadata reads and the query run only when the caller
            // starts enumerating. The reader stays open until enumeration finishes or the
            // enumerator is disposed.
            machineName = this.GetDbMetadata(MetadataTypes.MachineName.ToString());
            keyCheckValue = this.GetDbMetadata(MetadataTypes.KeyCheckValue.ToString());
            machineRequiredUefi = this.GetDbMetadata(MetadataTypes.GptBoot.ToString()) == bool.TrueString;

            using (var command = new SQLiteCommand(this.DbConnection))
            {
                // Counts both Success and BackupFailureRetry as usable versions. Ordering by rowid
                // follows row insertion, not the timestamp value.
                command.CommandText = string.Format("SELECT * FROM {0} ", Descriptors.Table.TableType.GlobalResults)
                                      + string.Format("WHERE result = {0} OR result = {1} ", (int)ResultType.Success, (int)ResultType.BackupFailureRetry)
                                      + "ORDER BY rowid";

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        DateTime parsedDate;
                        
                        if (DateTime.TryParseExact((string)reader["timestamp"], "yyyy-MM-dd-HH-mm-ssZ", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out parsedDate))
                        {
                            // Yields only the machine-level fields and the timestamp. The error
                            // text and result code are not carried into this lighter entry type.
                            yield return new PhysicalMachineFileEntry
                                    {
                                        ECHash = keyCheckValue,
                                        MachineName = machineName, 
                                        VersionTimestamp = parsedDate,
                                        MachineRequiresUefi = machineRequiredUefi
                                    };
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Like GetAllSuccessfulBackups, but it returns every global row whatever its result, with
        /// the error text and result code included. It is also lazy, so nothing is read until
        /// enumeration.
        /// </summary>
        public IEnumerable<ResultEntry> GetAllResults()
        {
            string machineName;
            string keyCheckValue;
            bool machineRequiredUefi;

            machineName = this.GetDbMetadata(MetadataTypes.MachineName.ToString());
            keyCheckValue = this.GetDbMetadata(MetadataTypes.KeyCheckValue.ToString());
            machineRequiredUefi = this.GetDbMetadata(MetadataTypes.GptBoot.ToString()) == bool.TrueString;

            using (var command = new SQLiteCommand(this.DbConnection))
            {
                // No result filter is applied, so failed versions are included, in rowid order.
                command.CommandText = string.Format("SELECT * FROM {0} ", Descriptors.Table.TableType.GlobalResults) + "ORDER BY rowid";

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        DateTime parsedDate;

                        if (DateTime.TryParseExact((string)reader["timestamp"], "yyyy-MM-dd-HH-mm-ssZ", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out parsedDate))
                        {
                            // The reader columns are cast directly, so the error column must hold
                            // text and the result column a value that casts to ResultType.
                            yield return new ResultEntry
                            {
                                ECHash = keyCheckValue,
                                MachineName = machineName,
                                VersionTimestamp = parsedDate,
                                MachineRequiresUefi = machineRequiredUefi,
                                DbErrorText = (string) reader["error"],
                                Result = (ResultType) reader["result"]
                            };
                        }
                    }
                }
            }
        }
        

        /// <summary>
        /// The get all backup results.
        /// </summary>
        /// <returns>
        /// The <see cref="BackupResultEntry"/>.
        /// </returns>
        private IEnumerable<BackupResultEntry> GetAllGlobalBackupResults()
        {
            // The private source for GetAllBackupResults. It yields the same fields as
            // GetGlobalResult for every row that parses, and it includes the OS version.
            string osversion = this.GetDbMetadata(MetadataTypes.OsVersion.ToString());
            string machineName = this.GetDbMetadata(MetadataTypes.MachineName.ToString());
            string keyCheckValue = this.GetDbMetadata(MetadataTypes.KeyCheckValue.ToString());
            bool machineRequiredUefi =
                this.GetDbMetadata(MetadataTypes.GptBoot.ToString()) == bool.TrueString;

            using (var command = new SQLiteCommand(this.DbConnection))
            {
                // There is no ORDER BY, so entries come back in whatever order SQLite scans the
                // table.
                command.CommandText = string.Format("SELECT * FROM {0}", Descriptors.Table.TableType.GlobalResults);

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        DateTime parsedDate;

                        if (DateTime.TryParseExact((string)reader["timestamp"], "yyyy-MM-dd-HH-mm-ssZ", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out parsedDate))
                        {
                            yield return new BackupResultEntry()
                                    {
                                        OsVersion = osversion, 
                                        ECHash = keyCheckValue, 
                                        MachineName = machineName, 
                                        VersionTimestamp = parsedDate, 
                                        MachineRequiresUefi = machineRequiredUefi, 
                                        DbErrorText = (string)reader["error"], 
                                        Result = (ResultType)reader["result"]
                                    };
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The append disk results.
        /// </summary>
        /// <param name="resultsEntry">
        /// The results entry.
        /// </param>
        /// <returns>
        /// The <see cref="BackupResultEntry"/>.
        /// </returns>
        private BackupResultEntry AppendDiskResults(BackupResultEntry resultsEntry)
        {
            // Any disk list already on the entry is replaced, not merged. The entry is changed in
            // place and also returned so calls can be chained.
            resultsEntry.DiskResults = new List<DiskResult>();

            using (var command = new SQLiteCommand(this.DbConnection))
            {
                // Rows are matched by the text that TimeStamps.GetPlainTimestampString produces.
                // Writers use the same helper, so a version's disk rows are found only if the
                // helper formats identically on both sides.
                string myCommand = "SELECT * FROM " + Descriptors.Table.TableType.DiskResults + " WHERE timestamp = '"
                                   + TimeStamps.GetPlainTimestampString(resultsEntry.VersionTimestamp) + "'";

                command.CommandText = myCommand;

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Size and byte columns are read as long, while the two flags and the
                        // duration are read as int. The flags become true for any nonzero value.
                        var diskdata = new DiskResult()
                            {
                                OriginalSize = (long)reader["originalSize"], 
                                DiskIdentifier = (string)reader["diskidentifier"], 
                                ChangedBytes = (long)reader["changedBytes"], 
                                UsedSize = (long)reader["usedSize"], 
                                TransferredBytes = (long)reader["transferredBytes"], 
                                FullFileAvailable = (int)reader["fullFileAvailable"] != 0, 
                                FullScanPerformed = (int)reader["fullScanPerformed"] != 0, 
                                Duration = (int)reader["duration"], 
                                DiskMetadata = (string)reader["diskmetadata"]
                            };

                        // A stored used size of 0 falls back to the original size. For example,
                        // originalSize 500 with usedSize 0 yields UsedSize 500.
                        if (diskdata.UsedSize == default(long))
                        {
                            diskdata.UsedSize = diskdata.OriginalSize;
                        }
                        
                        resultsEntry.DiskResults.Add(diskdata);
                    }
                }
            }

            return resultsEntry;
        }

        /// <summary>
        /// The append snapshot details.
        /// </summary>
        /// <param name="resultsEntry">
        /// The results entry.
        /// </param>
        /// <returns>
        /// The <see cref="BackupResultEntry"/>.
        /// </returns>
        private BackupResultEntry AppendSnapshotDetails(BackupResultEntry resultsEntry)
        {
            // Replaces any snapshot list on the entry and fills it in place, matching rows on the
            // same plain timestamp text as the disk results.
            resultsEntry.SnapshotDetails = new List<SnapshotDetails>();

            using (var command = new SQLiteCommand(this.DbConnection))
            {
                string myCommand = "SELECT * FROM " + Descriptors.Table.TableType.SnapshotDetails + " WHERE timestamp = '"
                                   + TimeStamps.GetPlainTimestampString(resultsEntry.VersionTimestamp) + "'";

                command.CommandText = myCommand;

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        resultsEntry.SnapshotDetails.Add(
                            new SnapshotDetails()
                                {
                                    DiskIdentifier = (string)reader["diskidentifier"], 
                                    Volume = (string)reader["volume"], 
                                    SnapshotId = (string)reader["snapshotid"], 
                                });
                    }
                }
            }

            return resultsEntry;
        }

        /// <summary>
        /// Gets the time stamps.
        /// </summary>
        /// <returns>The <see cref="List"/>.</returns>
        public List<DateTime> GetAllTimeStamps()
        {
            // Returns the parsed times of the versions counted as usable (Success or
            // BackupFailureRetry). There is no ordering, and unparseable rows are dropped.
            var timestamps = new List<DateTime>();

            using (var command = new SQLiteCommand(this.DbConnection))
            {
                string myCommand = string.Format("SELECT timestamp FROM {0} WHERE result = {1} OR result = {2}", 
                    Descriptors.Table.TableType.GlobalResults, (int)ResultType.Success, (int)ResultType.BackupFailureRetry);

                command.CommandText = myCommand;

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        DateTime curDate;
                       
                        if (DateTime.TryParseExact((string)reader["timestamp"], "yyyy-MM-dd-HH-mm-ssZ", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out curDate))
                        {
                            timestamps.Add(curDate);
                        }
                    }
                }
            }

            return timestamps;
        }

        /// <summary>
        /// Gets the full result.
        /// </summary>
        /// <param name="timeStamp">
        /// The time stamp.
        /// </param>
        /// <returns>
        /// The <see cref="BackupResultEntry"/>.
        /// </returns>
        public BackupResultEntry GetResult(string timeStamp)
        {
            // GetGlobalResult adds the Z suffix when it is missing, so callers may pass either
            // form.
            BackupResultEntry globalEntry = this.GetGlobalResult(timeStamp);

            // Returns null when no global row exists or none parses. Disk and snapshot rows for
            // that timestamp are then not looked up.
            if (globalEntry == null)
            {
                return null;
            }

            // get disk data
            globalEntry = this.AppendDiskResults(globalEntry);

            // get snapshot data
            globalEntry = this.AppendSnapshotDetails(globalEntry);

            return globalEntry;
        }

        /// <summary>
        /// The get all backup results.
        /// </summary>
        /// <returns>The <see cref="List"/>.</returns>
        public List<BackupResultEntry> GetAllBackupResults()
        {
            // Builds the whole list eagerly. For each global entry it runs the disk query and then
            // the snapshot query while the outer reader is still being enumerated.
            var allResults = new List<BackupResultEntry>();
            
            foreach (BackupResultEntry globalEntry in this.GetAllGlobalBackupResults())
            {
                // Both Append methods fill the same entry in place and return it, so the nested
                // call attaches both lists to one object.
                allResults.Add(this.AppendSnapshotDetails(this.AppendDiskResults(globalEntry)));
            }

            return allResults;
        }

        /// <summary>
        /// The write global entry.
        /// </summary>
        /// <param name="resultEntry">
        /// The result entry.
        /// </param>
        private void WriteGlobalEntry(PhysicalMachineFileEntry resultEntry)
        {
            // Machine-level values go to metadata on every write. Because readers attach metadata
            // to every version, these values are the ones later reads report for all versions.
            this.AddDbMetadata(MetadataTypes.KeyCheckValue.ToString(), resultEntry.ECHash);
            this.AddDbMetadata(MetadataTypes.MachineName.ToString(), resultEntry.MachineName);
            this.AddDbMetadata(MetadataTypes.GptBoot.ToString(), resultEntry.MachineRequiresUefi.ToString());

            // Deleting the row for this timestamp before inserting keeps at most one global row
            // per version, so writing the same version again replaces its result.
            using (var deleteCommand = new SQLiteCommand(this.DbConnection))
            {
                deleteCommand.CommandText = "DELETE FROM " + Descriptors.Table.TableType.GlobalResults + " WHERE timestamp = '"
                                            + TimeStamps.GetPlainTimestampString(resultEntry.VersionTimestamp) + "'";
                deleteCommand.ExecuteNonQuery();
            }

            using (var command = new SQLiteCommand(this.DbConnection))
            {
                // The placeholders are positional '?', so values bind in the order they are added.
                // The names given to each SQLiteParameter do not choose the column, and the Add
                // order must match the column list.
                command.CommandText = "INSERT INTO [" + Descriptors.Table.TableType.GlobalResults
                                      + "] ([timestamp], [result], [error]) VALUES(?, ?, ?)";
                command.Parameters.Add(
                    new SQLiteParameter("timestamp", TimeStamps.GetPlainTimestampString(resultEntry.VersionTimestamp)));

                // The test matches the exact type, so only a BackupResultEntry itself takes this
                // branch. Any other PhysicalMachineFileEntry, including a further subclass, is
                // recorded as a success.
                if (resultEntry.GetType() == typeof(BackupResultEntry))
                {
                    var resultEntryDetail = (BackupResultEntry)resultEntry;

                    command.Parameters.Add(new SQLiteParameter("result", (int) resultEntryDetail.Result));
                    // A null error text is stored as an empty string, so reads later cast the
                    // column to string without meeting a database null.
                    command.Parameters.Add(new SQLiteParameter("error", resultEntryDetail.DbErrorText ?? ""));
                }
                else
                {
                    // per definition snapshot only successful
                    command.Parameters.Add(new SQLiteParameter("result", (int) ResultType.Success));
                    // A plain file entry carries no result or error, so it is written as Success
                    // with empty error text.
                    command.Parameters.Add(new SQLiteParameter("error", ""));
                }

                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The write disk results entries.
        /// </summary>
        /// <param name="resultsEntry">
        /// The results entry.
        /// </param>
        private void WriteDiskResultsEntries(BackupResultEntry resultsEntry)
        {
            // A null or empty disk list writes nothing, and the global row written before it stays
            // in place.
            if (resultsEntry.DiskResults == null || resultsEntry.DiskResults.Count < 1)
            {
                return;
            }

            // One command is reused for all disks. Parameters are cleared on each pass so that the
            // ten positional values of one disk do not pile up behind those of the previous disk.
            using (var command = new SQLiteCommand(this.DbConnection))
            {
                foreach (DiskResult result in resultsEntry.DiskResults)
                {
                    command.Parameters.Clear();
                    command.CommandText = "INSERT INTO [" + Descriptors.Table.TableType.DiskResults
                                          + "] ([timestamp], [diskidentifier], [originalSize], [changedBytes], [usedSize], [transferredBytes], [fullFileAvailable],  [fullScanPerformed], [duration], [diskmetadata]) VALUES(?, ?, ?, ?, ?, ?, ?, ?, ?, ?)";
                    command.Parameters.Add(
                        new SQLiteParameter("timestamp", TimeStamps.GetPlainTimestampString(resultsEntry.VersionTimestamp)));
                    // Null strings are stored as empty strings, which keeps the string casts in
                    // AppendDiskResults working.
                    command.Parameters.Add(new SQLiteParameter("diskidentifier", result.DiskIdentifier ?? ""));
                    command.Parameters.Add(new SQLiteParameter("originalSize", result.OriginalSize));
                    command.Parameters.Add(new SQLiteParameter("changedBytes", result.ChangedBytes));
                    command.Parameters.Add(new SQLiteParameter("usedSize", result.UsedSize));
                    command.Parameters.Add(new SQLiteParameter("transferredBytes", result.TransferredBytes));
                    // The booleans are handed to the provider as they are, and AppendDiskResults
                    // reads these columns back as int and compares them with 0.
                    command.Parameters.Add(new SQLiteParameter("fullfileavailable", result.FullFileAvailable));
                    command.Parameters.Add(new SQLiteParameter("fullscanperformed", result.FullScanPerformed));
                    command.Parameters.Add(new SQLiteParameter("duration", result.Duration));
                    command.Parameters.Add(new SQLiteParameter("diskmetadata", result.DiskMetadata ?? ""));
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// The write snapshot ids entries.
        /// </summary>
        /// <param name="resultsEntry">
        /// The results entry.
        /// </param>
        private void WriteSnapshotIdsEntries(BackupResultEntry resultsEntry)
        {
            // A null or empty snapshot list writes nothing.
            if (resultsEntry.SnapshotDetails == null || resultsEntry.SnapshotDetails.Count < 1)
            {
                return;
            }

            using (var command = new SQLiteCommand(this.DbConnection))
            {
                foreach (SnapshotDetails details in resultsEntry.SnapshotDetails)
                {
                    // Each snapshot gets its own INSERT, bound positionally after the parameters
                    // are cleared. Null text fields become empty strings.
                    command.Parameters.Clear();
                    command.CommandText = "INSERT INTO [" + Descriptors.Table.TableType.SnapshotDetails
                                          + "] ([timestamp], [diskidentifier], [volume], [snapshotid]) VALUES(?, ?, ?, ?)";
                    command.Parameters.Add(
                        new SQLiteParameter("timestamp", TimeStamps.GetPlainTimestampString(resultsEntry.VersionTimestamp)));
                    command.Parameters.Add(new SQLiteParameter("diskidentifier", details.DiskIdentifier ?? ""));
                    command.Parameters.Add(new SQLiteParameter("volume", details.Volume ?? ""));
                    command.Parameters.Add(new SQLiteParameter("snapshotid", details.SnapshotId ?? ""));
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// The write results.
        /// </summary>
        /// <param name="resultEntry">
        /// The result entry.
        /// </param>
        public void WriteResults(PhysicalMachineFileEntry resultEntry)
        {
            // The global row and metadata are written first for every entry type. Disk and
            // snapshot rows follow only for a full BackupResultEntry.
            this.WriteGlobalEntry(resultEntry);

            if (resultEntry.GetType() == typeof(BackupResultEntry))
            {
                // Records the OS version of the machine running this code, not a value carried by
                // the entry. It is written only when a full result is stored.
                this.AddDbMetadata(MetadataTypes.OsVersion.ToString(), Environment.OSVersion.ToString());

                var fullResults = (BackupResultEntry)resultEntry;
                this.WriteDiskResultsEntries(fullResults);
                this.WriteSnapshotIdsEntries(fullResults);
            }
        }

        /// <summary>
        /// The delete versions.
        /// </summary>
        /// <param name="versionsToDelete">
        /// The versions to delete.
        /// </param>
        public void DeleteVersions(List<DateTime> versionsToDelete)
        {
            // Builds a quoted, comma-separated list of plain timestamp strings for a single IN
            // clause that is shared by all three deletes.
            string timestampsForSql = string.Empty;

            foreach (DateTime version in versionsToDelete)
            {
                // Each version adds a quoted value followed by ", ". For example, two versions
                // give "'a', 'b', " before trimming.
                timestampsForSql += "'" + TimeStamps.GetPlainTimestampString(version) + "', ";
            }

            // remove last ","
            timestampsForSql = timestampsForSql.Trim(',', ' ');

            using (var command = new SQLiteCommand(this.DbConnection))
            {
                // The same timestamp list removes the version from the global, disk and snapshot
                // tables in turn, with one reused command.
                command.CommandText = string.Format("DELETE FROM {0} WHERE timestamp IN ({1})", Descriptors.Table.TableType.GlobalResults, timestampsForSql);
                command.ExecuteNonQuery();

                command.CommandText = string.Format("DELETE FROM {0} WHERE timestamp IN ({1})", Descriptors.Table.TableType.DiskResults, timestampsForSql);
                command.ExecuteNonQuery();

                command.CommandText = string.Format("DELETE FROM {0} WHERE timestamp IN ({1})", Descriptors.Table.TableType.SnapshotDetails, timestampsForSql);
                command.ExecuteNonQuery();
            }
        }

        #endregion
    }
}
