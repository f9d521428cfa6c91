/*
 * Records statistics from finished job operations into a charts database and builds chart data
 * from that database and from the job history database. The constructor checks its dependencies
 * and creates the charts tables and an index, so the schema exists before any other member can be
 * called. Each query method gets a fresh IQueryBuilder from the shared IDatabase. It turns
 * ChartQuery filters into WHERE clauses, or rejects the filters it does not support with
 * NotSupportedException, and maps result rows through the Map helpers. The write methods take
 * updateLock and open a write context; the upserting ones look up an existing row first, then
 * insert or update and commit. CleanupChartsJobHistory deletes job history rows of VMs missing
 * from configuration, and rows older than 48 hours before each configured VM's newest entry.
 */
using Lannoto.Contracts.Data.Charts;
using Lannoto.Contracts.Data.Database;
using Lannoto.Contracts.Data.Database.Clauses;
using Lannoto.Contracts.Data.Database.Enums;
using Lannoto.Contracts.Data.History;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.History;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.History.Charts.Helpers;
using Lannoto.Providers.History.Charts.Helpers.DataRowClasses;
using static Lannoto.Providers.History.Charts.Helpers.Schema;
using static Lannoto.Providers.History.Jobs.Helpers.Schema;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationRetrospective;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;

namespace Lannoto.Providers.History.Charts
{
    /// <summary>
    /// Keeps no state between calls beyond the injected dependencies and the lock. Every
    /// database-using member opens and disposes its own context, except
    /// GetChartsJobHistoryVmsMaxTime, which runs on the context its caller passes in.
    /// </summary>
    public class ChartsProvider : IChartsProvider
    {
        #region private members
        /// <summary>
        /// Source of contexts, query builders and row parsing (ParseDataRowMember); shared by all
        /// reads and writes.
        /// </summary>
        private readonly IDatabase database;
        /// <summary>
        /// Used only by QueryCompressionChart, which reads ArchivedJob rows; every other member
        /// reads or writes through chartsConnectionStringDetails.
        /// </summary>
        private readonly Contracts.Data.Database.ConnectionStringDetails jobHistoryConnectionStringDetails;
        /// <summary>
        /// Target of schema creation, all write methods and every query except the compression
        /// chart.
        /// </summary>
        private readonly Contracts.Data.Database.ConnectionStringDetails chartsConnectionStringDetails;
        /// <summary>
        /// Read through short-lived unit-of-work objects to fill in host IDs, pools, VMs, clusters
        /// and the configured VM list for cleanup.
        /// </summary>
        private readonly IConfig configProvider;
        /// <summary>
        /// Replaced by BlankLogProvider in the constructor when none is given, so Trace calls made
        /// through it after construction have a target.
        /// </summary>
        private readonly ILogProvider logProvider;
        #endregion

        /// <summary>
        /// Serializes the find-then-insert-or-update sequences and the deletes of this instance, so
        /// two concurrent updates for the same key cannot both see no row and both insert. It is an
        /// instance field, so it only orders calls made on the same ChartsProvider object.
        /// </summary>
        private readonly object updateLock = new object();

        #region Constructor
        /// <summary>
        /// Only logProvider is optional; each of the other four arguments throws
        /// ArgumentNullException when null, before any field is set.
        /// </summary>
        public ChartsProvider(IDatabase database,
            Contracts.Data.Database.ConnectionStringDetails jobHistoryConnectionStringDetails,
            Contracts.Data.Database.ConnectionStringDetails chartsConnectionStringDetails,
            IConfig configProvider,
            ILogProvider logProvider = null)
        {
            if (database == null)
            {
                throw new ArgumentNullException(nameof(database));
            }
            if (jobHistoryConnectionStringDetails == null)
            {
                throw new ArgumentNullException(nameof(jobHistoryConnectionStringDetails));
            }
            if (chartsConnectionStringDetails == null)
            {
                throw new ArgumentNullException(nameof(chartsConnectionStringDetails));
            }
            if (configProvider == null)
            {
                throw new ArgumentNullException(nameof(configProvider));
            }

            if (logProvider == null)
            {
                logProvider = new Contracts.Interfaces.Logging.BlankLogProvider();
            }

            this.database = database;
            this.jobHistoryConnectionStringDetails = jobHistoryConnectionStringDetails;
            this.chartsConnectionStringDetails = chartsConnectionStringDetails;
            this.configProvider = configProvider;
            this.logProvider = logProvider;

            // Runs schema creation on every construction, so the charts database must be reachable
            // when the object is built, and any failure there escapes the constructor.
            this.CreateChartsV7Schema();
            // Called after creation so that it works on tables that already exist; it takes no
            // arguments and adds no statements.
            this.UpdateChartsV7Schema();
        }
        #endregion

        private void CreateChartsV7Schema()
        {

            // Passing false here and in every write method, and true in the read methods, is the
            // only difference in how contexts are requested.
            using (IDatabaseContext conn = this.database.GetContext(this.chartsConnectionStringDetails, false))
            {
                if (conn.GetUserVersion() == 0)
                {
                    conn.SetUserVersion(0);
                }

                // Each table is created only if missing, so repeated construction against the same
                // database leaves existing rows untouched.
                conn.CreateTableIfNotExists(BackupFolderSize.TableName, BackupFolderSize.Fields.ToList());
                conn.CreateTableIfNotExists(DataTransfered.TableName, DataTransfered.Fields.ToList());
                conn.CreateTableIfNotExists(DurationRange.TableName, DurationRange.Fields.ToList());
                conn.CreateTableIfNotExists(ProtectedVmDataSize.TableName, ProtectedVmDataSize.Fields.ToList());
                conn.CreateTableIfNotExists(ChartsJobHistory.TableName, ChartsJobHistory.Fields.ToList());
                // The index covers TimeStartedTicks, the column that GetChartsJobHistoryVmsMaxTime
                // aggregates with MAX and that GetChartsJobHistory compares with LessThan during
                // cleanup.
                conn.CreateIndexIfNotExists(indexName: ChartsJobHistory.TimeStartedTicksIndexName,
                                                    tableName: ChartsJobHistory.TableName,
                                                    property: ChartsJobHistory.TimeStartedTicks);

                // One commit covers the table and index creation done on this context.
                conn.Commit();
            }
        }

        private void UpdateChartsV7Schema()
        {
        }

        #region Chart Queries

