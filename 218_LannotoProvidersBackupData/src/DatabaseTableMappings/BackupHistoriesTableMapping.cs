/*
 * Maps backup history records onto one database table and back. Column names are static string
 * properties shared by the table definition, the command builders and the row mapper, so a name
 * changed here changes the column for creating, writing and reading alike. CreateTable declares
 * the table. ConstructQueryCommand, BuildInsertCommand, BuildUpdateCommand and BuildDeleteCommand
 * each get a query builder from the IDatabase provider, fill it and return the built query text
 * without running it, and Map turns a fetched DataRow into a BackupHistory. Update and delete pick
 * rows by ID together with OperationTimestamp, and the generic Extra columns carry named history
 * properties, so every property must use the same column in the insert, the update and Map.
 */
using Lannoto.Contracts.Data.Database;
using Lannoto.Contracts.Data.Database.Enums;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Mappers.BackupData;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Cdp;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using System;
using System.Collections.Generic;
using System.Data;

namespace Lannoto.Providers.BackupData.DatabaseTableMappings
{
    /// <summary>
    /// Every member is static, so callers use the mapping through the class name without creating
    /// an instance, and no state carries from one call to the next.
    /// </summary>
    public class BackupHistoriesTableMapping : BaseTableMapping
    {
        /// <summary>
        /// Each Field_ property returns a literal equal to its own suffix and is the column name
        /// used throughout this class. Editing one string here renames the column in the table
        /// definition, in the commands and in the lookups Map performs, so Map would then look for
        /// a column that existing rows do not have.
        /// </summary>
        public static String Field_ID { get { return "ID"; } }
        public static String Field_OperationTimestamp { get { return "OperationTimestamp"; } }
        public static String Field_EndTime { get { return "EndTime"; } }
        public static String Field_VersionTimestamp { get { return "VersionTimestamp"; } }
        public static String Field_ActiveDuration { get { return "ActiveDuration"; } }
        public static String Field_PauseDuration { get { return "PauseDuration"; } }
        public static String Field_VSSResult { get { return "VSSResult"; } }
        public static String Field_BackupResult { get { return "BackupResult"; } }
        public static String Field_ErrorNumber { get { return "ErrorNumber"; } }
        public static String Field_ErrorCode { get { return "ErrorCode"; } }
        /// <summary>
        /// The four size columns are declared as Integer, and Map reads each one back as Int64, so
        /// they are handled as 64-bit values on read.
        /// </summary>
        public static String Field_DeltaSize { get { return "DeltaSize"; } }
        public static String Field_FinalSize { get { return "FinalSize"; } }
        public static String Field_OriginalSize { get { return "OriginalSize"; } }
        public static String Field_TransmittedSize { get { return "TransmittedSize"; } }
        public static String Field_FileCount { get { return "FileCount"; } }
        public static String Field_Changes { get { return "Changes"; } }
        public static String Field_Errors { get { return "Errors"; } }
        public static String Field_Maintained { get { return "Maintained"; } }
        public static String Field_FirstBackup { get { return "FirstBackup"; } }
        public static String Field_ManualBackup { get { return "ManualBackup"; } }
        public static String Field_Label { get { return "Label"; } }
        public static String Field_ECHash { get { return "ECHash"; } }
        public static String Field_ClusterID { get { return "ClusterID"; } }
        public static String Field_ClusterName { get { return "ClusterName"; } }
        public static String Field_HostID { get { return "HostID"; } }
        public static String Field_HostName { get { return "HostName"; } }
        public static String Field_HostType { get { return "HostType"; } }
        public static String Field_VirtualMachineID { get { return "VirtualMachineID"; } }
        public static String Field_VirtualMachineName { get { return "VirtualMachineName"; } }
        public static String Field_Verification { get { return "Verification"; } }
        public static String Field_GuestOsRestoreExtraInfo { get { return "GuestOsRestoreExtraInfo"; } }
        /// <summary>
        /// Extra1 to Extra10 are generic Text columns whose meaning comes only from the pairing in
        /// BuildInsertCommand, BuildUpdateCommand and Map: Extra1 ProductVersion, Extra2
        /// Extra2Internal, Extra3 VirtualMachineHardwareVersion, Extra4 BackupVersionFormat, Extra5
        /// TimezoneId, Extra6 TimezoneOffset, Extra7 ReferencePointId, Extra8 CdpBackupHistoryType,
        /// Extra9 ConsistencyType, Extra10 UncompressedWrittenData.
        /// </summary>
        public static String Field_Extra1 { get { return "Extra1"; } }
        public static String Field_Extra2 { get { return "Extra2"; } }
        public static String Field_Extra3 { get { return "Extra3"; } }
        public static String Field_Extra4 { get { return "Extra4"; } }
        public static String Field_Extra5 { get { return "Extra5"; } }
        public static String Field_Extra6 { get { return "Extra6"; } }
        public static String Field_Extra7 { get { return "Extra7"; } }
        public static String Field_Extra8 { get { return "Extra8"; } }
        public static String Field_Extra9 { get { return "Extra9"; } }
        public static String Field_Extra10 { get { return "Extra10"; } }

