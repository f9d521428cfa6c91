/*
 * Stores and reads records of jobs in two tables: one row per archived job, plus child rows for
 * its files keyed to that row's ID. All access goes through the injected database abstraction and
 * its query builder. Construction makes sure both tables exist and adds any missing newer columns
 * before any other call can run. A row moves through a result lifecycle: Insert writes it with an
 * unknown result, which GetInProgress later finds. Update and UpsertJobAsSkipped then look the row
 * up by JobId and rewrite it with a final result and with start and end times. Listing and
 * counting skip rows still marked unknown, and each method opens and disposes its own context, so
 * no connection is held between calls.
 */
namespace Lannoto.Providers.History.Cache.Jobs
{
    #region Using

    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;

    using Lannoto.Contracts.Data.Config;
    using Lannoto.Contracts.Data.Controllers;
    using Lannoto.Contracts.Data.Database;
    using Lannoto.Contracts.Data.Database.Clauses;
    using Lannoto.Contracts.Data.Database.Enums;
    using Lannoto.Contracts.Data.Jobs;
    using Lannoto.Contracts.Data.Jobs.OperationParameters;
    using Lannoto.Contracts.Data.Jobs.OperationResults;
    using Lannoto.Contracts.Interfaces.Database;
    using Lannoto.Contracts.Interfaces.HistoryCache;
    using Lannoto.Providers.History.Cache.Jobs.Helpers;

    #endregion

    /// <summary>
    /// Implements the archived-job store over a single database and connection. Instances share no
    /// state besides the two readonly fields, and the schema work in the constructor hits the
    /// database each time one is built.
    /// </summary>
    public class ArchivedJobProvider : IArchivedJobProvider
    {
        /// <summary>
        /// Supplies contexts and fresh query builders; a new builder is taken for every statement
        /// instead of reusing one.
        /// </summary>
        readonly IDatabase database;
        /// <summary>
        /// Passed to every GetContext call, so all reads and writes of this instance go to the same
        /// store.
        /// </summary>
        readonly ConnectionStringDetails connectionStringDetails;

        /// <summary>
        /// Both arguments are required. Schema creation runs before the column upgrade because the
        /// upgrade reads column names from the table that creation guarantees exists.
        /// </summary>
        public ArchivedJobProvider(IDatabase database, ConnectionStringDetails connectionStringDetails)
        {
            // Checked before anything is stored so that the schema calls below never run against a
            // null database.
            if (database == null)
            {
                throw new ArgumentNullException(nameof(database));
            }

            if (connectionStringDetails == null)
            {
                throw new ArgumentNullException(nameof(connectionStringDetails));
            }

            this.database = database;
            this.connectionStringDetails = connectionStringDetails;
            // Creates the two tables if they are absent; this can write to the store during
            // construction.
            this.CreateArchivedJobSchema();
            // Adds columns that an older table may lack; a table just created from the full field
            // list needs none of them.
            this.UpdateArchivedJobSchema();
        }

        /// <summary>
        /// Counts archived rows whose result is known, so jobs still in progress are not included.
        /// </summary>
        public int CountAll()
        {
            var count = 0;
            using (var context = this.database.GetContext(this.connectionStringDetails))
            {
                var qb = this.database.GetQueryBuilder();
                qb.QueryType = QueryType.Select;
                qb.SelectCount();
                qb.SelectFromTable(Schema.ArchivedJob.TableName);
                // Rows still holding the unknown result are Insert's in-progress placeholders and
                // are left out of the count.
                qb.AddWhere(new WhereClause(Schema.ArchivedJob.JobResult.Name, Comparison.NotEqualTo, BaseResult.ResultValueUnknown, ComparisonMode.None, LogicOperator.None, false));

                // The scalar comes back as text; if it does not parse, TryParse leaves count at 0,
                // so a bad or missing value reads as zero jobs.
                int.TryParse(context.ExecuteScalar(qb.BuildQuery()), out count);
            }

            return count;
        }