        /// <summary>
        /// This query takes the latest execution of a Replication Job for each source Backup Location and calcultes the size of the source VMs,
        /// against the size of the full backups in the Latest Backup Folders in the backup folder. This is a point in time comparison.
        /// This data is stored in the VMB History in the JobHistoryTable, the ArchivedJob row has all these fields: 
        /// Latest Backup (TotalLatestSize), VM Source Size (TotalVmSourceSize).
        /// </summary>
        public IEnumerable<CompressionChart> QueryCompressionChart(Contracts.Data.History.ChartQuery chartQuery)
        {
            // if no hosts selected, load all hosts
            if (chartQuery.HostIds == null || !chartQuery.HostIds.Any())
            {
                // An empty or null host filter is replaced by every configured host ID and written
                // back into the caller's chartQuery. The host filter below therefore applies
                // whenever configuration has at least one host, and Map.CompressionChart later
                // sees the filled-in list.
                using (IConfigUow configUow = this.configProvider.GetConfigUow())
                {
                    chartQuery.HostIds = configUow.Hosts.GetHostDetailsOnly().Select(h => h.ID).ToList();
                }
            }

            // Stays empty, and is returned empty, when the query matches no rows.
            List<CompressionChart> chartRecords = new List<CompressionChart>();

            // This chart reads the job history database, not the charts database that the write
            // methods fill.
            using (IDatabaseContext historyConn = this.database.GetContext(this.jobHistoryConnectionStringDetails, true))
            {
                IQueryBuilder queryBuilder = this.database.GetQueryBuilder();
                List<string> selectFields = new List<string>();
                selectFields.Add(ArchivedJob.SourceBackupLocationId.FullName);
                selectFields.Add(ArchivedJob.SourceBackupLocationName.FullName);
                // The aliases given to these sums are the column names passed to
                // Map.CompressionChart at the end, so renaming one here requires the same change
                // in that call.
                selectFields.Add(queryBuilder.BuildAggregation(field: ArchivedJob.TotalVmSourceSize.Name, aggregationType: AggregationType.Sum, alias: "TotalVmSourceSize"));
                selectFields.Add(queryBuilder.BuildAggregation(field: ArchivedJob.TotalLatestSize.Name, aggregationType: AggregationType.Sum, alias: "TotalLatestSize"));
                selectFields.Add(queryBuilder.BuildAggregation(field: ArchivedJob.TotalSize.Name, aggregationType: AggregationType.Sum, alias: "TotalBackupSize"));
                // Change data is summed twice, once before (OriginalSizeProcessed) and once after
                // (TreatedSizeProcessed) processing, so the chart can compare the two.
                selectFields.Add(queryBuilder.BuildAggregation(field: ArchivedJob.OriginalSizeProcessed.Name, aggregationType: AggregationType.Sum, alias: "SumUncompressedChangeData"));
                selectFields.Add(queryBuilder.BuildAggregation(field: ArchivedJob.TreatedSizeProcessed.Name, aggregationType: AggregationType.Sum, alias: "SumCompressedChangedData"));

                // Because this is an inner join, only archived jobs that match a row of
                // SourceBackupLocationTimeStartedView are summed, so the view decides which
                // executions count. The sub-clauses compare time started, backup location and VM
                // system ID, each added with and set to false; how they combine with this first
                // condition is decided by JoinClause.
                JoinClause joinClause = new JoinClause(join: JoinType.InnerJoin, toTableName: SourceBackupLocationTimeStartedView.ViewName, toColumnName: ArchivedJob.SourceBackupLocationId.Name, @operator: Comparison.Equals, fromTableName: ArchivedJob.TableName, fromColumnName: ArchivedJob.SourceBackupLocationId.Name, caseSensitivity: ComparisonMode.SqliteDefault);
                joinClause.AddSubJoinClause(toTableName: SourceBackupLocationTimeStartedView.ViewName, toColumnName: SourceBackupLocationTimeStartedView.TimeStarted.Name, @operator: Comparison.Equals, fromTableName: ArchivedJob.TableName, fromColumnName: ArchivedJob.TimeStarted.Name, caseSensitivity: ComparisonMode.SqliteDefault, and: false);
                joinClause.AddSubJoinClause(toTableName: SourceBackupLocationTimeStartedView.ViewName, toColumnName: SourceBackupLocationTimeStartedView.SourceBackupLocationId.Name, @operator: Comparison.Equals, fromTableName: ArchivedJob.TableName, fromColumnName: ArchivedJob.SourceBackupLocationId.Name, caseSensitivity: ComparisonMode.SqliteDefault, and: false);
                joinClause.AddSubJoinClause(toTableName: SourceBackupLocationTimeStartedView.ViewName, toColumnName: SourceBackupLocationTimeStartedView.SourceVirtualMachineSystemId.Name, @operator: Comparison.Equals, fromTableName: ArchivedJob.TableName, fromColumnName: ArchivedJob.SourceVirtualMachineSystemId.Name, caseSensitivity: ComparisonMode.SqliteDefault, and: false);
                queryBuilder.AddJoin(newJoin: joinClause);

                queryBuilder.QueryType = Contracts.Data.Database.Enums.QueryType.Select;
                queryBuilder.SelectColumns(selectFields.ToArray());
                queryBuilder.SelectFromTable(ArchivedJob.TableName);

                // Both date bounds are inclusive and compared against TimeStarted as given,
                // without any time zone conversion.
                if (chartQuery.DateFrom != null)
                {
                    queryBuilder.AddWhere(field: ArchivedJob.TimeStarted.FullName, @operator: Comparison.GreaterOrEquals, compareValue: chartQuery.DateFrom.Value, caseSensitivity: ComparisonMode.SqliteDefault);
                }
                if (chartQuery.DateTo != null)
                {
                    queryBuilder.AddWhere(field: ArchivedJob.TimeStarted.FullName, @operator: Comparison.LessOrEquals, compareValue: chartQuery.DateTo.Value, caseSensitivity: ComparisonMode.SqliteDefault);
                }
                if (chartQuery.BackupLocationIds != null && chartQuery.BackupLocationIds.Any())
                {
                    // IN lists are built as quoted literals with embedded single quotes doubled.
                    // For example, IDs a and b'c become 'a','b''c'; a null ID becomes '' because
                    // the null-conditional Replace yields null, which concatenates as empty.
                    queryBuilder.AddWhere(field: ArchivedJob.SourceBackupLocationId.FullName, @operator: Comparison.In, compareValue: string.Join(",", chartQuery.BackupLocationIds.Select(x => "'" + x?.Replace("'", "''") + "'").ToArray()), caseSensitivity: ComparisonMode.SqliteDefault);
                }
                if (chartQuery.ClusterIds != null && chartQuery.ClusterIds.Any())
                {
                    queryBuilder.AddWhere(field: ArchivedJob.ClusterId.FullName, @operator: Comparison.In, compareValue: string.Join(",", chartQuery.ClusterIds.Select(x => "'" + x?.Replace("'", "''") + "'").ToArray()), caseSensitivity: ComparisonMode.SqliteDefault);
                }
                // After the fill-in above this is skipped only when configuration returned no
                // hosts, in which case jobs from every host are summed.
                if (chartQuery.HostIds != null && chartQuery.HostIds.Any())
                {
                    queryBuilder.AddWhere(field: ArchivedJob.SourceHostId.FullName, @operator: Comparison.In, compareValue: string.Join(",", chartQuery.HostIds.Select(x => "'" + x?.Replace("'", "''") + "'").ToArray()), caseSensitivity: ComparisonMode.SqliteDefault);
                }
                if (chartQuery.VirtualMachineIds != null && chartQuery.VirtualMachineIds.Any())
                {
                    queryBuilder.AddWhere(field: ArchivedJob.SourceVirtualMachineSystemId.FullName, @operator: Comparison.In, compareValue: string.Join(",", chartQuery.VirtualMachineIds.Select(x => "'" + x?.Replace("'", "''") + "'").ToArray()), caseSensitivity: ComparisonMode.SqliteDefault);
                }

                // only successful replication
                queryBuilder.AddWhere(
                            field: ArchivedJob.JobResult.FullName,
                            @operator: Comparison.Equals,
                            compareValue: (int)BaseResult.Success,
                            caseSensitivity: ComparisonMode.SqliteDefault);
                // Together with the JobResult filter above, only successful replication jobs are
                // summed.
                queryBuilder.AddWhere(
                            field: ArchivedJob.JobOperationType.FullName,
                            @operator: Comparison.Equals,
                            compareValue: (int)JobOperationType.Replication,
                            caseSensitivity: ComparisonMode.SqliteDefault);
                // Rows flagged as deleted are excluded from the sums.
                queryBuilder.AddWhere(
                            field: ArchivedJob.Deleted.FullName,
                            @operator: Comparison.Equals,
                            compareValue: 0,
                            caseSensitivity: ComparisonMode.SqliteDefault);

                // Produces one row per source backup location. SourceBackupLocationName is
                // selected without aggregation, which SQLite accepts and fills from one row of the
                // group.
                List<GroupByClause> groupBy = new List<GroupByClause>() { new GroupByClause(ArchivedJob.SourceBackupLocationId.FullName, ComparisonMode.SqliteDefault) };
                queryBuilder.GroupBy(columns: groupBy.ToArray());
                // Rows come back ordered by location name ascending, and the mapped list keeps
                // that order.
                queryBuilder.AddOrderBy(field: ArchivedJob.SourceBackupLocationName.FullName, order: Sorting.Ascending, comparisonMode: ComparisonMode.SqliteDefault);

                DataTable results = historyConn.ExecuteQuery(sql: queryBuilder.BuildQuery("QueryCompressionChart"));

                // Each grouped row becomes one CompressionChart, so the result holds one entry per
                // backup location that had matching jobs.
                chartRecords.AddRange(results.Rows.Cast<DataRow>().Select(row => Map.CompressionChart(row, database, chartQuery, "TotalVmSourceSize", "TotalLatestSize", "SumUncompressedChangeData", "SumCompressedChangedData", "TotalBackupSize")));
            }

            return chartRecords;
        }

        /// <summary>
        /// This query sums the protected data size of the configured VMs, once with and once without deduplication,
        /// and compares it with the latest backup folder size of the first backup location of each pool.
        /// </summary>
        public IEnumerable<DeduplicationRatioChart> QueryDeduplicationRatioChart(Contracts.Data.History.ChartQuery chartQuery)
        {
            // Every ChartQuery filter is rejected here, so this chart only accepts an empty query
            // and always reports over all configured VMs and VMware clusters.
            var invalidChartQueryExceptionText = "Deduplication Ratio Chart does not support the parameter {0}";
            if (chartQuery.DateFrom != null)
            {
                throw new NotSupportedException(string.Format(invalidChartQueryExceptionText, chartQuery.DateFrom));
            }
            if (chartQuery.DateTo != null)
            {
                throw new NotSupportedException(string.Format(invalidChartQueryExceptionText, chartQuery.DateTo));
            }
            if (chartQuery.BackupLocationIds != null && chartQuery.BackupLocationIds.Any())
            {
                throw new NotSupportedException("Deduplication Ratio Chart does not support the parameter " + string.Join(",", chartQuery.BackupLocationIds.Select(x => "'" + x + "'").ToArray()));
            }
            if (chartQuery.ClusterIds != null && chartQuery.ClusterIds.Any())
            {
                throw new NotSupportedException("Deduplication Ratio Chart does not support the parameter " + string.Join(",", chartQuery.ClusterIds.Select(x => "'" + x + "'").ToArray()));
            }
            if (chartQuery.HostIds != null && chartQuery.HostIds.Any())
            {
                throw new NotSupportedException("Deduplication Ratio Chart does not support the parameter " + string.Join(",", chartQuery.HostIds.Select(x => "'" + x + "'").ToArray()));
            }
            if (chartQuery.VirtualMachineIds != null && chartQuery.VirtualMachineIds.Any())
            {
                throw new NotSupportedException("Deduplication Ratio Chart does not support the parameter " + string.Join(",", chartQuery.VirtualMachineIds.Select(x => "'" + x + "'").ToArray()));
            }
            if (chartQuery.Editions != null && chartQuery.Editions.Any())
            {
                // Editions are checked here but not in the transfer and duration charts, which
                // ignore that filter.
                throw new NotSupportedException("Deduplication Ratio Chart does not support the parameter " + string.Join(",", chartQuery.Editions.Select(x => "'" + x.ToString() + "'").ToArray()));
            }

            List<DeduplicationRatioChart> chartRecords = new List<DeduplicationRatioChart>();

            List<BackupLocationPool> pools = new List<BackupLocationPool>();
            List<string> backupLocationIds = new List<string>();
            List<VirtualMachineBase> allVms = new List<VirtualMachineBase>();
            List<HostCluster> hostClusters = new List<HostCluster>();
            using (IConfigUow conUow = this.configProvider.GetConfigUow())
            {
                // Pools without any backup location contribute no ID, because FirstOrDefault
                // yields null and the Where drops it.
                pools = conUow.BackupLocationPools.Get().ToList();
                backupLocationIds.AddRange(pools.Select(pool => pool.BackupLocations.FirstOrDefault()).Where(location => location != null).Select(location => location.ID));
                allVms = conUow.VirtualMachines.GetVirtualMachinesBase().ToList();
                // Only VMware clusters are loaded, so protected sizes recorded under other cluster
                // types are left out of both sums below.
                hostClusters = conUow.Clusters.GetDetailsOnly(ClusterType.VmWare).ToList();
            }

            // If VMs, backup locations or clusters are missing, no queries run, and the empty list
            // avoids building IN clauses with nothing in them.
            if (!allVms.Any() || !backupLocationIds.Any() || !hostClusters.Any())
            {
                return chartRecords;
            }

            using (IDatabaseContext chartHisConn = this.database.GetContext(this.chartsConnectionStringDetails, true))
            {
                // All three totals start at zero and stay zero when their query finds no rows.
                long protectedSizeWithDedup = 0;
                long protectedSizeWithoutDedup = 0;
                long backupSizeWithDedup = 0;

                IQueryBuilder queryBuilderDedup = this.database.GetQueryBuilder();
                queryBuilderDedup.QueryType = Contracts.Data.Database.Enums.QueryType.Select;
                queryBuilderDedup.SelectColumn(queryBuilderDedup.BuildAggregation(field: ProtectedVmDataSize.ProtectedDataSize.Name, aggregationType: AggregationType.Sum, alias: "SumProtectedSize"));
                queryBuilderDedup.SelectFromTable(ProtectedVmDataSize.TableName);
                // This sum covers dedup-enabled rows; the second query below is identical except
                // that it compares DedupEnabled with 0.
                queryBuilderDedup.AddWhere(field: ProtectedVmDataSize.DedupEnabled.FullName, @operator: Comparison.Equals, compareValue: 1, caseSensitivity: ComparisonMode.SqliteDefault);
                // Limits the sum to VMs that are still configured, so protected sizes of removed
                // VMs stay in the table but are not counted.
                queryBuilderDedup.AddWhere(field: ProtectedVmDataSize.VirtualMachineSystemId.FullName, @operator: Comparison.In, compareValue: string.Join(",", allVms.Select(x => "'" + x.VirtualMachineSystemId?.Replace("'", "''") + "'").ToArray()), caseSensitivity: ComparisonMode.SqliteDefault);
                queryBuilderDedup.AddWhere(field: ProtectedVmDataSize.ClusterId.FullName, @operator: Comparison.In, compareValue: string.Join(",", hostClusters.Select(x => "'" + x.ID?.Replace("'", "''") + "'").ToArray()), caseSensitivity: ComparisonMode.SqliteDefault);
                // Only rows whose OperationType column holds 1 are summed, in both this and the
                // following query.
                queryBuilderDedup.AddWhere(field: ProtectedVmDataSize.OperationType.FullName, @operator: Comparison.Equals, compareValue: 1, caseSensitivity: ComparisonMode.SqliteDefault);

                // SUM over no rows is NULL, and long.TryParse sets the out value to 0 whenever it
                // cannot parse, so an empty result counts as zero instead of throwing.
                long.TryParse(chartHisConn.ExecuteScalar(sql: queryBuilderDedup.BuildQuery("QueryDeduplicationRatioChart")), out protectedSizeWithDedup);

                IQueryBuilder queryBuilderNoDedup = this.database.GetQueryBuilder();
                queryBuilderNoDedup.QueryType = Contracts.Data.Database.Enums.QueryType.Select;
                queryBuilderNoDedup.SelectColumn(queryBuilderNoDedup.BuildAggregation(field: ProtectedVmDataSize.ProtectedDataSize.Name, aggregationType: AggregationType.Sum, alias: "SumProtectedSize"));
                queryBuilderNoDedup.SelectFromTable(ProtectedVmDataSize.TableName);
                queryBuilderNoDedup.AddWhere(field: ProtectedVmDataSize.DedupEnabled.FullName, @operator: Comparison.Equals, compareValue: 0, caseSensitivity: ComparisonMode.SqliteDefault);
                queryBuilderNoDedup.AddWhere(field: ProtectedVmDataSize.VirtualMachineSystemId.FullName, @operator: Comparison.In, compareValue: string.Join(",", allVms.Select(x => "'" + x.VirtualMachineSystemId?.Replace("'", "''") + "'").ToArray()), caseSensitivity: ComparisonMode.SqliteDefault);
                queryBuilderNoDedup.AddWhere(field: ProtectedVmDataSize.ClusterId.FullName, @operator: Comparison.In, compareValue: string.Join(",", hostClusters.Select(x => "'" + x.ID?.Replace("'", "''") + "'").ToArray()), caseSensitivity: ComparisonMode.SqliteDefault);
                queryBuilderNoDedup.AddWhere(field: ProtectedVmDataSize.OperationType.FullName, @operator: Comparison.Equals, compareValue: 1, caseSensitivity: ComparisonMode.SqliteDefault);

                long.TryParse(chartHisConn.ExecuteScalar(sql: queryBuilderNoDedup.BuildQuery("QueryDeduplicationRatioChart")), out protectedSizeWithoutDedup);



                IQueryBuilder queryBuilder = this.database.GetQueryBuilder();
                List<string> selectFields = new List<string>();
                selectFields.Add(BackupFolderSize.BackupLocationDbId.FullName);
                selectFields.Add(BackupFolderSize.BackupFolderSizeLatest.FullName);
                // SQLite takes bare columns of a row group from the row holding the maximum when
                // MAX is the only aggregate, so BackupFolderSizeLatest comes from each location's
                // newest record.
                selectFields.Add(queryBuilder.BuildAggregation(field: BackupFolderSize.RecordDate.Name, aggregationType: AggregationType.Max, alias: "MaxBackupDataDate"));

                queryBuilder.QueryType = Contracts.Data.Database.Enums.QueryType.Select;
                queryBuilder.SelectColumns(selectFields.ToArray());
                queryBuilder.SelectFromTable(table: BackupFolderSize.TableName);
                queryBuilder.AddWhere(field: BackupFolderSize.BackupLocationDbId.FullName, @operator: Comparison.In, compareValue: string.Join(",", backupLocationIds.Select(x => "'" + x?.Replace("'", "''") + "'").ToArray()), caseSensitivity: ComparisonMode.SqliteDefault);

                // One row per backup location ID, so each pool's first location contributes at
                // most one size.
                List<GroupByClause> groupBy = new List<GroupByClause>() { new GroupByClause(BackupFolderSize.BackupLocationDbId.FullName, ComparisonMode.SqliteDefault) };
                queryBuilder.GroupBy(columns: groupBy.ToArray());

                DataTable queryResult = chartHisConn.ExecuteQuery(sql: queryBuilder.BuildQuery("QueryDeduplicationRatioChart"));
                foreach (DataRow row in queryResult.Rows)
                {
                    // Adds up the newest folder size of all selected locations. For example,
                    // locations at 400 and 100 give a backup total of 500.
                    backupSizeWithDedup += this.database.ParseDataRowMember<long>(row, BackupFolderSize.BackupFolderSizeLatest.Name);
                }
                

                // A chart entry exists only when some protected size was recorded; otherwise the
                // method returns an empty list even though the backup size may be non-zero.
                if (protectedSizeWithoutDedup + protectedSizeWithDedup > 0)
                {
                    // Original is the protected size with and without dedup combined, and Treated
                    // is the summed newest backup folder size. For example, 300 with dedup plus
                    // 200 without gives Original 500.
                    DeduplicationRatioChart newDedupChart = new DeduplicationRatioChart()
                    {
                        Original = protectedSizeWithoutDedup + protectedSizeWithDedup,
                        Treated = backupSizeWithDedup,
                    };

                    // Mode is set only when exactly one of the two sums is positive. For example,
                    // 0 without and 300 with dedup gives true. When both are positive the property
                    // keeps whatever DeduplicationRatioChart gives it by default.
                    if (protectedSizeWithoutDedup > 0 && protectedSizeWithDedup <= 0)
                    {
                        newDedupChart.DeduplicationMode = false;
                    }

                    if (protectedSizeWithoutDedup <= 0 && protectedSizeWithDedup > 0)
                    {
                        newDedupChart.DeduplicationMode = true;
                    }

                    chartRecords.Add(newDedupChart);
                }
            }

            return chartRecords;
        }