        /// <summary>
        /// Unlike the other column names, this one has no Field_ prefix. Map treats the column as
        /// optional and falls back to "0" when the fetched table lacks it.
        /// </summary>
        public static String ConfigurationVersion { get { return "ConfigurationVersion"; } }

        /// <summary>
        /// Name of the single table that every command built in this class targets.
        /// </summary>
        public static String TableName { get { return "BackupHistory"; } }

        /// <summary>
        /// Declares the table in one CreateTableIfNotExists call, with a column for each name
        /// property above. Every column allows null, and only ID is a primary key. Timestamps and
        /// durations are Text columns, so their stored form is whatever the provider writes for
        /// DateTime and TimeSpan values, and Map relies on the provider to parse them back.
        /// </summary>
        public static void CreateTable(IDatabaseContext dbContext)
        {
            dbContext.CreateTableIfNotExists(TableName, new List<FieldProperty>() {
                new FieldProperty() {
                    // ID is the only column marked as primary key. BuildUpdateCommand and
                    // BuildDeleteCommand also match on OperationTimestamp, so they find a row only
                    // when both values equal what was stored.
                    Name = Field_ID,
                    FieldType = DataType.Text,
                    NotNull = false,
                    PrimaryKey = true
                },
                new FieldProperty() {
                    Name = Field_OperationTimestamp,
                    FieldType = DataType.Text,
                    NotNull = false
                },
                new FieldProperty() {
                    Name = Field_EndTime,
                    FieldType = DataType.Text,
                    NotNull = false
                },
                new FieldProperty() {
                    Name = Field_VersionTimestamp,
                    FieldType = DataType.Text,
                    NotNull = false
                },
                new FieldProperty() {
                    Name = Field_ActiveDuration,
                    FieldType = DataType.Text,
                    NotNull = false
                },
                new FieldProperty() {
                    Name = Field_PauseDuration,
                    FieldType = DataType.Text,
                    NotNull = false
                },
                new FieldProperty() {
                    Name = Field_VSSResult,
                    FieldType = DataType.Integer,
                    NotNull = false
                },
                new FieldProperty() {
                    Name = Field_BackupResult,
                    FieldType = DataType.Integer,
                    NotNull = false
                },
                new FieldProperty() {
                    Name = Field_ErrorNumber,
                    FieldType = DataType.Integer,
                    NotNull = false
                },
                new FieldProperty() {
                    Name = Field_ErrorCode,
                    FieldType = DataType.Text,
                    NotNull = false
                },
                new FieldProperty() {
                    Name = Field_DeltaSize,
                    FieldType = DataType.Integer,
                    NotNull = false
                },
                new FieldProperty() {
                    Name = Field_FinalSize,
                    FieldType = DataType.Integer,
                    NotNull = false
                },
                new FieldProperty() {
                    Name = Field_OriginalSize,
                    FieldType = DataType.Integer,
                    NotNull = false
                },
                new FieldProperty() {
                    Name = Field_TransmittedSize,
                    FieldType = DataType.Integer,
                    NotNull = false
                },
                new FieldProperty() {
                    Name = Field_FileCount,
                    FieldType = DataType.Integer,
                    NotNull = false
                },
                new FieldProperty() {
                    Name = Field_Changes,
                    FieldType = DataType.Text,
                    NotNull = false
                },
                new FieldProperty() {
                    Name = Field_Errors,
                    FieldType = DataType.Integer,
                    NotNull = false
                },
                new FieldProperty() {
                    Name = Field_Maintained,
                    FieldType = DataType.Integer,
                    NotNull = false
                },
                new FieldProperty() {
                    Name = Field_FirstBackup,
                    FieldType = DataType.Integer,
                    NotNull = false
                },
                new FieldProperty() {
                    Name = Field_ManualBackup,
                    FieldType = DataType.Integer,
                    NotNull = false
                },
                new FieldProperty() {
                    Name = Field_Label,
                    FieldType = DataType.Text,
                    NotNull = false
                },
                new FieldProperty() {
                    Name = Field_ECHash,
                    FieldType = DataType.Text,
                    NotNull = false
                },
                new FieldProperty() {
                    Name = Field_ClusterID,
                    FieldType = DataType.Text,
                    NotNull = false
                },
                new FieldProperty() {
                    Name = Field_ClusterName,
                    FieldType = DataType.Text,
                    NotNull = false
                },
                new FieldProperty() {
                    Name = Field_HostID,
                    FieldType = DataType.Text,
                    NotNull = false
                },
                new FieldProperty() {
                    Name = Field_HostName,
                    FieldType = DataType.Text,
                    NotNull = false
                },
                new FieldProperty() {
                    Name = Field_HostType,
                    FieldType = DataType.Integer,
                    NotNull = false
                },
                new FieldProperty() {
                    Name = Field_VirtualMachineID,
                    FieldType = DataType.Text,
                    NotNull = false
                },
                new FieldProperty() {
                    Name = Field_VirtualMachineName,
                    FieldType = DataType.Text,
                    NotNull = false
                },
                new FieldProperty() {
                    Name = Field_Verification,
                    FieldType = DataType.Integer,
                    NotNull = false
                },
                new FieldProperty() {
                    Name = Field_GuestOsRestoreExtraInfo,
                    FieldType = DataType.Text,
                    NotNull = false
                },
                new FieldProperty() {
                    Name = Field_Extra1,
                    FieldType = DataType.Text,
                    NotNull = false
                },
                new FieldProperty() {
                    Name = Field_Extra2,
                    FieldType = DataType.Text,
                    NotNull = false
                },
                new FieldProperty() {
                    Name = Field_Extra3,
                    FieldType = DataType.Text,
                    NotNull = false
                },
                new FieldProperty() {
                    Name = Field_Extra4,
                    FieldType = DataType.Text,
                    NotNull = false
                },
                new FieldProperty() {
                    Name = Field_Extra5,
                    FieldType = DataType.Text,
                    NotNull = false
                },
                new FieldProperty() {
                    Name = Field_Extra6,
                    FieldType = DataType.Text,
                    NotNull = false
                },
                new FieldProperty() {
                    Name = Field_Extra7,
                    FieldType = DataType.Text,
                    NotNull = false
                },
                new FieldProperty() {
                    Name = Field_Extra8,
                    FieldType = DataType.Text,
                    NotNull = false
                },
                new FieldProperty() {
                    Name = Field_Extra9,
                    FieldType = DataType.Text,
                    NotNull = false
                },
                new FieldProperty() {
                    Name = Field_Extra10,
                    FieldType = DataType.Text,
                    NotNull = false
                },
                new FieldProperty() {
                    Name = ConfigurationVersion,
                    FieldType = DataType.Text,
                    NotNull = false
                }
            });
        }

