/*
 * Defines the columns of a table of backed-up file records, builds the SQL text that reads and
 * writes those rows, and maps result rows back to BackupFile objects. CreateTable declares the
 * columns through the database context. ConstructQueryCommand, BuildInsertCommand,
 * BuildUpdateCommand and BuildDeleteCommand each take a fresh query builder from the provider, set
 * the statement kind and table, add values and conditions, and return the built text. Map reverses
 * the insert by reading each column by name from a DataRow. The static Field_* names are the
 * shared column names for all of these paths, so a rename affects creation, writes, filters and
 * reads at once.
 */
using Lannoto.Contracts.Data.Database;
using Lannoto.Contracts.Data.Database.Enums;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.DataTransfer;
using static Lannoto.Vmb.SharedContracts.Data.DataTransfer.Treatment;
using System;
using System.Collections.Generic;
using System.Data;
using FullBackupReason = Lannoto.Vmb.SharedContracts.Data.DataTransfer.FullBackupReason;

namespace Lannoto.Providers.BackupData.DatabaseTableMappings
{
    /// <summary>
    /// Every member is static, so callers use the class without an instance, passing in the
    /// IDatabase or IDatabaseContext each call needs.
    /// </summary>
    public class BackupFilesTableMapping : BaseTableMapping
    {
        #region Fields

        /// <summary>
        /// Gets the ID field.
        /// </summary>
        public static string Field_ID
        {
            // Each Field_* getter returns the literal column name used in CreateTable, in insert
            // and update value lists, in WHERE clauses and in Map's DataRow lookups, so changing
            // one string means rows stored under the old name are no longer found by Map.
            get { return "ID"; }
        }

        /// <summary>
        /// Gets the Filename field.
        /// </summary>
        public static string Field_Filename
        {
            get { return "Filename"; }
        }

        /// <summary>
        /// Gets the path to the source file
        /// </summary>
        public static string Field_SourceFilePath
        {
            // Declared right after Filename in CreateTable, while the insert and update writers
            // add it after PlatformFilePath; the writers pair values with names, so the order in
            // which they add columns does not have to match the declared column order.
            get { return "SourceFilePath"; }
        }

        /// <summary>
        /// Gets the PlatformFilePath field.
        /// </summary>
        public static string Field_PlatformFilePath
        {
            get { return "PlatformFilePath"; }
        }

        /// <summary>
        /// Gets the Platform path to the VSS backup path.
        /// </summary>
        public static string Field_VssFilePath
        {
            // Holds the path written from file.VssFilePath; it is a Text column like the other
            // paths and is read back as a string.
            get { return "VssFilePath"; }
        }

        /// <summary>
        /// Gets the DirectoryIdentifier field.
        /// </summary>
        public static string Field_DirectoryIdentifier
        {
            get { return "DirectoryIdentifier"; }
        }

        /// <summary>
        /// Gets the OperationTimestamp field.
        /// </summary>
        public static string Field_OperationTimestamp
        {
            // Used together with ID to pick the row in BuildUpdateCommand and BuildDeleteCommand,
            // and always used as the ORDER BY column in ConstructQueryCommand; the column is
            // declared as Text, so comparisons and ordering act on whatever form the provider
            // stores for a DateTime.
            get { return "OperationTimestamp"; }
        }

        /// <summary>
        /// Gets the VersionTimestamp field.
        /// </summary>
        public static string Field_VersionTimestamp
        {
            // One of the two columns ConstructQueryCommand can filter on, chosen through
            // ConvertTimestampTypeToFieldName; unlike OperationTimestamp it is overwritten by
            // updates and is not part of the row match.
            get { return "VersionTimestamp"; }
        }

        /// <summary>
        /// Gets the PreviousTimestamp field.
        /// </summary>
        public static string Field_PreviousTimestamp
        {
            // The only timestamp that Map reads as a nullable DateTime; the other two are read as
            // plain DateTime.
            get { return "PreviousTimestamp"; }
        }

        /// <summary>
        /// Gets the Updated field.
        /// </summary>
        public static string Field_Updated
        {
            // Declared as an Integer column and read back by Map as bool, as are Maintained,
            // Modified, Excluded and AutoRecoverFile.
            get { return "Updated"; }
        }