        /// <summary>
        /// For each selected backup location this query takes the records of the most recent day in the backup folder size table
        /// and reports the disk size, the latest backup folder size and the remaining free space.
        /// </summary>
        public IEnumerable<BackupSizePieChart> QueryBackupSizePieChart(Contracts.Data.History.ChartQuery chartQuery)
        {
            // This check runs before validation, so a query without backup locations returns empty
            // even if it also carries unsupported filters.
            if (chartQuery.BackupLocationIds == null || !chartQuery.BackupLocationIds.Any())
            {
                return new List<BackupSizePieChart>();
            }

            var invalidChartQueryExceptionText = "Backup Folder Size Chart does not support the parameter {0}";
            if (chartQuery.DateFrom != null)
            {
                throw new NotSupportedException(string.Format(invalidChartQueryExceptionText, chartQuery.DateFrom));
            }
            if (chartQuery.DateTo != null)
            {
                throw new NotSupportedException(string.Format(invalidChartQueryExceptionText, chartQuery.DateTo));
            }
            if (chartQuery.ClusterIds != null && chartQuery.ClusterIds.Any())
            {
                throw new NotSupportedException("Backup Folder Size Chart does not support the parameter " + string.Join(",", chartQuery.ClusterIds.Select(x => "'" + x + "'").ToArray()));
            }
            if (chartQuery.HostIds != null && chartQuery.HostIds.Any())
            {
                throw new NotSupportedException("Backup Folder Size Chart does not support the parameter " + string.Join(",", chartQuery.HostIds.Select(x => "'" + x + "'").ToArray()));
            }
            if (chartQuery.VirtualMachineIds != null && chartQuery.VirtualMachineIds.Any())
            {
                throw new NotSupportedException("Backup Folder Size Chart does not support the parameter " + string.Join(",", chartQuery.VirtualMachineIds.Select(x => "'" + x + "'").ToArray()));
            }
            if (chartQuery.Editions != null && chartQuery.Editions.Any())
            {
                throw new NotSupportedException("Backup Folder Size Chart does not support the parameter " + string.Join(",", chartQuery.Editions.Select(x => "'" + x.ToString() + "'").ToArray()));
            }

            List<BackupSizePieChart> chartRecords = new List<BackupSizePieChart>();
            using (IDatabaseContext chartHisConn = this.database.GetContext(this.chartsConnectionStringDetails, true))
            {
                // Runs two queries per location, one for the newest record date and one for that
                // day's rows, all on the same read context.
                foreach (string backupLocationDbId in chartQuery.BackupLocationIds)
                {
                    DateTime? mostRecentDate = default(DateTime?);
                    IQueryBuilder queryBuilderDate = this.database.GetQueryBuilder();

                    queryBuilderDate.QueryType = Contracts.Data.Database.Enums.QueryType.Select;
                    // A MAX without GROUP BY returns a single row even when the location has no
                    // records, with NULL as its value.
                    queryBuilderDate.SelectColumn(queryBuilderDate.BuildAggregation(field: DataTransfered.RecordDate.Name, aggregationType: AggregationType.Max, alias: "MaxBackupDataDate"));
                    queryBuilderDate.SelectFromTable(table: BackupFolderSize.TableName);
                    queryBuilderDate.AddWhere(field: BackupFolderSize.BackupLocationDbId.FullName, @operator: Comparison.Equals, compareValue: backupLocationDbId, caseSensitivity: ComparisonMode.SqliteDefault);
                    DataTable dateResult = chartHisConn.ExecuteQuery(sql: queryBuilderDate.BuildQuery("QueryBackupSizePieChart"));

                    if (dateResult.Rows.Count > 0)
                    {
                        // When the location has no records the parsed value is expected to be
                        // null, and the location is then skipped without adding anything.
                        mostRecentDate = this.database.ParseDataRowMember<DateTime?>(row: dateResult.Rows[0], column: "MaxBackupDataDate");
                    }

                    if (mostRecentDate != null)
                    {
                        IQueryBuilder queryBuilder = this.database.GetQueryBuilder();

                        List<string> selectFields = new List<string>();
                        selectFields.Add(BackupFolderSize.BackupLocationDbId.FullName);
                        selectFields.Add(BackupFolderSize.DiskSize.FullName);
                        selectFields.Add(BackupFolderSize.BackupFolderSizeLatest.FullName);
                        selectFields.Add(BackupFolderSize.FreeSpace.FullName);

                        queryBuilder.QueryType = Contracts.Data.Database.Enums.QueryType.Select;
                        queryBuilder.SelectColumns(selectFields.ToArray());
                        queryBuilder.SelectFromTable(table: BackupFolderSize.TableName);
                        queryBuilder.AddWhere(field: BackupFolderSize.BackupLocationDbId.FullName, @operator: Comparison.Equals, compareValue: backupLocationDbId, caseSensitivity: ComparisonMode.SqliteDefault);
                        // The window runs from 00:00:00 to 23:59:59 UTC of the newest record's
                        // calendar day. For example, a newest record stamped 17:40 selects every
                        // record of that day. The write side stores each day at midnight UTC, so
                        // its rows fall at the window's start.
                        queryBuilder.AddWhere(field: BackupFolderSize.RecordDate.FullName, @operator: Comparison.GreaterOrEquals, compareValue: new DateTime(mostRecentDate.Value.Year,
                            mostRecentDate.Value.Month,
                            mostRecentDate.Value.Day, 0, 0, 0, DateTimeKind.Utc), caseSensitivity: ComparisonMode.SqliteDefault)
                                .AddClause(logic: LogicOperator.And, fieldName: BackupFolderSize.RecordDate.FullName, compareOperator: Comparison.LessOrEquals, compareValue: new DateTime(mostRecentDate.Value.Year,
                                mostRecentDate.Value.Month,
                                mostRecentDate.Value.Day, 23, 59, 59, DateTimeKind.Utc), caseSensitivity: ComparisonMode.SqliteDefault);

                        DataTable queryResult = chartHisConn.ExecuteQuery(sql: queryBuilder.BuildQuery("QueryBackupSizePieChart"));
                        // Every row in the window is mapped. UpdateBackupFolderSize keeps one row
                        // per location and day, so this normally adds one pie entry per location.
                        chartRecords.AddRange(queryResult.Rows.Cast<DataRow>().Select(row => Map.BackupSizePieChart(row, database)));
                    }
                }
            }

            return chartRecords;
        }

