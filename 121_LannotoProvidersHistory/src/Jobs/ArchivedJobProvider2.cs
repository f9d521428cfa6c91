/*
 * Reads finished archived jobs from the database for a paged history view. Get turns the filter's
 * search text, host ids, operation types, date range, host types and exclusions into where entries
 * on one query builder, and always adds a condition that drops in-progress jobs. It runs that
 * builder first as a count and then, with the same conditions, as a column select with ordering
 * and a limit. The count goes back through the out parameter; when it is zero, the second query is
 * skipped. GetProper forwards to Get.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Lannoto.Providers.History.Jobs.Helpers;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.Database;
using Lannoto.Contracts.Data.Database.Clauses;
using Lannoto.Contracts.Data.Database.Enums;
using Lannoto.Contracts.Data.History;
using Lannoto.Contracts.Data.Logging;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.History;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Data.Jobs;
using Mapper = Lannoto.Providers.History.Jobs.Helpers.Map;
using HostType = Lannoto.Vmb.SharedContracts.Data.Config.HostType;
using JobOperationType = Lannoto.Vmb.SharedContracts.Data.Jobs.JobOperationType;

namespace Lannoto.Providers.History.Jobs
{
    public class ArchivedJobProvider2 : IArchivedJobProvider2
    {
        private readonly IDatabase database;
        private readonly ConnectionStringDetails connectionStringDetails;
        private readonly ILogProvider logProvider;

        /// <summary>
        /// The database and connection details are required. A missing log provider is replaced
        /// with a BlankLogProvider, so the field is never null.
        /// </summary>
        public ArchivedJobProvider2(IDatabase database, ConnectionStringDetails connectionStringDetails, ILogProvider logProvider = null)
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
                logProvider = new BlankLogProvider();

            this.database = database;
            this.connectionStringDetails = connectionStringDetails;
            this.logProvider = logProvider;
        }

        /// <summary>
        /// Get operation history
        /// </summary>
        /// <param name="filter">Filter</param>
        /// <param name="totalRecords">Number of total records in database that match filter</param>
        /// <returns>List of operation history items</returns>
        public List<ArchivedJob> Get(OperationHistoryFilter filter, out int totalRecords)
        {
            var operationHistoryList = new List<ArchivedJob>();
            // Both queries run on this one context, which is disposed when the block ends,
            // including on the early return after a zero count.
            using (IDatabaseContext dbContext = this.database.GetContext(this.connectionStringDetails, true))
            {
                // One builder serves both queries, so every where entry added before SelectCount
                // also applies to the later row select.
                IQueryBuilder queryBuilder = this.database.GetQueryBuilder();
                queryBuilder.QueryType = QueryType.Select;
                queryBuilder.SelectFromTable(Schema.ArchivedJob.TableName);

                #region Count

                if (!string.IsNullOrEmpty(filter.Search))
                {
                    // Wrapping in percent signs makes the LIKE match anywhere in SourceVmName; for
                    // example, "web" becomes "%web%".
                    string search = $"%{filter.Search}%";
                    var whereClause = new WhereClause(Schema.ArchivedJob.SourceVmName.Name, Comparison.Like, search, ComparisonMode.SqliteDefault);
                    queryBuilder.AddWhere(whereClause);
                }
                if (filter.HostIds != null && filter.HostIds.Count > 0)
                {
                    List<string> hostIds = filter.HostIds.Select(s => Convert.ToString(s)).ToList();
                    // The first id starts the clause and the rest are OR'ed onto it, so ids 3 and
                    // 7 give SourceHostId = 3 OR SourceHostId = 7, added as a single where entry.
                    var hostClause = new WhereClause(Schema.ArchivedJob.SourceHostId.Name, Comparison.Equals, hostIds[0], ComparisonMode.SqliteDefault, LogicOperator.And);
                    for (int i = 1; i < hostIds.Count; i++)
                    {
                        hostClause.AddClause(LogicOperator.Or, Schema.ArchivedJob.SourceHostId.Name, Comparison.Equals, hostIds[i], ComparisonMode.SqliteDefault);
                    }
                    queryBuilder.AddWhere(hostClause);
                }
                if (filter.JobOperationTypes != null && filter.JobOperationTypes.Count > 0)
                {
                    // Per-operation conditions are collected at where level 2, which is joined to
                    // the other conditions with And.
                    queryBuilder.AddWhereLevel(2, LogicOperator.And);
                    List<JobOperationType> jobOperationTypes = filter.JobOperationTypes.Select(s => s.Key).ToList();
                    for (int i = 0; i < filter.JobOperationTypes.Count; i++)
                    {

                        // JobOperationTypes is enumerated as key/value pairs. Its keys are indexed
                        // back into it here to get each operation's optional sub-operation.
                        var subOperation = filter.JobOperationTypes[jobOperationTypes[i]];
                        // Each operation's clause is OR'ed with the next, and only the last one
                        // carries And. For example, types A with sub-operation S and B with none
                        // give (type = A AND sub = S) OR type = B.
                        var whereLevel2 = new WhereClause(Schema.ArchivedJob.JobOperationType.Name, Comparison.Equals, (int)jobOperationTypes[i], ComparisonMode.SqliteDefault, i < filter.JobOperationTypes.Count - 1 ? LogicOperator.Or : LogicOperator.And);
                        if (subOperation.HasValue)
                        {
                            whereLevel2.AddClause(LogicOperator.And, Schema.ArchivedJob.JobSubOperationType.Name, Comparison.Equals, (int)subOperation.Value, ComparisonMode.SqliteDefault);
                        }
                        queryBuilder.AddWhere(whereLevel2, 2);
                    }
                }
                else if (filter.OperationTypes != null && filter.OperationTypes.Count > 0)
                {
                    // The numeric values are joined into a single comma-separated In value, for
                    // example "1,4".
                    string[] operationTypes = filter.OperationTypes.Select(operationType => ((int)operationType).ToString()).ToArray();
                    queryBuilder.AddWhere(new WhereClause(Schema.ArchivedJob.JobOperationType.Name, Comparison.In, string.Join(",", operationTypes), ComparisonMode.SqliteDefault));
                }

                if (filter.FromDate != null || filter.ToDate != null)
                {
                    // FromDate is moved to midnight and ToDate to 23:59:59 on the same day, both
                    // marked UTC without conversion, so whole days match. These values are written
                    // back into the caller's filter object.
                    if (filter.FromDate != null)
                        filter.FromDate = new DateTime(filter.FromDate.Value.Year, filter.FromDate.Value.Month, filter.FromDate.Value.Day, 0, 0, 0, DateTimeKind.Utc);
                    if (filter.ToDate != null)
                        filter.ToDate = new DateTime(filter.ToDate.Value.Year, filter.ToDate.Value.Month, filter.ToDate.Value.Day, 23, 59, 59, DateTimeKind.Utc);
                    if (filter.FromDate != null && filter.ToDate != null)
                    {
                        // With both bounds set, a single clause requires TimeStarted to fall
                        // inside the inclusive range.
                        var whereLevel2 = new WhereClause(Schema.ArchivedJob.TimeStarted.Name, Comparison.GreaterOrEquals, filter.FromDate.Value, ComparisonMode.SqliteDefault);
                        whereLevel2.AddClause(LogicOperator.And, Schema.ArchivedJob.TimeStarted.Name, Comparison.LessOrEquals, filter.ToDate.Value, ComparisonMode.SqliteDefault);
                        queryBuilder.AddWhere(whereLevel2);
                    }
                    else
                    {
                        // Only one bound is set here, so a single open-ended comparison is added.
                        WhereClause whereClause = filter.FromDate != null ? new WhereClause(Schema.ArchivedJob.TimeStarted.Name, Comparison.GreaterOrEquals, filter.FromDate.Value, ComparisonMode.SqliteDefault) : new WhereClause(Schema.ArchivedJob.TimeStarted.Name, Comparison.LessOrEquals, filter.ToDate.Value, ComparisonMode.SqliteDefault);
                        queryBuilder.AddWhere(whereClause);
                    }
                }

                if (filter.HostTypes != null && filter.HostTypes.Count > 0)
                {
                    // Entries equal to default(HostType) are dropped before the remaining values
                    // are joined into an In list.
                    string[] hostTypes = filter.HostTypes.Where(t => t != default(HostType)).Select(hostType => ((int)hostType).ToString()).ToArray();
                    queryBuilder.AddWhere(new WhereClause(Schema.ArchivedJob.SourceHostType.Name, Comparison.In, string.Join(",", hostTypes), ComparisonMode.SqliteDefault));

                }

                // Jobs still in progress are never counted or returned, whatever the filter holds.
                queryBuilder.AddWhere(new WhereClause(Schema.ArchivedJob.JobResult.Name, Comparison.NotEquals, BaseResult.InProgress, ComparisonMode.SqliteDefault, LogicOperator.And));

                if (filter.JobOperationExcludes != null)
                {
                    foreach (JobOperationTypeExclude exclude in filter.JobOperationExcludes)
                    {
                        // Each exclusion is built from its operation type, narrowed by
                        // sub-operation and result when those have values, and added as its own
                        // where entry.
                        WhereClause whereClause = new WhereClause(Schema.ArchivedJob.JobOperationType.Name, Comparison.Equals, exclude.JobOperationType, ComparisonMode.SqliteDefault, LogicOperator.And, true);
                        if (exclude.SubOperationType.HasValue)
                        {
                            whereClause.AddClause(LogicOperator.And, Schema.ArchivedJob.JobSubOperationType.Name, Comparison.Equals, exclude.SubOperationType.Value, ComparisonMode.SqliteDefault);
                        }
                        if (exclude.Result.HasValue)
                        {
                            whereClause.AddClause(LogicOperator.And, Schema.ArchivedJob.JobResult.Name, Comparison.Equals, (int)exclude.Result.Value, ComparisonMode.SqliteDefault);
                        }

                        queryBuilder.AddWhere(whereClause);
                    }
                }


                // The count covers every condition added above but ignores paging. int.Parse
                // throws if the scalar is not an integer string.
                queryBuilder.SelectCount();
                string sql = queryBuilder.BuildQuery();
                totalRecords = int.Parse(dbContext.ExecuteScalar(sql));
                // The second query is skipped entirely when nothing matches.
                if (totalRecords == 0)
                {
                    return operationHistoryList;
                }

                #endregion

                // The row query selects every column listed in the schema, reusing the where
                // entries already on the builder.
                queryBuilder.SelectColumns(Schema.ArchivedJob.Fields.Select(s => s.Name).ToArray());

                if (filter.Sorting != null)
                {
                    List<string> columnNames = Schema.ArchivedJob.Fields.Select(s => s.Name).ToList();
                    foreach (OperationHistoryFilter.ColumnSorting columnSorting in filter.Sorting)
                    {
                        // Requested sort names are matched case-insensitively against schema
                        // column names. Unknown names are skipped, so only real columns, in the
                        // schema's spelling, reach the ORDER BY, in the order given.
                        string columnName = columnNames.FirstOrDefault(c => string.Equals(c, columnSorting.ColumnName, StringComparison.OrdinalIgnoreCase));
                        if (columnName == null)
                        {
                            continue;
                        }
                        queryBuilder.AddOrderBy(columnName, columnSorting.SortAsc ? Sorting.Ascending : Sorting.Descending, ComparisonMode.SqliteDefault);
                    }
                }

                // PageIndex is one-based, and any value of 1 or less gives offset 0. For example,
                // PageIndex 3 with PageSize 20 gives offset (3 - 1) * 20 = 40.
                int page = 0;
                if (filter.PageIndex > 1)
                {
                    page = (filter.PageIndex - 1) * filter.PageSize;
                }

                // The limit takes the computed row offset and the page size as the row count.
                queryBuilder.LimitClause = new LimitClause(page, filter.PageSize);
                sql = queryBuilder.BuildQuery();
                DataTable dataTable = dbContext.ExecuteQuery(sql);
                // Each returned row is converted to an ArchivedJob by the Map helper, with the
                // database passed along.
                operationHistoryList.AddRange(from DataRow row in dataTable.Rows select Mapper.ToOperationHistoryProper(row, this.database));
            }
            return operationHistoryList;
        }

        /// <summary>
        /// Returns exactly what Get returns for the same filter, including the total count.
        /// </summary>
        public List<ArchivedJob> GetProper(OperationHistoryFilter filter, out int totalRecords)
        {
            return Get(filter, out totalRecords);
        }
    }
}