        /// <summary>
        /// Writes a new in-progress row for a job and one child row per job file, and returns the
        /// new archive ID. The row carries the unknown result, which GetInProgress selects and
        /// Update or UpsertJobAsSkipped later replace.
        /// </summary>
        public string Insert(Job job)
        {
            // A null job is rejected with a coded message before any mapping or database work.
            if (job == null)
            {
                throw new Exception("ALTERR_HISTORYPROVIDER_011");
            }

            var archivedJob = Map.ArchivedJob(job);
            archivedJob.Deleted = false;
            archivedJob.ClusterId = job.ClusterId;

            // The start time defaults to now. For backups a set VersionTime replaces it, so that
            // later updates derive their filters from the same instant.
            var archivedTimeStarted = DateTime.Now;
            if (job.JobType.OperationType == JobOperationType.Backup)
            {
                // For backup jobs the operation parameters are expected to be BackupParameters;
                // the cast assumes it.
                var backupParameters = (BackupParameters)job.OperationParameters;
                // DateTime.MinValue means the version time was never set, so only a real value
                // overrides the current time.
                if (backupParameters.VersionTime > DateTime.MinValue)
                {
                    archivedTimeStarted = backupParameters.VersionTime;
                }
            }

            // Any operation result from the mapping is discarded; the new row starts with only a
            // start time and the unknown result, which marks it as in progress.
            archivedJob.OperationResult = new BaseOperationResult
                                              {
                                                  TimeStarted = archivedTimeStarted,
                                                  JobResult = BaseResult.ResultValueUnknown
                                              };

            // The mapped job must not already carry an ID, since Insert always creates a new row;
            // a job that already has one is rejected here.
            if (!string.IsNullOrEmpty(archivedJob.ID))
            {
                throw new Exception("ALTERR_HISTORYPROVIDER_012");
            }

            // add new guids to the relationship tables
            archivedJob.ID = Guid.NewGuid().ToString();

            // Works out the source and destination locations, hosts, virtual machines and user
            // details that are stored as separate columns next to the job.
            var jobDetails = JobDetailsBuilder.GetJobDetailsFromRetrospective(job);

            // The main row is written before the file rows so that each file row's foreign key
            // names an ID already in the table.
            using (var context = this.database.GetContext(this.connectionStringDetails, useTransaction: false))
            {
                var qb = this.database.GetQueryBuilder();
                qb.QueryType = QueryType.Insert;
                qb.SelectFromTable(Schema.ArchivedJob.TableName);
                qb.Inserts = Map.ArchivedJobValues(
                    job: archivedJob,
                    sourceBackupLocation: jobDetails.SourceBackupLocation,
                    sourceHost: jobDetails.SourceHost,
                    sourceVirtualMachine: jobDetails.SourceVirtualMachine,
                    destinationBackupLocation: jobDetails.DestinationBackupLocation,
                    destinationHost: jobDetails.DestinationHost,
                    destinationVirtualMachine: jobDetails.DestinationVirtualMachine,
                    userId: jobDetails.UserId,
                    userName: jobDetails.UserName,
                    realmId: jobDetails.RealmId);
                context.ExecuteNonQuery(qb.BuildQuery());

                // Each file gets its own fresh GUID as its row ID and points back to the job
                // through the archive ID generated above.
                foreach (var jobFile in archivedJob.JobFiles)
                {
                    var jobIdGuid = Guid.NewGuid().ToString();
                    qb = this.database.GetQueryBuilder();
                    qb.QueryType = QueryType.Insert;
                    qb.SelectFromTable(Schema.ArchivedJobFile.TableName);
                    qb.Inserts = Map.ArchivedJobFileValues(
                        archivedJobFile: jobFile,
                        archivedJobFileId: jobIdGuid,
                        archivedJobFk: archivedJob.ID);
                    context.ExecuteNonQuery(qb.BuildQuery());
                }

                // The job row and all file rows are committed together in one call at the end.
                context.Commit();
            }

            return archivedJob.ID;
        }