        /// <summary>
        /// This query returns the total backup folder size per day for the selected backup locations,
        /// optionally limited to a date range.
        /// </summary>
        public IEnumerable<TrendBackupSizeChart> QueryTrendBackupSizeChart(Contracts.Data.History.ChartQuery chartQuery)
        {
            // Filled in the loop below; holds at most one entry per UTC calendar day.
            List<TrendBackupSizeChart> chartRecords = new List<TrendBackupSizeChart>();
            if (chartQuery.BackupLocationIds == null || !chartQuery.BackupLocationIds.Any())
            {
                return new List<TrendBackupSizeChart>();
            }

            // Unlike the other charts, the offending values are appended to this prefix with
            // String.Concat, and date filters are allowed here.
            var invalidChartQueryExceptionText = "Total Backup Size per Day does not support the parameter ";
            if (chartQuery.ClusterIds != null && chartQuery.ClusterIds.Any())
            {
                throw new NotSupportedException(String.Concat(invalidChartQueryExceptionText, string.Join(",", chartQuery.ClusterIds.Select(x => "'" + x + "'").ToArray())));
            }
            if (chartQuery.HostIds != null && chartQuery.HostIds.Any())
            {
                throw new NotSupportedException(String.Concat(invalidChartQueryExceptionText, string.Join(",", chartQuery.HostIds.Select(x => "'" + x + "'").ToArray())));
            }
            if (chartQuery.VirtualMachineIds != null && chartQuery.VirtualMachineIds.Any())
            {
                throw new NotSupportedException(String.Concat(invalidChartQueryExceptionText, string.Join(",", chartQuery.VirtualMachineIds.Select(x => "'" + x + "'").ToArray())));
            }
            if (chartQuery.Editions != null && chartQuery.Editions.Any())
            {
                throw new NotSupportedException(String.Concat(invalidChartQueryExceptionText, string.Join(",", chartQuery.Editions.Select(x => "'" + x.ToString() + "'").ToArray())));
            }

            using (IDatabaseContext chartHisConn = this.database.GetContext(this.chartsConnectionStringDetails, true))
            {
                IQueryBuilder queryBuilder = this.database.GetQueryBuilder();
                List<string> selectFields = new List<string>();
                selectFields.Add(BackupFolderSize.RecordDate.FullName);
                selectFields.Add(BackupFolderSize.BackupLocationDbId.FullName);
                selectFields.Add(BackupFolderSize.BackupFolderSizeLatest.FullName);

                queryBuilder.QueryType = Contracts.Data.Database.Enums.QueryType.Select;
                queryBuilder.SelectColumns(selectFields.ToArray());
                queryBuilder.SelectFromTable(table: BackupFolderSize.TableName);

                if (chartQuery.DateFrom.HasValue)
                {
                    DateTime dateFrom = chartQuery.DateFrom.Value;
                    // An Unspecified kind is taken as local time, so it converts the same way as a
                    // Local value; a Utc value passes through unchanged. For example, 08:00
                    // Unspecified on a UTC+2 machine becomes 06:00 UTC.
                    switch (chartQuery.DateFrom.Value.Kind)
                    {
                        case DateTimeKind.Unspecified:
                            dateFrom = new DateTime(chartQuery.DateFrom.Value.Ticks, DateTimeKind.Local);
                            break;
                        default:
                            dateFrom = chartQuery.DateFrom.Value;
                            break;
                    }
                    // The bound is compared in UTC because record dates are written as UTC
                    // midnights.
                    queryBuilder.AddWhere(field: BackupFolderSize.RecordDate.FullName, @operator: Comparison.GreaterOrEquals, compareValue: dateFrom.ToUniversalTime(), caseSensitivity: ComparisonMode.SqliteDefault);
                }

                if (chartQuery.DateTo.HasValue)
                {
                    DateTime dateTo = chartQuery.DateTo.Value;
                    switch (chartQuery.DateTo.Value.Kind)
                    {
                        case DateTimeKind.Unspecified:
                            dateTo = new DateTime(chartQuery.DateTo.Value.Ticks, DateTimeKind.Local);
                            break;
                        default:
                            dateTo = chartQuery.DateTo.Value;
                            break;
                    }
                    // The upper bound gets the same kind handling and is inclusive, so a DateTo of
                    // exactly midnight still covers that day's record.
                    queryBuilder.AddWhere(field: BackupFolderSize.RecordDate, @operator: Comparison.LessOrEquals, compareValue: dateTo.ToUniversalTime());
                }

                if (chartQuery.BackupLocationIds != null && chartQuery.BackupLocationIds.Any())
                {
                    queryBuilder.AddWhere(field: BackupFolderSize.BackupLocationDbId.FullName, @operator: Comparison.In, compareValue: string.Join(",", chartQuery.BackupLocationIds.Select(x => "'" + x?.Replace("'", "''") + "'").ToArray()), caseSensitivity: ComparisonMode.SqliteDefault);
                }

                DataTable queryResult = chartHisConn.ExecuteQuery(sql: queryBuilder.BuildQuery("QueryTrendBackupSizeChart"));
                // Rows are combined per day in memory rather than in SQL, and the lookup scans the
                // list for each row, so the work grows with rows times days.
                foreach (DataRow row in queryResult.Rows)
                {
                    DateTime recordedDateTime = this.database.ParseDataRowMember<DateTime>(row: row, column: BackupFolderSize.RecordDate.Name);
                    // Truncates to midnight UTC. DateTime.Equals compares ticks only, so the
                    // lookup below matches records of the same day regardless of how Map sets the
                    // kind.
                    DateTime recordDate = new DateTime(recordedDateTime.Year, recordedDateTime.Month, recordedDateTime.Day, 0, 0, 0, DateTimeKind.Utc);

                    TrendBackupSizeChart existingDateRecord = chartRecords.FirstOrDefault(x => x.Date.Equals(recordDate));
                    if (existingDateRecord == null)
                    {
                        // The first row seen for a day creates the chart record through Map, which
                        // receives the truncated date.
                        chartRecords.Add(Map.TrendBackupSizeChart(row, database, recordDate));
                    }
                    else
                    {
                        // Later rows of the same day, from other locations, add their latest
                        // folder size. For example, if the first location's record carries 100, a
                        // second location with 50 raises it to 150.
                        existingDateRecord.TotalBackupSize += this.database.ParseDataRowMember<long>(row: row, column: BackupFolderSize.BackupFolderSizeLatest.Name);
                    }
                }
            }

            // No ORDER BY is added, so days appear in the order their first row was returned.
            return chartRecords;
        }

        /// <summary>
        /// This query returns the original, compressed and deduplicated data transferred per day,
        /// filtered by date range, cluster and virtual machine.
        /// </summary>
        public IEnumerable<TrendBackupTransferChart> QueryTrendBackupTransferChart(Contracts.Data.History.ChartQuery chartQuery)
        {
            // Location and host filters are rejected; Editions is neither checked nor used, so it
            // has no effect on this chart.
            if (chartQuery.BackupLocationIds != null && chartQuery.BackupLocationIds.Any())
            {
                throw new NotSupportedException("Backup Transfer Chart does not support the parameter " + string.Join(",", chartQuery.BackupLocationIds.Select(x => "'" + x + "'").ToArray()));
            }
            if (chartQuery.HostIds != null && chartQuery.HostIds.Any())
            {
                throw new NotSupportedException("Deduplication Ratio Chart does not support the parameter " + string.Join(",", chartQuery.HostIds.Select(x => "'" + x + "'").ToArray()));
            }

            List<TrendBackupTransferChart> chartRecords = new List<TrendBackupTransferChart>();
            using (IDatabaseContext chartHisConn = this.database.GetContext(this.chartsConnectionStringDetails, true))
            {
                IQueryBuilder queryBuilder = this.database.GetQueryBuilder();
                // The sums carry no alias, so Map.TrendBackupTransferChart has to read them under
                // whatever column names the builder produces.
                List<string> selectFields = new List<string>()
                {
                    queryBuilder.BuildAggregation(field: DataTransfered.OriginalData.Name, aggregationType: AggregationType.Sum),
                    queryBuilder.BuildAggregation(field: DataTransfered.CompressedData.Name, aggregationType: AggregationType.Sum),
                    queryBuilder.BuildAggregation(field: DataTransfered.DeduplicatedData.Name, aggregationType: AggregationType.Sum)
                };
                // The record date is formatted as day, month and year digits under the alias
                // DateStarted, and grouping by that alias gives one row per formatted day.
                selectFields.Add(queryBuilder.BuildFormattedDateField(field: DataTransfered.RecordDate.Name, dateFormat: DateFormat.DayMonthYearDigits, alias: "DateStarted"));

                queryBuilder.QueryType = Contracts.Data.Database.Enums.QueryType.Select;
                queryBuilder.SelectColumns(selectFields.ToArray());
                queryBuilder.SelectFromTable(table: DataTransfered.TableName);
                if (chartQuery.DateFrom.HasValue)
                {
                    // Date bounds are inclusive and compared as given, without the kind conversion
                    // used by the backup size trend.
                    queryBuilder.AddWhere(field: DataTransfered.RecordDate, @operator: Comparison.GreaterOrEquals, compareValue: chartQuery.DateFrom.Value);
                }
                if (chartQuery.DateTo.HasValue)
                {
                    queryBuilder.AddWhere(field: DataTransfered.RecordDate, @operator: Comparison.LessOrEquals, compareValue: chartQuery.DateTo.Value);
                }
                if (chartQuery.ClusterIds != null && chartQuery.ClusterIds.Any())
                {
                    queryBuilder.AddWhere(field: DataTransfered.ClusterId, @operator: Comparison.In, compareValue: string.Join(",", chartQuery.ClusterIds.Select(x => "'" + x?.Replace("'", "''") + "'").ToArray()));
                }
                if (chartQuery.VirtualMachineIds != null && chartQuery.VirtualMachineIds.Any())
                {
                    queryBuilder.AddWhere(field: DataTransfered.VirtualMachineSystemId, @operator: Comparison.In, compareValue: string.Join(",", chartQuery.VirtualMachineIds.Select(x => "'" + x?.Replace("'", "''") + "'").ToArray()));
                }

                // Groups across all clusters, VMs, operation types and dedup flags that pass the
                // filters, so each day's totals combine all of them.
                List<GroupByClause> groupBy = new List<GroupByClause>() { new GroupByClause("DateStarted", ComparisonMode.SqliteDefault) };
                queryBuilder.GroupBy(columns: groupBy.ToArray());

                DataTable queryResult = chartHisConn.ExecuteQuery(sql: queryBuilder.BuildQuery("QueryTrendBackupTransferChart"));
                // The query is passed along, and DateStarted names the grouped date column for the
                // mapper.
                chartRecords.AddRange(queryResult.Rows.Cast<DataRow>().Select(row => Map.TrendBackupTransferChart(row, database, chartQuery, "DateStarted")));
            }

            return chartRecords;
        }

