/*
 * Stores job history in an archive table and a child table of job files, and reads it back through
 * the injected query builder and per-call database contexts. Both constructors first create the
 * tables and a summary view if they are absent, then run version-gated and column-presence
 * migrations, so later calls can rely on the current layout. Insert writes a new row whose result
 * is NotStarted. Update, UpsertJobAsSkipped and InsertComplete write a job's final state, keyed by
 * JobId, and then pass the row to OnJobArchiveUpdated, which forwards it to the optional VM and
 * replication summary collaborators. The two Get overloads build filtered, sorted and paged
 * SELECTs and run each one twice, first as a COUNT and then for the page of rows. The queries
 * dictionary holds the cursors opened by BeginQuery and released by EndQuery, and every access to
 * it takes a lock on it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Lannoto.Base.Utilities.String;
using Lannoto.Contracts.Data.Database;
using Lannoto.Contracts.Data.Database.Clauses;
using Lannoto.Contracts.Data.Database.Enums;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.History;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.History;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.ReplicationSummary;
using Lannoto.Providers.History.Jobs.Helpers;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationResults;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationRetrospective;
using ArchivedJob = Lannoto.Contracts.Data.Jobs.ArchivedJob;
using Job = Lannoto.Vmb.SharedContracts.Data.Jobs.Job;
using JobOperationType = Lannoto.Vmb.SharedContracts.Data.Jobs.JobOperationType;
using JobSubOperationType = Lannoto.Vmb.SharedContracts.Data.Jobs.JobSubOperationType;

namespace Lannoto.Providers.History.Jobs
{
    /// <summary>
    /// Implements IArchivedJobProvider on top of a generic IDatabase. Each public method opens its
    /// own context, so an instance holds no open connection between calls. The only mutable state
    /// shared across calls is the token-to-cursor map.
    /// </summary>
    public class ArchivedJobProvider : IArchivedJobProvider
    {
        #region Private Members

        /// <summary>
        /// Supplies both the query builders and the contexts. Methods take a fresh builder per
        /// statement, or reset one builder between a count and a select, and never keep one in a
        /// field.
        /// </summary>
        private readonly IDatabase database;
        /// <summary>
        /// Passed to every GetContext call. The read paths pass true as a second argument; the
        /// write and schema paths omit it.
        /// </summary>
        private readonly ConnectionStringDetails connectionStringDetails;
        /// <summary>
        /// Never null after construction, because a BlankLogProvider is substituted when none is
        /// supplied, so Trace calls need no null check.
        /// </summary>
        private readonly ILogProvider logProvider;
        /// <summary>
        /// Optional. The shorter constructor leaves it null, and OnJobArchiveUpdated checks for
        /// null before calling it.
        /// </summary>
        private readonly IVirtualMachineSummaryProvider summaryProvider;
        /// <summary>
        /// Optional like summaryProvider. It is checked for null and is only notified about
        /// Replication jobs.
        /// </summary>
        private readonly IReplicationSummary replicationSummary;

        /// <summary>
        /// Maps each token returned by BeginQuery to its ArchivedJobQuery cursor. Entries stay
        /// until EndQuery removes them, and every read or write of the map locks on the map itself.
        /// </summary>
        private readonly Dictionary<string, ArchivedJobQuery> queries = new Dictionary<string, ArchivedJobQuery>();

        /// <summary>
        /// Lookup list for the sort columns of the first Get overload. A caller's ColumnMapping
        /// value is parsed as an index into this list, so the order set in InitColumnNames is part
        /// of the contract with those callers.
        /// </summary>
        private List<string> columnNames = new List<string>();

        #endregion Private Members

        #region Constructors

        /// <summary>
        /// Rejects a null database or null connection details with ArgumentNullException. The two
        /// summary collaborators are stored without checks, and null for either one turns off that
        /// notification. Schema creation and migration run inside the constructor, so any database
        /// error surfaces as an exception here.
        /// </summary>
        public ArchivedJobProvider(IDatabase database, ConnectionStringDetails connectionStringDetails, IVirtualMachineSummaryProvider summaryProvider, IReplicationSummary replicationSummary, ILogProvider logProvider = null)
        {
            if (database == null)
            {
                throw new ArgumentNullException("database");
            }

            if (connectionStringDetails == null)
            {
                throw new ArgumentNullException("connectionStringDetails");
            }

            if (logProvider == null)
            {
                logProvider = new BlankLogProvider();
            }

            this.database = database;
            this.connectionStringDetails = connectionStringDetails;
            this.logProvider = logProvider;
            this.summaryProvider = summaryProvider;
            this.replicationSummary = replicationSummary;

            // Create must run before Update. On a database whose user version reads 0, Create sets
            // it to 5, so Update's steps gated on versions up to 4 are skipped for a new file,
            // while its column-presence checks still run.
            CreateArchivedJobSchema();
            UpdateArchivedJobSchema();
            // Runs last because only sorting in Get depends on it, and nothing during schema setup
            // reads it.
            InitColumnNames();
        }

        /// <summary>
        /// Same validation and schema steps as the full constructor, but with no summary
        /// collaborators, so OnJobArchiveUpdated does nothing for instances built this way.
        /// </summary>
        public ArchivedJobProvider(IDatabase database, ConnectionStringDetails connectionStringDetails, ILogProvider logProvider = null)
        {
            if (database == null)
            {
                throw new ArgumentNullException("database");
            }

            if (connectionStringDetails == null)
            {
                throw new ArgumentNullException("connectionStringDetails");
            }

            if (logProvider == null)
            {
                logProvider = new BlankLogProvider();
            }

            this.database = database;
            this.connectionStringDetails = connectionStringDetails;
            this.logProvider = logProvider;

            CreateArchivedJobSchema();
            UpdateArchivedJobSchema();
            InitColumnNames();
        }

        /// <summary>
        /// Fixes the positions used by sorting: index 4 is TimeStarted, 5 is JobOperationType, 6 is
        /// JobResult and 11 is ImmutableExpiryDate, so a ColumnMapping value of "5" sorts by
        /// operation type. RowId, JobId and SourceVmName go in by FullName; the rest go in by Name.
        /// </summary>
        private void InitColumnNames()
        {
            columnNames = new List<string>() { Schema.ArchivedJob.RowId.FullName, Schema.ArchivedJob.JobId.FullName, Schema.ArchivedJob.SourceHostId.Name, Schema.ArchivedJob.SourceVirtualMachineSystemId.Name, Schema.ArchivedJob.TimeStarted.Name, Schema.ArchivedJob.JobOperationType.Name, Schema.ArchivedJob.JobResult.Name,
                Schema.ArchivedJob.SourceHostLabel.Name, Schema.ArchivedJob.SourceVmName.FullName, Schema.ArchivedJob.TotalDuration.Name, Schema.ArchivedJob.OriginalSizeProcessed.Name, Schema.ArchivedJob.ImmutableExpiryDate.Name };
        }

        #endregion Constructors

        #region IArchivedJobProvider

        /// <summary>
        /// Runs after a row has been written. It tells the VM summary provider, with true as the
        /// third argument, and tells the replication summary only when the job's operation type is
        /// Replication. Subclasses may override it to observe archive writes.
        /// </summary>
        protected virtual void OnJobArchiveUpdated(string virtualMachineDbId, ArchivedJob archivedJob)
        {
            if (summaryProvider != null)
            {
                summaryProvider.UpdateLastOperationDetails(virtualMachineDbId, archivedJob, true);
            }

            if (replicationSummary != null && archivedJob.JobType.OperationType == JobOperationType.Replication)
            {
                replicationSummary.UpdateLastOperationDetails(virtualMachineDbId, archivedJob);
            }
        }

        /// <summary>
        /// Counts archive rows through a single COUNT scalar. Rows whose result is NotStarted or
        /// InProgress are filtered out by a NotIn clause on JobResult.
        /// </summary>
        public int CountAll()
        {
            var totalRecordsDisplay = 0;
            using (var dbContext = database.GetContext(connectionStringDetails, true))
            {
                var query = database.GetQueryBuilder();
                query.QueryType = QueryType.Select;
                query.SelectCount();
                query.SelectFromTable(Schema.ArchivedJob.TableName);
                // The two states are cast to int and joined with commas into the value list that
                // the NotIn comparison expects.
                int[] states = new int[] { (int)BaseResult.NotStarted, (int)BaseResult.InProgress };
                query.AddWhere(new WhereClause(Schema.ArchivedJob.JobResult.Name, Comparison.NotIn, string.Join(",", states), ComparisonMode.OrdinalIgnoreCase));
                // Adds a group that pairs a Success result with the ReplicaInstantBoot operation
                // type, and below it a second group that pairs Success with ReplicaFailover. Each
                // inner pair is joined with And; how the groups combine with the first clause is
                // up to the query builder.
                var or = new WhereClause(Schema.ArchivedJob.JobResult.Name, Comparison.Equals, BaseResult.Success, ComparisonMode.OrdinalIgnoreCase);
                or.AddClause(LogicOperator.And, Schema.ArchivedJob.JobOperationType.Name, Comparison.Equals, (int)JobOperationType.ReplicaInstantBoot, ComparisonMode.OrdinalIgnoreCase);
                query.AddWhere(or);

                var andGrp = new WhereClause(Schema.ArchivedJob.JobResult.Name, Comparison.Equals, BaseResult.Success, ComparisonMode.OrdinalIgnoreCase);
                andGrp.AddClause(LogicOperator.And, Schema.ArchivedJob.JobOperationType.Name, Comparison.Equals, (int)JobOperationType.ReplicaFailover, ComparisonMode.OrdinalIgnoreCase);
                query.AddWhere(andGrp);
                // TryParse leaves the count at 0 when the scalar is null or not numeric, so this
                // method returns 0 in that case instead of throwing.
                int.TryParse(dbContext.ExecuteScalar(query.BuildQuery("CountAll")), out totalRecordsDisplay);
            }

            return totalRecordsDisplay;
        }

        /// <summary>
        /// Returns a list of jobs associated with the parameters suplied
        /// </summary>
        /// <param name="parameters">
        /// Parameter object that contains a range of main and supporting parameters that allows the caller to specify
        /// what list is required. The majority of the variables in this object act as filters (e.g all operations of a certain
        /// type). All listed filters combine with the AND operator
        ///
        /// An example of a call with 2 parameters could be
        ///
        /// parameters.OperationType = JobOperationType.Backup
        /// parameters.SelectHosts = new List>string>{"11"}
        ///
        /// This means the method would return all Backups with a host id of "11"
        /// </param>
        /// <returns>A list containing results that are determined based upon the parameters in that parameter object</returns>
        /// <param name="totalRecordsDisplay"></param>
        public IEnumerable<ArchivedJob> Get(ArchivedOperationsQueryParameters parameters, out int totalRecordsDisplay, List<HostType> hostTypeList = null)
        {
            // The result is filled only after the COUNT has run. The out parameter is the number
            // of matching rows before paging, not the number returned.
            var archivedOperations = new List<ArchivedJob>();

            using (var dbContext = database.GetContext(connectionStringDetails, true))
            {
                var query = database.GetQueryBuilder();
                query.QueryType = QueryType.Select;
                query.SelectAllColumns();
                query.SelectFromTable(Schema.ArchivedJob.TableName);
                // Opens a second where level joined with And. The host and null-host groups go
                // into it when operation types are also given, which keeps them grouped apart from
                // the top-level clauses.
                query.AddWhereLevel(2, LogicOperator.And);

                // Excludes NotStarted and InProgress rows, in the same way as CountAll.
                int[] states = new int[] { (int)BaseResult.NotStarted, (int)BaseResult.InProgress };
                query.AddWhere(new WhereClause(Schema.ArchivedJob.JobResult.Name, Comparison.NotIn, string.Join(",", states), ComparisonMode.OrdinalIgnoreCase));

                // Same ReplicaInstantBoot group as in CountAll.
                WhereClause orGrp = new WhereClause(Schema.ArchivedJob.JobResult.Name, Comparison.Equals, BaseResult.Success, ComparisonMode.OrdinalIgnoreCase);
                orGrp.AddClause(LogicOperator.And, Schema.ArchivedJob.JobOperationType.Name, Comparison.Equals, (int)JobOperationType.ReplicaInstantBoot, ComparisonMode.OrdinalIgnoreCase);
                query.AddWhere(orGrp);

                // Unlike CountAll, this group uses NotEquals Failed paired with ReplicaFailover,
                // and it is built with an explicit And operator.
                WhereClause andGrp = new WhereClause(Schema.ArchivedJob.JobResult.Name, Comparison.NotEquals, BaseResult.Failed, ComparisonMode.OrdinalIgnoreCase, LogicOperator.And);
                andGrp.AddClause(LogicOperator.And, Schema.ArchivedJob.JobOperationType.Name, Comparison.Equals, (int)JobOperationType.ReplicaFailover, ComparisonMode.OrdinalIgnoreCase);
                query.AddWhere(andGrp);


                // Optional exclusion by operation type. It is skipped when the list is null or
                // empty, so no empty NotIn list is ever emitted.
                if (parameters.ExcludedOperationTypes != null && parameters.ExcludedOperationTypes.Any())
                {
                    query.AddWhere(Schema.ArchivedJob.JobOperationType.Name, Comparison.NotIn, string.Join(",", parameters.ExcludedOperationTypes), ComparisonMode.OrdinalIgnoreCase, LogicOperator.And);
                }

                // Each flag stays true while its group has not been built. They decide below
                // whether hostGrp and nullGrp are added, since both start as default structs.
                var hostClause = true;
                var nullClause = true;
                WhereClause nullGrp = default(WhereClause);
                WhereClause hostGrp = default(WhereClause);
                // When unspecified-host rows are wanted, the host and VM clauses join with Or, so
                // rows that lack a host can still match alongside the chosen hosts.
                var andOp = parameters.IncludeUnspecifiedHostRecords ? LogicOperator.Or : LogicOperator.And;
                // With IncludeOldRecords the host filter is an exclusion list; otherwise it is an
                // inclusion list. Both lists must be non-null because Count is read without a
                // check.
                if (parameters.IncludeOldRecords)
                {
                    if (parameters.UnSelectedHosts.Count > 0)
                    {
                        hostGrp = new WhereClause(Schema.ArchivedJob.SourceHostId.Name, Comparison.NotEquals, parameters.UnSelectedHosts[0], ComparisonMode.OrdinalIgnoreCase, andOp);
                        hostClause = false;
                    }

                    if (parameters.UnSelectedHosts.Count > 1)
                    {
                        // Chains further exclusions with And. For UnSelectedHosts a, b and c the
                        // group reads SourceHostId != a AND != b AND != c.
                        for (int i = 1; i < parameters.UnSelectedHosts.Count; i++)
                        {
                            hostGrp.AddClause(LogicOperator.And, Schema.ArchivedJob.SourceHostId.Name, Comparison.NotEquals, parameters.UnSelectedHosts[i], ComparisonMode.OrdinalIgnoreCase);
                        }
                    }
                }
                else
                {
                    if (parameters.SSelectedHosts.Count > 0)
                    {
                        hostGrp = new WhereClause(Schema.ArchivedJob.SourceHostId.Name, Comparison.Equals, parameters.SSelectedHosts[0], ComparisonMode.OrdinalIgnoreCase, andOp);
                        hostClause = false;
                    }

                    if (parameters.SSelectedHosts.Count > 1)
                    {
                        // Chains further hosts with Or. For SSelectedHosts a, b and c the group
                        // reads SourceHostId = a OR = b OR = c.
                        for (int i = 1; i < parameters.SSelectedHosts.Count; i++)
                        {
                            hostGrp.AddClause(LogicOperator.Or, Schema.ArchivedJob.SourceHostId.Name, Comparison.Equals, parameters.SSelectedHosts[i], ComparisonMode.OrdinalIgnoreCase);
                        }
                    }
                }

                // filter on virtual machine
                if (parameters.SelectedVirtualMachinesIds.Any())
                {
                    // Each VM id goes through QuoteSqlLiteral before the ids are joined into the
                    // In list. SelectedVirtualMachinesIds must be non-null.
                    query.AddWhere(Schema.ArchivedJob.SourceVirtualMachineDbId.Name, Comparison.In, string.Join(",", parameters.SelectedVirtualMachinesIds.Select(s => QuoteSqlLiteral(s)).ToArray()), ComparisonMode.OrdinalIgnoreCase, andOp);
                }

                // With unspecified hosts included, a group matching a null or empty SourceHostId
                // is added, but only when a host group exists. Without the option, a group
                // requiring a non-null, non-empty SourceHostId is always added.
                if (parameters.IncludeUnspecifiedHostRecords)
                {
                    if (!hostClause)
                    {
                        nullGrp = new WhereClause(Schema.ArchivedJob.SourceHostId.Name, Comparison.Equals, null, ComparisonMode.OrdinalIgnoreCase, LogicOperator.And);
                        nullGrp.AddClause(LogicOperator.Or, Schema.ArchivedJob.SourceHostId.Name, Comparison.Equals, "", ComparisonMode.OrdinalIgnoreCase);
                        nullClause = false;
                    }
                }
                else
                {
                    nullGrp = new WhereClause(Schema.ArchivedJob.SourceHostId.Name, Comparison.NotEquals, null, ComparisonMode.OrdinalIgnoreCase, LogicOperator.And);
                    nullGrp.AddClause(LogicOperator.And, Schema.ArchivedJob.SourceHostId.Name, Comparison.NotEquals, "", ComparisonMode.OrdinalIgnoreCase);
                    nullClause = false;
                }

                //level 2 group
                if (!hostClause)
                {
                    if (parameters.OperationTypes.Count > 0)
                    {
                        query.AddWhere(hostGrp, 2);
                    }
                    else
                    {
                        query.AddWhere(hostGrp);
                    }
                }

                //level 2 group
                if (!nullClause)
                {
                    if (parameters.OperationTypes.Count > 0)
                    {
                        query.AddWhere(nullGrp, 2);
                    }
                    else
                    {
                        query.AddWhere(nullGrp);
                    }
                }

                // Builds one group from the first operation type and joins the rest with Or. For
                // types X and Y it reads JobOperationType = X OR = Y, added with And.
                if (parameters.OperationTypes.Count > 0)
                {
                    var grp = new WhereClause(Schema.ArchivedJob.JobOperationType.Name, Comparison.Equals, parameters.OperationTypes[0], ComparisonMode.OrdinalIgnoreCase, LogicOperator.And);
                    if (parameters.OperationTypes.Count > 1)
                    {
                        for (int i = 1; i < parameters.OperationTypes.Count; i++)
                        {
                            grp.AddClause(LogicOperator.Or, Schema.ArchivedJob.JobOperationType.Name, Comparison.Equals, parameters.OperationTypes[i], ComparisonMode.OrdinalIgnoreCase);
                        }
                    }

                    query.AddWhere(grp);
                }

                // WhereClause is a struct, so a nullable one marks whether any time bound was
                // given. Both bounds give an inclusive range; one bound gives an open-ended range.
                WhereClause? timeGrp = null;
                if (parameters.TimeStartedFromDateTime != null && parameters.TimeStartedToDateTime != null)
                {
                    timeGrp = new WhereClause(Schema.ArchivedJob.TimeStarted.Name, Comparison.GreaterOrEquals, parameters.TimeStartedFromDateTime.Value, ComparisonMode.OrdinalIgnoreCase, LogicOperator.And);
                    timeGrp.Value.AddClause(LogicOperator.And, Schema.ArchivedJob.TimeStarted.Name, Comparison.LessOrEquals, parameters.TimeStartedToDateTime.Value, ComparisonMode.OrdinalIgnoreCase);
                }
                else if (parameters.TimeStartedFromDateTime != null)
                {
                    timeGrp = new WhereClause(Schema.ArchivedJob.TimeStarted.Name, Comparison.GreaterOrEquals, parameters.TimeStartedFromDateTime.Value, ComparisonMode.OrdinalIgnoreCase, LogicOperator.And);
                }
                else if (parameters.TimeStartedToDateTime != null)
                {
                    timeGrp = new WhereClause(Schema.ArchivedJob.TimeStarted.Name, Comparison.LessOrEquals, parameters.TimeStartedToDateTime.Value, ComparisonMode.OrdinalIgnoreCase, LogicOperator.And);
                }

                if (timeGrp.HasValue)
                {
                    query.AddWhere(timeGrp.Value);
                }

                // apply datatables search
                if (!string.IsNullOrEmpty(parameters.SSearch))
                {
                    string query_search = string.Format("%{0}%", parameters.SSearch);
                    var searchGrp = new WhereClause(Schema.ArchivedJob.SourceHostAddress.Name, Comparison.Like, query_search, Schema.ArchivedJob.SourceHostLabel.CaseSensitivity, LogicOperator.And);
                    searchGrp.AddClause(LogicOperator.Or, Schema.ArchivedJob.SourceHostAddress.Name, Comparison.Like, query_search, Schema.ArchivedJob.SourceHostLabel.CaseSensitivity);
                    searchGrp.AddClause(LogicOperator.Or, Schema.ArchivedJob.SourceHostLabel.Name, Comparison.Like, query_search, Schema.ArchivedJob.SourceHostLabel.CaseSensitivity);
                    searchGrp.AddClause(LogicOperator.Or, Schema.ArchivedJob.SourceHostName.Name, Comparison.Like, query_search, Schema.ArchivedJob.SourceHostLabel.CaseSensitivity);
                    searchGrp.AddClause(LogicOperator.Or, Schema.ArchivedJob.SourceVmName.Name, Comparison.Like, query_search, Schema.ArchivedJob.SourceHostLabel.CaseSensitivity);

                    query.AddWhere(searchGrp);
                }

                // Each sort entry is resolved in two steps. For ISortCol[0] = 2 and
                // ColumnMapping[2] = "4", the column is columnNames[4], which is TimeStarted. The
                // direction is ascending only when SSortDir reads "asc" in any case; any other
                // text sorts descending.
                if(parameters.ISortingCols > 0)
                {
                    for (int sortColIndex = 0; sortColIndex < parameters.ISortingCols; sortColIndex++)
                    {
                        int userColumnIndex = parameters.ISortCol[sortColIndex];
                        string humanColumnIndex = parameters.ColumnMapping[userColumnIndex];
                        string trueColumn = columnNames[int.Parse(humanColumnIndex)];
                        string sortDir = parameters.SSortDir[sortColIndex];

                        query.AddOrderBy(trueColumn, sortDir.ToLower() == "asc" ? Sorting.Ascending : Sorting.Descending, ComparisonMode.OrdinalIgnoreCase); //add the oder by statement
                        // Sorting by operation type also sorts by sub-operation type in the same
                        // direction, so rows with the same type come out in a stable sub-type
                        // order.
                        if (trueColumn == Schema.ArchivedJob.JobOperationType.Name)
                        {
                            query.AddOrderBy(Schema.ArchivedJob.JobSubOperationType.Name, sortDir.ToLower() == "asc" ? Sorting.Ascending : Sorting.Descending, ComparisonMode.OrdinalIgnoreCase); //add the oder by statement
                        }
                    }
                }

                // A null list means no filter on host type. Otherwise the types are cast to int
                // and joined into an In list.
                if (hostTypeList != null)
                {
                    List<int> intHostTypeList = hostTypeList.Select(c => (int)c).ToList();
                    string joinedHostLlist = string.Join(",", intHostTypeList);
                    query.AddWhere(new WhereClause(Schema.ArchivedJob.SourceHostType.Name, Comparison.In, joinedHostLlist, ComparisonMode.OrdinalIgnoreCase, LogicOperator.And));

                }

                // The same builder, with every filter in place, is first switched to COUNT and
                // run, then switched back to all columns and run with a limit. Both queries
                // therefore see identical filters.
                query.SelectCount();

                // int.Parse throws if the scalar is null or not numeric, unlike CountAll, which
                // falls back to 0.
                totalRecordsDisplay = int.Parse(dbContext.ExecuteScalar(query.BuildQuery("Get")));

                query.SelectAllColumns();

                // IDisplayStart is passed as the offset and IDisplayLength as the row count. For
                // example, start 20 and length 10 return the third page of ten.
                query.LimitClause = new LimitClause(parameters.IDisplayStart, parameters.IDisplayLength);
                var table = dbContext.ExecuteQuery(query.BuildQuery("Get"));

                archivedOperations.AddRange(table.Rows.Cast<DataRow>().Select(row => Map.ArchivedJob(row, database)));
            }

            return archivedOperations;
        }

        /// <summary>
        /// Filter-based listing with page numbers starting at 1. It returns an empty list without
        /// running the row query when the count is zero.
        /// </summary>
        public List<ArchivedJob> Get(OperationHistoryFilter filter, out int totalRecords)
        {
            List<ArchivedJob> archivedOperations = new List<ArchivedJob>();

            using (var dbContext = database.GetContext(connectionStringDetails, true))
            {
                var query = database.GetQueryBuilder();
                query.QueryType = QueryType.Select;

                query.SelectFromTable(Schema.ArchivedJob.TableName);

                //level 1 group
                query.AddWhereLevel(1, LogicOperator.And);
                //level 2 group
                query.AddWhereLevel(2, LogicOperator.And);

                // filter string on name
                if (!string.IsNullOrEmpty(filter.Search))
                {
                    var parsed = $"%{filter.Search}%";
                    var parsed_clause = new WhereClause(Schema.ArchivedJob.SourceVmName.Name, Comparison.Like, parsed, Schema.ArchivedJob.SourceVmName.CaseSensitivity, LogicOperator.And);
                    query.AddWhere(parsed_clause);
                }

                // Host ids are quoted with QuoteSqlLiteral and matched with In. A null or empty
                // list skips the filter.
                if (filter.HostIds != null && filter.HostIds.Count > 0)
                {
                    query.AddWhere(Schema.ArchivedJob.SourceHostId.Name, Comparison.In, string.Join(",", filter.HostIds.Select(s => QuoteSqlLiteral(s)).ToArray()), ComparisonMode.SqliteDefault);
                }

                // When both are set, the JobOperationTypes dictionary is used and the plain
                // OperationTypes list is ignored. A null value for a key means any sub-operation
                // type.
                if (filter.JobOperationTypes != null && filter.JobOperationTypes.Count > 0)
                {
                    var sortedJobOperationTypes = filter.JobOperationTypes.Select(s => s.Key).ToList();
                    // Iterates the keys in the dictionary's enumeration order. Every clause except
                    // the last is created with Or and the last with And. With three keys A, B and
                    // C the operators are Or, Or and And, all at level 2.
                    for (int i = 0; i < filter.JobOperationTypes.Count; i++)
                    {
                        var jobSubOperationType = filter.JobOperationTypes[sortedJobOperationTypes[i]];
                        var opTypeClause = new WhereClause(Schema.ArchivedJob.JobOperationType.Name, Comparison.Equals, (int)sortedJobOperationTypes[i], Schema.ArchivedJob.JobOperationType.CaseSensitivity, i < filter.JobOperationTypes.Count - 1 ? LogicOperator.Or : LogicOperator.And);
                        if (jobSubOperationType != null)
                        {
                            opTypeClause.AddClause(LogicOperator.And, Schema.ArchivedJob.JobSubOperationType.Name, Comparison.Equals, (int)jobSubOperationType, Schema.ArchivedJob.JobSubOperationType.CaseSensitivity);
                        }
                        query.AddWhere(opTypeClause, level: 2);
                    }
                }
                // operation types
                else if (filter.OperationTypes != null && filter.OperationTypes.Count > 0)
                {
                    // Fallback filter: the operation types are cast to int, joined with commas and
                    // matched with In.
                    query.AddWhere(new WhereClause(Schema.ArchivedJob.JobOperationType.Name, Comparison.In, string.Join(",", filter.OperationTypes.Select(operationType => ((int)operationType).ToString()).ToArray()), Schema.ArchivedJob.JobOperationType.CaseSensitivity, LogicOperator.And));
                }

                // date filters
                if (filter.FromDate != null || filter.ToDate != null)
                {
                    if (filter.FromDate != null)
                    {
                        // Truncates FromDate to midnight UTC on the same calendar day. For
                        // example, 14:30 becomes 00:00:00, which makes the lower bound cover the
                        // whole first day.
                        filter.FromDate = new DateTime(filter.FromDate.Value.Year, filter.FromDate.Value.Month, filter.FromDate.Value.Day, 0,0,0, DateTimeKind.Utc);
                    }

                    if (filter.ToDate != null)
                    {
                        // Moves ToDate to 23:59:59 UTC on the same day, so that day is included up
                        // to its final second by the LessOrEquals test.
                        filter.ToDate = new DateTime(filter.ToDate.Value.Year, filter.ToDate.Value.Month, filter.ToDate.Value.Day, 23, 59,59, DateTimeKind.Utc);
                    }

                    WhereClause timeGrp;
                    if (filter.FromDate != null && filter.ToDate != null)
                    {
                        timeGrp = new WhereClause(Schema.ArchivedJob.TimeStarted.Name, Comparison.GreaterOrEquals, filter.FromDate.Value, ComparisonMode.OrdinalIgnoreCase, LogicOperator.And);
                        timeGrp.AddClause(LogicOperator.And, Schema.ArchivedJob.TimeStarted.Name, Comparison.LessOrEquals, filter.ToDate.Value, ComparisonMode.OrdinalIgnoreCase);
                    }
                    else if (filter.FromDate != null)
                    {
                        timeGrp = new WhereClause(Schema.ArchivedJob.TimeStarted.Name, Comparison.GreaterOrEquals, filter.FromDate.Value, ComparisonMode.OrdinalIgnoreCase, LogicOperator.And);
                    }
                    else
                    {
                        timeGrp = new WhereClause(Schema.ArchivedJob.TimeStarted.Name, Comparison.LessOrEquals, filter.ToDate.Value, ComparisonMode.OrdinalIgnoreCase, LogicOperator.And);
                    }

                    query.AddWhere(timeGrp);
                }

                // HostType.Unknown entries are dropped before the remaining types are turned into
                // an int In list.
                if (filter.HostTypes != null && filter.HostTypes.Count > 0)
                {

                    // HostType.Unknown is dropped from the list.
                    string[] hostTypeExpression = filter.HostTypes.Where(t => t != HostType.Unknown).Select(hostType => ((int)hostType).ToString()).ToArray();
                    query.AddWhere(new WhereClause(Schema.ArchivedJob.SourceHostType.Name, Comparison.In, string.Join(",",hostTypeExpression), ComparisonMode.SqliteDefault, LogicOperator.And));
                }

                // Excludes NotStarted and InProgress rows, the same states the other listing
                // methods exclude.
                int[] states = new int[] { (int)BaseResult.NotStarted, (int)BaseResult.InProgress };
                query.AddWhere(new WhereClause(Schema.ArchivedJob.JobResult.Name, Comparison.NotIn, string.Join(",", states), ComparisonMode.OrdinalIgnoreCase));




                // Each entry adds an And group on operation type, with sub-operation type and
                // result added to the group only when they have values.
                if (filter.JobOperationExcludes != null)
                {
                    foreach (var jobOperationTypeExclude in filter.JobOperationExcludes)
                    {
                        var expression = new WhereClause(Schema.ArchivedJob.JobOperationType.Name, Comparison.Equals, jobOperationTypeExclude.JobOperationType, ComparisonMode.OrdinalIgnoreCase, LogicOperator.And);
                        if (jobOperationTypeExclude.SubOperationType.HasValue)
                        {
                            expression.AddClause(LogicOperator.And, Schema.ArchivedJob.JobSubOperationType.Name, Comparison.Equals, jobOperationTypeExclude.SubOperationType.Value, ComparisonMode.OrdinalIgnoreCase);
                        }


                        if (jobOperationTypeExclude.Result.HasValue)
                        {
                            expression.AddClause(LogicOperator.And, Schema.ArchivedJob.JobResult.Name, Comparison.Equals, (int)jobOperationTypeExclude.Result.Value, ComparisonMode.OrdinalIgnoreCase);
                        }

                        query.AddWhere(expression);
                    }
                }

                //execute total data query
                query.SelectCount();
                var getTotalSQL = query.BuildQuery("Get");
                totalRecords = int.Parse(dbContext.ExecuteScalar(getTotalSQL));

                // Zero matches skips the row query, and the empty list is returned with
                // totalRecords at 0.
                if (totalRecords == 0)
                {
                    return archivedOperations;
                }

                //back to real query
                query.SelectColumns(Schema.ArchivedJob.Fields.Select(s => s.Name).ToArray());
                // Sort column names are passed to the builder unchanged, in the order given, so
                // they must already be real column names.
                if (filter.Sorting != null)
                {
                    foreach (OperationHistoryFilter.ColumnSorting columnSorting in filter.Sorting)
                    {
                        query.AddOrderBy(columnSorting.ColumnName, columnSorting.SortAsc ? Sorting.Ascending : Sorting.Descending, ComparisonMode.SqliteDefault); //add the oder by statement
                    }
                }

                //execute real query
                var limitRecords = 0;
                // Page numbers start at 1. PageIndex 3 with PageSize 20 gives an offset of 40, and
                // PageIndex 0 or 1 both give offset 0.
                if (filter.PageIndex > 1)
                {
                    limitRecords = ((filter.PageIndex - 1) * filter.PageSize);
                }

                query.LimitClause = new LimitClause(limitRecords, filter.PageSize);

                var selectQuery = query.BuildQuery("Get");

                var table = dbContext.ExecuteQuery(selectQuery);

                archivedOperations.AddRange(table.Rows.Cast<DataRow>().Select(row => Map.ToOperationHistoryProper(row, database)));
            }

            return archivedOperations;
        }

        /// <summary>
        /// Writes the first row for a job, with result NotStarted, together with one row per job
        /// file. It returns the new archive id.
        /// </summary>
        public string Insert(Job job)
        {
            // A null job is traced and then rejected with a coded exception message.
            if (job == null)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Cannot insert a null job");
                throw new Exception("ALTERR_HISTORYPROVIDER_011");
            }

            //map the operation parameters to an archived job db object
            var archivedJob = Map.ArchivedJob(job);
            archivedJob.Deleted = false;
            archivedJob.ClusterId = job.ClusterId;

            // Defaults to the local time now. A Backup job whose parameters carry a VersionTime
            // later than MinValue uses that time instead.
            var timeStarted = DateTime.Now;
            if(job.JobType.OperationType == JobOperationType.Backup)
            {
                // Direct cast: a Backup job must carry BackupParameters, or the cast throws
                // InvalidCastException.
                var backupParams = (BackupParameters)job.OperationParameters;
                if (backupParams.VersionTime > DateTime.MinValue)
                {
                    timeStarted = backupParams.VersionTime;
                }
            }

            // Replaces whatever result was mapped from the job, so an inserted row always starts
            // as NotStarted.
            archivedJob.OperationResult = new BaseOperationResult()
            {
                TimeStarted = timeStarted,
                JobResult = BaseResult.NotStarted
            };

            // A mapped job that already has an archive id is rejected, because Insert always
            // creates a new row with a new Guid.
            if (!string.IsNullOrEmpty(archivedJob.ID))
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Cannot insert a job with an existing archived job id");
                throw new Exception("ALTERR_HISTORYPROVIDER_012");
            }

            //Make sure we have an unique archaive history ID
            archivedJob.ID = Guid.NewGuid().ToString();

            // Defaults used when no retrospective matches: empty locations, a host built from the
            // job's own host fields, an Unknown destination host, an empty VM, empty user fields
            // and an all-zero realm Guid.
            BackupLocation backupLocation = new BackupLocation();
            var host = new HostBase() { HostType = job.HostType, HostName = job.HostName, HostLabel = job.HostLabel, ID = job.HostId };
            BackupLocation destinationBackupLocation = new BackupLocation();
            var destinationHost = new HostBase() { HostType = HostType.Unknown };
            VirtualMachineBase restoredAsVirtualMachine = new VirtualMachineBase();
            var userId = string.Empty;
            var username = string.Empty;
            Guid realmId = new Guid();

            // Chooses the location, host and user details according to the runtime type of the
            // retrospective. Only the first matching branch runs.
            if (job.OperationRetrospective is BackupRetrospective)
            {
                var backupRetro = (BackupRetrospective)job.OperationRetrospective;

                // For Replication the backup retrospective supplies the destination location and
                // the user, which are also copied onto the archived job. The source location and
                // host keep their defaults.
                if (job.JobType.OperationType == JobOperationType.Replication)
                {
                    destinationBackupLocation = backupRetro.ReplicationLocation;
                    username = backupRetro.ReplicationUserName;
                    userId = backupRetro.ReplicationUserId;

                    archivedJob.DestinationBackupLocationDetails = destinationBackupLocation.ToString();
                    archivedJob.DestinationBackupLocationId = destinationBackupLocation.ID;
                    archivedJob.UserName = username;
                    archivedJob.UserId = userId;
                }
                else
                {
                    backupLocation = backupRetro.BackedUpToLocation;
                    host = backupRetro.Host;
                    realmId = backupRetro.RealmId;
                }
            }
            else if (job.OperationRetrospective is RestoreRetrospective)
            {
                var restoreRetro = (RestoreRetrospective)job.OperationRetrospective;

                host = restoreRetro.OriginalHost;
                destinationHost = restoreRetro.RestoreToHost;
                restoredAsVirtualMachine = restoreRetro.RestoredAsVirtualMachine;
                backupLocation = restoreRetro.RestoredFromLocation;
            }
            else if (job.OperationRetrospective is InstantBootRetrospective)
            {
                var instantBootRetro = (InstantBootRetrospective)job.OperationRetrospective;

                host = instantBootRetro.OriginalHost;
                destinationHost = instantBootRetro.RestoreToHost;
                restoredAsVirtualMachine = instantBootRetro.RestoredAsVirtualMachine;
                backupLocation = instantBootRetro.RestoredFromLocation;
            }
            else if (job.OperationRetrospective is OffsiteCopyRetrospective)
            {
                var restoreRetro = (OffsiteCopyRetrospective)job.OperationRetrospective;

                backupLocation = restoreRetro.CopiedFromLocation;
                destinationBackupLocation = restoreRetro.CopiedToLocation;
                host = restoreRetro.Host;
                userId = restoreRetro.UserId;
                username = restoreRetro.UserName;
                realmId = restoreRetro.RealmId;
            }
            else if (job.OperationRetrospective is OffsiteRestoreRetrospective)
            {
                var restoreRetro = (OffsiteRestoreRetrospective)job.OperationRetrospective;

                host = restoreRetro.OriginalHost;
                destinationHost = restoreRetro.RestoreToHost;
                restoredAsVirtualMachine = restoreRetro.RestoredAsVirtualMachine;
                backupLocation = restoreRetro.RestoredFromLocation;
                userId = restoreRetro.UserId;
                username = restoreRetro.UserName;
            }
            else if (job.OperationRetrospective is VerificationRetrospective)
            {
                var verificationRetro = (VerificationRetrospective)job.OperationRetrospective;
                backupLocation = verificationRetro.VerificationLocation;
            }

            ArchivedJob jobCopy = archivedJob;

            // The main row and all file rows are written on one context and committed once at the
            // end, so an exception before Commit leaves none of them committed.
            using (var dbContext = database.GetContext(connectionStringDetails))
            {
                var query = database.GetQueryBuilder();
                query.QueryType = QueryType.Insert;
                query.SelectFromTable(Schema.ArchivedJob.TableName);
                query.Inserts = Map.ArchivedJobValues(jobCopy, backupLocation, host, destinationBackupLocation, destinationHost, restoredAsVirtualMachine, userId, username, realmId);
                dbContext.ExecuteNonQuery(query.BuildQuery("Insert"));

                // Each file row gets a new Guid id and points back through the archive id assigned
                // above.
                foreach (var jobFile in jobCopy.JobFiles)
                {
                    //Make sure we have an unique jobfile ID
                    string archivedJobFileId = Guid.NewGuid().ToString();
                    query = database.GetQueryBuilder();
                    query.QueryType = QueryType.Insert;
                    query.SelectFromTable(Schema.ArchivedJobFile.TableName);
                    query.Inserts = Map.ArchivedJobFileValues(jobFile, archivedJobFileId, jobCopy.ID);
                    dbContext.ExecuteNonQuery(query.BuildQuery("Insert"));
                }

                dbContext.Commit();
            }


            // Notification only happens when the job carries a VM database id, since that id keys
            // the summary update.
            if (!string.IsNullOrEmpty(job.VirtualMachineDbId))
            {
                OnJobArchiveUpdated(job.VirtualMachineDbId, jobCopy);
            }

            logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Job ID: {job.ID} successfully inserted");
            return jobCopy.ID;
        }

        /// <summary>
        /// Writes the final state of a job over the row that has the same JobId. The row keeps its
        /// archive id, and that id is the one returned.
        /// </summary>
        public string Update(Job job)
        {
            if (job == null)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Cannot update a null job");
                throw new Exception("ALTERR_HISTORYPROVIDER_013");
            }

            //map the operation parameters to an archived job db object
            var archivedJob = Map.ArchivedJob(job);
            // A new id is a placeholder. If a row with the same JobId exists, its archive id
            // replaces this one before any write.
            archivedJob.ID = Guid.NewGuid().ToString();
            archivedJob.Deleted = false;
            archivedJob.ClusterId = job.ClusterId;

            if (archivedJob.OperationResult == null)
            {
                archivedJob.OperationResult = new BaseOperationResult();
            }
            // job.OperationResult is read directly here, so it must be non-null even though the
            // archived copy was checked above. A null licence key is stored as an empty string.
            archivedJob.OperationResult.SplaLicense = job.OperationResult.SplaLicense;
            archivedJob.OperationResult.LicenseKey = job.OperationResult.LicenseKey ?? "";

            // A job that ends in NotStarted or Unknown is archived as Failed.
            if (archivedJob.OperationResult.JobResult == BaseResult.NotStarted ||
                archivedJob.OperationResult.JobResult == BaseResult.Unknown)
            {
                archivedJob.OperationResult.JobResult = BaseResult.Failed;
            }

            // CBT statuses are copied only for a successful VMware Backup whose result is a
            // BackupOperationResult.
            if (job.HostType == HostType.VmWare && job.JobType.OperationType == JobOperationType.Backup && job.OperationResult is BackupOperationResult && job.OperationResult.JobResult == BaseResult.Success)
            {
                archivedJob.CbtBackupStatus = ((BackupOperationResult)job.OperationResult).CbtBackupStatus;
                archivedJob.CbtValidationStatus = ((BackupOperationResult)job.OperationResult).CbtValidationStatus;
            }

            // A positive VersionTime on Backup parameters overrides TimeStarted; otherwise the
            // mapped value is kept, or set to now below if it is missing.
            if (job.JobType.OperationType == JobOperationType.Backup && job.OperationParameters != null && job.OperationParameters is BackupParameters)
            {
                var backupParams = (BackupParameters) job.OperationParameters;
                if (backupParams.VersionTime > DateTime.MinValue)
                {
                    archivedJob.OperationResult.TimeStarted = backupParams.VersionTime;
                }
            }

            // Missing start and end times both fall back to the local time now.
            if (archivedJob.OperationResult.TimeStarted == null)
            {
                archivedJob.OperationResult.TimeStarted = DateTime.Now;
            }

            if (archivedJob.OperationResult.TimeEnded == null)
            {
                archivedJob.OperationResult.TimeEnded = DateTime.Now;
            }

            // Same defaults and retrospective dispatch as in Insert, without the Replication
            // branch.
            BackupLocation backupLocation = new BackupLocation();
            var host = new HostBase() { HostType = job.HostType, HostName = job.HostName, HostLabel = job.HostLabel, ID = job.HostId };
            BackupLocation destinationBackupLocation = new BackupLocation();
            var destinationHost = new HostBase() { HostType = HostType.Unknown };
            VirtualMachineBase restoredAsVirtualMachine = new VirtualMachineBase();
            var userId = string.Empty;
            var username = string.Empty;
            Guid realmId = new Guid();

            if (job.OperationRetrospective is BackupRetrospective)
            {
                var backupRetro = (BackupRetrospective)job.OperationRetrospective;

                backupLocation = backupRetro.BackedUpToLocation;
                host = backupRetro.Host;
                realmId = backupRetro.RealmId;
            }
            else if (job.OperationRetrospective is RestoreRetrospective)
            {
                var restoreRetro = (RestoreRetrospective)job.OperationRetrospective;

                host = restoreRetro.OriginalHost;
                destinationHost = restoreRetro.RestoreToHost;
                restoredAsVirtualMachine = restoreRetro.RestoredAsVirtualMachine;
                backupLocation = restoreRetro.RestoredFromLocation;
            }
            else if (job.OperationRetrospective is OffsiteCopyRetrospective)
            {
                var restoreRetro = (OffsiteCopyRetrospective)job.OperationRetrospective;

                backupLocation = restoreRetro.CopiedFromLocation;
                destinationBackupLocation = restoreRetro.CopiedToLocation;
                host = restoreRetro.Host;
                userId = restoreRetro.UserId;
                username = restoreRetro.UserName;
                realmId = restoreRetro.RealmId;
            }

            else if (job.OperationRetrospective is InstantBootRetrospective)
            {
                var instantBootRetro = (InstantBootRetrospective)job.OperationRetrospective;

                host = instantBootRetro.OriginalHost;
                destinationHost = instantBootRetro.RestoreToHost;
                restoredAsVirtualMachine = instantBootRetro.RestoredAsVirtualMachine;
                backupLocation = instantBootRetro.RestoredFromLocation;
            }
            else if (job.OperationRetrospective is OffsiteRestoreRetrospective)
            {
                var restoreRetro = (OffsiteRestoreRetrospective)job.OperationRetrospective;

                host = restoreRetro.OriginalHost;
                destinationHost = restoreRetro.RestoreToHost;
                restoredAsVirtualMachine = restoreRetro.RestoredAsVirtualMachine;
                backupLocation = restoreRetro.RestoredFromLocation;
                userId = restoreRetro.UserId;
                username = restoreRetro.UserName;
            }
            else if (job.OperationRetrospective is VerificationRetrospective)
            {
                var verificationRetro = (VerificationRetrospective)job.OperationRetrospective;
                backupLocation = verificationRetro.VerificationLocation;
            }

            // Builds the text stored as the source location details. A Local location adds " on "
            // and its host name when it has a connected host, for example "<location> on hv01".
            // The other types use ToString, and unknown types leave the field unchanged.
            if (backupLocation != null)
            {
                switch (backupLocation.LocationType)
                {
                    case LocationType.Local:
                        var localBl = (LocalBackupLocation) backupLocation;
                        archivedJob.SourceBackupLocationDetails = localBl + (localBl.ConnectedToHost != null
                                                                           ? " on " + localBl.ConnectedToHost.HostName
                                                                           : string.Empty);
                        break;
                    case LocationType.Network:
                        var networkBl = (NetworkBackupLocation)backupLocation;
                        archivedJob.SourceBackupLocationDetails = networkBl.ToString();
                        break;
                    case LocationType.Server:
                        var serverBl = (ServerBackupLocation)backupLocation;
                        archivedJob.SourceBackupLocationDetails = serverBl.ToString();
                        break;
                    case LocationType.Cloud:
                        var cloudBL = (CloudBackupLocation)backupLocation;
                        archivedJob.SourceBackupLocationDetails = cloudBL.ToString();
                        break;
                    case LocationType.S3:
                        var s3Bl = (S3BackupLocation)backupLocation;
                        archivedJob.SourceBackupLocationDetails = s3Bl.ToString();
                        break;
                    default:
                        break;
                }

            }

            // Builds the destination location details using the same rules as the source.
            if (destinationBackupLocation != null)
            {
                switch (destinationBackupLocation.LocationType)
                {
                    case LocationType.Local:
                        var localBl = (LocalBackupLocation)destinationBackupLocation;
                        archivedJob.DestinationBackupLocationDetails = localBl + (localBl.ConnectedToHost != null
                                                                           ? " on " + localBl.ConnectedToHost.HostName
                                                                           : string.Empty);
                        break;
                    case LocationType.Network:
                        var networkBl = (NetworkBackupLocation)destinationBackupLocation;
                        archivedJob.DestinationBackupLocationDetails = networkBl.ToString();
                        break;
                    case LocationType.Server:
                        var serverBl = (ServerBackupLocation)destinationBackupLocation;
                        archivedJob.DestinationBackupLocationDetails = serverBl.ToString();
                        break;
                    case LocationType.Cloud:
                        var cloudBl = (CloudBackupLocation)destinationBackupLocation;
                        archivedJob.DestinationBackupLocationDetails = cloudBl.ToString();
                        break;
                    case LocationType.S3:
                        var s3Bl = (S3BackupLocation)destinationBackupLocation;
                        archivedJob.DestinationBackupLocationDetails = s3Bl.ToString();
                        break;
                    default:
                        break;
                }
            }

            using (var dbContext = database.GetContext(connectionStringDetails))
            {
                // An existing row keeps its archive id, which keys its file rows below.
                var query = database.GetQueryBuilder();
                query.QueryType = QueryType.Select;
                query.SelectFromTable(Schema.ArchivedJob.TableName);
                query.AddWhere(Schema.ArchivedJob.JobId, Comparison.Equals, archivedJob.JobId);
                var existingRows = dbContext.ExecuteQuery(query.BuildQuery("Update")).Rows;
                if (existingRows.Count > 0)
                {
                    archivedJob.ID = database.ParseDataRowMember<string>(existingRows[0], Schema.ArchivedJob.ArchivedJobId.Name, false);
                }

                // Overwrites every mapped column of the rows matched by JobId.
                query = database.GetQueryBuilder();
                query.QueryType = QueryType.Update;
                query.SelectFromTable(Schema.ArchivedJob.TableName);
                query.Updates = Map.ArchivedJobValues(archivedJob, backupLocation, host, destinationBackupLocation, destinationHost, restoredAsVirtualMachine, userId, username, realmId);
                query.AddWhere(Schema.ArchivedJob.JobId, Comparison.Equals, archivedJob.JobId);
                dbContext.ExecuteNonQuery(query.BuildQuery("Update"));

                // The job's file rows are deleted and then re-inserted with new ids, so the file
                // list always matches the latest job state instead of accumulating.
                query = database.GetQueryBuilder();
                query.QueryType = QueryType.Delete;
                query.SelectFromTable(Schema.ArchivedJobFile.TableName);
                query.AddWhere(Schema.ArchivedJobFile.ArchivedJobFk, Comparison.Equals, archivedJob.ID);
                dbContext.ExecuteNonQuery(query.BuildQuery("Update"));

                foreach (var jobFile in archivedJob.JobFiles)
                {
                    //Make sure we have an unique jobfile ID
                    string archivedJobFileId = Guid.NewGuid().ToString();
                    query = database.GetQueryBuilder();
                    query.QueryType = QueryType.Insert;
                    query.SelectFromTable(Schema.ArchivedJobFile.TableName);
                    query.Inserts = Map.ArchivedJobFileValues(jobFile, archivedJobFileId, archivedJob.ID);
                    dbContext.ExecuteNonQuery(query.BuildQuery("Update"));
                }

                dbContext.Commit();
            }


            // Notification only happens when the job carries a VM database id, as in Insert.
            if (!string.IsNullOrEmpty(job.VirtualMachineDbId))
            {
                OnJobArchiveUpdated(job.VirtualMachineDbId, archivedJob);
            }

            logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Job ID: {job.ID} successfully updated");
            return archivedJob.ID;
        }


        /// <summary>
        /// Writes a job as skipped: it inserts a row when none exists for the JobId, and otherwise
        /// updates it only while the stored result is still NotStarted. It returns the archive id
        /// used.
        /// </summary>
        public string UpsertJobAsSkipped(Job job, BaseResult result)
        {
            if (job == null)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Cannot update a null job");
                throw new Exception("ALTERR_HISTORYPROVIDER_014");
            }

            //map the operation parameters to an archived job db object
            var archivedJob = Map.ArchivedJob(job);
            archivedJob.ClusterId = job.ClusterId;

            if (archivedJob.OperationResult == null)
            {
                archivedJob.OperationResult = new BaseOperationResult();
            }

            // Only a NotStarted or Unknown result is replaced by the given result; a result the
            // job already has is kept.
            if (archivedJob.OperationResult.JobResult == BaseResult.NotStarted ||
                archivedJob.OperationResult.JobResult == BaseResult.Unknown)
            {
                archivedJob.OperationResult.JobResult = result;
            }

            //For some operation types, the time started is not set elsewhere, set it here
            if (archivedJob.OperationResult.TimeStarted == null)
            {
                archivedJob.OperationResult.TimeStarted = DateTime.Now;

                // This cast runs only when TimeStarted was missing, and it requires Backup jobs to
                // carry BackupParameters.
                if(job.JobType.OperationType == JobOperationType.Backup)
                {
                    var backupParams = (BackupParameters)job.OperationParameters;

                    if(backupParams.VersionTime > DateTime.MinValue)
                    {
                        archivedJob.OperationResult.TimeStarted = backupParams.VersionTime;
                    }
                }
            }

            if (archivedJob.OperationResult.TimeEnded == null)
            {
                archivedJob.OperationResult.TimeEnded = DateTime.Now;
            }

            // Used only when no row exists yet. An existing row's archive id replaces it below.
            archivedJob.ID = Guid.NewGuid().ToString();

            BackupLocation backupLocation = new BackupLocation();
            var host = new HostBase() { HostType = job.HostType, HostName = job.HostName, HostLabel = job.HostLabel, ID = job.HostId };
            BackupLocation destinationBackupLocation = new BackupLocation();
            var destinationHost = new HostBase() { HostType = HostType.Unknown };
            VirtualMachineBase restoredAsVirtualMachine = new VirtualMachineBase();
            var userId = string.Empty;
            var username = string.Empty;
            Guid realmId = new Guid();

            if (job.OperationRetrospective is BackupRetrospective)
            {
                var backupRetro = (BackupRetrospective)job.OperationRetrospective;

                backupLocation = backupRetro.BackedUpToLocation;
                host = backupRetro.Host;
                realmId = backupRetro.RealmId;
            }
            else if (job.OperationRetrospective is RestoreRetrospective)
            {
                var restoreRetro = (RestoreRetrospective)job.OperationRetrospective;

                host = restoreRetro.OriginalHost;
                destinationHost = restoreRetro.RestoreToHost;
                restoredAsVirtualMachine = restoreRetro.RestoredAsVirtualMachine;
                backupLocation = restoreRetro.RestoredFromLocation;
            }
            else if (job.OperationRetrospective is OffsiteCopyRetrospective)
            {
                var restoreRetro = (OffsiteCopyRetrospective)job.OperationRetrospective;

                backupLocation = restoreRetro.CopiedFromLocation;
                destinationBackupLocation = restoreRetro.CopiedToLocation;
                host = restoreRetro.Host;
                userId = restoreRetro.UserId;
                username = restoreRetro.UserName;
            }
            else if (job.OperationRetrospective is OffsiteRestoreRetrospective)
            {
                var restoreRetro = (OffsiteRestoreRetrospective)job .OperationRetrospective;

                host = restoreRetro.OriginalHost;
                destinationHost = restoreRetro.RestoreToHost;
                restoredAsVirtualMachine = restoreRetro.RestoredAsVirtualMachine;
                backupLocation = restoreRetro.RestoredFromLocation;
                userId = restoreRetro.UserId;
                username = restoreRetro.UserName;
            }
            else if (job.OperationRetrospective is VerificationRetrospective)
            {
                var verificationRetro = (VerificationRetrospective)job.OperationRetrospective;
                backupLocation = verificationRetro.VerificationLocation;
            }

            using (var dbContext = database.GetContext(connectionStringDetails))
            {
                var query = database.GetQueryBuilder();

                //Logic to check and see if skipped job was already added
                query.QueryType = QueryType.Select;
                query.SelectFromTable(Schema.ArchivedJob.TableName);
                query.AddWhere(Schema.ArchivedJob.JobId, Comparison.Equals, archivedJob.JobId);
                var existingRows = dbContext.ExecuteQuery(query.BuildQuery("UpsertJobAsSkipped")).Rows;
                // When a row is found, its archive id is kept, so the update and the returned id
                // refer to the same row.
                bool isInsert = existingRows.Count == 0;
                if (!isInsert)
                {
                    archivedJob.ID = database.ParseDataRowMember<string>(existingRows[0], Schema.ArchivedJob.ArchivedJobId.Name, false);
                }

                query = database.GetQueryBuilder();

                if (isInsert)
                {
                    query.QueryType = QueryType.Insert;
                    query.SelectFromTable(Schema.ArchivedJob.TableName);
                    query.Inserts = Map.ArchivedJobValues(archivedJob, backupLocation, host, destinationBackupLocation, destinationHost, restoredAsVirtualMachine, userId, username, realmId);
                }
                else
                {
                    query.QueryType = QueryType.Update;
                    query.SelectFromTable(Schema.ArchivedJob.TableName);
                    query.Updates = Map.ArchivedJobValues(archivedJob, backupLocation, host, destinationBackupLocation, destinationHost, restoredAsVirtualMachine, userId, username, realmId);
                    query.AddWhere(Schema.ArchivedJob.JobId, Comparison.Equals, archivedJob.JobId);
                    // Guard so that a row already holding a final result is not overwritten with
                    // the skipped result; the update then matches no rows.
                    query.AddWhere(Schema.ArchivedJob.JobResult, Comparison.Equals, (int)BaseResult.NotStarted);
                }


                dbContext.ExecuteNonQuery(query.BuildQuery("UpsertJobAsSkipped"));

                dbContext.Commit();
            }

            // Notification here does not depend on VirtualMachineDbId, unlike in Insert and
            // Update.
            OnJobArchiveUpdated(job.VirtualMachineDbId, archivedJob);

            logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Job ID: {job.ID} successfully updated");
            return archivedJob.ID;
        }

        /// <summary>
        /// Soft-deletes the rows for one host and VM whose start time is before dateFrom, or on or
        /// before it when includeExactDateMatchInDeletion is true. Rows are selected first and then
        /// flagged by archive id.
        /// </summary>
        public void MarkOlderJobsAsDeleted(HostVmBackupLocationIdentifier hostVmBackupLocationIdentifier, JobOperationType jobOperationType, DateTime dateFrom, bool includeExactDateMatchInDeletion)
        {
            // Converted to UTC before comparison, so a local time argument is compared on the same
            // basis as stored UTC times.
            dateFrom = dateFrom.ToUniversalTime();
            //get all the records then update
            var query = database.GetQueryBuilder();
            query.SelectAllColumns();
            query.SelectFromTable(Schema.ArchivedJob.TableName);
            query.AddWhere(Schema.ArchivedJob.SourceHostId, Comparison.Equals, hostVmBackupLocationIdentifier.HostId);
            query.AddWhere(Schema.ArchivedJob.SourceVirtualMachineSystemId, Comparison.Equals, hostVmBackupLocationIdentifier.VirtualMachineSystemId);
            // Backup rows are matched on the source location and OffsiteBackup rows on the
            // destination location. Other operation types are not filtered by location at all.
            if (jobOperationType == JobOperationType.Backup)
            {
                query.AddWhere(Schema.ArchivedJob.SourceBackupLocationId, Comparison.Equals, hostVmBackupLocationIdentifier.LocationId);
            }
            else if (jobOperationType == JobOperationType.OffsiteBackup)
            {
                query.AddWhere(Schema.ArchivedJob.DestinationBackupLocationId, Comparison.Equals, hostVmBackupLocationIdentifier.LocationId);
            }

            query.AddWhere(Schema.ArchivedJob.JobOperationType.Name, Comparison.Equals, jobOperationType, ComparisonMode.SqliteDefault);
            if (includeExactDateMatchInDeletion)
            {
                query.AddWhere(Schema.ArchivedJob.TimeStarted.Name, Comparison.LessOrEquals, dateFrom,
                    ComparisonMode.OrdinalIgnoreCase);
            }
            else
            {
                query.AddWhere(Schema.ArchivedJob.TimeStarted.Name, Comparison.LessThan, dateFrom,
                    ComparisonMode.OrdinalIgnoreCase);
            }

            var oldJobs = new List<ArchivedJob>();
            using (var dbContext = database.GetContext(connectionStringDetails))
            {
                var table = dbContext.ExecuteQuery(query.BuildQuery("MarkOlderJobsAsDeleted"));

                // Nothing matched, so the method returns without running an update.
                if (table.Rows.Count == 0) return;

                oldJobs.AddRange(table.Rows.Cast<DataRow>().Select(row => Map.ArchivedJob(row, database)));

                foreach (var oldJob in oldJobs)
                {
                    oldJob.Deleted = true;
                }

                query = database.GetQueryBuilder();
                query.QueryType = QueryType.Update;
                query.SelectFromTable(Schema.ArchivedJob.TableName);
                // Sets Deleted to true for all selected rows in one statement. The rows are kept
                // and only flagged.
                query.Updates = new Dictionary<string, object>() { { Schema.ArchivedJob.Deleted.Name, true } };
                // Builds an IN list from the archive ids, each wrapped in single quotes.
                query.AddWhere(Schema.ArchivedJob.ArchivedJobId, Comparison.In, string.Join(",", oldJobs.Select(x => x.ID)
                    .Select(s => {return "'" + s + "'";}).ToArray()));
                dbContext.ExecuteNonQuery(query.BuildQuery("MarkOlderJobsAsDeleted"));

                dbContext.Commit();
            }
        }


        /// <summary>
        /// Mark jobs to stand-alone virtual machine backup/restore job.
        /// </summary>
        public void MarkJobsAsVirtualMachine()
        {
            //get all the records then update
            var query = database.GetQueryBuilder();
            query.SelectAllColumns();
            query.SelectFromTable(Schema.ArchivedJob.TableName);
            query.AddWhere(Schema.ArchivedJob.SourceVirtualMachineSystemId, Comparison.NotEquals, null);

            var jobs = new List<ArchivedJob>();
            using (var dbContext = database.GetContext(connectionStringDetails))
            {
                var table = dbContext.ExecuteQuery(query.BuildQuery("MarkJobsAsVirtualMachine"));

                if (table.Rows.Count == 0) return;

                jobs.AddRange(table.Rows.Cast<DataRow>().Select(row => Map.ArchivedJob(row, database)));

                foreach (var oldJob in jobs)
                {
                    oldJob.EntityType = Store.Contracts.EntityIdentifier.EntityTypes.VirtualMachine;
                }

                query = database.GetQueryBuilder();
                query.QueryType = QueryType.Update;
                query.SelectFromTable(Schema.ArchivedJob.TableName);
                query.Updates = new Dictionary<string, object>() { { Schema.ArchivedJob.EntityType.Name, 0} };
                query.AddWhere(Schema.ArchivedJob.ArchivedJobId, Comparison.In, string.Join(",", jobs.Select(x => x.ID)
                    .Select(s => { return "'" + s + "'"; }).ToArray()));
                dbContext.ExecuteNonQuery(query.BuildQuery("MarkJobsAsVirtualMachine"));

                dbContext.Commit();
            }
        }

        /// <summary>
        /// Returns the first row for the JobId, or null when no row matches. The query sets no
        /// order, so with several rows the first one returned by the database is used.
        /// </summary>
        public ArchivedJob GetByJobId(string jobId)
        {
            var query = database.GetQueryBuilder();
            query.SelectAllColumns();
            query.SelectFromTable(Schema.ArchivedJob.TableName);
            query.AddWhere(Schema.ArchivedJob.JobId, Comparison.Equals, jobId);

            ArchivedJob archivedJob;
            using (var dbContext = database.GetContext(connectionStringDetails, true))
            {
                var table = dbContext.ExecuteQuery(query.BuildQuery("GetByJobId"));

                if (table.Rows.Count == 0) return null;

                //parse the db object into our object
                archivedJob = Map.ArchivedJob(table.Rows[0], database);

                //Add the files

                query = database.GetQueryBuilder();
                query.SelectFromTable(Schema.ArchivedJobFile.TableName);
                query.SelectAllColumns();
                query.AddWhere(Schema.ArchivedJobFile.ArchivedJobFk, Comparison.Equals, archivedJob.ID);
                foreach (DataRow row in dbContext.ExecuteQuery(query.BuildQuery("GetByJobId")).Rows)
                {
                    archivedJob.JobFiles.ToList().Add(Map.ArchivedJobFile(row, database));
                }

            }

            return archivedJob;
        }

        /// <summary>
        /// Orders by TimeStarted descending, so when several rows share a JobId the newest one is
        /// returned. Returns null when none match.
        /// </summary>
        public ArchivedJob GetJobResult(string jobId)
        {
            var query = database.GetQueryBuilder();
            query.SelectAllColumns();
            query.SelectFromTable(Schema.ArchivedJob.TableName);
            query.AddWhere(Schema.ArchivedJob.JobId.Name, Comparison.Equals, jobId, ComparisonMode.SqliteDefault);
            query.AddOrderBy(Schema.ArchivedJob.TimeStarted.Name, Sorting.Descending, ComparisonMode.OrdinalIgnoreCase);


            ArchivedJob archivedJob;
            using (var dbContext = database.GetContext(connectionStringDetails, true))
            {
                var table = dbContext.ExecuteQuery(query.BuildQuery("GetJobResult"));

                if (table.Rows.Count == 0) return null;

                //parse the db object into our object
                archivedJob = Map.ArchivedJob(table.Rows[0], database);

                //Add the files
                query = database.GetQueryBuilder();
                query.SelectFromTable(Schema.ArchivedJobFile.TableName);
                query.SelectAllColumns();
                query.AddWhere(Schema.ArchivedJobFile.ArchivedJobFk.Name, Comparison.Equals, archivedJob.ID, ComparisonMode.SqliteDefault);

                foreach (DataRow row in dbContext.ExecuteQuery(query.BuildQuery("GetJobResult")).Rows)
                {
                    archivedJob.JobFiles.ToList().Add(Map.ArchivedJobFile(row, database));
                }
            }

            return archivedJob;
        }

        /// <summary>
        /// Looks up several JobIds in one In query, quoting each id, and returns them newest first.
        /// It returns null, not an empty list, when nothing matches, and runs one file-table query
        /// per row.
        /// </summary>
        public List<ArchivedJob> GetJobResult(List<string> jobIds)
        {
            var query = database.GetQueryBuilder();
            query.SelectAllColumns();
            query.SelectFromTable(Schema.ArchivedJob.TableName);
            query.AddWhere(Schema.ArchivedJob.JobId.Name, Comparison.In, string.Join(",", jobIds.Select(s => QuoteSqlLiteral(s)).ToArray()), ComparisonMode.SqliteDefault);
            query.AddOrderBy(Schema.ArchivedJob.TimeStarted.Name, Sorting.Descending, ComparisonMode.OrdinalIgnoreCase);

            List<ArchivedJob> archivedJobs = new List<ArchivedJob>();

            using (var dbContext = database.GetContext(connectionStringDetails, true))
            {
                var table = dbContext.ExecuteQuery(query.BuildQuery("GetJobResult"));

                if (table.Rows.Count == 0) return null;

                foreach (DataRow rowParent in table.Rows)
                {
                    //parse the db object into our object
                    ArchivedJob archivedJob = Map.ArchivedJob(rowParent, database);

                    //Add the files
                    query = database.GetQueryBuilder();
                    query.SelectFromTable(Schema.ArchivedJobFile.TableName);
                    query.SelectAllColumns();
                    query.AddWhere(Schema.ArchivedJobFile.ArchivedJobFk.Name, Comparison.Equals, archivedJob.ID, ComparisonMode.SqliteDefault);

                    foreach (DataRow row in dbContext.ExecuteQuery(query.BuildQuery("GetJobResult")).Rows)
                    {
                        archivedJob.JobFiles.ToList().Add(Map.ArchivedJobFile(row, database));
                    }
                    archivedJobs.Add(archivedJob);
                }
            }

            return archivedJobs;
        }

        /// <summary>
        /// Returns the newest row per operation type for one cluster and VM. The optional lists
        /// narrow the types, sub-types and results, and an empty list does not filter.
        /// </summary>
        public List<ArchivedJob> GetLatest(ClusterVmIdentifier clusterVmIdentifier, List<JobOperationType> jobOperationTypes = null, List<JobSubOperationType> jobSubOperationTypes = null, List<BaseResult> resultTypes = null)
        {
            var jobOperationTypesStr = new List<string>();
            var jobSubOperationTypesStr = new List<string>();
            var resultTypesStr = new List<string>();

            if (jobOperationTypes != null)
            {
                jobOperationTypesStr = jobOperationTypes.Select(jobOperationType => ((int)jobOperationType).ToString(CultureInfo.InvariantCulture)).ToList();
            }
            if (jobSubOperationTypes != null)
            {
                jobSubOperationTypesStr = jobSubOperationTypes.Select(jobSubOperationType => ((int)jobSubOperationType).ToString(CultureInfo.InvariantCulture)).ToList();
            }
            if (resultTypes != null)
            {
                resultTypesStr = resultTypes.Select(resultType => ((int)resultType).ToString(CultureInfo.InvariantCulture)).ToList();
            }

            var query = database.GetQueryBuilder();
            query.SelectAllColumns();
            query.SelectFromTable(Schema.ArchivedJob.TableName);
            query.AddWhere(Schema.ArchivedJob.ClusterId.Name, Comparison.Equals, clusterVmIdentifier.ClusterId, ComparisonMode.SqliteDefault);
            query.AddWhere(Schema.ArchivedJob.SourceVirtualMachineSystemId.Name, Comparison.Equals, clusterVmIdentifier.VirtualMachineSystemId, ComparisonMode.SqliteDefault);

            if (jobOperationTypesStr.Count > 0)
            {
                query.AddWhere(Schema.ArchivedJob.JobOperationType.Name, Comparison.In, StringUtilities.Join(",", jobOperationTypesStr));
            }

            if (jobSubOperationTypesStr.Count > 0)
            {
                query.AddWhere(Schema.ArchivedJob.JobSubOperationType.Name, Comparison.In, StringUtilities.Join(",", jobSubOperationTypesStr));
            }

            if (resultTypesStr.Count > 0)
            {
                query.AddWhere(Schema.ArchivedJob.JobResult.Name, Comparison.In, StringUtilities.Join(",", resultTypesStr));
            }



            query.AddOrderBy(Schema.ArchivedJob.TimeStarted.Name, Sorting.Descending, ComparisonMode.OrdinalIgnoreCase);

            List<ArchivedJob> archivedJobs = new List<ArchivedJob>();
            using (var dbContext = database.GetContext(connectionStringDetails, true))
            {
                var table = dbContext.ExecuteQuery(query.BuildQuery("GetLatest"));

                // Returns null, not an empty list, when the cluster and VM have no matching rows.
                if (table.Rows.Count == 0) return null;

                // With no type list, every value of JobOperationType is tried, so each type
                // present in the rows yields one entry.
                if (jobOperationTypesStr.Count == 0)
                {
                    //no filters at all
                    jobOperationTypesStr.AddRange(Enum.GetValues(typeof(JobOperationType)).Cast<JobOperationType>().Select(operation => ((int)operation).ToString(CultureInfo.InvariantCulture)));
                }

                // For each type string s, the DataTable is filtered with "<column> = s", and the
                // first matching row is mapped into one result.
                foreach (var jobOperationTypeStr in jobOperationTypesStr)
                {
                    var jobs = table.Select($"{Schema.ArchivedJob.JobOperationType.Name} = {jobOperationTypeStr}");
                    if (jobs.Length > 0)
                    {
                        //parse the db object into our object
                        var archivedJob = Map.ArchivedJob(jobs[0], database);
                        archivedJobs.Add(archivedJob);
                    }
                }
            }

            // The per-type results are re-sorted by start time, newest first, because the loop
            // above produces them in type order.
            return archivedJobs.OrderByDescending(x => x.OperationResult.TimeStarted).ToList();

        }

        /// <summary>
        /// Creates a cursor over the given range and parameters and registers it under a new Guid
        /// token. The caller must pass that token to GetNew or GetNext, and release it with
        /// EndQuery.
        /// </summary>
        public string BeginQuery(DateTime? from = null, DateTime? to = null, ArchivedJobQueryParameters archivedJobQueryParameters = null)
        {
            string queryGuid = Guid.NewGuid().ToString();
            ArchivedJobQuery query = new ArchivedJobQuery(database, connectionStringDetails, from, to, archivedJobQueryParameters);
            lock (queries)
            {
                queries.Add(queryGuid, query);
            }

            return queryGuid;
        }

        /// <summary>
        /// Reads the next batch from the token's cursor, passing true as its third argument. An
        /// unknown token throws a coded exception.
        /// </summary>
        public List<ArchivedJob> GetNew(string queryGuid, out bool moreJobsAvailable, int maxItems = int.MaxValue)
        {
            moreJobsAvailable = false;
            ArchivedJobQuery query;
            //get query
            lock (queries)
            {
                if (!queries.ContainsKey(queryGuid))
                {
                    throw new Exception("ALTERR_HISTORYPROVIDER_015");
                }

                // The lock covers only the lookup. The cursor itself is read outside the lock, so
                // calls on different tokens do not wait on each other.
                query = queries[queryGuid];
            }

            //return items
            return query.GetNext(out moreJobsAvailable, maxItems, true);
        }

        /// <summary>
        /// Same as GetNew but passes false to the cursor, and uses its own error code for an
        /// unknown token.
        /// </summary>
        public List<ArchivedJob> GetNext(string queryGuid, out bool moreJobsAvailable, int maxItems = int.MaxValue)
        {
            moreJobsAvailable = false;
            ArchivedJobQuery query;

            lock (queries)
            {
                if (!queries.ContainsKey(queryGuid))
                {
                    throw new Exception("ALTERR_HISTORYPROVIDER_016");
                }
                query = queries[queryGuid];
            }

            return query.GetNext(out moreJobsAvailable, maxItems, false);
        }

        /// <summary>
        /// Returns the first page of maxItems rows for the ten operation types listed, newest
        /// first, by delegating to the filter-based Get. Each type is listed without a sub-type,
        /// and the total count is discarded.
        /// </summary>
        public List<ArchivedJob> GetSets(int maxItems = int.MaxValue)
        {
            OperationHistoryFilter filter = new OperationHistoryFilter()
            {
                PageIndex = 1,
                PageSize = maxItems,
                JobOperationTypes = new Dictionary<JobOperationType, JobSubOperationType?>()
                {
                    {
                        JobOperationType.Backup, null
                    },
                    {
                        JobOperationType.OffsiteBackup, null
                    },
                    {
                        JobOperationType.Restore, null
                    },
                    {
                        JobOperationType.InstantBoot, null
                    },
                    {
                        JobOperationType.SecondaryRemoteRestore, null
                    },
                    {
                        JobOperationType.Verification, null
                    },
                    {
                        JobOperationType.OffsiteCopyCancel, null
                    },
                    {
                        JobOperationType.ReplicaInstantBoot, null
                    },
                    {
                        JobOperationType.ReplicaPromote, null
                    },
                    {
                        JobOperationType.CheckLicense, null
                    },
                },
                Sorting = new List<OperationHistoryFilter.ColumnSorting>()
                {
                    new OperationHistoryFilter.ColumnSorting()
                    {
                        ColumnName = Schema.ArchivedJob.TimeStarted.Name,
                        SortAsc = false
                    }
                }
            };

            return Get(filter, out var totalRecordsDisplay);
        }

        /// <summary>
        /// Removes the token's cursor. An unknown or already removed token is ignored, so calling
        /// this twice does not throw.
        /// </summary>
        public void EndQuery(string queryGuid)
        {
            lock (queries)
            {
                if (queries.ContainsKey(queryGuid))
                {
                    queries.Remove(queryGuid);
                }
            }
        }

        /// <summary>
        /// Reports whether the token is still registered, taking the same lock as the other token
        /// methods.
        /// </summary>
        public bool IsQueryTokenValid(string queryGuid)
        {
            lock (queries)
            {
                return queries.ContainsKey(queryGuid);
            }
        }

        #endregion IArchivedJobProvider

        #region Private Methods

        /// <summary>
        /// Wraps a value in single quotes and doubles any quote inside it; null becomes ''. For
        /// example, it's becomes 'it''s'.
        /// </summary>
        private static string QuoteSqlLiteral(string value)
        {
            return "'" + (value ?? string.Empty).Replace("'", "''") + "'";
        }

        /// <summary>
        /// Sets the user version to 5 on a database that reads 0, then creates both tables and the
        /// summary view when they are missing, all in one commit.
        /// </summary>
        private void CreateArchivedJobSchema()
        {
            using (var dbContext = database.GetContext(connectionStringDetails))
            {

                if (dbContext.GetUserVersion() == 0)
                {
                    dbContext.SetUserVersion(5);
                }

                dbContext.CreateTableIfNotExists(Schema.ArchivedJob.TableName, Schema.ArchivedJob.Fields);
                dbContext.CreateTableIfNotExists(Schema.ArchivedJobFile.TableName, new List<FieldProperty>() { Schema.ArchivedJobFile.ArchivedJobFileId, Schema.ArchivedJobFile.ArchivedJobFk, Schema.ArchivedJobFile.SourceFilePath, Schema.ArchivedJobFile.DestinationFilePath, Schema.ArchivedJobFile.ActionCode });

                dbContext.CreateViewIfNotExists(Schema.SourceBackupLocationTimeStartedView.ViewName, GetSourceBackupLocationTimeStartedViewSqlStatement());

                dbContext.Commit();
            }
        }

        /// <summary>
        /// Brings an existing database up to user version 6. Version-gated steps add columns from
        /// older layouts, and presence checks add later columns whatever the version. If anything
        /// changed, the view is rebuilt and the version is set to 6.
        /// </summary>
        private void UpdateArchivedJobSchema()
        {
            bool isDBModified = false;
            using (var dbContext = database.GetContext(connectionStringDetails))
            {
                // A database still at version 0 counts as modified, so the view is rebuilt and the
                // version is set.
                if (dbContext.GetUserVersion() == 0)
                {
                    isDBModified = true;
                }

                // Columns from versions 1 and 3 are added without a presence check, relying on the
                // version number alone.
                if (dbContext.GetUserVersion() <= 1)
                {
                    dbContext.AddColumn(Schema.ArchivedJob.TableName, Schema.ArchivedJob.SourceVirtualMachineDbId.Name, "TEXT");
                    dbContext.AddColumn(Schema.ArchivedJob.TableName, Schema.ArchivedJob.DestinationVirtualMachineDbId.Name, "TEXT");
                    isDBModified = true;
                }

                // Version 2 adds no columns, but still forces the view rebuild and the version
                // update.
                if (dbContext.GetUserVersion() <= 2)
                {
                    isDBModified = true;
                }

                if (dbContext.GetUserVersion() <= 3)
                {
                    dbContext.AddColumn(Schema.ArchivedJob.TableName, Schema.ArchivedJob.LicenseKey.Name, "TEXT");
                    dbContext.AddColumn(Schema.ArchivedJob.TableName, Schema.ArchivedJob.SplaLicense.Name, "INTEGER");
                    isDBModified = true;
                }

                // The column list is read once, after the version-gated additions above. The
                // checks that follow depend only on columns they do not add themselves.
                var cols = dbContext.GetColumnNames(Schema.ArchivedJob.TableName).ToList();

                // The version 4 columns are checked for presence before they are added, so a
                // partly migrated table does not fail on a duplicate column.
                if (dbContext.GetUserVersion() <= 4)
                {
                    if (!cols.Any(x => x.Equals(Schema.ArchivedJob.TotalVmSourceSize.Name, StringComparison.OrdinalIgnoreCase)))
                    {
                        dbContext.AddColumn(Schema.ArchivedJob.TableName, Schema.ArchivedJob.TotalVmSourceSize.Name, "INTEGER");
                    }

                    if (!cols.Any(x => x.Equals(Schema.ArchivedJob.TotalLatestSize.Name, StringComparison.OrdinalIgnoreCase)))
                    {
                        dbContext.AddColumn(Schema.ArchivedJob.TableName, Schema.ArchivedJob.TotalLatestSize.Name, "INTEGER");
                    }

                    isDBModified = true;
                }

                // Each of these columns is added whenever it is absent, whatever the user version,
                // so a database that already reads version 6 can still gain them.
                if (!cols.Any(x => x.Equals(Schema.ArchivedJob.ImmutableExpiryDate.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    dbContext.AddColumn(Schema.ArchivedJob.TableName, Schema.ArchivedJob.ImmutableExpiryDate.Name, "TEXT");
                    isDBModified = true;
                }

                if (!cols.Any(x => x.Equals(Schema.ArchivedJob.CbtBackupStatus.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    dbContext.AddColumn(Schema.ArchivedJob.TableName, Schema.ArchivedJob.CbtBackupStatus.Name, "INTEGER");
                    isDBModified = true;
                }

                if (!cols.Any(x => x.Equals(Schema.ArchivedJob.CbtValidationStatus.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    dbContext.AddColumn(Schema.ArchivedJob.TableName, Schema.ArchivedJob.CbtValidationStatus.Name, "INTEGER");
                    isDBModified = true;
                }

                if (!cols.Any(x => x.Equals(Schema.ArchivedJob.UncompressedWrittenData.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    dbContext.AddColumn(Schema.ArchivedJob.TableName, Schema.ArchivedJob.UncompressedWrittenData.Name, "INTEGER");
                    isDBModified = true;
                }

                if (!cols.Any(x => x.Equals(Schema.ArchivedJob.RealmId.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    dbContext.AddColumn(Schema.ArchivedJob.TableName, Schema.ArchivedJob.RealmId.Name, "TEXT");
                    isDBModified = true;
                }

                if (!cols.Any(x => x.Equals(Schema.ArchivedJob.DestinationBackupLocationPoolId.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    dbContext.AddColumn(Schema.ArchivedJob.TableName, Schema.ArchivedJob.DestinationBackupLocationPoolId.Name, "TEXT");
                    isDBModified = true;
                }


                if (!cols.Any(x => x.Equals(Schema.ArchivedJob.MigratedToV7.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    dbContext.AddColumn(Schema.ArchivedJob.TableName, Schema.ArchivedJob.MigratedToV7.Name, "INTEGER");
                    isDBModified = true;
                }

                if (!cols.Any(x => x.Equals(Schema.ArchivedJob.EntityType.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    dbContext.AddColumn(Schema.ArchivedJob.TableName, Schema.ArchivedJob.EntityType.Name, "INTEGER");
                    isDBModified = true;
                }

                // The view is dropped and recreated so that it matches the migrated table, and
                // then the version is set to 6. Nothing is committed when no step made a change.
                if (isDBModified)
                {
                    dbContext.DropView(Schema.SourceBackupLocationTimeStartedView.ViewName);
                    dbContext.CreateViewIfNotExists(Schema.SourceBackupLocationTimeStartedView.ViewName, GetSourceBackupLocationTimeStartedViewSqlStatement());
                    dbContext.SetUserVersion(6);
                    dbContext.Commit();
                }
            }

        }

        /// <summary>
        /// Builds the view's SELECT: it takes the maximum TimeStarted for each source location,
        /// cluster and VM, over rows whose operation type and result equal the literal 1 and that
        /// are not deleted.
        /// </summary>
        private string GetSourceBackupLocationTimeStartedViewSqlStatement()
        {
            var query = database.GetQueryBuilder();
            query.SelectColumns(Schema.ArchivedJob.SourceBackupLocationId.Name, Schema.ArchivedJob.ClusterId.Name, Schema.ArchivedJob.SourceVirtualMachineSystemId.Name, query.BuildAggregation(Schema.ArchivedJob.TimeStarted.FullName, AggregationType.Max, Schema.ArchivedJob.TimeStarted.Name));
            query.AddWhere(Schema.ArchivedJob.JobOperationType.Name, Comparison.Equals, 1, ComparisonMode.SqliteDefault);
            query.AddWhere(Schema.ArchivedJob.JobResult.Name, Comparison.Equals, 1, ComparisonMode.SqliteDefault);
            query.AddWhere(Schema.ArchivedJob.Deleted.Name, Comparison.Equals, 0, ComparisonMode.SqliteDefault);
            query.SelectFromTable(Schema.ArchivedJob.TableName);
            var groups = new List<GroupByClause>() { new GroupByClause(Schema.ArchivedJob.SourceBackupLocationId.Name, ComparisonMode.OrdinalIgnoreCase), new GroupByClause(Schema.ArchivedJob.ClusterId.Name, ComparisonMode.OrdinalIgnoreCase), new GroupByClause(Schema.ArchivedJob.SourceVirtualMachineSystemId.Name, ComparisonMode.OrdinalIgnoreCase) };
            query.GroupBy(groups.ToArray());
            return query.BuildQuery("GetSourceBackupLocationTimeStartedViewSqlStatement");
        }

        /// <summary>
        /// Writes a job's final state as a new row in one step, together with its file rows, with
        /// no earlier Insert needed. It returns the new archive id.
        /// </summary>
        public string InsertComplete(Job job)
        {
            if (job == null)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Cannot insert a null job");
                throw new Exception("ALTERR_HISTORYPROVIDER_011");
            }

            //map the operation parameters to an archived job db object
            var archivedJob = Map.ArchivedJob(job);
            archivedJob.Deleted = false;
            archivedJob.ClusterId = job.ClusterId;
            // The job's own result object is used, so the Failed and time defaults set below also
            // show on job.OperationResult. A new result is created only when the job has none.
            archivedJob.OperationResult = job.OperationResult;

            //Make sure we have an unique archaive history ID
            archivedJob.ID = Guid.NewGuid().ToString();

            if (archivedJob.OperationResult == null)
            {
                archivedJob.OperationResult = new BaseOperationResult();
            }

            BackupLocation backupLocation = new BackupLocation();
            var host = new HostBase() { HostType = job.HostType, HostName = job.HostName, HostLabel = job.HostLabel, ID = job.HostId };
            BackupLocation destinationBackupLocation = new BackupLocation();
            var destinationHost = new HostBase() { HostType = HostType.Unknown };
            VirtualMachineBase restoredAsVirtualMachine = new VirtualMachineBase();
            var userId = string.Empty;
            var username = string.Empty;
            Guid realmId = new Guid();

            if (archivedJob.OperationResult.JobResult == BaseResult.NotStarted ||
                archivedJob.OperationResult.JobResult == BaseResult.Unknown)
            {
                archivedJob.OperationResult.JobResult = BaseResult.Failed;
            }

            if (job.HostType == HostType.VmWare && job.JobType.OperationType == JobOperationType.Backup && job.OperationResult is BackupOperationResult && job.OperationResult.JobResult == BaseResult.Success)
            {
                archivedJob.CbtBackupStatus = ((BackupOperationResult)job.OperationResult).CbtBackupStatus;
                archivedJob.CbtValidationStatus = ((BackupOperationResult)job.OperationResult).CbtValidationStatus;
            }

            if (job.JobType.OperationType == JobOperationType.Backup && job.OperationParameters != null && job.OperationParameters is BackupParameters)
            {
                var backupParams = (BackupParameters)job.OperationParameters;

                if (backupParams.VersionTime > DateTime.MinValue)
                {
                    archivedJob.OperationResult.TimeStarted = backupParams.VersionTime;
                }
            }

            if (archivedJob.OperationResult.TimeStarted == null)
            {
                archivedJob.OperationResult.TimeStarted = DateTime.Now;
            }

            if (archivedJob.OperationResult.TimeEnded == null)
            {
                archivedJob.OperationResult.TimeEnded = DateTime.Now;
            }

            if (job.OperationRetrospective is BackupRetrospective)
            {
                var backupRetro = (BackupRetrospective)job.OperationRetrospective;

                backupLocation = backupRetro.BackedUpToLocation;
                host = backupRetro.Host;
                realmId = backupRetro.RealmId;

                // A Replication job takes its destination location and user from the backup
                // retrospective, but only when ReplicationLocation is set. The source location and
                // host still come from the same retrospective.
                if (job.JobType.OperationType == JobOperationType.Replication && backupRetro.ReplicationLocation != null)
                {
                    destinationBackupLocation = backupRetro.ReplicationLocation;
                    username = backupRetro.ReplicationUserName;
                    userId = backupRetro.ReplicationUserId;

                    archivedJob.DestinationBackupLocationDetails = destinationBackupLocation.ToString();
                    archivedJob.DestinationBackupLocationId = destinationBackupLocation.ID;
                    archivedJob.UserName = username;
                    archivedJob.UserId = userId;
                }
            }
            else if (job.OperationRetrospective is RestoreRetrospective)
            {
                var restoreRetro = (RestoreRetrospective)job.OperationRetrospective;

                host = restoreRetro.OriginalHost;
                destinationHost = restoreRetro.RestoreToHost;
                restoredAsVirtualMachine = restoreRetro.RestoredAsVirtualMachine;
                backupLocation = restoreRetro.RestoredFromLocation;
            }
            else if (job.OperationRetrospective is InstantBootRetrospective)
            {
                var instantBootRetro = (InstantBootRetrospective)job.OperationRetrospective;

                host = instantBootRetro.OriginalHost;
                destinationHost = instantBootRetro.RestoreToHost;
                restoredAsVirtualMachine = instantBootRetro.RestoredAsVirtualMachine;
                backupLocation = instantBootRetro.RestoredFromLocation;
            }
            else if (job.OperationRetrospective is OffsiteCopyRetrospective)
            {
                var restoreRetro = (OffsiteCopyRetrospective)job.OperationRetrospective;

                backupLocation = restoreRetro.CopiedFromLocation;
                destinationBackupLocation = restoreRetro.CopiedToLocation;
                host = restoreRetro.Host;
                userId = restoreRetro.UserId;
                username = restoreRetro.UserName;
                realmId = restoreRetro.RealmId;

                // Offsite copies must carry OffsiteCopyParameters, which supply the destination
                // pool id; any other parameter type throws.
                if (job.OperationParameters is OffsiteCopyParameters offsiteParams)
                {
                    archivedJob.DestinationBackupLocationPoolId = offsiteParams.OffsiteBackupLocationPoolId;
                    // When the retrospective has no destination location, the target location from
                    // the parameters is used.
                    if (destinationBackupLocation == null)
                    {
                        //this is now only to support back compat with older agents
                        destinationBackupLocation = offsiteParams.TargetBackupLocation;
                    }
                }
                else
                {
                    //Should never be reached
                    throw new Exception("Failed to interpret the operation parameters of an OffsiteCopyRetrospective");
                }
            }
            else if (job.OperationRetrospective is OffsiteRestoreRetrospective)
            {
                var restoreRetro = (OffsiteRestoreRetrospective)job.OperationRetrospective;

                host = restoreRetro.OriginalHost;
                destinationHost = restoreRetro.RestoreToHost;
                restoredAsVirtualMachine = restoreRetro.RestoredAsVirtualMachine;
                backupLocation = restoreRetro.RestoredFromLocation;
                userId = restoreRetro.UserId;
                username = restoreRetro.UserName;
            }
            else if (job.OperationRetrospective is VerificationRetrospective)
            {
                var verificationRetro = (VerificationRetrospective)job.OperationRetrospective;
                backupLocation = verificationRetro.VerificationLocation;
            }

            if (backupLocation != null)
            {
                switch (backupLocation.LocationType)
                {
                    case LocationType.Local:
                        var localBl = (LocalBackupLocation)backupLocation;
                        archivedJob.SourceBackupLocationDetails = localBl + (localBl.ConnectedToHost != null
                                                                          ? " on " + localBl.ConnectedToHost.HostName
                                                                          : string.Empty);
                        break;
                    case LocationType.Network:
                        var networkBl = (NetworkBackupLocation)backupLocation;
                        archivedJob.SourceBackupLocationDetails = networkBl.ToString();
                        break;
                    case LocationType.Server:
                        var serverBl = (ServerBackupLocation)backupLocation;
                        archivedJob.SourceBackupLocationDetails = serverBl.ToString();
                        break;
                    case LocationType.Cloud:
                        var cloudBL = (CloudBackupLocation)backupLocation;
                        archivedJob.SourceBackupLocationDetails = cloudBL.ToString();
                        break;
                    case LocationType.S3:
                        var s3Bl = (S3BackupLocation)backupLocation;
                        archivedJob.SourceBackupLocationDetails = s3Bl.ToString();
                        break;
                    default:
                        break;
                }
            }

            if (destinationBackupLocation != null)
            {
                switch (destinationBackupLocation.LocationType)
                {
                    case LocationType.Local:
                        var localBl = (LocalBackupLocation)destinationBackupLocation;
                        archivedJob.DestinationBackupLocationDetails = localBl + (localBl.ConnectedToHost != null
                                                                          ? " on " + localBl.ConnectedToHost.HostName
                                                                          : string.Empty);
                        break;
                    case LocationType.Network:
                        var networkBl = (NetworkBackupLocation)destinationBackupLocation;
                        archivedJob.DestinationBackupLocationDetails = networkBl.ToString();
                        break;
                    case LocationType.Server:
                        var serverBl = (ServerBackupLocation)destinationBackupLocation;
                        archivedJob.DestinationBackupLocationDetails = serverBl.ToString();
                        // For Server, Cloud and S3 destinations, an OffsiteCopyOperationResult
                        // also supplies the immutable expiry date. Local and Network destinations
                        // never set it.
                        if (job.OperationResult is OffsiteCopyOperationResult operationResult)
                        {
                            archivedJob.ImmutableExpiryDate = operationResult.ImmutableExpiryDate;
                        }
                        break;
                    case LocationType.Cloud:
                        var cloudBL = (CloudBackupLocation)destinationBackupLocation;
                        archivedJob.DestinationBackupLocationDetails = cloudBL.ToString();
                        if (job.OperationResult is OffsiteCopyOperationResult offResult)
                        {
                            archivedJob.ImmutableExpiryDate = offResult.ImmutableExpiryDate;
                        }
                        break;
                    case LocationType.S3:
                        var s3Bl = (S3BackupLocation)destinationBackupLocation;
                        archivedJob.DestinationBackupLocationDetails = s3Bl.ToString();
                        if (job.OperationResult is OffsiteCopyOperationResult backupResult)
                        {
                            archivedJob.ImmutableExpiryDate = backupResult.ImmutableExpiryDate;
                        }
                        break;
                    default:
                        break;
                }
            }

            using (var dbContext = database.GetContext(connectionStringDetails))
            {
                var query = database.GetQueryBuilder();
                query.QueryType = QueryType.Insert;
                query.SelectFromTable(Schema.ArchivedJob.TableName);
                query.Inserts = Map.ArchivedJobValues(archivedJob, backupLocation, host, destinationBackupLocation, destinationHost, restoredAsVirtualMachine, userId, username, realmId);
                dbContext.ExecuteNonQuery(query.BuildQuery("InsertComplete"));

                // Unlike Insert and Update, a null JobFiles collection is tolerated here and
                // simply writes no file rows.
                if (archivedJob.JobFiles != null)
                {
                    foreach (var jobFile in archivedJob.JobFiles)
                    {
                        //Make sure we have an unique jobfile ID
                        var archivedJobFileId = Guid.NewGuid().ToString();
                        query = database.GetQueryBuilder();
                        query.QueryType = QueryType.Insert;
                        query.SelectFromTable(Schema.ArchivedJobFile.TableName);
                        query.Inserts = Map.ArchivedJobFileValues(jobFile, archivedJobFileId, archivedJob.ID);
                        dbContext.ExecuteNonQuery(query.BuildQuery("InsertComplete"));
                    }
                }

                dbContext.Commit();
            }

            // Notification only happens when the job carries a VM database id.
            if (!string.IsNullOrEmpty(job.VirtualMachineDbId))
            {
                OnJobArchiveUpdated(job.VirtualMachineDbId, archivedJob);
            }

            logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Job ID: " + job.ID + " successfully updated");
            return archivedJob.ID;
        }

        /// <summary>
        /// Returns the SourceHostId of every CheckLicense row that started within the last 24 hours
        /// of local time. One id is returned per row, so a host may appear more than once.
        /// </summary>
        public List<string> GetLatestDisconnectedHostIds()
        {
            DateTime from = DateTime.Now.AddDays(-1);

            List<ArchivedJob> operations = new List<ArchivedJob>();
            using (var context = database.GetContext(connectionStringDetails, true))
            {
                List<string> columns = new List<string>() { Schema.ArchivedJob.RowId.Name };
                columns.AddRange(Schema.ArchivedJob.Fields.Select(field => field.Name));

                var query = database.GetQueryBuilder();
                query.SelectColumns(columns.ToArray());
                query.SelectFromTable(Schema.ArchivedJob.TableName);
                query.AddWhere(Schema.ArchivedJob.JobOperationType.Name, Comparison.Equals, (int)JobOperationType.CheckLicense, ComparisonMode.OrdinalIgnoreCase);
                query.AddWhere(Schema.ArchivedJob.TimeStarted.Name, Comparison.GreaterThan, from, ComparisonMode.OrdinalIgnoreCase);

                var table = context.ExecuteQuery(query.BuildQuery("GetLatestDisconnectedHostIds"));

                operations.AddRange(table.Rows.Cast<DataRow>().Select(row => Map.ArchivedJob(row, database)));
            }

            return operations.Select(x => x.SourceHostId).ToList();
        }

        #endregion Private Methods

        /// <summary>
        /// Deletes every archive row with this JobId in one committed statement. This query leaves
        /// the file table unchanged.
        /// </summary>
        public void DeleteByJobId(string jobId)
        {
            var query = database.GetQueryBuilder();
            query.QueryType = QueryType.Delete;
            query.SelectFromTable(Schema.ArchivedJob.TableName);
            query.AddWhere(Schema.ArchivedJob.JobId.Name, Comparison.Equals, jobId, ComparisonMode.SqliteDefault);


            using (var dbContext = database.GetContext(connectionStringDetails))
            {
                dbContext.ExecuteNonQuery(query.BuildQuery("DeleteByJobId"));
                dbContext.Commit();
            }
        }
    }
}