        /// <summary>
        /// Finalises a job's archive row: it fills in a final result and both timestamps, formats
        /// the location text, rewrites the row matched by JobId and replaces its file rows. It
        /// returns the ID of the matched row.
        /// </summary>
        public string Update(Job job)
        {
            if (job == null)
            {
                throw new Exception("ALTERR_HISTORYPROVIDER_013");
            }

            // The mapped copy is changed from here on; the incoming job is only read, for its
            // license, backup status and version time.
            var archivedJob = Map.ArchivedJob(job);
            // The freshly generated ID is replaced below by the ID of the existing archive row,
            // which keys the removal and re-adding of file rows.
            archivedJob.ID = Guid.NewGuid().ToString();
            archivedJob.Deleted = false;
            archivedJob.ClusterId = job.ClusterId;

            // Makes sure there is a result object to hold the license and timestamps set below.
            if (archivedJob.OperationResult == null)
            {
                archivedJob.OperationResult = new BaseOperationResult();
            }

            // This reads job.OperationResult directly, so the incoming job is expected to carry a
            // result object even when the mapped copy had none.
            archivedJob.OperationResult.SplaLicense = job.OperationResult.SplaLicense;
            // A missing license key is stored as an empty string instead of null.
            archivedJob.OperationResult.LicenseKey = job.OperationResult.LicenseKey ?? "";

            // No ending result, force success (when data mover finishes)
            if (archivedJob.OperationResult.JobResult == BaseResult.ResultValueUnknown ||
                archivedJob.OperationResult.JobResult == BaseResult.ResultValueSkipped)
            {
                // A row leaving Update with success no longer matches GetInProgress, and it now
                // counts in CountAll and Get.
                archivedJob.OperationResult.JobResult = BaseResult.ResultValueSuccess;
            }

            // The change-block-tracking statuses are copied only for Hyper-V backups that ended
            // with a warning and whose result is a BackupOperationResult; in every other case the
            // mapped values stay.
            if (job.HostType == HostType.HyperV 
                && job.JobType.OperationType == JobOperationType.Backup 
                && job.OperationResult is BackupOperationResult 
                && job.OperationResult.JobResult == BaseResult.ResultValueWarning)
            {
                archivedJob.CbtBackupStatus = ((BackupOperationResult)job.OperationResult).CbtBackupStatus;
                archivedJob.CbtValidationStatus = ((BackupOperationResult)job.OperationResult).CbtValidationStatus;
            }

            // TimeStarted influences the source and destination filters so we must always get 
            // the timestarted from the job to make sure they are generated from the same datetime
            if (job.JobType.OperationType == JobOperationType.Backup && job.OperationParameters != null && job.OperationParameters is BackupParameters)
            {
                // Unlike UpsertJobAsSkipped, this overrides any TimeStarted already set whenever
                // VersionTime holds a real value.
                var backupParameters = (BackupParameters)job.OperationParameters;
                if (backupParameters.VersionTime > DateTime.MinValue)
                {
                    archivedJob.OperationResult.TimeStarted = backupParameters.VersionTime;
                }
            }

            // JobResult should never be in DB without timestarted and timeended, check TimeStarted to be extra safe
            if (!archivedJob.OperationResult.TimeStarted.HasValue)
            {
                // Both timestamps are filled in so a row with a final result always has a start
                // and an end; a missing one becomes the current time.
                archivedJob.OperationResult.TimeStarted = DateTime.Now;
            }

            // JobResult should never be in DB without timestarted and timeended, check TimeEnded to be extra safe
            if (!archivedJob.OperationResult.TimeEnded.HasValue)
            {
                archivedJob.OperationResult.TimeEnded = DateTime.Now;
            }

            var jobDetails = JobDetailsBuilder.GetJobDetailsFromRetrospective(job);

            // Builds readable text for the source location from its concrete type; a location type
            // not covered by a case leaves the text as mapped.
            if (jobDetails.SourceBackupLocation != null)
            {
                // Each case casts to the class that matches LocationType and uses that object's
                // string form.
                switch (jobDetails.SourceBackupLocation.LocationType)
                {
                    case LocationType.Local:
                        var local = (LocalBackupLocation)jobDetails.SourceBackupLocation;
                        // Local locations add the attached host. For example, a location that
                        // prints as D:\Backups attached to host HV01 gives "D:\Backups on HV01",
                        // and the same location with no host gives "D:\Backups".
                        archivedJob.SourceBackupLocationDetails = $"{local}{(local.ConnectedToHost != null ? $" on {local.ConnectedToHost.HostName}" : string.Empty)}";
                        break;
                    case LocationType.Network:
                        var network = (NetworkBackupLocation)jobDetails.SourceBackupLocation;
                        archivedJob.SourceBackupLocationDetails = $"{network}";
                        break;
                    case LocationType.Server:
                        var server = (ServerBackupLocation)jobDetails.SourceBackupLocation;
                        archivedJob.SourceBackupLocationDetails = $"{server}";
                        break;
                    case LocationType.Cloud:
                        var cloud = (CloudBackupLocation)jobDetails.SourceBackupLocation;
                        archivedJob.SourceBackupLocationDetails = $"{cloud}";
                        break;
                    case LocationType.S3:
                        var s3 = (S3BackupLocation)jobDetails.SourceBackupLocation;
                        archivedJob.SourceBackupLocationDetails = $"{s3}";
                        break;
                }
            }

            // Same formatting as for the source, applied to the destination location.
            if (jobDetails.DestinationBackupLocation != null)
            {
                switch (jobDetails.DestinationBackupLocation.LocationType)
                {
                    case LocationType.Local:
                        var local = (LocalBackupLocation)jobDetails.DestinationBackupLocation;
                        archivedJob.DestinationBackupLocationDetails = $"{local}{(local.ConnectedToHost != null ? $" on {local.ConnectedToHost.HostName}" : string.Empty)}";
                        break;
                    case LocationType.Network:
                        var network = (NetworkBackupLocation)jobDetails.DestinationBackupLocation;
                        archivedJob.DestinationBackupLocationDetails = $"{network}";
                        break;
                    case LocationType.Server:
                        var server = (ServerBackupLocation)jobDetails.DestinationBackupLocation;
                        archivedJob.DestinationBackupLocationDetails = $"{server}";
                        break;
                    case LocationType.Cloud:
                        var cloud = (CloudBackupLocation)jobDetails.DestinationBackupLocation;
                        archivedJob.DestinationBackupLocationDetails = $"{cloud}";
                        break;
                    case LocationType.S3:
                        var s3 = (S3BackupLocation)jobDetails.DestinationBackupLocation;
                        archivedJob.DestinationBackupLocationDetails = $"{s3}";
                        break;
                }
            }

            // The lookup, the row update, the file deletion and the file inserts all share this
            // one context and are committed once at the end.
            using (var context = this.database.GetContext(this.connectionStringDetails, useTransaction: false))
            {
                // Finds the existing archive row for this JobId so that its ID can key the file
                // rows.
                var qb = this.database.GetQueryBuilder();
                qb.QueryType = QueryType.Select;
                qb.SelectAllColumns();
                qb.SelectFromTable(Schema.ArchivedJob.TableName);
                qb.AddWhere(
                    name: Schema.ArchivedJob.JobId.Name,
                    comparison: Comparison.EqualTo,
                    value: archivedJob.JobId,
                    comparisonMode: ComparisonMode.UseAnd);
                // When several rows share a JobId, the first row returned supplies the ID.
                var existingRows = context.ExecuteQuery(qb.BuildQuery()).Rows;
                if (existingRows.Count > 0)
                {
                    // If no row has this JobId, the fresh GUID stays as the ID and the UPDATE
                    // below matches no row.
                    archivedJob.ID = Map.ArchivedJob(existingRows[0], this.database).ID;
                }

                qb = this.database.GetQueryBuilder();
                qb.QueryType = QueryType.Update;
                qb.SelectFromTable(Schema.ArchivedJob.TableName);
                // Every mapped column is rewritten, including the location, host, VM and user
                // values worked out above.
                qb.Updates = Map.ArchivedJobValues(
                    job: archivedJob,
                    sourceBackupLocation: jobDetails.SourceBackupLocation,
                    sourceHost: jobDetails.SourceHost,
                    sourceVirtualMachine: jobDetails.SourceVirtualMachine,
                    destinationBackupLocation: jobDetails.DestinationBackupLocation,
                    destinationHost: jobDetails.DestinationHost,
                    destinationVirtualMachine: jobDetails.DestinationVirtualMachine,
                    userId: jobDetails.UserId,
                    userName: jobDetails.UserName,
                    realmId: jobDetails.RealmId);
                // The row is matched by JobId, not by archive ID, so every row with this JobId
                // gets the same values.
                qb.AddWhere(
                    name: Schema.ArchivedJob.JobId.Name,
                    comparison: Comparison.EqualTo,
                    value: archivedJob.JobId,
                    comparisonMode: ComparisonMode.UseAnd);
                context.ExecuteNonQuery(qb.BuildQuery());

                // The old file rows are removed before the new ones are added, so the stored files
                // end up matching the job's current list and not the union of old and new.
                qb = this.database.GetQueryBuilder();
                qb.QueryType = QueryType.Delete;
                qb.SelectFromTable(Schema.ArchivedJobFile.TableName);
                qb.AddWhere(
                    name: Schema.ArchivedJobFile.ArchivedJobFk.Name,
                    comparison: Comparison.EqualTo,
                    value: archivedJob.ID,
                    comparisonMode: ComparisonMode.UseAnd);
                context.ExecuteNonQuery(qb.BuildQuery());

                // Each re-added file gets a new GUID, so file row IDs change on every Update.
                foreach (var jobFile in archivedJob.JobFiles)
                {
                    var jobIdGuid = Guid.NewGuid().ToString();
                    qb = this.database.GetQueryBuilder();
                    qb.QueryType = QueryType.Insert;
                    qb.SelectFromTable(Schema.ArchivedJobFile.TableName);
                    qb.Inserts = Map.ArchivedJobFileValues(
                        archivedJobFile: jobFile,
                        archivedJobFileId: jobIdGuid,
                        archivedJobFk: archivedJob.ID);
                    context.ExecuteNonQuery(qb.BuildQuery());
                }

                // Nothing is committed until all four steps have run.
                context.Commit();
            }

            return archivedJob.ID;
        }