        /// <summary>
        /// The body is empty, so calling this has no effect on dbContext or database.
        /// </summary>
        public static void CreateLookupTables(IDatabaseContext dbContext, IDatabase database)
        { }

        /// <summary>
        /// Builds a select of all columns from the table, filtered by comparing the column chosen
        /// by timestampType with timestamp using dateComparisonOperator. For example,
        /// TimestampType.OperationTimestamp with a given date filters on the OperationTimestamp
        /// column, while TimestampType.VersionTimestamp with the same date filters on
        /// VersionTimestamp instead.
        /// </summary>
        public static String ConstructQueryCommand(IDatabase databaseProvider, DateTime timestamp, Comparison dateComparisonOperator, TimestampType timestampType)
        {
            IQueryBuilder queryBuilder = databaseProvider.GetQueryBuilder();
            queryBuilder.SelectAllColumns();
            queryBuilder.SelectFromTable(TableName);
            // ConvertTimestampTypeToFieldName runs while the arguments are evaluated. An unmapped
            // timestamp type therefore throws here, after the builder has been partly configured
            // and before any query text is returned.
            queryBuilder.AddWhere(ConvertTimestampTypeToFieldName(timestampType), dateComparisonOperator, timestamp);
            // Rows are sorted ascending by OperationTimestamp even when the filter is on
            // VersionTimestamp, so a version-time query still returns rows in operation-time
            // order.
            queryBuilder.AddOrderBy(Field_OperationTimestamp, Sorting.Ascending);
            return queryBuilder.BuildQuery();
        }