        /// <summary>  
        /// This query returns the recorded job duration ranges, filtered by date range, cluster and virtual machine.
        /// </summary>
        public IEnumerable<TrendBackupDurationChart> QueryTrendBackupDurationRangeChart(Contracts.Data.History.ChartQuery chartQuery)
        {
            // Like the transfer chart, this rejects location and host filters and ignores
            // Editions.
            if (chartQuery.BackupLocationIds != null && chartQuery.BackupLocationIds.Any())
            {
                throw new NotSupportedException("Backup Duration Chart does not support the parameter " + string.Join(",", chartQuery.BackupLocationIds.Select(x => "'" + x + "'").ToArray()));
            }
            if (chartQuery.HostIds != null && chartQuery.HostIds.Any())
            {
                throw new NotSupportedException("Backup Duration Chart does not support the parameter " + string.Join(",", chartQuery.HostIds.Select(x => "'" + x + "'").ToArray()));
            }

            List<TrendBackupDurationChart> chartRecords = new List<TrendBackupDurationChart>();
            using (IDatabaseContext chartHisConn = this.database.GetContext(this.chartsConnectionStringDetails, true))
            {
                IQueryBuilder queryBuilder = this.database.GetQueryBuilder();
                queryBuilder.QueryType = Contracts.Data.Database.Enums.QueryType.Select;
                // Selects every DurationRange column, so the mapper can read any of them.
                queryBuilder.SelectColumns(DurationRange.Fields.Select(x => x.Name).ToArray());
                queryBuilder.SelectFromTable(table: DurationRange.TableName);
                if (chartQuery.DateFrom.HasValue)
                {
                    // DateFrom is compared with the start time and DateTo with the end time, so
                    // only ranges lying wholly inside the window are returned. For example, a job
                    // running from 23:00 to 01:00 is excluded by a DateTo of midnight.
                    queryBuilder.AddWhere(field: DurationRange.StartTime, @operator: Comparison.GreaterOrEquals, compareValue: chartQuery.DateFrom.Value);
                }
                if (chartQuery.DateTo.HasValue)
                {
                    queryBuilder.AddWhere(field: DurationRange.EndTime, @operator: Comparison.LessOrEquals, compareValue: chartQuery.DateTo.Value);
                }
                if (chartQuery.ClusterIds != null && chartQuery.ClusterIds.Any())
                {
                    queryBuilder.AddWhere(field: DurationRange.ClusterId, @operator: Comparison.In, compareValue: string.Join(",", chartQuery.ClusterIds.Select(x => "'" + x?.Replace("'", "''") + "'").ToArray()));
                }
                if (chartQuery.VirtualMachineIds != null && chartQuery.VirtualMachineIds.Any())
                {
                    queryBuilder.AddWhere(field: DurationRange.VirtualMachineSystemId, @operator: Comparison.In, compareValue: string.Join(",", chartQuery.VirtualMachineIds.Select(x => "'" + x?.Replace("'", "''") + "'").ToArray()));
                }

                DataTable queryResult = chartHisConn.ExecuteQuery(sql: queryBuilder.BuildQuery("QueryTrendBackupDurationRangeChart"));
                // One chart entry per stored range, with no grouping or ordering.
                chartRecords.AddRange(queryResult.Rows.Cast<DataRow>().Select(row => Map.MapTrendBackupDurationRecord(row, this.database)));
            }

            return chartRecords;
        }

        #endregion

        #region Public Methods

        public bool DoesJobSupportChartData(JobOperationType jobOperationType, BaseOperationResult operationResult, DateTime operationTime)
        {
            // Gate for the three daily upsert methods. Only successful Replication or Backup
            // operations qualify, and a default DateTime.MinValue operation time is rejected.
            // InsertDurationRange and InsertChartsJobHistory use their own checks instead.
            if (jobOperationType == JobOperationType.Replication || jobOperationType == JobOperationType.Backup)
            {
                if (operationResult.JobResult == BaseResult.Success)
                {
                    return (operationTime != DateTime.MinValue);
                }
            }

            return false;
        }

        /// <summary>
        /// This method inserts or updates, for the day of the operation, the backup folder size, disk size and free space
        /// of the backup location a backup or offsite copy was written to.
        /// </summary>
        public void UpdateBackupFolderSize(JobOperationType operationType, BaseOperationResult operationResult, BaseOperationRetrospective operationRetrospective, DateTime operationDateTime)
        {
            // Operations that do not qualify return silently, before the backup location is
            // resolved or any database work starts.
            if (!this.DoesJobSupportChartData(operationType, operationResult, operationDateTime))
            {
                return;
            }

            // Sizes come from the operation result, and the two zeroed sizes are still written to
            // both insert and update.
            long backupFolderSizeLatest = operationResult.TotalSize;
            long backupFolderSizeOld = 0;       // no need anymore
            long backupFolderSizeObsolete = 0;  // no need anymore
            long diskFreeSize = operationResult.DiskFreeSpace;
            long diskSize = operationResult.DiskSize;
            string backupLocationId = null;

            // Only backup and offsite copy retrospectives supply a location. Any other
            // retrospective type, or null, leaves the ID null and leads to the exception below.
            switch (operationRetrospective)
            {
                case BackupRetrospective backupRetro:
                    backupLocationId = backupRetro.BackedUpToLocation.ID;
                    break;
                case OffsiteCopyRetrospective offsiteRetro:
                    backupLocationId = offsiteRetro.CopiedToLocation.ID;
                    break;
            }

            // Throws before the lock is taken, so nothing is written when no location could be
            // resolved.
            if (string.IsNullOrEmpty(backupLocationId)) throw new NullReferenceException(nameof(backupLocationId));

            // Held across the lookup, the insert or update, and the commit, so another call on
            // this instance cannot insert the same day and location in between.
            lock (this.updateLock)
            {
                using (IDatabaseContext chartHisConn = this.database.GetContext(this.chartsConnectionStringDetails, false))
                {
                    // The key is the UTC calendar day at midnight. ToUniversalTime treats Local
                    // and Unspecified values as local time, so 01:30 local on a UTC+2 machine
                    // falls on the previous UTC day.
                    DateTime recordDate = operationDateTime.ToUniversalTime().Date;
                    this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Inserting Backup Folder Stats for BackupLocationId {backupLocationId} and Date {recordDate.ToString("yyyyMMdd")}.");

                    IQueryBuilder queryBuilderFind = this.database.GetQueryBuilder();
                    queryBuilderFind.SelectFromTable(table: BackupFolderSize.TableName);
                    queryBuilderFind.SelectAllColumns();

                    queryBuilderFind.QueryType = Contracts.Data.Database.Enums.QueryType.Select;
                    // Day and location together identify the row, so each location keeps at most
                    // one row per day from this method.
                    queryBuilderFind.AddWhere(field: BackupFolderSize.RecordDate, @operator: Comparison.Equals, compareValue: recordDate);
                    queryBuilderFind.AddWhere(field: BackupFolderSize.BackupLocationDbId, @operator: Comparison.Equals, compareValue: backupLocationId);
                    var queryResult = chartHisConn.ExecuteQuery(sql: queryBuilderFind.BuildQuery("UpdateBackupFolderSize"));

                    // No row yet for this day and location: a new row is inserted, even when the
                    // latest folder size is 0.
                    if (queryResult.Rows.Count == 0)
                    {
                        this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"No records found - this is an insert.");

                        IQueryBuilder queryBuilderInsert = this.database.GetQueryBuilder();
                        queryBuilderInsert.SelectFromTable(table: BackupFolderSize.TableName);
                        queryBuilderInsert.QueryType = Contracts.Data.Database.Enums.QueryType.Insert;
                        // The map takes free space before disk size, and the update path passes
                        // its values in that same order.
                        queryBuilderInsert.Inserts = Map.MapBackupFolderSizeValues(recordDate,
                                                backupLocationId,
                                                backupFolderSizeLatest,
                                                backupFolderSizeOld,
                                                backupFolderSizeObsolete,
                                                diskFreeSize,
                                                diskSize);

                        chartHisConn.ExecuteNonQuery(sql: queryBuilderInsert.BuildQuery("UpdateBackupFolderSize"));
                        this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Inserted new record.");
                    }
                    else
                    {
                        this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Record found - this is an update.");

                        // The existing row supplies the record date and location ID that are
                        // written back in the update.
                        BackupFolderSizeRecord chartHistoryRecord = Map.MapBackupFolderSizeRecord(queryResult.Rows[0], this.database);

                        // don't update if the BackupFolderSizeLatest is 0
                        if (backupFolderSizeLatest == 0) throw new Exception("ALTERR_CHARTSPROVIDER7_001");

                        // Values replace rather than add up, so the last qualifying operation of
                        // the day decides the stored sizes.
                        chartHistoryRecord.BackupFolderSizeLatest = backupFolderSizeLatest;
                        chartHistoryRecord.BackupFolderSizeOldVersions = backupFolderSizeOld;
                        chartHistoryRecord.BackupFolderSizeObsolete = backupFolderSizeObsolete;
                        chartHistoryRecord.DiskSize = diskSize;
                        chartHistoryRecord.FreeSpace = diskFreeSize;

                        IQueryBuilder queryBuilderUpdate = this.database.GetQueryBuilder();
                        queryBuilderUpdate.SelectFromTable(table: BackupFolderSize.TableName);
                        queryBuilderUpdate.QueryType = Contracts.Data.Database.Enums.QueryType.Update;
                        queryBuilderUpdate.Updates = Map.MapBackupFolderSizeValues(chartHistoryRecord.RecordDateUtc,
                            chartHistoryRecord.BackupLocationDbId,
                            chartHistoryRecord.BackupFolderSizeLatest,
                            chartHistoryRecord.BackupFolderSizeOldVersions,
                            chartHistoryRecord.BackupFolderSizeObsolete,
                            chartHistoryRecord.FreeSpace,
                            chartHistoryRecord.DiskSize);
                        // The same two keys as the lookup confine the update to the row that was
                        // found.
                        queryBuilderUpdate.AddWhere(field: BackupFolderSize.RecordDate, @operator: Comparison.Equals, compareValue: recordDate);
                        queryBuilderUpdate.AddWhere(field: BackupFolderSize.BackupLocationDbId, @operator: Comparison.Equals, compareValue: backupLocationId);

                        chartHisConn.ExecuteNonQuery(sql: queryBuilderUpdate.BuildQuery("UpdateBackupFolderSize"));
                        this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Updated record.");
                    }

                    // A single commit covers whichever branch ran; if the insert or update throws,
                    // nothing is committed.
                    chartHisConn.Commit();
                }
            }
        }