        /// <summary>
        /// Changes only the sub-operation type of one row, matched by archive row ID and not by
        /// JobId; the enum is stored as its integer value.
        /// </summary>
        public void UpdateSubOperationType(string ArchivedJobId, JobSubOperationType subOperationType)
        {
            using (var context = this.database.GetContext(this.connectionStringDetails, useTransaction: false))
            {
                var qb = this.database.GetQueryBuilder();
                qb.QueryType = QueryType.Update;
                qb.SelectFromTable(Schema.ArchivedJob.TableName);
                // The update sets this single column, so all other values on the row stay as they
                // are.
                qb.Updates = new Dictionary<string, object>
                                 {
                                     { Schema.ArchivedJob.JobSubOperationType.Name, (int)subOperationType }
                                 };
                qb.AddWhere(
                    name: Schema.ArchivedJob.ArchivedJobId.Name,
                    comparison: Comparison.EqualTo,
                    value: ArchivedJobId,
                    comparisonMode: ComparisonMode.UseAnd);
                context.ExecuteNonQuery(qb.BuildQuery());

                context.Commit();
            }
        }

        /// <summary>
        /// Records a job with the given result without touching file rows. It inserts a new row
        /// when none exists for the JobId, or otherwise updates the existing row, but only while
        /// that row is still in progress. It returns the ID of the new or existing row.
        /// </summary>
        public string UpsertJobAsSkipped(Job job, BaseResult result)
        {
            // We don't require the files of the job, this is insert job as skipped only.
            if (job == null)
            {
                throw new Exception("ALTERR_HISTORYPROVIDER_014");
            }

            // Unlike Insert, Deleted is not set here, so it keeps whatever value the mapping gave
            // it.
            var archivedJob = Map.ArchivedJob(job);
            archivedJob.ClusterId = job.ClusterId;

            // if job does not have operation result, create a result object so we can add TimeStarted
            if (archivedJob.OperationResult == null)
            {
                // Replication backups get a BackupOperationResult so that the cast below, which
                // sets ReplicationResult, has the right type.
                archivedJob.OperationResult = archivedJob.JobType.OperationType == JobOperationType.Backup && archivedJob.JobType.SubOperationType == JobSubOperationType.Replication
                    ? new BackupOperationResult()
                    : new BaseOperationResult();
            }

            // The supplied result replaces only an unknown or skipped result, so an outcome that
            // is already final in the job is kept.
            if (archivedJob.OperationResult.JobResult == BaseResult.ResultValueUnknown
                || archivedJob.OperationResult.JobResult == BaseResult.ResultValueSkipped)
            {
                archivedJob.OperationResult.JobResult = result;

                // For replication backups the same result is also written to ReplicationResult,
                // keeping the two fields in step.
                if (archivedJob.JobType.OperationType == JobOperationType.Backup && archivedJob.JobType.SubOperationType == JobSubOperationType.Replication)
                {
                    ((BackupOperationResult)archivedJob.OperationResult).ReplicationResult = result;
                }
            }

            // JobResult should never be in DB without timestarted and timeended, check TimeStarted to be extra safe
            if (!archivedJob.OperationResult.TimeStarted.HasValue)
            {
                // Version time is applied only when no start time was present; an existing
                // TimeStarted is never replaced here, which differs from Update.
                archivedJob.OperationResult.TimeStarted = DateTime.Now;

                // TimeStarted influences the source and destination filters so we must always get
                // the timestarted from the job to make sure they are generated from the same datetime
                if (job.JobType.OperationType == JobOperationType.Backup)
                {
                    // For backup jobs the operation parameters are expected to be
                    // BackupParameters; the cast assumes it.
                    var backupParameters = (BackupParameters)job.OperationParameters;
                    if (backupParameters.VersionTime > DateTime.MinValue)
                    {
                        archivedJob.OperationResult.TimeStarted = backupParameters.VersionTime;
                    }
                }
            }

            // JobResult should never be in DB without timestarted and timeended, check TimeEnded to be extra safe
            if (!archivedJob.OperationResult.TimeEnded.HasValue)
            {
                // A missing end time becomes the current time, so the stored row always has both
                // timestamps.
                archivedJob.OperationResult.TimeEnded = DateTime.Now;
            }

            // add new guids to the relationship tables
            archivedJob.ID = Guid.NewGuid().ToString();

            // Location, host, VM and user values are worked out even though no file rows are
            // written.
            var jobDetails = JobDetailsBuilder.GetJobDetailsFromRetrospective(job);

            // The lookup and the write use one context and are committed together.
            using (var context = this.database.GetContext(this.connectionStringDetails, useTransaction: false))
            {
                // check if job entry already exists (replacement replication job)
                var qb = this.database.GetQueryBuilder();
                // The existence check decides between INSERT and UPDATE, and supplies the existing
                // row's ID.
                qb.QueryType = QueryType.Select;
                qb.SelectAllColumns();
                qb.SelectFromTable(Schema.ArchivedJob.TableName);
                qb.AddWhere(
                    name: Schema.ArchivedJob.JobId.Name,
                    comparison: Comparison.EqualTo,
                    value: archivedJob.JobId,
                    comparisonMode: ComparisonMode.UseAnd);
                var existingRows = context.ExecuteQuery(qb.BuildQuery()).Rows;
                // An empty result means no row has this JobId yet, so a new row is inserted under
                // the fresh GUID.
                var insertNeeded = existingRows.Count == 0;
                if (!insertNeeded)
                {
                    // Found rows keep their own ID; the GUID made above is dropped so the caller
                    // gets the stored ID.
                    archivedJob.ID = Map.ArchivedJob(existingRows[0], this.database).ID;
                }

                // create query (insert or update)
                qb = this.database.GetQueryBuilder();
                // Both branches write the same column values; only the statement type and the
                // filter differ.
                if (insertNeeded)
                {
                    // insert
                    qb.QueryType = QueryType.Insert;
                    // The new row is written with the result set above, which is normally final,
                    // so it never shows as in progress.
                    qb.SelectFromTable(Schema.ArchivedJob.TableName);
                    qb.Inserts = Map.ArchivedJobValues(
                        job: archivedJob,
                        sourceBackupLocation: jobDetails.SourceBackupLocation,
                        sourceHost: jobDetails.SourceHost,
                        sourceVirtualMachine: jobDetails.SourceVirtualMachine,
                        destinationBackupLocation: jobDetails.DestinationBackupLocation,
                        destinationHost: jobDetails.DestinationHost,
                        destinationVirtualMachine: jobDetails.DestinationVirtualMachine,
                        userId: jobDetails.UserId,
                        userName: jobDetails.UserName,
                        realmId: jobDetails.RealmId);
                }
                else
                {
                    // update
                    qb.QueryType = QueryType.Update;
                    // The update uses the same mapped values as the insert branch.
                    qb.SelectFromTable(Schema.ArchivedJob.TableName);
                    qb.Updates = Map.ArchivedJobValues(
                        job: archivedJob,
                        sourceBackupLocation: jobDetails.SourceBackupLocation,
                        sourceHost: jobDetails.SourceHost,
                        sourceVirtualMachine: jobDetails.SourceVirtualMachine,
                        destinationBackupLocation: jobDetails.DestinationBackupLocation,
                        destinationHost: jobDetails.DestinationHost,
                        destinationVirtualMachine: jobDetails.DestinationVirtualMachine,
                        userId: jobDetails.UserId,
                        userName: jobDetails.UserName,
                        realmId: jobDetails.RealmId);
                    // Rows are matched on JobId and, through the next clause, on the unknown
                    // result too.
                    qb.AddWhere(
                        name: Schema.ArchivedJob.JobId.Name,
                        comparison: Comparison.EqualTo,
                        value: archivedJob.JobId,
                        comparisonMode: ComparisonMode.UseAnd);
                    // A row that already holds a final result matches nothing, so its stored
                    // outcome is kept, yet the method still returns its ID.
                    qb.AddWhere(
                        name: Schema.ArchivedJob.JobResult.Name,
                        comparison: Comparison.EqualTo,
                        value: (int)BaseResult.ResultValueUnknown,
                        comparisonMode: ComparisonMode.UseAnd);
                }

                // execute job entry (upsert)
                context.ExecuteNonQuery(qb.BuildQuery());
                // The single insert or update is committed before the ID is returned.
                context.Commit();
            }

            return archivedJob.ID;
        }