        /// <summary>
        /// Translates the enum into the column name that the WHERE clause of ConstructQueryCommand
        /// filters on.
        /// </summary>
        public static String ConvertTimestampTypeToFieldName(TimestampType timestampType)
        {
            switch (timestampType)
            {
                case TimestampType.OperationTimestamp: return Field_OperationTimestamp;
                // The version time is the VersionTimestamp column, not the EndTime column.
                case TimestampType.VersionTimestamp: return Field_VersionTimestamp;
                // Any TimestampType other than OperationTimestamp and VersionTimestamp throws, so a new
                // enum member needs a case here before it can be queried.
                default: throw new Exception("There is no mapping in the database for the given timestamp type");
            }
        }

        /// <summary>
        /// Builds an insert that stores one BackupHistory as a new row. Each Inserts pair names a
        /// column and gives the property value for it, and BuildQuery turns the pairs into the
        /// query text.
        /// </summary>
        public static String BuildInsertCommand(IDatabase databaseProvider, BackupHistory history)
        {
            IQueryBuilder queryBuilder = databaseProvider.GetQueryBuilder();
            // QueryType is set first. SelectFromTable then names the table the row goes into, not
            // a table to read from.
            queryBuilder.QueryType = QueryType.Insert;
            queryBuilder.SelectFromTable(TableName);

            // ID and OperationTimestamp are written only here. BuildUpdateCommand never changes
            // them because it uses them to find the row.
            queryBuilder.Inserts.Add(Field_ID, history.ID);
            queryBuilder.Inserts.Add(Field_OperationTimestamp, history.OperationTimestamp);
            queryBuilder.Inserts.Add(Field_VersionTimestamp, history.VersionTimestamp);

            queryBuilder.Inserts.Add(Field_EndTime, history.EndTime);
            queryBuilder.Inserts.Add(Field_ActiveDuration, history.ActiveDuration);
            // The PauseDuration column receives TotalDuration, and Map reads it back into
            // TotalDuration, so the column holds the total duration despite its name.
            queryBuilder.Inserts.Add(Field_PauseDuration, history.TotalDuration);

            queryBuilder.Inserts.Add(Field_DeltaSize, history.DeltaSize);
            queryBuilder.Inserts.Add(Field_FinalSize, history.FinalSize);
            queryBuilder.Inserts.Add(Field_OriginalSize, history.OriginalSize);
            queryBuilder.Inserts.Add(Field_TransmittedSize, history.TransmittedSize);

            // The VSS and backup results are enums placed in Integer columns. Map reads them back
            // as SnapshotResult and BaseResult, so stored rows depend on the numeric values of
            // those enums.
            queryBuilder.Inserts.Add(Field_VSSResult, history.VssResult);
            queryBuilder.Inserts.Add(Field_BackupResult, history.BackupResult);

            queryBuilder.Inserts.Add(Field_FileCount, history.FileCount);
            queryBuilder.Inserts.Add(Field_Changes, history.Changes);
            queryBuilder.Inserts.Add(Field_Maintained, history.Maintained);
            queryBuilder.Inserts.Add(Field_FirstBackup, history.FirstBackup);
            queryBuilder.Inserts.Add(Field_ManualBackup, history.ManualBackup);

            queryBuilder.Inserts.Add(Field_Label, history.Label);
            queryBuilder.Inserts.Add(Field_ECHash, history.ECHash);
            queryBuilder.Inserts.Add(Field_ClusterID, history.ClusterID);
            queryBuilder.Inserts.Add(Field_ClusterName, history.ClusterName);
            queryBuilder.Inserts.Add(Field_HostID, history.HostID);
            queryBuilder.Inserts.Add(Field_HostName, history.HostName);
            queryBuilder.Inserts.Add(Field_HostType, history.HostType);
            queryBuilder.Inserts.Add(Field_VirtualMachineID, history.VirtualMachineID);
            queryBuilder.Inserts.Add(Field_VirtualMachineName, history.VirtualMachineName);
            queryBuilder.Inserts.Add(Field_Verification, history.Verification);
            queryBuilder.Inserts.Add(Field_GuestOsRestoreExtraInfo, history.GuestOsRestoreExtraInfo);
            // ErrorMessageEncoded is stored in the ErrorCode Text column, and Map reads that same
            // column back into ErrorMessageEncoded.
            queryBuilder.Inserts.Add(Field_ErrorCode, history.ErrorMessageEncoded);

            // Each Extra column must carry the same property here, in BuildUpdateCommand and in
            // Map. Map parses Extra4, Extra6, Extra8 and Extra9 back as int, so
            // BackupVersionFormat, TimezoneOffset, CdpBackupHistoryType and ConsistencyType need a
            // stored form that the provider can read as a number.
            queryBuilder.Inserts.Add(Field_Extra1, history.ProductVersion);
            queryBuilder.Inserts.Add(Field_Extra2, history.Extra2Internal);
            queryBuilder.Inserts.Add(Field_Extra3, history.VirtualMachineHardwareVersion);
            queryBuilder.Inserts.Add(Field_Extra4, history.BackupVersionFormat);
            queryBuilder.Inserts.Add(Field_Extra5, history.TimezoneId);
            queryBuilder.Inserts.Add(Field_Extra6, history.TimezoneOffset);
            queryBuilder.Inserts.Add(Field_Extra7, history.ReferencePointId);
            queryBuilder.Inserts.Add(Field_Extra8, history.CdpBackupHistoryType);
            queryBuilder.Inserts.Add(Field_Extra9, history.ConsistencyType);
            queryBuilder.Inserts.Add(Field_Extra10, history.UncompressedWrittenData);

            // ConfigurationVersion is written to its own column. Map substitutes "0" when that
            // column is missing or holds null.
            queryBuilder.Inserts.Add(ConfigurationVersion, history.ConfigurationVersion);

            return queryBuilder.BuildQuery();
        }

