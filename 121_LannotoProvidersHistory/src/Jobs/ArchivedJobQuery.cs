/*
 * Reads archived job rows from a database one page at a time, keyed by row id, and remembers the
 * lowest and highest row ids returned so far. Callers can then keep walking back to older rows or
 * fetch rows added since the last call. GetNext opens a read-only context and runs the SQL that
 * BuildQuery produces from the two cursors, the From and To times, the query parameters and the
 * page size. It maps each row with Map.ArchivedJob and widens the cursor range. Property changes
 * made between calls affect later pages but do not reset the cursors.
 */
using System;
using System.Linq;
using System.Data;
using System.Globalization;
using System.Collections.Generic;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Database;
using Lannoto.Base.Utilities.String;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Providers.History.Jobs.Helpers;
using Lannoto.Contracts.Data.Database.Enums;
using Lannoto.Contracts.Data.Database.Clauses;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using DBSchema = Lannoto.Providers.History.Jobs.Helpers.Schema.ArchivedJob;

namespace Lannoto.Providers.History.Jobs
{
    /// <summary>
    /// Each instance carries its cursor state from call to call, so a new instance starts again
    /// from the newest rows.
    /// </summary>
    public class ArchivedJobQuery
    {
        #region Fields

        /// <summary>
        /// Lowest row id returned so far; a request for older items asks only for rows below it.
        /// </summary>
        long? oldestRowIdQueried;
        /// <summary>
        /// Highest row id returned so far; a request for newer items asks only for rows above it.
        /// </summary>
        long? newestRowIdQueried;

        readonly IDatabase databaseProvider;
        readonly ConnectionStringDetails connectionStringDetails;

        #endregion
        #region Properties

        public DateTime? From { get; set; }
        public DateTime? To { get; set; }
        public ArchivedJobQueryParameters ArchivedJobQueryParameters { get; set; }

        #endregion

        #region Constructor