        /// <summary>
        /// Lists archived jobs with a known result, newest start first, optionally capped at limit
        /// rows; a null limit returns every match.
        /// </summary>
        public List<ArchivedJob> Get(int? limit = null)
        {
            var returnJobs = new List<ArchivedJob>();

            using (var context = this.database.GetContext(this.connectionStringDetails))
            {
                var qb = this.database.GetQueryBuilder();
                qb.QueryType = QueryType.Select;
                qb.SelectAllColumns();
                qb.SelectFromTable(Schema.ArchivedJob.TableName);
                // Rows still holding the unknown result are in progress and are left out, the same
                // filter CountAll uses.
                qb.AddWhere(new WhereClause(Schema.ArchivedJob.JobResult.Name, Comparison.NotEqualTo, BaseResult.ResultValueUnknown, ComparisonMode.None, LogicOperator.None, false));
                // Sorting descending on TimeStarted puts the most recent job first, so a limit of
                // 10 yields the ten latest.
                qb.AddOrderBy(Schema.ArchivedJob.TimeStarted.Name, Sorting.Desc, ComparisonMode.UseAnd);
                // The limit clause is added only when a value is given.
                if (limit != null)
                {
                    qb.LimitClause = new LimitClause(limit.Value);
                }

                var result = context.ExecuteQuery(qb.BuildQuery());

                // Only archive rows are mapped here; file rows are not queried.
                returnJobs.AddRange(result.Rows.Cast<DataRow>().Select(row => Map.ArchivedJob(row, this.database)));
            }

            return returnJobs;
        }