        /// <summary>
        /// Builds an update that writes every column BuildInsertCommand writes, except ID and
        /// OperationTimestamp, using the values from history. The values go into the Updates pairs,
        /// and the row key goes into the WHERE conditions added last.
        /// </summary>
        public static String BuildUpdateCommand(IDatabase databaseProvider, BackupHistory history)
        {
            IQueryBuilder queryBuilder = databaseProvider.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Update;
            queryBuilder.SelectFromTable(TableName);

            // The update list starts at VersionTimestamp because ID and OperationTimestamp
            // identify the row in the WHERE conditions below rather than being changed.
            queryBuilder.Updates.Add(Field_VersionTimestamp, history.VersionTimestamp);

            queryBuilder.Updates.Add(Field_EndTime, history.EndTime);
            queryBuilder.Updates.Add(Field_ActiveDuration, history.ActiveDuration);
            queryBuilder.Updates.Add(Field_PauseDuration, history.TotalDuration);

            queryBuilder.Updates.Add(Field_DeltaSize, history.DeltaSize);
            queryBuilder.Updates.Add(Field_FinalSize, history.FinalSize);
            queryBuilder.Updates.Add(Field_OriginalSize, history.OriginalSize);
            queryBuilder.Updates.Add(Field_TransmittedSize, history.TransmittedSize);

            queryBuilder.Updates.Add(Field_VSSResult, history.VssResult);
            queryBuilder.Updates.Add(Field_BackupResult, history.BackupResult);

            queryBuilder.Updates.Add(Field_FileCount, history.FileCount);
            queryBuilder.Updates.Add(Field_Changes, history.Changes);
            queryBuilder.Updates.Add(Field_Maintained, history.Maintained);
            queryBuilder.Updates.Add(Field_FirstBackup, history.FirstBackup);
            queryBuilder.Updates.Add(Field_ManualBackup, history.ManualBackup);

            queryBuilder.Updates.Add(Field_Label, history.Label);
            queryBuilder.Updates.Add(Field_ECHash, history.ECHash);
            queryBuilder.Updates.Add(Field_ClusterID, history.ClusterID);
            queryBuilder.Updates.Add(Field_ClusterName, history.ClusterName);
            queryBuilder.Updates.Add(Field_HostID, history.HostID);
            queryBuilder.Updates.Add(Field_HostName, history.HostName);
            queryBuilder.Updates.Add(Field_HostType, history.HostType);
            queryBuilder.Updates.Add(Field_VirtualMachineID, history.VirtualMachineID);
            queryBuilder.Updates.Add(Field_VirtualMachineName, history.VirtualMachineName);
            queryBuilder.Updates.Add(Field_Verification, history.Verification);
            queryBuilder.Updates.Add(Field_GuestOsRestoreExtraInfo, history.GuestOsRestoreExtraInfo);
            queryBuilder.Updates.Add(Field_ErrorCode, history.ErrorMessageEncoded);

            queryBuilder.Updates.Add(Field_Extra1, history.ProductVersion);
            queryBuilder.Updates.Add(Field_Extra2, history.Extra2Internal);
            queryBuilder.Updates.Add(Field_Extra3, history.VirtualMachineHardwareVersion);
            queryBuilder.Updates.Add(Field_Extra4, history.BackupVersionFormat);
            queryBuilder.Updates.Add(Field_Extra5, history.TimezoneId);
            queryBuilder.Updates.Add(Field_Extra6, history.TimezoneOffset);
            queryBuilder.Updates.Add(Field_Extra7, history.ReferencePointId);
            queryBuilder.Updates.Add(Field_Extra8, history.CdpBackupHistoryType);
            queryBuilder.Updates.Add(Field_Extra9, history.ConsistencyType);
            queryBuilder.Updates.Add(Field_Extra10, history.UncompressedWrittenData);

            queryBuilder.Updates.Add(ConfigurationVersion, history.ConfigurationVersion);

            //Where clause has to be at the end. Otherwise bad SQL syntax
            queryBuilder.AddWhere(Field_ID, Comparison.Equals, history.ID);
            // The second condition requires OperationTimestamp to match as well. A history whose
            // ID or OperationTimestamp differs from the stored row therefore updates nothing
            // rather than another row.
            queryBuilder.AddWhere(Field_OperationTimestamp, Comparison.Equals, history.OperationTimestamp);

            return queryBuilder.BuildQuery();
        }