        /// <summary>
        /// Gets the Maintained field.
        /// </summary>
        public static string Field_Maintained
        {
            // ConstructQueryCommand always adds an equality test on this column against its
            // maintained argument, so one query returns either the maintained rows or the rest,
            // never both.
            get { return "Maintained"; }
        }

        /// <summary>
        /// Gets the Modified field.
        /// </summary>
        public static string Field_Modified
        {
            get { return "Modified"; }
        }

        /// <summary>
        /// Gets the Excluded field.
        /// </summary>
        public static string Field_Excluded
        {
            // Stored from file.Excluded in an Integer column and parsed back to bool by Map.
            get { return "Excluded"; }
        }

        /// <summary>
        /// Gets the OriginalSize field.
        /// </summary>
        public static string Field_OriginalSize
        {
            // The four size columns and OriginalDiskCapacity are Integer columns that Map reads as
            // long.
            get { return "OriginalSize"; }
        }

        /// <summary>
        /// Gets the DeltaSize field.
        /// </summary>
        public static string Field_DeltaSize
        {
            get { return "DeltaSize"; }
        }

        /// <summary>
        /// Gets the FinalSize field.
        /// </summary>
        public static string Field_FinalSize
        {
            get { return "FinalSize"; }
        }

        /// <summary>
        /// Gets the TransmittedSize field.
        /// </summary>
        public static string Field_TransmittedSize
        {
            get { return "TransmittedSize"; }
        }

        /// <summary>
        /// Gets the ErrorNumber field.
        /// </summary>
        public static string Field_ErrorNumber
        {
            get { return "ErrorNumber"; }
        }

        /// <summary>
        /// Gets the ErrorMessage field.
        /// </summary>
        public static string Field_ErrorMessage
        {
            get { return "ErrorMessage"; }
        }

        /// <summary>
        /// Gets the Treatment field.
        /// </summary>
        public static string Field_Treatment
        {
            // Treatment, CbtStatus and FullBackupReason are Integer columns read by Map as enum
            // types; they are the only reads that pass true as the third argument to
            // ParseDataRowMember.
            get { return "Treatment"; }
        }

        /// <summary>
        /// Gets the Sequence number field.
        /// </summary>
        public static string Field_SequenceNumber
        {
            // Integer column that Map reads back as int.
            get { return "SequenceNumber"; }
        }

        /// <summary>
        /// Gets the CBT status field.
        /// </summary>
        public static string Field_CbtStatus
        {
            get { return "CbtStatus"; }
        }

        /// <summary>
        /// Gets the full backup reason field
        /// </summary>
        public static string Field_FullBackupReason
        {
            get { return "FullBackupReason"; }
        }

        /// <summary>
        /// Gets the Change id
        /// </summary>
        public static string Field_ChangeId
        {
            // ChangeId and PreviousChangeId are Text columns, written from and read back into
            // strings.
            get { return "ChangeId"; }
        }

        /// <summary>
        /// Gets the previous change id
        /// </summary>
        public static string Field_PreviousChangeId
        {
            get { return "PreviousChangeId"; }
        }

        /// <summary>
        /// Gets the Key
        /// </summary>
        public static string Field_Key
        {
            // Text column written from file.Key and read back as a string.
            get { return "Key"; }
        }

        /// <summary>
        /// Gets the OriginalDiskCapacity field
        /// </summary>
        public static string Field_OriginalDiskCapacity
        {
            // Integer column filled from file.OriginalDiskCapacity and read back as long.
            get { return "OriginalDiskCapacity"; }
        }

        /// <summary>
        /// Gets the AutoRecoverFile field
        /// </summary>
        public static string Field_AutoRecoverFile
        {
            // Integer column that Map parses to bool.
            get { return "AutoRecoverFile"; }
        }

        /// <summary>
        /// Whether the file was added exclusively
        /// </summary>
        public static string Field_VssExclusiveAdd
        {
            get { return "VssExclusiveAdd"; }
        }

        /// <summary>
        /// Gets the extra field 1
        /// </summary>
        public static string Field_Extra1
        {
            // The generic Extra columns are all declared as Text; the writers put VHDBlockSize in
            // Extra1, VHDSectorSize in Extra2, VHDIdentifier in Extra3, ParentPath in Extra4 and
            // CurrentFileSystemId in Extra5.
            get { return "Extra1"; }
        }