        /// <summary>
        /// Reads one archive row by its archive ID and queries its file rows, returning null when
        /// no row has that ID.
        /// </summary>
        public ArchivedJob Get(string archivedJobId)
        {
            // The builder's query type is not set here; the select columns and table define the
            // query.
            var qb = this.database.GetQueryBuilder();
            qb.SelectAllColumns();
            qb.SelectFromTable(Schema.ArchivedJob.TableName);
            qb.AddWhere(
                name: Schema.ArchivedJob.ArchivedJobId.Name,
                comparison: Comparison.EqualTo,
                value: archivedJobId,
                comparisonMode: ComparisonMode.UseAnd);

            // Both queries run on one context that is disposed when the method returns.
            using (var context = this.database.GetContext(this.connectionStringDetails))
            {
                var dataTable = context.ExecuteQuery(qb.BuildQuery());
                // A missing row returns null before any file query runs.
                if (dataTable.Rows.Count == 0)
                {
                    return null;
                }

                // If more than one row matches, the first row is used.
                var returnJob = Map.ArchivedJob(dataTable.Rows[0], this.database);

                // File rows are looked up by the same archive ID that found the parent row.
                qb = this.database.GetQueryBuilder();
                qb.SelectFromTable(Schema.ArchivedJobFile.TableName);
                qb.SelectAllColumns();
                qb.AddWhere(
                    name: Schema.ArchivedJobFile.ArchivedJobFk.Name,
                    comparison: Comparison.EqualTo,
                    value: archivedJobId,
                    comparisonMode: ComparisonMode.UseAnd);
                // Each file row is mapped through Map.ArchivedJobFile.
                var result = context.ExecuteQuery(qb.BuildQuery());
                foreach (DataRow row in result.Rows)
                {
                    returnJob.JobFiles.ToList().Add(Map.ArchivedJobFile(row, this.database));
                }

                return returnJob;
            }
        }

        /// <summary>
        /// Reads the archive row for a JobId and queries its file rows; it returns null when no row
        /// has that JobId.
        /// </summary>
        public ArchivedJob GetByJobId(string jobId)
        {
            var qb = this.database.GetQueryBuilder();
            qb.SelectAllColumns();
            qb.SelectFromTable(Schema.ArchivedJob.TableName);
            qb.AddWhere(
                name: Schema.ArchivedJob.JobId.Name,
                comparison: Comparison.EqualTo,
                value: jobId,
                comparisonMode: ComparisonMode.UseAnd);
            using (var context = this.database.GetContext(this.connectionStringDetails))
            {
                var dataTable = context.ExecuteQuery(qb.BuildQuery());
                if (dataTable.Rows.Count == 0)
                {
                    return null;
                }

                // When several rows share the JobId, the first row the query returns is used, with
                // no ordering.
                var returnJob = Map.ArchivedJob(dataTable.Rows[0], this.database);

                // The file query uses the mapped row's archive ID, because file rows are keyed by
                // that and not by JobId.
                qb = this.database.GetQueryBuilder();
                qb.SelectFromTable(Schema.ArchivedJobFile.TableName);
                qb.SelectAllColumns();
                qb.AddWhere(
                    name: Schema.ArchivedJobFile.ArchivedJobFk.Name,
                    comparison: Comparison.EqualTo,
                    value: returnJob.ID,
                    comparisonMode: ComparisonMode.UseAnd);
                var result = context.ExecuteQuery(qb.BuildQuery());
                foreach (DataRow row in result.Rows)
                {
                    returnJob.JobFiles.ToList().Add(Map.ArchivedJobFile(row, this.database));
                }

                return returnJob;
            }
        }

        /// <summary>
        /// Like GetByJobId, but ordered by start time ascending, so the earliest-started row for
        /// the JobId is chosen.
        /// </summary>
        public ArchivedJob GetJobResult(string jobId)
        {
            var qb = this.database.GetQueryBuilder();
            qb.SelectAllColumns();
            qb.SelectFromTable(Schema.ArchivedJob.TableName);
            qb.AddWhere(
                name: Schema.ArchivedJob.JobId.Name,
                comparison: Comparison.EqualTo,
                value: jobId,
                comparisonMode: ComparisonMode.UseAnd);

            // With rows started at 10:00 and 11:00 for the same JobId, ascending order puts 10:00
            // first, and that row is returned.
            qb.AddOrderBy(Schema.ArchivedJob.TimeStarted.Name, Sorting.Asc, ComparisonMode.None);
            using (var context = this.database.GetContext(this.connectionStringDetails))
            {
                var dataTable = context.ExecuteQuery(qb.BuildQuery());
                if (dataTable.Rows.Count == 0)
                {
                    return null;
                }

                // Only the first, earliest row is mapped; later rows for the same JobId are
                // ignored.
                var returnJob = Map.ArchivedJob(dataTable.Rows[0], this.database);

                qb = this.database.GetQueryBuilder();
                qb.SelectFromTable(Schema.ArchivedJobFile.TableName);
                qb.SelectAllColumns();
                qb.AddWhere(
                    name: Schema.ArchivedJobFile.ArchivedJobFk.Name,
                    comparison: Comparison.EqualTo,
                    value: returnJob.ID,
                    comparisonMode: ComparisonMode.UseAnd);
                var result = context.ExecuteQuery(qb.BuildQuery());
                foreach (DataRow row in result.Rows)
                {
                    returnJob.JobFiles.ToList().Add(Map.ArchivedJobFile(row, this.database));
                }

                return returnJob;
            }
        }