        /// <summary>
        /// Builds a delete for the row matching history's ID and OperationTimestamp. history is
        /// optional and defaults to null, which changes the scope of the command as described
        /// below.
        /// </summary>
        public static String BuildDeleteCommand(IDatabase databaseProvider, BackupHistory history = null)
        {
            IQueryBuilder queryBuilder = databaseProvider.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Delete;
            queryBuilder.SelectFromTable(TableName);

            // With a null history, no WHERE condition is added, so the returned command is not
            // limited to any row and removes every row of the table when run.
            if (history != null)
            {
                queryBuilder.AddWhere(Field_ID, Comparison.Equals, history.ID);
                queryBuilder.AddWhere(Field_OperationTimestamp, Comparison.Equals, history.OperationTimestamp);
            }

            return queryBuilder.BuildQuery();
        }

        /// <summary>
        /// Rebuilds a BackupHistory from one DataRow, reading each column with the provider's
        /// ParseDataRowMember. Four Extra columns fall back when their text is null or empty:
        /// Extra4 gives BackupVersionFormatMapper.LatestBackupVersionFormat, Extra6 gives a
        /// TimezoneOffset of 0, Extra8 gives CdpBackupHistoryType.IncrementalBackup and Extra9
        /// gives BackupHistoryConsistencyType.CrashConsistent. Those columns are read twice, first
        /// as a string to test for emptiness and then as an int, so an Extra8 of "2" becomes
        /// (CdpBackupHistoryType)2. Extra10 has no such check and is parsed straight to Int64.
        /// </summary>
        public static BackupHistory Map(IDatabase databaseProvider, DataRow record)
        {
            // The ConfigurationVersion column is read only if the fetched table has it, and a
            // table without it gives "0". A value that is present but null also becomes "0" below,
            // so ConfigurationVersion on the result is never null.
            string configVersion = record.Table.Columns.Contains(ConfigurationVersion) ? databaseProvider.ParseDataRowMember<string>(record, ConfigurationVersion) : "0";
            if (configVersion == null)
            {
                configVersion = "0";
            }

            // The two timestamps go through the constructor, and every other property is set by
            // the object initializer. The initializer runs after the constructor, so its values
            // win over anything the constructor sets for the same property. TotalDuration comes
            // from the PauseDuration column and ErrorMessageEncoded from ErrorCode, which mirrors
            // the write side.
            return new BackupHistory(
                        databaseProvider.ParseDataRowMember<DateTime>(record, Field_OperationTimestamp),
                        databaseProvider.ParseDataRowMember<DateTime>(record, Field_VersionTimestamp))
            {
                ID = databaseProvider.ParseDataRowMember<String>(record, Field_ID),

                EndTime = databaseProvider.ParseDataRowMember<DateTime>(record, Field_EndTime),

                ActiveDuration = databaseProvider.ParseDataRowMember<TimeSpan>(record, Field_ActiveDuration),
                TotalDuration = databaseProvider.ParseDataRowMember<TimeSpan>(record, Field_PauseDuration),

                DeltaSize = databaseProvider.ParseDataRowMember<Int64>(record, Field_DeltaSize),
                FinalSize = databaseProvider.ParseDataRowMember<Int64>(record, Field_FinalSize),
                OriginalSize = databaseProvider.ParseDataRowMember<Int64>(record, Field_OriginalSize),
                TransmittedSize = databaseProvider.ParseDataRowMember<Int64>(record, Field_TransmittedSize),

                VssResult = databaseProvider.ParseDataRowMember<SnapshotResult>(record, Field_VSSResult, true),
                BackupResult = databaseProvider.ParseDataRowMember<BaseResult>(record, Field_BackupResult, true),

                FileCount = databaseProvider.ParseDataRowMember<int>(record, Field_FileCount),
                Changes = databaseProvider.ParseDataRowMember<int>(record, Field_Changes),

                Maintained = databaseProvider.ParseDataRowMember<bool>(record, Field_Maintained),
                FirstBackup = databaseProvider.ParseDataRowMember<bool>(record, Field_FirstBackup),
                ManualBackup = databaseProvider.ParseDataRowMember<bool>(record, Field_ManualBackup),

                Label = databaseProvider.ParseDataRowMember<String>(record, Field_Label),
                ECHash = databaseProvider.ParseDataRowMember<String>(record, Field_ECHash),

                ClusterID = databaseProvider.ParseDataRowMember<String>(record, Field_ClusterID),
                ClusterName = databaseProvider.ParseDataRowMember<String>(record, Field_ClusterName),
                HostID = databaseProvider.ParseDataRowMember<String>(record, Field_HostID),
                HostName = databaseProvider.ParseDataRowMember<String>(record, Field_HostName),
                HostType = databaseProvider.ParseDataRowMember<HostType>(record, Field_HostType, true),

                VirtualMachineID = databaseProvider.ParseDataRowMember<String>(record, Field_VirtualMachineID),
                VirtualMachineName = databaseProvider.ParseDataRowMember<String>(record, Field_VirtualMachineName),
                Verification = databaseProvider.ParseDataRowMember<BackupVerificationStatus>(record, Field_Verification, true),

                GuestOsRestoreExtraInfo = databaseProvider.ParseDataRowMember<String>(record, Field_GuestOsRestoreExtraInfo),

                ErrorMessageEncoded = databaseProvider.ParseDataRowMember<String>(record, Field_ErrorCode),

                ProductVersion = databaseProvider.ParseDataRowMember<String>(record, Field_Extra1),
                Extra2Internal = databaseProvider.ParseDataRowMember<String>(record, Field_Extra2),
                VirtualMachineHardwareVersion = databaseProvider.ParseDataRowMember<String>(record, Field_Extra3),
                BackupVersionFormat = !String.IsNullOrEmpty(databaseProvider.ParseDataRowMember<String>(record, Field_Extra4)) ?
                                        (BackupVersionFormat)databaseProvider.ParseDataRowMember<int>(record, Field_Extra4) :
                                        BackupVersionFormatMapper.LatestBackupVersionFormat, //if the format is empty, must be an old version. Mark as the latest format
                TimezoneId = databaseProvider.ParseDataRowMember<String>(record, Field_Extra5),
                TimezoneOffset = !String.IsNullOrEmpty(databaseProvider.ParseDataRowMember<String>(record, Field_Extra6)) ?
                                        databaseProvider.ParseDataRowMember<int>(record, Field_Extra6) : 0,
                ReferencePointId = databaseProvider.ParseDataRowMember<String>(record, Field_Extra7),
                CdpBackupHistoryType = (CdpBackupHistoryType)(!String.IsNullOrEmpty(databaseProvider.ParseDataRowMember<String>(record, Field_Extra8)) ?
                                                               databaseProvider.ParseDataRowMember<int>(record, Field_Extra8) :
                                                               (int)CdpBackupHistoryType.IncrementalBackup),
                ConsistencyType = (BackupHistoryConsistencyType)(!String.IsNullOrEmpty(databaseProvider.ParseDataRowMember<String>(record, Field_Extra9)) ?
                                                                databaseProvider.ParseDataRowMember<int>(record, Field_Extra9) :
                                                                (int)BackupHistoryConsistencyType.CrashConsistent),
                UncompressedWrittenData = databaseProvider.ParseDataRowMember<Int64>(record, Field_Extra10),

                ConfigurationVersion = configVersion
            };
        }
    }
}
