namespace RenvaNor.Providers.Azure.Helpers
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.Threading.Tasks;

    using Data;

    using Microsoft.Azure.Cosmos.Table;

    using RenvaNor.Contracts.CloudStorage.Data;
    using Lannoto.Contracts.Interfaces.Logging;

    /// <summary>
    /// Contains all interactions with the FilesTable in Azure Table Storage
    /// </summary>
    public static class FilesTable
    {
        /// <summary>
        /// Get the file details for a given container
        /// </summary>
        /// <param name="table">The <see cref="CloudTable"/> containing the file entries</param>
        /// <param name="identifier">The identifier for filtering result </param>
        /// <param name="logProvider">The log provider for logging the information's</param>
        /// <returns>
        /// The <see cref="List{FileDetails}" /> containing the filename and the checksum of the uploaded file
        /// </returns>
        public static List<FileDetails> GetFileChecksums(CloudTable table, string identifier, ILogProvider logProvider)
        {
            // An empty list is returned when the table does not exist, so a missing table reads
            // the same as a partition with no files.
            var files = new List<FileDetails>();
            logProvider.Log(MethodBase.GetCurrentMethod(), "Retrieving files for identifier: " + identifier);
            if (table.Exists(Common.GetTableRequestOptions()))
            {
                // The partition key is the identifier, so the query is scoped to one partition and
                // returns every row in it, whatever the category.
                var filterConditionForPartition = TableQuery.GenerateFilterCondition(
                    "PartitionKey",
                    QueryComparisons.Equal,
                    identifier);

                var queryForFiles = new TableQuery<FileEntity>().Where(filterConditionForPartition);

                // ExecuteQuery pages through continuation tokens itself, so the loop sees every
                // matching row and not just the first segment.
                var retrievedFilesFromTable = table.ExecuteQuery(queryForFiles, Common.GetTableRequestOptions());

                foreach (var fileEntity in retrievedFilesFromTable)
                {
                    logProvider.Log(
                        MethodBase.GetCurrentMethod(),
                        "Adding filename " + fileEntity.RowKey + " with checksum " + fileEntity.Checksum +
                        " for identifier: " + identifier);

                    // The row key is the filename, since entities are built with the filename as
                    // RowKey.
                    files.Add(new FileDetails(fileEntity.RowKey, fileEntity.Checksum));
                }
            }

            return files;
        }

        /// <summary>
        /// Get the backup version timestamps of the virtual machine manifests for a given identifier
        /// </summary>
        /// <param name="table">The <see cref="CloudTable"/> containing the file entries</param>
        /// <param name="identifier">The identifier for filtering result </param>
        /// <param name="logProvider">The log provider for logging the information's</param>
        /// <returns>
        /// The <see cref="List{DateTime}" /> containing the UTC version timestamps of the manifests
        /// </returns>
        public static List<DateTime> GetVirtualMachineBackupVersions(
            this CloudTable table,
            string identifier,
            ILogProvider logProvider)
        {
            var files = new List<DateTime>();

            // A missing table yields an empty list instead of an exception.
            if (table.Exists(Common.GetTableRequestOptions()))
            {
                var filterConditionForPartition = TableQuery.GenerateFilterCondition(
                    "PartitionKey",
                    QueryComparisons.Equal,
                    identifier);
                // Only manifest rows carry a backup version. Config and other categories in the
                // same partition are excluded here.
                var filterConditionForCategory = TableQuery.GenerateFilterConditionForInt(
                    nameof(FileEntity.Category),
                    QueryComparisons.Equal,
                    (int)Categories.MappingDb);
                var filterManifest =
                    TableQuery.CombineFilters(filterConditionForPartition, TableOperators.And, filterConditionForCategory);


                var queryForFiles = new TableQuery<FileEntity>().Where(filterManifest);

                var retrievedFilesFromTable = table.ExecuteQuery(queryForFiles, Common.GetTableRequestOptions());

                foreach (var fileEntity in retrievedFilesFromTable)
                {
                    logProvider.Log(
                        MethodBase.GetCurrentMethod(),
                        "Adding filename " + fileEntity.RowKey + " with checksum " + fileEntity.Checksum +
                        " for identifier: " + identifier);

                    // Manifest rows stored without a version timestamp are skipped, so the list
                    // can be shorter than the number of manifests.
                    if (fileEntity.VersionTimestamp.HasValue)
                    {
                        // The table returns the value without a reliable kind. SetFileChecksum
                        // always stores it as UTC, so it is re-tagged as UTC rather than
                        // converted.
                        files.Add(
                            DateTime.SpecifyKind(fileEntity.VersionTimestamp.Value, DateTimeKind.Utc));
                    }
                }
            }

            return files;
        }

        /// <summary>
        /// Get the file details for a given container and filename
        /// </summary>
        /// <param name="table">The <see cref="CloudTable"/> containing the file entry</param>
        /// <param name="identifier">The identifier</param>
        /// <param name="filename">The filename</param>
        /// <param name="logProvider">The log provider for logging the information's</param>
        /// <returns>
        /// The <see cref="FileDetails" /> containing the filename and the checksum of the uploaded file
        /// </returns>
        public static FileDetails GetFileChecksum(
            CloudTable table,
            string identifier,
            string filename,
            ILogProvider logProvider)
        {
            // This is a point lookup on partition identifier and row filename, and it does not
            // check first that the table exists.
            var retrieveOperation = TableOperation.Retrieve<FileEntity>(identifier, filename);
            var tableRequestOptions = Common.GetTableRequestOptions();
            var result = table.Execute(retrieveOperation, tableRequestOptions);

            // A missing row gives a null Result, which falls through to the exception below rather
            // than returning null.
            if (result.Result is FileEntity fileEntity)
            {
                logProvider.Log(
                    MethodBase.GetCurrentMethod(),
                    $"File identifier: {identifier}, Filename: {filename} found. Checksum: {fileEntity.Checksum}");

                return new FileDetails(fileEntity.RowKey, fileEntity.Checksum);
            }

            throw new Exception(
                string.Format(
                    Resources.Exceptions.TheFileWithIdentifierNotFoundInFilesTable,
                    filename,
                    identifier));
        }

        /// <summary>
        /// Inserts or replaces the checksum for a file in the files table
        /// </summary>
        /// <param name="table">The <see cref="CloudTable"/> containing the file entry</param>
        /// <param name="identifier">The identifier for the entry</param>
        /// <param name="filename">The filename for the entry</param>
        /// <param name="checksum">The checksum to store</param>
        /// <param name="versionTimestamp">The timestamp for the file version</param>
        /// <param name="fileType">The type of the file</param>
        /// <param name="cloudVirtualMachineIdentifier">The <see cref="CloudVirtualMachineIdentifier"/> Information</param>
        /// <param name="logProvider">The log provider for logging the information's</param>
        /// <exception cref="Exception">
        /// Throws an exception if the checksum could not be stored
        /// </exception>
        public static void SetFileChecksum(
            this CloudTable table,
            string identifier,
            string filename,
            string checksum,
            DateTime? versionTimestamp,
            Categories fileType,
            CloudVirtualMachineIdentifier cloudVirtualMachineIdentifier,
            ILogProvider logProvider)
        {
            // InsertOrReplace overwrites the whole row, so any property not set here is cleared on
            // an existing entry.
            var replaceEntity = new FileEntity(identifier, filename)
                                {
                                    Checksum = checksum,
                                    Category = (int)fileType,
                                    CustomerId = cloudVirtualMachineIdentifier.CustomerId,
                                    ClusterId = cloudVirtualMachineIdentifier.ClusterId,
                                    VirtualMachineSystemId = cloudVirtualMachineIdentifier.VirtualMachineSystemId
                                };

            // A null timestamp leaves VersionTimestamp unset, and after replace the row has no
            // version. Such rows are then skipped by GetVirtualMachineBackupVersions.
            if (versionTimestamp.HasValue)
            {
                // The value is converted to UTC before storing. A DateTime of unspecified kind is
                // treated as local time by ToUniversalTime.
                replaceEntity.VersionTimestamp = versionTimestamp.Value.ToUniversalTime();
            }

            var insertOperation = TableOperation.InsertOrReplace(replaceEntity);
            var tableRequestOptions = Common.GetTableRequestOptions();
            var result = table.Execute(insertOperation, tableRequestOptions);

            if (!(result.Result is FileEntity))
            {
                throw new Exception(
                    string.Format(
                        Resources.Exceptions.FileIdentifierWithFilenameCouldNotBeUpdated,
                        identifier,
                        filename));
            }

            logProvider.Log(
                MethodBase.GetCurrentMethod(),
                $"File identifier: {identifier}, Filename: {filename} with checksum: {replaceEntity.Checksum} set");
        }

        /// <summary>
        /// Deletes the checksum for a file in the files table
        /// <remarks>Also deletes its entry in the files table</remarks>
        /// </summary>
        /// <param name="table">The <see cref="CloudTable"/> containing the file entry</param>
        /// <param name="identifier">The identifier of the file to delete</param>
        /// <param name="filename">The filename of the file to delete</param>
        /// <param name="logProvider">The log provider for logging the information's</param>
        public static void DeleteFileChecksum(
            this CloudTable table,
            string identifier,
            string filename,
            ILogProvider logProvider)
        {
            logProvider.Log(
                MethodBase.GetCurrentMethod(),
                "Deleting file identifier: " + identifier + " with filename: " + filename);

            // An ETag of "*" deletes unconditionally, without first reading the row to get its
            // current ETag.
            var replaceEntity = new FileEntity(identifier, filename)
                                {
                                    ETag = "*"
                                };
            var deleteOperation = TableOperation.Delete(replaceEntity);
            // If the row does not exist, the delete throws from the storage client. It is not
            // treated as success.
            table.Execute(deleteOperation, Common.GetTableRequestOptions());

            logProvider.Log(
                MethodBase.GetCurrentMethod(),
                $"File identifier: {identifier}, Filename: {filename} deleted");
        }

        /// <summary>
        /// Delete all file records we have for this container
        /// <remarks>Also deletes its entry in the files table</remarks>
        /// </summary>
        /// <param name="table">The <see cref="CloudTable"/> containing the file entries</param>
        /// <param name="identifier">The identifier of the file to delete</param>
        /// <param name="logProvider">The log provider for logging the information's</param>
        public static void DeleteByIdentifier(this CloudTable table, string identifier, ILogProvider logProvider)
        {
            logProvider.Log(
                MethodBase.GetCurrentMethod(),
                "Deleting file identifier: " + identifier);

            // This deletes every row in the partition, whatever the category.
            var filterConditionForPartition =
                TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, identifier);
            var queryForFiles = new TableQuery<FileEntity>().Where(filterConditionForPartition);

            // Each row is deleted with its own request, up to 32 at once. A failure surfaces as an
            // AggregateException after the loop, and rows already deleted stay deleted.
            Parallel.ForEach(
                table.ExecuteQuery(queryForFiles, Common.GetTableRequestOptions()),
                new ParallelOptions {MaxDegreeOfParallelism = 32},
                fileEntity => { table.Execute(TableOperation.Delete(fileEntity), Common.GetTableRequestOptions()); });
        }

        /// <summary>
        /// Gets the configuration key names based on the identifier and time stamp
        /// </summary>
        /// <param name="table">The <see cref="CloudTable"/> containing the file entry</param>
        /// <param name="identifier">The identifier</param>
        /// <param name="timeStamp">The <see cref="DateTime"/> of the when the backup was taken</param>
        /// <returns>
        /// The row key of the first matching configuration entry, or an empty string if none is found.
        /// </returns>
        public static string GetConfigKeyName(this CloudTable table, string identifier, DateTime timeStamp)
        {
            // The date must match exactly, to the stored precision. A timestamp of a different
            // kind or with truncated ticks will not match.
            if (table.Exists(Common.GetTableRequestOptions()))
            {
                var filterConditionForDate = TableQuery.GenerateFilterConditionForDate(
                    nameof(FileEntity.VersionTimestamp),
                    QueryComparisons.Equal,
                    timeStamp);
                var filterConditionForPartition = TableQuery.GenerateFilterCondition(
                    nameof(FileEntity.PartitionKey),
                    QueryComparisons.Equal,
                    identifier);
                var filterConditionForCategory = TableQuery.GenerateFilterConditionForInt(
                    nameof(FileEntity.Category),
                    QueryComparisons.Equal,
                    (int)Categories.VmConfig);
                var combinedFilter =
                    TableQuery.CombineFilters(
                        TableQuery.CombineFilters(
                            filterConditionForPartition,
                            TableOperators.And,
                            filterConditionForCategory),
                        TableOperators.And,
                        filterConditionForDate);

                var queryForFiles = new TableQuery<FileEntity>().Where(combinedFilter);
                var retrievedFilesFromTable = table.ExecuteQuery(queryForFiles, Common.GetTableRequestOptions());

                // Only the first match is used. If several config rows share the timestamp, which
                // one comes back is decided by the table's row key order.
                foreach (var tableEntity in retrievedFilesFromTable)
                {
                    // Assuming the first item as required
                    return tableEntity.RowKey;
                }
            }

            // An empty string means no match or no table, and callers must check for it.
            return string.Empty;
        }
    }
}