        /// <summary>
        /// Fetches the archive rows for several JobIds, earliest start first, and runs one file
        /// query per row. It returns null and not an empty list when nothing matches.
        /// </summary>
        public List<ArchivedJob> GetJobResult(List<string> jobIds)
        {
            var qb = this.database.GetQueryBuilder();
            qb.SelectAllColumns();
            qb.SelectFromTable(Schema.ArchivedJob.TableName);
            // The IDs are inlined as a quoted list with every single quote doubled. For example, a
            // and o'x become 'a','o''x', so a quote cannot end the literal.
            qb.AddWhere(
                name: Schema.ArchivedJob.JobId.Name,
                comparison: Comparison.In,
                value: string.Join(",", jobIds.Select(s => "'" + s?.Replace("'", "''") + "'").ToArray()),
                comparisonMode: ComparisonMode.UseAnd);

            // Ascending start time puts the earliest archive first across all requested JobIds,
            // not grouped per JobId.
            qb.AddOrderBy(Schema.ArchivedJob.TimeStarted.Name, Sorting.Asc, ComparisonMode.None);

            var archivedJobs = new List<ArchivedJob>();

            using (var context = this.database.GetContext(this.connectionStringDetails))
            {
                var dataTable = context.ExecuteQuery(qb.BuildQuery());
                // No matching rows gives null, so callers have to handle null as well as a list.
                if (dataTable.Rows.Count == 0)
                {
                    return null;
                }

				// The rows enumerate as objects here, so each one is cast to DataRow before
				// mapping.
				foreach (var row in dataTable.Rows)
				{
					var archivedJob = Map.ArchivedJob((DataRow)row, this.database);

                    // A separate file query runs for each archive row, so n matched rows cost n
                    // plus one queries.
                    qb = this.database.GetQueryBuilder();
                    qb.SelectFromTable(Schema.ArchivedJobFile.TableName);
                    qb.SelectAllColumns();
                    qb.AddWhere(
                        name: Schema.ArchivedJobFile.ArchivedJobFk.Name,
                        comparison: Comparison.EqualTo,
                        value: archivedJob.ID,
                        comparisonMode: ComparisonMode.UseAnd);
                    // The file rows keyed to this archive row's ID are read and each one is
                    // mapped.
                    var result = context.ExecuteQuery(qb.BuildQuery());
                    foreach (DataRow dataRow in result.Rows)
                    {
                        archivedJob.JobFiles.ToList().Add(Map.ArchivedJobFile(dataRow, this.database));
                    }

                    archivedJobs.Add(archivedJob);
                }
            }

            return archivedJobs;
        }

        /// <summary>
        /// Returns every row still holding the unknown result, which covers jobs written by Insert
        /// and not yet finalised.
        /// </summary>
        public List<ArchivedJob> GetInProgress()
        {
            var returnJobs = new List<ArchivedJob>();

            using (var context = this.database.GetContext(this.connectionStringDetails))
            {
                // The internal row ID column is selected ahead of the schema fields, so the
                // mapping receives it along with every declared field.
                var selectedColumns = new List<string> { Schema.ArchivedJob.RowId.Name };
                selectedColumns.AddRange(Schema.ArchivedJob.Fields.Select(field => field.Name));

                var qb = this.database.GetQueryBuilder();
                // An explicit column list is used instead of selecting all columns, unlike the
                // other reads.
                qb.SelectColumns(selectedColumns.ToArray());
                qb.SelectFromTable(Schema.ArchivedJob.TableName);
                // The enum is compared as its integer value, the form in which it is stored.
                qb.AddWhere(Schema.ArchivedJob.JobResult.Name, Comparison.EqualTo, (int)BaseResult.ResultValueUnknown);

                var result = context.ExecuteQuery(qb.BuildQuery());

                returnJobs.AddRange(result.Rows.Cast<DataRow>().Select(row => Map.ArchivedJob(row, this.database)));
            }

            return returnJobs;
        }

        /// <summary>
        /// Makes sure both tables exist and stamps a starting version on a store that has none; it
        /// runs once per construction.
        /// </summary>
        private void CreateArchivedJobSchema()
        {
            using (var context = this.database.GetContext(this.connectionStringDetails, useTransaction: false))
            {
                // A version of 0 is treated as a store with no version recorded yet and is given
                // 5; a store with any other version keeps its value.
                if (context.GetUserVersion() == 0)
                {
                    context.SetUserVersion(5);
                }

                // The archive table is built from the full field list, so new stores already
                // contain the columns that the upgrade step would add.
                context.CreateTableIfNotExists(Schema.ArchivedJob.TableName, Schema.ArchivedJob.Fields);
                // The file table is built from exactly these five columns, including the foreign
                // key to the archive row ID.
                context.CreateTableIfNotExists(
                    Schema.ArchivedJobFile.TableName,
                    new List<FieldProperty>
                    {
                        Schema.ArchivedJobFile.ArchivedJobFileId,
                        Schema.ArchivedJobFile.ArchivedJobFk,
                        Schema.ArchivedJobFile.SourceFilePath,
                        Schema.ArchivedJobFile.DestinationFilePath,
                        Schema.ArchivedJobFile.ActionCode
                    });
                // Version and table changes are committed together.
                context.Commit();
            }
        }