        /// <summary>
        /// This method adds the data transferred by an operation to the daily record of its cluster and virtual machine.
        /// </summary>
        public void UpdateDataTransferred(JobOperationType operationType, BaseOperationResult operationResult, BaseOperationRetrospective operationRetrospective, DateTime operationDateTime, string clusterId, string virtualMachineSystemId)
        {
            if (!this.DoesJobSupportChartData(operationType, operationResult, operationDateTime))
            {
                return;
            }

            // Three sizes are taken from the result: OriginalSizeProcessed as original data,
            // UncompressedWrittenData as deduplicated data, and TreatedSizeProcessed as compressed
            // data.
            long originalDataTransferSize = operationResult.OriginalSizeProcessed;
            long deduplicatedDataTransferSize = operationResult.UncompressedWrittenData;
            long compressedDataTransferSize = operationResult.TreatedSizeProcessed;
            // A missing dedup flag counts as disabled, both for the fallback below and for the row
            // key.
            bool dedupEnabled = operationResult.DedupEnabled ?? false;
            // Without dedup and with no written-data figure, the deduplicated size falls back to
            // the original size. For example, 500 original and 0 written gives 500 deduplicated.
            if (deduplicatedDataTransferSize == 0 && !dedupEnabled)
            {
                deduplicatedDataTransferSize = originalDataTransferSize;
            }

            // These checks come after the result gate, so an operation that does not qualify
            // returns silently even when the IDs are empty.
            if (string.IsNullOrEmpty(clusterId)) throw new NullReferenceException(nameof(clusterId));
            if (string.IsNullOrEmpty(virtualMachineSystemId)) throw new NullReferenceException(nameof(virtualMachineSystemId));

            lock (this.updateLock)
            {
                using (IDatabaseContext chartHisConn = this.database.GetContext(this.chartsConnectionStringDetails, false))
                {
                    // Same UTC-midnight day key as the backup folder size, so both tables bucket
                    // an operation into the same day.
                    DateTime recordDate = operationDateTime.ToUniversalTime().Date;
                    this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Inserting Data Transferred Stats for {nameof(operationType)} {operationType}, {nameof(clusterId)} {clusterId}, {nameof(virtualMachineSystemId)} {virtualMachineSystemId} and Date {recordDate.ToString("yyyyMMdd")}.");

                    IQueryBuilder queryBuilderFind = this.database.GetQueryBuilder();
                    queryBuilderFind.SelectFromTable(table: DataTransfered.TableName);
                    queryBuilderFind.SelectAllColumns();

                    queryBuilderFind.QueryType = Contracts.Data.Database.Enums.QueryType.Select;
                    // The key has five parts: day, operation type, cluster, VM and dedup flag. A
                    // VM whose dedup setting changes within a day gets two rows for that day.
                    queryBuilderFind.AddWhere(field: DataTransfered.RecordDate, @operator: Comparison.Equals, compareValue: recordDate);
                    queryBuilderFind.AddWhere(field: DataTransfered.OperationType, @operator: Comparison.Equals, compareValue: operationType);
                    queryBuilderFind.AddWhere(field: DataTransfered.ClusterId, @operator: Comparison.Equals, compareValue: clusterId);
                    queryBuilderFind.AddWhere(field: DataTransfered.VirtualMachineSystemId, @operator: Comparison.Equals, compareValue: virtualMachineSystemId);
                    queryBuilderFind.AddWhere(field: DataTransfered.DedupEnabled, @operator: Comparison.Equals, compareValue: dedupEnabled ? 1 : 0);
                    var queryResult = chartHisConn.ExecuteQuery(sql: queryBuilderFind.BuildQuery("UpdateDataTransferred"));


                    // The first qualifying operation of a key inserts a row with this operation's
                    // sizes.
                    if (queryResult.Rows.Count == 0)
                    {
                        this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"No records found - this is an insert.");

                        IQueryBuilder queryBuilderInsert = this.database.GetQueryBuilder();
                        queryBuilderInsert.SelectFromTable(table: DataTransfered.TableName);
                        queryBuilderInsert.QueryType = Contracts.Data.Database.Enums.QueryType.Insert;
                        queryBuilderInsert.Inserts = Map.MapDataTransferredValues(recordDate,
                            operationType,
                            clusterId,
                            virtualMachineSystemId,
                            originalDataTransferSize,
                            deduplicatedDataTransferSize,
                            compressedDataTransferSize,
                            dedupEnabled ? 1 : 0);

                        chartHisConn.ExecuteNonQuery(sql: queryBuilderInsert.BuildQuery("UpdateDataTransferred"));
                        this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Inserted new record.");
                    }
                    else
                    {
                        this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Record found - this is an update.");

                        DataTransferredRecord existing = Map.MapDataTransferredRecord(queryResult.Rows[0], this.database);

                        // Later operations with the same key add to the stored totals. For
                        // example, two runs of 200 and 300 original data leave 500.
                        existing.OriginalData += originalDataTransferSize;
                        existing.DeduplicatedData += deduplicatedDataTransferSize;
                        existing.CompressedData += compressedDataTransferSize;

                        IQueryBuilder queryBuilderUpdate = this.database.GetQueryBuilder();
                        queryBuilderUpdate.SelectFromTable(table: DataTransfered.TableName);
                        queryBuilderUpdate.QueryType = Contracts.Data.Database.Enums.QueryType.Update;
                        // The key values written back come from the existing row, and the where
                        // clause below matches that same key.
                        queryBuilderUpdate.Updates = Map.MapDataTransferredValues(existing.RecordDateUtc,
                            existing.OperationType,
                            existing.ClusterId,
                            existing.VirtualMachineSystemId,
                            existing.OriginalData,
                            existing.DeduplicatedData,
                            existing.CompressedData,
                            existing.DedupEnabled);
                        queryBuilderUpdate.AddWhere(field: DataTransfered.RecordDate, @operator: Comparison.Equals, compareValue: recordDate);
                        queryBuilderUpdate.AddWhere(field: DataTransfered.OperationType, @operator: Comparison.Equals, compareValue: operationType);
                        queryBuilderUpdate.AddWhere(field: DataTransfered.ClusterId, @operator: Comparison.Equals, compareValue: clusterId);
                        queryBuilderUpdate.AddWhere(field: DataTransfered.VirtualMachineSystemId, @operator: Comparison.Equals, compareValue: virtualMachineSystemId);
                        queryBuilderUpdate.AddWhere(field: DataTransfered.DedupEnabled, @operator: Comparison.Equals, compareValue: dedupEnabled ? 1 : 0);

                        chartHisConn.ExecuteNonQuery(sql: queryBuilderUpdate.BuildQuery("UpdateDataTransferred"));
                        this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Updated record.");
                    }

                    // The commit covers the single insert or update done under the lock.
                    chartHisConn.Commit();
                }
            }
        }

        /// <summary>
        /// This method inserts or updates the protected data size recorded for a virtual machine.
        /// </summary>
        public void UpdateProtectedVmDataSize(JobOperationType operationType, BaseOperationResult operationResult, BaseOperationRetrospective operationRetrospective, DateTime operationDateTime, string clusterId, string virtualMachineSystemId)
        {
            if (!this.DoesJobSupportChartData(operationType, operationResult, operationDateTime))
            {
                return;
            }

            // Unlike the two methods above, this value is a point-in-time size that replaces the
            // stored one rather than adding to it.
            long protectedDataSize = operationResult.TotalProtectedVmDataSize;
            bool dedupEnabled = operationResult.DedupEnabled ?? false;

            if (string.IsNullOrEmpty(clusterId)) throw new NullReferenceException(nameof(clusterId));
            if (string.IsNullOrEmpty(virtualMachineSystemId)) throw new NullReferenceException(nameof(virtualMachineSystemId));

            lock (this.updateLock)
            {
                using (IDatabaseContext chartHisConn = this.database.GetContext(this.chartsConnectionStringDetails, false))
                {
                    DateTime recordDate = operationDateTime.ToUniversalTime().Date;
                    this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Inserting ProtectedVmSize Stats for {nameof(operationType)} {operationType}, {nameof(clusterId)} {clusterId}, {nameof(virtualMachineSystemId)} {virtualMachineSystemId} and Date {recordDate.ToString("yyyyMMdd")}.");

                    IQueryBuilder queryBuilderFind = this.database.GetQueryBuilder();
                    queryBuilderFind.SelectFromTable(table: ProtectedVmDataSize.TableName);
                    queryBuilderFind.SelectAllColumns();

                    queryBuilderFind.QueryType = Contracts.Data.Database.Enums.QueryType.Select;
                    // The key has no date, so each operation type, cluster and VM keeps one row
                    // overall instead of one per day.
                    queryBuilderFind.AddWhere(field: ProtectedVmDataSize.OperationType, @operator: Comparison.Equals, compareValue: operationType);
                    queryBuilderFind.AddWhere(field: ProtectedVmDataSize.ClusterId, @operator: Comparison.Equals, compareValue: clusterId);
                    queryBuilderFind.AddWhere(field: ProtectedVmDataSize.VirtualMachineSystemId, @operator: Comparison.Equals, compareValue: virtualMachineSystemId);

                    var queryResult = chartHisConn.ExecuteQuery(sql: queryBuilderFind.BuildQuery("UpdateProtectedVmDataSize"));
                    // The first qualifying operation inserts a row with today's UTC date and the
                    // current dedup flag.
                    if (queryResult.Rows.Count == 0)
                    {
                        this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"No records found - this is an insert.");
                        IQueryBuilder queryBuilderInsert = this.database.GetQueryBuilder();
                        queryBuilderInsert.SelectFromTable(table: ProtectedVmDataSize.TableName);
                        queryBuilderInsert.QueryType = Contracts.Data.Database.Enums.QueryType.Insert;
                        queryBuilderInsert.Inserts = Map.MapProtectedVmDataSizeValues(
                            recordDate,
                            operationType,
                            clusterId,
                            virtualMachineSystemId,
                            protectedDataSize,
                            dedupEnabled ? 1 : 0);

                        chartHisConn.ExecuteNonQuery(sql: queryBuilderInsert.BuildQuery("UpdateProtectedVmDataSize"));
                        this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Inserted new record.");
                    }
                    else
                    {
                        this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Record found - this is an update.");
                        ProtectedVmDataSizeRecord existing = Map.MapProtectedVmDataSizeRecord(queryResult.Rows[0], this.database);
                        // Only the size changes. The record date and dedup flag stored at the
                        // first insert are written back unchanged, so QueryDeduplicationRatioChart
                        // keeps counting the VM under its original dedup setting.
                        existing.ProtectedDataSize = protectedDataSize;

                        IQueryBuilder queryBuilderUpdate = this.database.GetQueryBuilder();
                        queryBuilderUpdate.SelectFromTable(table: ProtectedVmDataSize.TableName);
                        queryBuilderUpdate.QueryType = Contracts.Data.Database.Enums.QueryType.Update;
                        queryBuilderUpdate.Updates = Map.MapProtectedVmDataSizeValues(
                            existing.RecordDateUtc,
                            existing.OperationType,
                            existing.ClusterId,
                            existing.VirtualMachineSystemId,
                            existing.ProtectedDataSize,
                            existing.DedupEnabled);
                        // Same three-part key as the lookup, with no date condition.
                        queryBuilderUpdate.AddWhere(field: ProtectedVmDataSize.OperationType, @operator: Comparison.Equals, compareValue: operationType);
                        queryBuilderUpdate.AddWhere(field: ProtectedVmDataSize.ClusterId, @operator: Comparison.Equals, compareValue: clusterId);
                        queryBuilderUpdate.AddWhere(field: ProtectedVmDataSize.VirtualMachineSystemId, @operator: Comparison.Equals, compareValue: virtualMachineSystemId);

                        chartHisConn.ExecuteNonQuery(sql: queryBuilderUpdate.BuildQuery("UpdateProtectedVmDataSize"));
                        this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Updated record.");
                    }

                    chartHisConn.Commit();
                }
            }
        }

        /// <summary>
        /// Records the start and end time of an operation for the duration range chart.
        /// Operations that take longer than 7 days are skipped.
        /// </summary>
        public void InsertDurationRange(JobOperationType operationType, BaseOperationResult operationResult, BaseOperationRetrospective operationRetrospective, DateTime operationDateTime, string clusterId, string virtualMachineSystemId)
        {
            // Six operation types are accepted. Others are traced and skipped, and no result check
            // happens here, so failed operations of these types are recorded too.
            switch (operationType)
            {
                case JobOperationType.Replication:
                case JobOperationType.Backup:
                case JobOperationType.Restore:
                case JobOperationType.VmFileRestore:
                case JobOperationType.RestoreAsClone:
                case JobOperationType.InstantBoot:
                    break;
                default:
                    this.logProvider?.Trace(MethodBase.GetCurrentMethod().Name, $"No interest in Operation Type: {operationType}, {nameof(clusterId)} {clusterId}, {nameof(virtualMachineSystemId)} {virtualMachineSystemId}.");
                    return;
            }

            // A default operation time is skipped silently instead of being treated as an error.
            if (operationDateTime == DateTime.MinValue)
            {
                this.logProvider?.Trace(MethodBase.GetCurrentMethod().Name, $"Min DataTime Operation Time: {operationDateTime}, {nameof(clusterId)} {clusterId}, {nameof(virtualMachineSystemId)} {virtualMachineSystemId}.");
                return;
            }

            // The result must carry both timestamps, otherwise a NullReferenceException is thrown.
            // The range itself starts at operationDateTime and ends at TimeEnded.
            if (!operationResult.TimeStarted.HasValue) throw new NullReferenceException("job.OperationResult.TimeStarted");
            if (!operationResult.TimeEnded.HasValue) throw new NullReferenceException("job.OperationResult.TimeEnded");

            DateTime jobStart = operationDateTime.ToUniversalTime();
            DateTime jobEnd = operationResult.TimeEnded.Value.ToUniversalTime();

            // Only durations over seven days are dropped, so a range of exactly seven days is
            // still stored.
            if ((jobEnd - jobStart).TotalDays > 7)
            {
                this.logProvider?.Trace(MethodBase.GetCurrentMethod().Name, $"Duration is greater than 7 days: jobStart {jobStart}, jobEnd {jobEnd}, {nameof(clusterId)} {clusterId}, {nameof(virtualMachineSystemId)} {virtualMachineSystemId}.");
                return;
            }

            // The ID checks come after the duration check, so an over-long operation with empty
            // IDs returns without throwing.
            if (string.IsNullOrEmpty(clusterId)) throw new NullReferenceException(nameof(clusterId));
            if (string.IsNullOrEmpty(virtualMachineSystemId)) throw new NullReferenceException(nameof(virtualMachineSystemId));

            lock (this.updateLock)
            {
                using (IDatabaseContext chartHisConn = this.database.GetContext(this.chartsConnectionStringDetails, false))
                {
                    // There is no lookup first: every accepted call adds a new row, so running the
                    // same operation twice stores two ranges.
                    this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Inserting Duration Range Stats for {nameof(operationType)} {operationType}, {nameof(clusterId)} {clusterId}, {nameof(virtualMachineSystemId)} {virtualMachineSystemId} and Date {jobStart}.");

                    this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"This is an insert.");

                    IQueryBuilder queryBuilderInsert = this.database.GetQueryBuilder();
                    queryBuilderInsert.SelectFromTable(table: DurationRange.TableName);
                    queryBuilderInsert.QueryType = Contracts.Data.Database.Enums.QueryType.Insert;
                    // Both times are in UTC, and the duration chart filters on them as stored.
                    queryBuilderInsert.Inserts = Map.MapDurationRangeValues(
                        operationType,
                        clusterId,
                        virtualMachineSystemId,
                        jobStart,
                        jobEnd);

                    chartHisConn.ExecuteNonQuery(sql: queryBuilderInsert.BuildQuery("InsertDurationRange"));
                    this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Inserted new record.");

                    chartHisConn.Commit();
                }
            }
        }

        public void InsertChartsJobHistory(string virtualMachineDbId, string jobId, JobOperationType operationType, JobSubOperationType subOperationType, BaseResult jobResult, bool hasWarnings, DateTime? timeStarted, long totalDuration, uint ReplicationFlags)
        {
            // these are the operations we are interested in
            if (operationType != JobOperationType.DeactivatedAzureTest)
            {
                this.logProvider?.Trace(MethodBase.GetCurrentMethod().Name, $"No interest in Operation Type: {operationType}, {nameof(subOperationType)}" +
                    $" {subOperationType}, {nameof(jobId)} {jobId}, {nameof(virtualMachineDbId)} {virtualMachineDbId}.");
                return;
            }

            // Without a start time the row could not be placed in time, so the call is traced and
            // nothing is written.
            if (timeStarted == null)
            {
                this.logProvider?.Trace(MethodBase.GetCurrentMethod().Name, $"No interest job without timeStarted Operation Type: {operationType}, {nameof(subOperationType)}" +
                    $" {subOperationType}, {nameof(jobId)} {jobId}, {nameof(virtualMachineDbId)} {virtualMachineDbId}.");
                return;
            }

            lock (this.updateLock)
            {
                using (IDatabaseContext chartHisConn = this.database.GetContext(this.chartsConnectionStringDetails, false))
                {
                    IQueryBuilder queryBuilderInsert = this.database.GetQueryBuilder();
                    queryBuilderInsert.SelectFromTable(table: ChartsJobHistory.TableName);
                    queryBuilderInsert.QueryType = Contracts.Data.Database.Enums.QueryType.Insert;
                    // Values pass to the mapper as given; no ID is validated before the insert.
                    queryBuilderInsert.Inserts = Map.MapChartsJobHistoryValues(virtualMachineDbId, jobId, operationType, subOperationType, jobResult, hasWarnings, timeStarted.Value,
                        totalDuration, ReplicationFlags);

                    chartHisConn.ExecuteNonQuery(sql: queryBuilderInsert.BuildQuery("InsertChartsJobHistory"));

                    chartHisConn.Commit();
                }
            }
        }

        #endregion

        #region Private Methods
        /// <summary>
        /// Returns every job history row of one VM, mapped to ChartsJobHistoryRecord, in no
        /// particular order.
        /// </summary>
        private List<ChartsJobHistoryRecord> GetChartsJobHistory(string virtualMachineDbId)
        {
            List<ChartsJobHistoryRecord> chartRecords = new List<ChartsJobHistoryRecord>();
            using (IDatabaseContext chartHisConn = this.database.GetContext(this.chartsConnectionStringDetails, true))
            {
                IQueryBuilder queryBuilderAndExecute = this.database.GetQueryBuilder();

                queryBuilderAndExecute.QueryType = Contracts.Data.Database.Enums.QueryType.Select;
                queryBuilderAndExecute.SelectColumns(ChartsJobHistory.Fields.Select(x => x.Name).ToArray());
                queryBuilderAndExecute.SelectFromTable(ChartsJobHistory.TableName);
                queryBuilderAndExecute.AddWhere(field: ChartsJobHistory.VirtualMachineDbId, @operator: Comparison.Equals, compareValue: virtualMachineDbId);

                DataTable queryResult = chartHisConn.ExecuteQuery(sql: queryBuilderAndExecute.BuildQuery("GetChartsJobHistory"));
                chartRecords.AddRange(queryResult.Rows.Cast<DataRow>().Select(row => Map.MapChartsJobHistoryRecord(row, this.database)));
            }


            return chartRecords;
        }

        /// <summary>
        /// Selects rows older than entriesOlderThan, measured back from each VM's own newest start
        /// time rather than from the current time.
        /// </summary>
        private List<ChartsJobHistoryRecord> GetChartsJobHistory(List<VirtualMachineBase> virtualMachines, TimeSpan entriesOlderThan)
        {
            List<ChartsJobHistoryRecord> chartRecords = new List<ChartsJobHistoryRecord>();
            using (IDatabaseContext chartHisConn = this.database.GetContext(this.chartsConnectionStringDetails, true))
            {
                // Runs on this method's read context, and contains only VMs that have at least one
                // row, so VMs without history issue no query below.
                var maxTimeStarted  = this.GetChartsJobHistoryVmsMaxTime(chartHisConn, virtualMachines);

                // One column list is built once and shared by the per-VM queries.
                string[] selectColumns = ChartsJobHistory.Fields.Select(x => x.Name).ToArray();
                
                // it will take a while to do the "select join"
                // better to do multiple queries

                foreach (var vmPerMax in maxTimeStarted)
                {

                    IQueryBuilder queryBuilder = this.database.GetQueryBuilder();

                    queryBuilder.QueryType = Contracts.Data.Database.Enums.QueryType.Select;
                    queryBuilder.SelectColumns(columns: selectColumns);
                    queryBuilder.SelectFromTable(ChartsJobHistory.TableName);

                    DateTime maxRecord = vmPerMax.Value;
                    // Subtracts the span in ticks. For example, with a newest start at hour 100
                    // and a 48-hour span, the cutoff is hour 52. A newest time less than the span
                    // after DateTime.MinValue would make AddTicks throw
                    // ArgumentOutOfRangeException.
                    DateTime validRecords = maxRecord.AddTicks(-1 * entriesOlderThan.Ticks);

                    queryBuilder.AddWhere(field: ChartsJobHistory.VirtualMachineDbId, @operator: Comparison.Equals, compareValue: vmPerMax.Key);
                    // Strictly less than the cutoff, so a row started exactly at the cutoff is
                    // kept; the comparison uses the numeric ticks column that the index covers.
                    queryBuilder.AddWhere(field: ChartsJobHistory.TimeStartedTicks, @operator: Comparison.LessThan, compareValue: validRecords.Ticks);

                    DataTable queryResult = chartHisConn.ExecuteQuery(sql: queryBuilder.BuildQuery("GetChartsJobHistory"));
                    // Results from all VMs accumulate into one list for a single delete by job ID.
                    chartRecords.AddRange(queryResult.Rows.Cast<DataRow>().Select(row => Map.MapChartsJobHistoryRecord(row, this.database)));

                }
            }


            return chartRecords;
        }

        /// <summary>
        /// Filters by VM and operation type, plus an inclusive lower bound on TimeStartedUtc when a
        /// start date is given. Rows are not ordered.
        /// </summary>
        public List<ReplicationHistoryChart> GetChartsJobHistory(JobOperationType jobOperationType, string virtualMachineId, DateTime? fromDate = null)
        {
            List<ReplicationHistoryChart> chartRecords = new List<ReplicationHistoryChart>();
            using (IDatabaseContext chartHisConn = this.database.GetContext(this.chartsConnectionStringDetails, true))
            {
                var selectColumns = ChartsJobHistory.Fields.Select(x => x.Name).ToArray();
                IQueryBuilder queryBuilder = this.database.GetQueryBuilder();
                queryBuilder.QueryType = Contracts.Data.Database.Enums.QueryType.Select;
                queryBuilder.SelectColumns(columns: selectColumns);
                queryBuilder.SelectFromTable(ChartsJobHistory.TableName);
                queryBuilder.AddWhere(field: ChartsJobHistory.VirtualMachineDbId, @operator: Comparison.Equals, compareValue: virtualMachineId);
                queryBuilder.AddWhere(field: ChartsJobHistory.OperationType, @operator: Comparison.Equals, compareValue: jobOperationType);

                if (fromDate != null && fromDate.HasValue)
                {
                    queryBuilder.AddWhere(field: ChartsJobHistory.TimeStartedUtc, @operator: Comparison.GreaterOrEquals, compareValue: fromDate.Value);
                }

                DataTable queryResult = chartHisConn.ExecuteQuery(sql: queryBuilder.BuildQuery("GetChartsJobHistory"));
                // Maps straight to ReplicationHistoryChart; an unknown VM or type gives an empty
                // list.
                chartRecords.AddRange(queryResult.Rows.Cast<DataRow>().Select(row => Map.MapReplicationHistoryChart(row, this.database)));
            }


            return chartRecords;
        }


        /// <summary>
        /// Returns each VM's newest TimeStartedTicks as a UTC DateTime, keyed by
        /// VirtualMachineDbId; VMs with no rows are absent from the dictionary.
        /// </summary>
        private Dictionary<string, DateTime> GetChartsJobHistoryVmsMaxTime(IDatabaseContext dbContext, List<VirtualMachineBase> virtualMachines)
        {
            IQueryBuilder queryBuilder = this.database.GetQueryBuilder();
            List<string> selectFields = new List<string>();
            selectFields.Add(ChartsJobHistory.VirtualMachineDbId.Name);
            selectFields.Add(queryBuilder.BuildAggregation(field: ChartsJobHistory.TimeStartedTicks.Name, aggregationType: AggregationType.Max, alias: "MaxTimeStarted"));

            queryBuilder.QueryType = Contracts.Data.Database.Enums.QueryType.Select;
            queryBuilder.SelectColumns(selectFields.ToArray());
            queryBuilder.SelectFromTable(table: ChartsJobHistory.TableName);
            // Builds 'id1','id2' with embedded quotes doubled. With an empty VM list this becomes
            // '' and matches only empty IDs, which is why the cleanup callers check for an empty
            // list first.
            var vmIds = "'" + string.Join("','", virtualMachines.Select(x => x.ID?.Replace("'", "''"))) + "'";
            queryBuilder.AddWhere(field: ChartsJobHistory.VirtualMachineDbId, @operator: Comparison.In, compareValue: vmIds);

            // just in case the same vm is there twice for some reason
            List<GroupByClause> groupBy = new List<GroupByClause>() { new GroupByClause(ChartsJobHistory.VirtualMachineDbId.Name, Contracts.Data.Database.Enums.ComparisonMode.SqliteDefault) };
            // Grouping yields one row per VM ID, which keeps the Dictionary.Add below from
            // throwing on a duplicate key.
            queryBuilder.GroupBy(columns: groupBy.ToArray());

            DataTable queryResult = dbContext.ExecuteQuery(sql: queryBuilder.BuildQuery("GetChartsJobHistoryVmsMaxTime"));
            var virtualMachinesMaxTimestamp = new Dictionary<string, DateTime>();
            foreach (DataRow r in queryResult.Rows)
            {
                long dateTicks = this.database.ParseDataRowMember<long>(r, "MaxTimeStarted");
                // Ticks are stored as a number and turned back into a UTC DateTime. For example,
                // the ticks of 10:00 UTC become 10:00 with Utc kind.
                DateTime maxTimeStarted = new System.DateTime(dateTicks, DateTimeKind.Utc);
                string virtualMachineId = this.database.ParseDataRowMember<string>(r, ChartsJobHistory.VirtualMachineDbId.Name);
                virtualMachinesMaxTimestamp.Add(virtualMachineId, maxTimeStarted);
            }

            return virtualMachinesMaxTimestamp;
        }

        /// <summary>
        /// Returns rows whose VM ID is not in the configured list. In SQL, a NULL
        /// VirtualMachineDbId never satisfies NOT IN, so such rows are not returned.
        /// </summary>
        private List<ChartsJobHistoryRecord> GetChartsJobHistoryUnconfiguredVms(List<VirtualMachineBase> configuredVms)
        {
            List<ChartsJobHistoryRecord> chartRecords = new List<ChartsJobHistoryRecord>();
            using (IDatabaseContext chartHisConn = this.database.GetContext(this.chartsConnectionStringDetails, true))
            {
                IQueryBuilder queryBuilder = this.database.GetQueryBuilder();

                queryBuilder.QueryType = Contracts.Data.Database.Enums.QueryType.Select;
                queryBuilder.SelectColumns(ChartsJobHistory.Fields.Select(x => x.Name).ToArray());
                queryBuilder.SelectFromTable(ChartsJobHistory.TableName);
                // Uses the same quoted list format as the max-time query; null IDs become '' and
                // so never add NULL to the list.
                var vmIds = "'" + string.Join("','", configuredVms.Select(x => x.ID?.Replace("'", "''"))) + "'";
                queryBuilder.AddWhere(field: ChartsJobHistory.VirtualMachineDbId, @operator: Comparison.NotIn, compareValue: vmIds);


                DataTable queryResult = chartHisConn.ExecuteQuery(sql: queryBuilder.BuildQuery("GetChartsJobHistoryUnconfiguredVms"));
                chartRecords.AddRange(queryResult.Rows.Cast<DataRow>().Select(row => Map.MapChartsJobHistoryRecord(row, this.database)));
            }

            return chartRecords;
        }

        /// <summary>
        /// Deletes every job history row whose JobId is in the list, in one statement and under the
        /// same lock as the writers. Duplicate IDs in the list are harmless.
        /// </summary>
        private void DeleteChartsJobHistoryByJobIds(List<string> JobIds)
        {
            lock (this.updateLock)
            {
                using (IDatabaseContext chartHisConn = this.database.GetContext(this.chartsConnectionStringDetails, false))
                {
                    IQueryBuilder queryBuilder = this.database.GetQueryBuilder();
                    queryBuilder.QueryType = Contracts.Data.Database.Enums.QueryType.Delete;
                    queryBuilder.SelectFromTable(ChartsJobHistory.TableName);
                    var jobIds = "'" + string.Join("','", JobIds.Select(x => x?.Replace("'", "''"))) + "'";
                    queryBuilder.AddWhere(field: ChartsJobHistory.JobId, @operator: Comparison.In, compareValue: jobIds);

                    // ExecuteNonQuery returns the count of removed rows, which is only logged and
                    // is not returned.
                    var removedRecords = chartHisConn.ExecuteNonQuery(sql: queryBuilder.BuildQuery("DeleteChartsJobHistoryByJobIds"));

                    this.logProvider?.Trace(MethodBase.GetCurrentMethod().Name, $"Removed {removedRecords} entries");

                    chartHisConn.Commit();
                }
            }
        }

        /// <summary>
        /// Unconfigured VMs are cleaned before the age-based pass on configured VMs. The returned
        /// list is the Union of both ID lists, so a job ID is reported once even if it showed up in
        /// both.
        /// </summary>
        public List<string> CleanupChartsJobHistory()
        {
            // Read once and shared by both passes, so both see the same configuration snapshot.
            var configuredVms = this.GetConfiguredVms();

            this.logProvider?.Trace(MethodBase.GetCurrentMethod().Name, $"Got {configuredVms.Count} configured Vms");

            var removedRecordsUnconfiguredVm = this.CleanupChartsHistoryUnconfiguredVms(configuredVms);

            this.logProvider?.Trace(MethodBase.GetCurrentMethod().Name, $"Removed {removedRecordsUnconfiguredVm.Count} unconfigured Vms entries");

            var removedRecordsConfiguredVm = this.CleanupChartsHistoryConfiguredVms(configuredVms);

            this.logProvider?.Trace(MethodBase.GetCurrentMethod().Name, $"Removed {removedRecordsConfiguredVm.Count} configured Vms entries");

            return removedRecordsUnconfiguredVm.Union(removedRecordsConfiguredVm).ToList();
        }

        private List<VirtualMachineBase> GetConfiguredVms()
        {
            using (IConfigUow configUow = this.configProvider.GetConfigUow())
            {
                // Disposes the unit of work before returning; ToList materializes the VMs first so
                // they stay usable afterwards.
                return configUow.VirtualMachines.GetVmsBase().ToList();
            }
        }

        private List<string> CleanupChartsHistoryUnconfiguredVms(List<VirtualMachineBase> configuredVms)
        {
            // With no configured VMs, NOT IN over an empty list would select every row, so this
            // guard keeps all history instead of deleting it.
            if (!configuredVms.Any())
            {
                return new List<string>(0);
            }

            var unconfiguredVms = GetChartsJobHistoryUnconfiguredVms(configuredVms);
            if (unconfiguredVms.Any())
            {

                // Collects job IDs from the selected rows; the delete then removes all rows
                // sharing those IDs, including rows of other VMs with the same job ID.
                var unconfiguredVmsJobIds = unconfiguredVms.Select(x => x.JobId).ToList();
                DeleteChartsJobHistoryByJobIds(unconfiguredVmsJobIds);

                return unconfiguredVmsJobIds;
            }

            return new List<string>(0);
        }

        /// <summary>
        /// Age-based pass: for each configured VM, rows started more than 48 hours before that VM's
        /// newest entry are removed. For example, entries at hours 0, 60 and 100 leave hours 60 and
        /// 100.
        /// </summary>
        private List<string> CleanupChartsHistoryConfiguredVms(List<VirtualMachineBase> configuredVms)
        {
            if (!configuredVms.Any())
            {
                return new List<string>(0);
            }

            // The 48-hour window is relative to each VM's latest job history row, so a VM that
            // stops running keeps its last two days of history.
            var configuredVmsCharts = GetChartsJobHistory(configuredVms, TimeSpan.FromHours(48));
            if (configuredVmsCharts.Any())
            {
                var jobIds = configuredVmsCharts.Select(x => x.JobId).ToList();
                // Deletes by job ID under the lock; the selection above ran without the lock, so
                // rows inserted in between are only removed if they share a selected job ID.
                DeleteChartsJobHistoryByJobIds(jobIds);

                return jobIds;
            }

            return new List<string>(0);
        }
        #endregion
    }
}