        public ArchivedJobQuery(
            IDatabase databaseProvider,
            ConnectionStringDetails connectionStringDetails,
            DateTime? from = null,
            DateTime? to = null,
            ArchivedJobQueryParameters archivedJobQueryParameters = null)
        {
            if (databaseProvider == null)
            {
                throw new ArgumentNullException(nameof(databaseProvider));
            }
            if (connectionStringDetails == null)
            {
                throw new ArgumentNullException(nameof(connectionStringDetails));
            }

            this.databaseProvider = databaseProvider;
            this.connectionStringDetails = connectionStringDetails;

            // These sentinels mean nothing has been seen yet. With int.MaxValue as the oldest
            // bound, the first older-items page starts at the newest rows, and GetNext checks
            // int.MinValue to detect that no rows have been read.
            this.oldestRowIdQueried = int.MaxValue;
            this.newestRowIdQueried = int.MinValue;

            this.From = from;
            this.To = to;

            // If this is null the property stays null, and BuildQuery then adds no parameter-based
            // filters.
            if (archivedJobQueryParameters != null)
            {
                this.ArchivedJobQueryParameters = archivedJobQueryParameters;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// This  function will returned rows that have a row id less then the oldest processed item.
        /// when the records are ordered by rowid order by descending. This effectively simulates "Paging"
        /// as it will allow backup operation queried 12-24 hours ago to be continually returned to the caller.
        /// reaching maxItems is necessary, but not sufficient to evaluate if the last query return
        /// </summary>
        public List<ArchivedJob> GetNext(out bool moreErrorsAvailable, int maxItems = int.MaxValue, bool getNewerItems = false)
        {
            // A newer-items request made before any row has been seen has no upper boundary to
            // read from, so it falls back to an older-items read that starts at the newest rows.
            if (getNewerItems && newestRowIdQueried == int.MinValue)
            {
                getNewerItems = false;
            }

            List<ArchivedJob> archivedJobList = new List<ArchivedJob>();
            int recordsReturned = 0;

            // The context is read-only and is disposed once this single query and its mapping
            // finish.
            using (var dbContext = databaseProvider.GetContext(connectionStringDetails, readOnly: true))
            {
                DataTable resultDataTable = dbContext.ExecuteQuery(this.BuildQuery(maxItems, getNewerItems));

                // An empty result leaves both cursors unchanged, except that an unset newest
                // cursor becomes 0. A later newer-items call then asks for row ids above 0 instead
                // of being turned back into an older-items read.
                if (resultDataTable.Rows.Count == 0)
                {
                    if (newestRowIdQueried == int.MinValue)
                    {
                        newestRowIdQueried = 0;
                    }

                    moreErrorsAvailable = false;
                    return archivedJobList;
                }

                // Each row widens the cursor range. For example, a first page with maxItems 3 that
                // returns rows 50, 49 and 48 leaves oldest at 48 and newest at 50. The next older
                // page then asks for RowId < 48, and a newer page asks for RowId > 50.
                foreach (DataRow row in resultDataTable.Rows)
                {
                    recordsReturned += 1;

                    long newRowId = databaseProvider.ParseDataRowMember<long>(row, DBSchema.RowId.Name);
                    var archivedJob = Map.ArchivedJob(row, databaseProvider);

                    archivedJobList.Add(archivedJob);

                    if (newRowId > newestRowIdQueried)
                    {
                        newestRowIdQueried = newRowId;
                    }

                    if (newRowId < oldestRowIdQueried)
                    {
                        oldestRowIdQueried = newRowId;
                    }
                }
            }

            // Newer pages are read oldest first; return them newest first like older pages.
            if (getNewerItems)
            {
                archivedJobList.Reverse();
            }

            // If there max items exceed number of items then assume that all max items
            // were query and get more query must be called.
            moreErrorsAvailable = recordsReturned >= maxItems;

            // A full page only suggests that more rows exist. If exactly maxItems matching rows
            // were left, the flag is still true and the next call returns an empty list with the
            // flag false.
            return archivedJobList;
        }

        /// <summary>
        /// Builds the SQL for one page: the columns, the cursor boundary, fixed and optional
        /// filters, the sort direction and the row limit. It reads the cursor fields and the public
        /// properties as they are at the time of the call.
        /// </summary>
        private string BuildQuery(int maxItems = int.MaxValue, bool getNewerItems = false)
        {
            // RowId is selected first because GetNext reads it from every row to move the cursors,
            // separately from the mapped fields.
            List<string> columnList = new List<string> { DBSchema.RowId.Name };

            columnList.AddRange(DBSchema.Fields.Select(field => field.Name));

            IQueryBuilder queryBuilder = databaseProvider.GetQueryBuilder();

            queryBuilder.SelectColumns(columnList.ToArray());
            queryBuilder.SelectFromTable(DBSchema.TableName);

            // Always add a where clause for the Oldest Row
            // RowId is the primary Key in this table and is so essentially an Ordering column
            // Querying by the primary key allows for an optimized search in sqlite without adding more Where Clauses.
            queryBuilder.AddWhere(
                DBSchema.RowId.FullName,
                getNewerItems ? Comparison.GreaterThan : Comparison.LessThan,
                getNewerItems ? newestRowIdQueried : oldestRowIdQueried,
                ComparisonMode.SqliteDefault);

            // Should never happen but this just guards against this query returning dummy records.
            queryBuilder.AddWhere(DBSchema.JobResult.Name, Comparison.NotEquals, 4, ComparisonMode.SqliteDefault);

            // Just apply the From to Where clause
            if (From != null)
            {
                // Both bounds are inclusive and are compared against TimeStarted in UTC.
                // ToUniversalTime treats a DateTime of Unspecified kind as local time.
                queryBuilder.AddWhere(DBSchema.TimeStarted.Name, Comparison.GreaterOrEquals, From.Value.ToUniversalTime());
            }

            // Just apply the To to Where clause
            if (To != null)
            {
                queryBuilder.AddWhere(DBSchema.TimeStarted.Name, Comparison.LessOrEquals, To.Value.ToUniversalTime());
            }

            // Once one kind of location filter is added, the later kinds are skipped. The order of
            // precedence is HostIdentifiers, then HostVmIdentifiers, then ClusterVmIdentifiers,
            // then HostVmLocationIdentifiers.
            bool skipBackupLocationClauses = false;

            #region Parameter Query Building

            if (ArchivedJobQueryParameters != null)
            {
                if (this.ArchivedJobQueryParameters.JobType != null)
                {
                    // The job type is matched on its OperationType alone.
                    WhereClause whereClause = new WhereClause(
                        DBSchema.JobOperationType.Name,
                        Comparison.Equals,
                        this.ArchivedJobQueryParameters.JobType.OperationType,
                        ComparisonMode.SqliteDefault);

                    queryBuilder.AddWhere(whereClause);
                }

                if (ArchivedJobQueryParameters.ResultTypes != null && this.ArchivedJobQueryParameters.ResultTypes.Any())
                {
                    // Result enum values are written as invariant-culture integers and joined with
                    // commas into an In list; for example, types with values 1 and 3 become "1,3".
                    var resultTypes = ArchivedJobQueryParameters
                        .ResultTypes
                        .Select(resultType => ((int)resultType).ToString(CultureInfo.InvariantCulture))
                        .ToList();

                    if (resultTypes.Count > 0)
                    {
                        WhereClause whereClause = new WhereClause(
                            DBSchema.JobResult.Name,
                            Comparison.In,
                            StringUtilities.Join(",", resultTypes));

                        queryBuilder.AddWhere(whereClause);
                    }
                }

                if (ArchivedJobQueryParameters.OnlyServerBackupLocations)
                {
                    // Only rows whose UserId is neither null nor an empty string are kept; both
                    // tests form one clause joined by And.
                    WhereClause whereClause = new WhereClause(
                        DBSchema.UserId.Name,
                        Comparison.NotEquals,
                        null,
                        ComparisonMode.SqliteDefault);

                    whereClause.AddClause(LogicOperator.And, DBSchema.UserId.Name, Comparison.NotEquals, string.Empty);

                    queryBuilder.AddWhere(whereClause);
                }

                // Check for HostIdentifiers
                if (ArchivedJobQueryParameters.HostIdentifiers != null)
                {
                    // Each host id is put in single quotes with embedded quotes doubled, so a'b
                    // becomes 'a''b', and the ids are joined with commas for an In comparison. An
                    // empty but non-null collection still takes this branch and sets the skip
                    // flag.
                    queryBuilder.AddWhere(
                        DBSchema.SourceHostId.Name,
                        Comparison.In,
                        string.Join(",", ArchivedJobQueryParameters
                                            .HostIdentifiers
                                            .Select(x => $"'{x.ToString(CultureInfo.InvariantCulture).Replace("'", "''")}'")
                                            .ToArray()),
                        ComparisonMode.SqliteDefault);

                    skipBackupLocationClauses = true;
                }

                // Check for HostVmIdentifier
                if (ArchivedJobQueryParameters.HostVmIdentifiers != null && !skipBackupLocationClauses)
                {
                    foreach (HostVmIdentifier hostVmIdentifier in ArchivedJobQueryParameters.HostVmIdentifiers)
                    {
                        // Each host and VM pair becomes its own clause joined by Or, with the host
                        // id and the VM system id required to match together.
                        queryBuilder.AddWhere(DBSchema.SourceHostId.Name, Comparison.Equals, hostVmIdentifier.HostId, ComparisonMode.SqliteDefault, LogicOperator.Or)
                            .AddClause(LogicOperator.And, DBSchema.SourceVirtualMachineSystemId.Name, Comparison.Equals, hostVmIdentifier.VirtualMachineSystemId);
                    }

                    skipBackupLocationClauses = true;
                }

                // Check for ClusterVmIdentifier
                if (ArchivedJobQueryParameters.ClusterVmIdentifiers != null && !skipBackupLocationClauses)
                {
                    foreach (ClusterVmIdentifier hostVmIdentifier in ArchivedJobQueryParameters.ClusterVmIdentifiers)
                    {
                        // This works like the host pairs above, except that each pair matches
                        // ClusterId instead of the source host id.
                        queryBuilder.AddWhere(DBSchema.ClusterId.Name, Comparison.Equals, hostVmIdentifier.ClusterId, ComparisonMode.SqliteDefault, LogicOperator.Or)
                            .AddClause(LogicOperator.And, DBSchema.SourceVirtualMachineSystemId.Name, Comparison.Equals, hostVmIdentifier.VirtualMachineSystemId);
                    }

                    skipBackupLocationClauses = true;
                }

                // Check HostVmIdentifier and BackupLocation
                if (ArchivedJobQueryParameters.HostVmLocationIdentifiers != null && !skipBackupLocationClauses)
                {
                    foreach (HostVmBackupLocationIdentifier hostBackupLocationId in ArchivedJobQueryParameters.HostVmLocationIdentifiers)
                    {
                        // Each entry must match host, VM system id and backup location together,
                        // and entries are joined by Or. This branch runs only when none of the
                        // three earlier identifier lists is non-null.
                        WhereClause whereClause = new WhereClause(DBSchema.SourceHostId.Name, Comparison.Equals, hostBackupLocationId.HostId, ComparisonMode.SqliteDefault, LogicOperator.Or);

                        whereClause.AddClause(LogicOperator.And, DBSchema.SourceVirtualMachineSystemId.Name, Comparison.Equals, hostBackupLocationId.VirtualMachineSystemId);
                        whereClause.AddClause(LogicOperator.And, DBSchema.SourceBackupLocationId.Name, Comparison.Equals, hostBackupLocationId.LocationId);

                        queryBuilder.AddWhere(whereClause);
                    }
                }
            }

            #endregion

            // Older pages are sorted newest first and newer pages oldest first, so with the limit
            // each page holds the row ids nearest the boundary already seen.
            queryBuilder.AddOrderBy(DBSchema.RowId.FullName, getNewerItems ? Sorting.Ascending : Sorting.Descending);
            // With the default int.MaxValue the page is effectively unbounded, and GetNext then
            // reports more rows only if that many arrive.
            queryBuilder.LimitRecords = maxItems;

            string query = queryBuilder.BuildQuery(nameof(this.BuildQuery));

            return query;
        }

        #endregion
    }
}