        /// <summary>
        /// Adds five newer columns to an archive table that lacks them, leaving existing rows and
        /// columns as they are.
        /// </summary>
        private void UpdateArchivedJobSchema()
        {
            // Tracks whether any column was added, so a commit happens only when something
            // changed.
            var changesMade = false;
            using (var context = this.database.GetContext(this.connectionStringDetails, useTransaction: false))
            {
                // Existing column names are read once, and each needed column is checked against
                // that list.
                var cols = context.GetColumnNames(Schema.ArchivedJob.TableName).ToList();
                // Names are compared case-insensitively, so a column stored as backuptype still
                // counts as present and is not added twice.
                if (!cols.Any(x => x.Equals(Schema.ArchivedJob.BackupType.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    context.AddColumn(Schema.ArchivedJob.TableName, Schema.ArchivedJob.BackupType.Name, "INTEGER");
                    changesMade = true;
                }

                if (!cols.Any(x => x.Equals(Schema.ArchivedJob.DataVerificationResults.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    context.AddColumn(Schema.ArchivedJob.TableName, Schema.ArchivedJob.DataVerificationResults.Name, "Text");
                    changesMade = true;
                }

                if (!cols.Any(x => x.Equals(Schema.ArchivedJob.ReplicationResult.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    context.AddColumn(Schema.ArchivedJob.TableName, Schema.ArchivedJob.ReplicationResult.Name, "INTEGER");
                    changesMade = true;
                }

                if (!cols.Any(x => x.Equals(Schema.ArchivedJob.ReplicationResponseFlags.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    context.AddColumn(Schema.ArchivedJob.TableName, Schema.ArchivedJob.ReplicationResponseFlags.Name, "INTEGER");
                    changesMade = true;
                }

                if (!cols.Any(x => x.Equals(Schema.ArchivedJob.DestinationBackupLocationPoolId.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    context.AddColumn(Schema.ArchivedJob.TableName, Schema.ArchivedJob.DestinationBackupLocationPoolId.Name, "TEXT");
                    changesMade = true;
                }

                // When every column already exists, nothing is committed.
                if (changesMade)
                {
                    context.Commit();
                }
            }
        }

        /// <summary>
        /// Removes archive rows by archive ID together with their file rows; a null or empty list
        /// returns at once without opening a context.
        /// </summary>
        public void Delete(List<string> archivedJobIds)
        {
            if (archivedJobIds == null || archivedJobIds.Count == 0)
            {
                return;
            }

            // The quoted list is built once and used by both statements, with single quotes
            // doubled: o'x becomes 'o''x'.
            var archivedJobIdsInSql = string.Join(",", archivedJobIds.Select(s => "'" + s?.Replace("'", "''") + "'").ToArray());
            using (var context = this.database.GetContext(this.connectionStringDetails, useTransaction: false))
            {
                // File rows are deleted first, matched on their foreign key to the archive IDs, so
                // none of them is left pointing at a removed archive row.
                var qb = this.database.GetQueryBuilder();
                qb.QueryType = QueryType.Delete;
                qb.SelectFromTable(Schema.ArchivedJobFile.TableName);
                qb.AddWhere(
                    name: Schema.ArchivedJobFile.ArchivedJobFk.FullName,
                    comparison: Comparison.In,
                    value: archivedJobIdsInSql,
                    comparisonMode: ComparisonMode.UseAnd);
                context.ExecuteNonQuery(qb.BuildQuery());

                // Then the archive rows themselves are deleted by their archive IDs.
                qb = this.database.GetQueryBuilder();
                qb.QueryType = QueryType.Delete;
                qb.SelectFromTable(Schema.ArchivedJob.TableName);
                qb.AddWhere(
                    name: Schema.ArchivedJob.ArchivedJobId.FullName,
                    comparison: Comparison.In,
                    value: archivedJobIdsInSql,
                    comparisonMode: ComparisonMode.UseAnd);
                context.ExecuteNonQuery(qb.BuildQuery());
                // One commit covers both deletes.
                context.Commit();
            }
        }

        /// <summary>
        /// Deletes every archive row whose JobId matches; the statement names only the archive
        /// table.
        /// </summary>
        public void DeleteByJobId(string jobId)
        {
            // The query is built before a context is opened, so the context exists only while the
            // delete runs.
            var qb = this.database.GetQueryBuilder();
            qb.QueryType = QueryType.Delete;
            qb.SelectFromTable(Schema.ArchivedJob.TableName);
            qb.AddWhere(
                name: Schema.ArchivedJob.JobId.Name,
                comparison: Comparison.EqualTo,
                value: jobId,
                comparisonMode: ComparisonMode.UseAnd);
            using (var context = this.database.GetContext(this.connectionStringDetails, useTransaction: false))
            {
                context.ExecuteNonQuery(qb.BuildQuery());
                context.Commit();
            }
        }

        /// <summary>
        /// Deletes archive rows for several JobIds with one IN clause; the statement names only the
        /// archive table.
        /// </summary>
        public void DeleteByJobId(List<string> jobIds)
        {
            // Each JobId is inlined as a quoted literal with single quotes doubled, the same form
            // used by Delete and GetJobResult.
            var qb = this.database.GetQueryBuilder();
            qb.QueryType = QueryType.Delete;
            qb.SelectFromTable(Schema.ArchivedJob.TableName);
            qb.AddWhere(
                name: Schema.ArchivedJob.JobId.Name,
                comparison: Comparison.In,
                value: string.Join(",", jobIds.Select(s => "'" + s?.Replace("'", "''") + "'").ToArray()),
                comparisonMode: ComparisonMode.UseAnd);
            using (var context = this.database.GetContext(this.connectionStringDetails, useTransaction: false))
            {
                context.ExecuteNonQuery(qb.BuildQuery());
                context.Commit();
            }
        }
    }
}