        /// <summary>
        /// Gets the extra field 2
        /// </summary>
        public static string Field_Extra2
        {
            get { return "Extra2"; }
        }

        /// <summary>
        /// Gets the extra field 3
        /// </summary>
        public static string Field_Extra3
        {
            get { return "Extra3"; }
        }

        /// <summary>
        /// Gets the extra field 4
        /// </summary>
        public static string Field_Extra4
        {
            get { return "Extra4"; }
        }

        /// <summary>
        /// Gets the extra field 5
        /// </summary>
        public static string Field_Extra5
        {
            get { return "Extra5"; }
        }

        /// <summary>
        /// Gets the extra field 6
        /// </summary>
        public static string Field_Extra6
        {
            get { return "Extra6"; }
        }

        /// <summary>
        /// Gets the extra field 7
        /// </summary>
        public static string Field_Extra7
        {
            get { return "Extra7"; }
        }

        /// <summary>
        /// Gets the extra field 8
        /// </summary>
        public static string Field_Extra8
        {
            get { return "Extra8"; }
        }

        /// <summary>
        /// Gets the extra field 9
        /// </summary>
        public static string Field_Extra9
        {
            get { return "Extra9"; }
        }

        /// <summary>
        /// Gets the extra field 10
        /// </summary>
        public static string Field_Extra10
        {
            get { return "Extra10"; }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Gets the table name.
        /// </summary>
        public static string TableName
        {
            // The physical table name differs from the class name; every statement built here and
            // the CreateTable call target this name.
            get { return "BackupHistoryFiles"; }
        }

        /// <summary>
        /// Create the table in the provided Database Context.
        /// </summary>
        /// <param name="dbContext">The Database Context.</param>
        public static void CreateTable(IDatabaseContext dbContext)
        {
            // Declares 39 columns. ID is the only primary key, and every column, ID included, is
            // declared with NotNull false. Timestamps and paths are Text, while flags, sizes and
            // enum values are Integer. Because ID alone is the key, two rows with the same ID but
            // different OperationTimestamp values would clash on the key, even though update and
            // delete match on both columns.
            dbContext.CreateTableIfNotExists(TableName, new List<FieldProperty> {
				new FieldProperty() { Name = Field_ID, FieldType = DataType.Text, NotNull = false, PrimaryKey = true },
				new FieldProperty() { Name = Field_Filename, FieldType = DataType.Text, NotNull = false },
                new FieldProperty() { Name = Field_SourceFilePath, FieldType = DataType.Text, NotNull = false },
				new FieldProperty() { Name = Field_PlatformFilePath, FieldType = DataType.Text, NotNull = false },
				new FieldProperty() { Name = Field_DirectoryIdentifier, FieldType = DataType.Text, NotNull = false },
				new FieldProperty() { Name = Field_OperationTimestamp, FieldType = DataType.Text, NotNull = false },
				new FieldProperty() { Name = Field_VersionTimestamp, FieldType = DataType.Text, NotNull = false },
				new FieldProperty() { Name = Field_PreviousTimestamp, FieldType = DataType.Text, NotNull = false },
				new FieldProperty() { Name = Field_Updated, FieldType = DataType.Integer, NotNull = false },
				new FieldProperty() { Name = Field_Maintained, FieldType = DataType.Integer, NotNull = false },
				new FieldProperty() { Name = Field_Modified, FieldType = DataType.Integer, NotNull = false },
                new FieldProperty() { Name = Field_OriginalSize, FieldType = DataType.Integer, NotNull = false },
                new FieldProperty() { Name = Field_DeltaSize, FieldType = DataType.Integer, NotNull = false },
				new FieldProperty() { Name = Field_FinalSize, FieldType = DataType.Integer, NotNull = false },
				new FieldProperty() { Name = Field_TransmittedSize, FieldType = DataType.Integer, NotNull = false },
				new FieldProperty() { Name = Field_ErrorNumber, FieldType = DataType.Integer, NotNull = false },
				new FieldProperty() { Name = Field_ErrorMessage, FieldType = DataType.Text, NotNull = false },
				new FieldProperty() { Name = Field_Treatment, FieldType = DataType.Integer, NotNull = false },
				new FieldProperty() { Name = Field_SequenceNumber, FieldType = DataType.Integer, NotNull = false },
				new FieldProperty() { Name = Field_CbtStatus, FieldType = DataType.Integer, NotNull = false },
				new FieldProperty() { Name = Field_FullBackupReason, FieldType = DataType.Integer, NotNull = false },
                new FieldProperty() { Name = Field_VssFilePath, FieldType = DataType.Text, NotNull = false },
                new FieldProperty() { Name = Field_Excluded, FieldType = DataType.Integer, NotNull = false },
                new FieldProperty() { Name = Field_ChangeId, FieldType = DataType.Text, NotNull = false },
                new FieldProperty() { Name = Field_PreviousChangeId, FieldType = DataType.Text, NotNull = false },
                new FieldProperty() { Name = Field_Key, FieldType = DataType.Text, NotNull = false },
                new FieldProperty() { Name = Field_OriginalDiskCapacity, FieldType = DataType.Integer, NotNull = false },
                new FieldProperty() { Name = Field_AutoRecoverFile, FieldType = DataType.Integer, NotNull = false },
                new FieldProperty() { Name = Field_VssExclusiveAdd, FieldType = DataType.Integer, NotNull = false },
                new FieldProperty() { Name = Field_Extra1, FieldType = DataType.Text, NotNull = false },
                new FieldProperty() { Name = Field_Extra2, FieldType = DataType.Text, NotNull = false },
                new FieldProperty() { Name = Field_Extra3, FieldType = DataType.Text, NotNull = false },
                new FieldProperty() { Name = Field_Extra4, FieldType = DataType.Text, NotNull = false },
                new FieldProperty() { Name = Field_Extra5, FieldType = DataType.Text, NotNull = false },
                new FieldProperty() { Name = Field_Extra6, FieldType = DataType.Text, NotNull = false },
                new FieldProperty() { Name = Field_Extra7, FieldType = DataType.Text, NotNull = false },
                new FieldProperty() { Name = Field_Extra8, FieldType = DataType.Text, NotNull = false },
                new FieldProperty() { Name = Field_Extra9, FieldType = DataType.Text, NotNull = false },
                new FieldProperty() { Name = Field_Extra10, FieldType = DataType.Text, NotNull = false }
			});
        }

        /// <summary>
        /// The body is empty, so a call has no effect on the context or the database it is given.
        /// </summary>
        public static void CreateLookupTables(IDatabaseContext dbContext, IDatabase database) { }

        /// <summary>
        /// Build the query command to get all backup files 
        /// </summary>
        /// <param name="databaseProvider">The database teader</param>
        /// <param name="timestamp">The timestamp</param>
        /// <param name="dateComparisonOperator">The temporal comparison operator to use for the query</param>
        /// <param name="timestampType">The timestamp type to query</param>
        /// <param name="maintained">Whether to return maintained or others only</param>
        /// <returns>The query statement</returns>
        public static string ConstructQueryCommand(IDatabase databaseProvider, DateTime timestamp, Comparison dateComparisonOperator, TimestampType timestampType, bool maintained = false)
        {
            // The builder calls follow a fixed sequence: choose the columns and table, add the
            // filters, add the ordering, then build the text.
            IQueryBuilder queryBuilder = databaseProvider.GetQueryBuilder();
            queryBuilder.SelectAllColumns();
            queryBuilder.SelectFromTable(TableName);
            // The filter column comes from ConvertTimestampTypeToFieldName, which throws for any
            // type other than the two mapped ones, so an unsupported type fails before any query
            // text exists; for example, VersionTimestamp with a timestamp T yields the condition
            // VersionTimestamp compared to T by dateComparisonOperator.
            queryBuilder.AddWhere(
                ConvertTimestampTypeToFieldName(timestampType),
                dateComparisonOperator,
                timestamp
                );

            // Because maintained defaults to false, a caller that omits it only gets rows whose
            // Maintained flag is false.
            queryBuilder.AddWhere(Field_Maintained, Comparison.Equals, maintained);

            // Rows are ordered by OperationTimestamp even when the filter was on VersionTimestamp,
            // so a version-based query still comes back in operation order.
            queryBuilder.AddOrderBy(Field_OperationTimestamp);

            return queryBuilder.BuildQuery();
        }

        /// <summary>
        /// Translates the TimestampType enum to the column that ConstructQueryCommand filters on;
        /// OperationTimestamp and VersionTimestamp are the only mapped values.
        /// </summary>
        public static string ConvertTimestampTypeToFieldName(TimestampType timestampType)
        {
            switch (timestampType)
            {
                case TimestampType.OperationTimestamp:
                    return Field_OperationTimestamp;
                case TimestampType.VersionTimestamp:
                    return Field_VersionTimestamp;
                default:
                    // A plain Exception is thrown rather than a more specific type, so callers
                    // that want to handle this case must catch Exception.
                    throw new Exception("There is no mapping in the database for the given timestamp type");
            }
        }

        /// <summary>
        /// Writes ID and OperationTimestamp along with the record's data, and these two are the
        /// values that update and delete later match on. Any value changed on file before an update
        /// must keep those two the same, or the update will not find the inserted row.
        /// </summary>
        public static string BuildInsertCommand(IDatabase databaseProvider, BackupFile file)
        {
            IQueryBuilder queryBuilder = databaseProvider.GetQueryBuilder();
            // The statement kind is set before the table is named; SelectFromTable names the
            // target table for insert, update and delete here, not only for selects.
            queryBuilder.QueryType = QueryType.Insert;
            queryBuilder.SelectFromTable(TableName);

            queryBuilder.Inserts.Add(Field_ID, file.ID);
            queryBuilder.Inserts.Add(Field_Filename, file.BackupFileName);
            queryBuilder.Inserts.Add(Field_PlatformFilePath, file.PlatformFilePath);
            queryBuilder.Inserts.Add(Field_SourceFilePath, file.SourceFilePath);
            queryBuilder.Inserts.Add(Field_DirectoryIdentifier, file.DirectoryIdentifier);
            queryBuilder.Inserts.Add(Field_OperationTimestamp, file.OperationTimestamp);
            queryBuilder.Inserts.Add(Field_VersionTimestamp, file.VersionTimestamp);
            queryBuilder.Inserts.Add(Field_PreviousTimestamp, file.PreviousTimestamp);
            queryBuilder.Inserts.Add(Field_Updated, file.Updated);
            queryBuilder.Inserts.Add(Field_OriginalSize, file.OriginalSize);
            queryBuilder.Inserts.Add(Field_DeltaSize, file.DeltaSize);
            queryBuilder.Inserts.Add(Field_FinalSize, file.FinalSize);
            queryBuilder.Inserts.Add(Field_TransmittedSize, file.TransmittedSize);
            queryBuilder.Inserts.Add(Field_Maintained, file.Maintained);
            queryBuilder.Inserts.Add(Field_Modified, file.Modified);
            queryBuilder.Inserts.Add(Field_Treatment, file.Treatment);
            queryBuilder.Inserts.Add(Field_SequenceNumber, file.SequenceNumber);
            queryBuilder.Inserts.Add(Field_CbtStatus, file.CbtStatus);
            queryBuilder.Inserts.Add(Field_FullBackupReason, file.FullBackupReason);
            queryBuilder.Inserts.Add(Field_VssFilePath, file.VssFilePath);
            queryBuilder.Inserts.Add(Field_Excluded, file.Excluded);
            queryBuilder.Inserts.Add(Field_ChangeId, file.ChangeId);
            queryBuilder.Inserts.Add(Field_PreviousChangeId, file.PreviousChangeId);
            queryBuilder.Inserts.Add(Field_Key, file.Key);
            queryBuilder.Inserts.Add(Field_OriginalDiskCapacity, file.OriginalDiskCapacity);
            queryBuilder.Inserts.Add(Field_AutoRecoverFile, file.AutoRecoverFile);

            // --------------------- EXTRAS ------------
            queryBuilder.Inserts.Add(Field_Extra1, file.VHDBlockSize);
            // The VHD block and sector sizes are written into Text columns, and Map parses them
            // back as int.
            queryBuilder.Inserts.Add(Field_Extra2, file.VHDSectorSize);
            queryBuilder.Inserts.Add(Field_Extra3, file.VHDIdentifier);
            queryBuilder.Inserts.Add(Field_Extra4, file.ParentPath);
            // CurrentFileSystemId goes into Extra5, which is the last Extra column these writers
            // fill.
            queryBuilder.Inserts.Add(Field_Extra5, file.CurrentFileSystemId);

            return queryBuilder.BuildQuery();
        }

        /// <summary>
        /// Sets the same data columns as BuildInsertCommand except ID and OperationTimestamp, which
        /// are used only in the WHERE clause, so an update cannot change either of them; if file
        /// carries a different ID or timestamp than the stored row, the statement matches a
        /// different row or none.
        /// </summary>
        public static string BuildUpdateCommand(IDatabase databaseProvider, BackupFile file)
        {
            IQueryBuilder queryBuilder = databaseProvider.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Update;
            queryBuilder.SelectFromTable(TableName);

            queryBuilder.Updates.Add(Field_Filename, file.BackupFileName);
            queryBuilder.Updates.Add(Field_PlatformFilePath, file.PlatformFilePath);
            queryBuilder.Updates.Add(Field_SourceFilePath, file.SourceFilePath);
            queryBuilder.Updates.Add(Field_DirectoryIdentifier, file.DirectoryIdentifier);
            queryBuilder.Updates.Add(Field_VersionTimestamp, file.VersionTimestamp);
            queryBuilder.Updates.Add(Field_PreviousTimestamp, file.PreviousTimestamp);
            queryBuilder.Updates.Add(Field_Updated, file.Updated);
            queryBuilder.Updates.Add(Field_OriginalSize, file.OriginalSize);
            queryBuilder.Updates.Add(Field_DeltaSize, file.DeltaSize);
            queryBuilder.Updates.Add(Field_FinalSize, file.FinalSize);
            queryBuilder.Updates.Add(Field_TransmittedSize, file.TransmittedSize);
            queryBuilder.Updates.Add(Field_Maintained, file.Maintained);
            queryBuilder.Updates.Add(Field_Modified, file.Modified);
            queryBuilder.Updates.Add(Field_Treatment, file.Treatment);
            queryBuilder.Updates.Add(Field_SequenceNumber, file.SequenceNumber);
            queryBuilder.Updates.Add(Field_CbtStatus, file.CbtStatus);
            queryBuilder.Updates.Add(Field_FullBackupReason, file.FullBackupReason);
            queryBuilder.Updates.Add(Field_VssFilePath, file.VssFilePath);
            queryBuilder.Updates.Add(Field_Excluded, file.Excluded);
            queryBuilder.Updates.Add(Field_ChangeId, file.ChangeId);
            queryBuilder.Updates.Add(Field_PreviousChangeId, file.PreviousChangeId);
            queryBuilder.Updates.Add(Field_Key, file.Key);
            queryBuilder.Updates.Add(Field_OriginalDiskCapacity, file.OriginalDiskCapacity);
            queryBuilder.Updates.Add(Field_AutoRecoverFile, file.AutoRecoverFile);
            queryBuilder.Updates.Add(Field_Extra1, file.VHDBlockSize);
            queryBuilder.Updates.Add(Field_Extra2, file.VHDSectorSize);
            queryBuilder.Updates.Add(Field_Extra3, file.VHDIdentifier);
            queryBuilder.Updates.Add(Field_Extra4, file.ParentPath);
            queryBuilder.Updates.Add(Field_Extra5, file.CurrentFileSystemId);

            // The target row is found by the ID and OperationTimestamp held on file at the time of
            // the call.
            queryBuilder.AddWhere(Field_ID, Comparison.Equals, file.ID);
            queryBuilder.AddWhere(Field_OperationTimestamp, Comparison.Equals, file.OperationTimestamp);

            return queryBuilder.BuildQuery();
        }

        /// <summary>
        /// With no file, no condition is added, so the statement carries no filter and applies to
        /// the whole table; with a file, it is limited to the row matching that file's ID and
        /// OperationTimestamp.
        /// </summary>
        public static string BuildDeleteCommand(IDatabase databaseProvider, BackupFile file = null)
        {
            IQueryBuilder queryBuilder = databaseProvider.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Delete;
            queryBuilder.SelectFromTable(TableName);

            // Conditions are only added when a file is given, and then they match the same key
            // pair that BuildUpdateCommand uses.
            if (file != null)
            {
                queryBuilder.AddWhere(Field_ID, Comparison.Equals, file.ID);
                queryBuilder.AddWhere(Field_OperationTimestamp, Comparison.Equals, file.OperationTimestamp);
            }

            return queryBuilder.BuildQuery();
        }

        /// <summary>
        /// Rebuilds a BackupFile by reading each column by name through ParseDataRowMember, so the
        /// record must come from a query that returns these columns, such as the select-all built
        /// by ConstructQueryCommand.
        /// </summary>
        public static BackupFile Map(IDatabase databaseProvider, DataRow record)
        {
            // The target types mirror the writers. Text timestamps become DateTime, with
            // PreviousTimestamp as nullable DateTime. Integer flags become bool, sizes become
            // long, and enum columns become their enum types. Extra1 and Extra2 are read as int,
            // and Extra3 through Extra5 are read as strings.
            return new BackupFile
            {
                ID = databaseProvider.ParseDataRowMember<string>(record, Field_ID),
                BackupFileName = databaseProvider.ParseDataRowMember<string>(record, Field_Filename),
                PlatformFilePath = databaseProvider.ParseDataRowMember<string>(record, Field_PlatformFilePath),
                SourceFilePath = databaseProvider.ParseDataRowMember<string>(record, Field_SourceFilePath),
                DirectoryIdentifier = databaseProvider.ParseDataRowMember<string>(record, Field_DirectoryIdentifier),
                OperationTimestamp = databaseProvider.ParseDataRowMember<DateTime>(record, Field_OperationTimestamp),
                VersionTimestamp = databaseProvider.ParseDataRowMember<DateTime>(record, Field_VersionTimestamp),
                PreviousTimestamp = databaseProvider.ParseDataRowMember<DateTime?>(record, Field_PreviousTimestamp),
                Updated = databaseProvider.ParseDataRowMember<bool>(record, Field_Updated),
                OriginalSize = databaseProvider.ParseDataRowMember<long>(record, Field_OriginalSize),
                DeltaSize = databaseProvider.ParseDataRowMember<long>(record, Field_DeltaSize),
                FinalSize = databaseProvider.ParseDataRowMember<long>(record, Field_FinalSize),
                TransmittedSize = databaseProvider.ParseDataRowMember<long>(record, Field_TransmittedSize),
                Maintained = databaseProvider.ParseDataRowMember<bool>(record, Field_Maintained),
                Modified = databaseProvider.ParseDataRowMember<bool>(record, Field_Modified),
                Treatment = databaseProvider.ParseDataRowMember<TreatmentType>(record, Field_Treatment, true),
                SequenceNumber = databaseProvider.ParseDataRowMember<int>(record, Field_SequenceNumber),
                CbtStatus = databaseProvider.ParseDataRowMember<BackupCbtStatus>(record, Field_CbtStatus, true),
                FullBackupReason = databaseProvider.ParseDataRowMember<FullBackupReason>(record, Field_FullBackupReason, true),
                VssFilePath = databaseProvider.ParseDataRowMember<string>(record, Field_VssFilePath),
                Excluded = databaseProvider.ParseDataRowMember<bool>(record, Field_Excluded),
                ChangeId = databaseProvider.ParseDataRowMember<string>(record, Field_ChangeId),
                PreviousChangeId = databaseProvider.ParseDataRowMember<string>(record, Field_PreviousChangeId),
                Key = databaseProvider.ParseDataRowMember<string>(record, Field_Key),
                OriginalDiskCapacity = databaseProvider.ParseDataRowMember<long>(record, Field_OriginalDiskCapacity),
                AutoRecoverFile = databaseProvider.ParseDataRowMember<bool>(record, Field_AutoRecoverFile),
                VHDBlockSize = databaseProvider.ParseDataRowMember<int>(record, Field_Extra1),
                VHDSectorSize = databaseProvider.ParseDataRowMember<int>(record, Field_Extra2),
                VHDIdentifier = databaseProvider.ParseDataRowMember<string>(record, Field_Extra3),
                ParentPath = databaseProvider.ParseDataRowMember<string>(record, Field_Extra4),
                CurrentFileSystemId = databaseProvider.ParseDataRowMember<string>(record, Field_Extra5)
            };
        }
        #endregion
    }
}
