/*
 * Stores per-job chart statistics in five tables and reads them back as chart series. The Update
 * methods first filter a finished Job. They then either insert a row or merge into the row that
 * matches the table's key, which is built from the UTC day, backup location, operation type,
 * cluster, virtual machine or deduplication flag depending on the table. Each write runs under the
 * shared updateLock in one database context that is committed at the end. The Query methods first
 * reject the ChartQuery filters a chart cannot use. They then build SQL through IQueryBuilder and
 * turn the returned DataTable rows into chart objects, mostly through Map. The constructor creates
 * the tables before any other call, so every reader and writer can assume they exist.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.Database;
using Lannoto.Contracts.Data.Database.Clauses;
using Lannoto.Contracts.Data.Database.Enums;
using Lannoto.Contracts.Data.History;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Jobs.OperationResults;
using Lannoto.Contracts.Data.Jobs.OperationRetrospective;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.History;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.History.ChartsV7.Helpers;
using Lannoto.Providers.History.ChartsV7.Helpers.DataRowClasses;
using static Lannoto.Providers.History.ChartsV7.Helpers.Schema;

namespace Lannoto.Providers.History.ChartsV7
{
    /// <summary>
    /// One instance holds one lock, so concurrent writers going through the same instance run one
    /// at a time. Queries take no lock.
    /// </summary>
    public class ChartsV7Provider : IChartsV7Provider
    {
        /// <summary>
        /// Supplies contexts, query builders and the ParseDataRowMember helper that every method
        /// uses to read typed values out of DataRows.
        /// </summary>
        private readonly IDatabase database;
        /// <summary>
        /// Passed to every GetContext call. Query methods use the overload with true as a second
        /// argument; schema and update methods use the one-argument overload.
        /// </summary>
        private readonly ConnectionStringDetails connectionStringDetails;
        /// <summary>
        /// Read only by QueryDeduplicationRatioChart, to list backup location pools, virtual
        /// machines and clusters from configuration.
        /// </summary>
        private readonly IConfig configProvider;
        /// <summary>
        /// Serializes each select-then-insert-or-update sequence in the Update methods. Without it,
        /// two writers for the same key on this instance could both see no row and both insert.
        /// </summary>
        private readonly object updateLock = new object();
        private readonly ILogProvider logProvider;

        /// <summary>
        /// Throws for every missing dependency except the logger, which falls back to
        /// BlankLogProvider so Trace calls need no null check. Schema creation and update run
        /// synchronously here, so building the provider already opens the database.
        /// </summary>
        public ChartsV7Provider(IDatabase database, ConnectionStringDetails connectionStringDetails, IConfig configProvider, ILogProvider logProvider = null)
        {
            if (database == null)
            {
                throw new ArgumentNullException("database");
            }
            if (connectionStringDetails == null)
            {
                throw new ArgumentNullException("connectionStringDetails");
            }
            if (configProvider == null)
            {
                throw new ArgumentNullException("configProvider");
            }
            if (logProvider == null)
            {
                logProvider = new BlankLogProvider();
            }

            this.database = database;
            this.connectionStringDetails = connectionStringDetails;
            this.configProvider = configProvider;
            this.logProvider = logProvider;

            // Create The Schema (if it does not exist)
            this.CreateChartsV7Schema();

            // Update the Schema (if a schema update is available)
            this.UpdateChartsV7Schema();
        }

        #region Database

        /// <summary>
        /// Creates each table defined in the Schema helper, skipping tables that already exist. A
        /// single Commit at the end makes all five creations part of one context.
        /// </summary>
        private void CreateChartsV7Schema()
        {
            using (IDatabaseContext context = this.database.GetContext(this.connectionStringDetails))
            {
                if (context.GetUserVersion() == 0)
                {
                    context.SetUserVersion(0);
                }

                context.CreateTableIfNotExists(BackupFolderSize.TableName, BackupFolderSize.Fields.ToList());
                context.CreateTableIfNotExists(DataTransfered.TableName, DataTransfered.Fields.ToList());
                context.CreateTableIfNotExists(Duration.TableName, Duration.Fields.ToList());
                context.CreateTableIfNotExists(DurationRange.TableName, DurationRange.Fields.ToList());
                context.CreateTableIfNotExists(ProtectedVmDataSize.TableName, ProtectedVmDataSize.Fields.ToList());
                context.Commit();
            }
        }

        private void UpdateChartsV7Schema()
        {
            using (IDatabaseContext context = this.database.GetContext(this.connectionStringDetails))
            {
                var userVersion = context.GetUserVersion();
            }
        }

        #endregion

        #region Query

        /// <summary>
        /// Renders values as a comma-separated list of single-quoted literals for an IN comparison,
        /// doubling any embedded quote. For example, a and o'b become 'a','o''b'. Numbers are
        /// quoted too, and an empty sequence gives an empty string, which is why callers check for
        /// values before using it.
        /// </summary>
        private static string BuildInList<T>(IEnumerable<T> values)
        {
            return string.Join(",", values.Select(x => "'" + Convert.ToString((object)x).Replace("'", "''") + "'").ToArray());
        }

        /// <summary>
        /// Builds at most one DeduplicationRatioChart for everything in configuration. It compares
        /// the protected size recorded for deduplicated and non-deduplicated machines with the
        /// latest folder size of the first location of each pool. Every ChartQuery filter is
        /// rejected, so callers must pass an empty query.
        /// </summary>
        public IEnumerable<DeduplicationRatioChart> QueryDeduplicationRatioChart(ChartQuery chartQuery)
        {
            // Each unsupported filter throws NotSupportedException with the offending value in the
            // message, instead of being ignored.
            if (chartQuery.DateFrom.HasValue)
            {
                throw new NotSupportedException(string.Format("Deduplication Ratio Chart does not support the parameter {0}", chartQuery.DateFrom));
            }

            if (chartQuery.DateTo.HasValue)
            {
                throw new NotSupportedException(string.Format("Deduplication Ratio Chart does not support the parameter {0}", chartQuery.DateTo));
            }

            if (chartQuery.BackupLocationIds != null && chartQuery.BackupLocationIds.Any())
            {
                throw new NotSupportedException(string.Format("Deduplication Ratio Chart does not support the parameter {0}", string.Join(",", chartQuery.BackupLocationIds.Select(x => "'" + x + "'").ToArray())));
            }

            if (chartQuery.ClusterIds != null && chartQuery.ClusterIds.Any())
            {
                throw new NotSupportedException(string.Format("Deduplication Ratio Chart does not support the parameter {0}", string.Join(",", chartQuery.ClusterIds.Select(x => "'" + x + "'").ToArray())));
            }

            if (chartQuery.HostIds != null && chartQuery.HostIds.Any())
            {
                throw new NotSupportedException(string.Format("Deduplication Ratio Chart does not support the parameter {0}", string.Join(",", chartQuery.HostIds.Select(x => "'" + x + "'").ToArray())));
            }

            if (chartQuery.VirtualMachineIds != null && chartQuery.VirtualMachineIds.Any())
            {
                throw new NotSupportedException(string.Format("Deduplication Ratio Chart does not support the parameter {0}", string.Join(",", chartQuery.VirtualMachineIds.Select(x => "'" + x + "'").ToArray())));
            }

            if (chartQuery.Editions != null && chartQuery.Editions.Any())
            {
                throw new NotSupportedException(string.Format("Deduplication Ratio Chart does not support the parameter {0}", string.Join(",", chartQuery.Editions.Select(x => "'" + x + "'").ToArray())));
            }

            List<DeduplicationRatioChart> results = new List<DeduplicationRatioChart>();
            var pools = new List<Lannoto.Vmb.SharedContracts.Data.Config.BackupLocationPool>();
            var locationIds = new List<string>();
            var vms = new List<Lannoto.Vmb.SharedContracts.Data.Config.VirtualMachine>();
            var clusters = new List<Lannoto.Vmb.SharedContracts.Data.HostManagement.HostCluster>();
            {
                // The configuration unit of work is read once and disposed before any chart query
                // runs; the lists are materialized with ToList so they outlive it.
                using (var configUow = this.configProvider.GetConfigUow(true))
                {
                    pools = configUow.BackupLocationPools.Get(true).ToList();
                    // Only the first location of each pool is used, and pools without locations
                    // are dropped, so locationIds holds at most one id per pool.
                    locationIds.AddRange(pools.Select(pool => pool.BackupLocations.FirstOrDefault()).Where(location => location != null).Select(location => location.ID));
                    vms = configUow.VirtualMachines.Get().ToList();
                    clusters = configUow.Clusters.Get().ToList();
                }
            }
            // All three lists must be non-empty, otherwise the IN lists would be empty strings. In
            // that case no query runs and an empty list is returned.
            if (vms.Any() && locationIds.Any() && clusters.Any())
            {
                using (IDatabaseContext dbContext = this.database.GetContext(this.connectionStringDetails, true))
                {
                    long dedupMissing = 0;
                    long dedupEnabled = 0;
                    long deduplicationDataSaved = 0;

                    // Original Data for DeduplicationEnabled = 1
                    IQueryBuilder dedupEnabledQuery = this.database.GetQueryBuilder();
                    dedupEnabledQuery.QueryType = QueryType.Select;
                    dedupEnabledQuery.SelectColumn(dedupEnabledQuery.BuildAggregation(ProtectedVmDataSize.ProtectedDataSize.Name, AggregationType.Sum, "SumProtectedSize"));
                    dedupEnabledQuery.SelectFromTable(ProtectedVmDataSize.TableName);
                    // Sums ProtectedDataSize over rows flagged as deduplicated with OperationType
                    // equal to 1, limited to the configured virtual machines and clusters.
                    dedupEnabledQuery.AddWhere(ProtectedVmDataSize.DedupEnabled.FullName, Comparison.Equals, 1);
                    dedupEnabledQuery.AddWhere(ProtectedVmDataSize.VirtualMachineSystemId.FullName, Comparison.In, BuildInList(vms.Select(x => x.VirtualMachineSystemId)));
                    dedupEnabledQuery.AddWhere(ProtectedVmDataSize.ClusterId.FullName, Comparison.In, BuildInList(clusters.Select(x => x.ID)));
                    dedupEnabledQuery.AddWhere(ProtectedVmDataSize.OperationType.FullName, Comparison.Equals, 1);

                    string dedupEnabledQueryString = dedupEnabledQuery.BuildQuery();

                    // Only the scalar's text is used. When it is not a whole number, TryParse sets
                    // dedupEnabled to 0, so an empty result counts as no data rather than
                    // throwing.
                    long.TryParse(dbContext.ExecuteScalar(dedupEnabledQueryString), out dedupEnabled);

                    // Original Data for DeduplicationEnabled = 0
                    IQueryBuilder dedupMissingQuery = this.database.GetQueryBuilder();
                    dedupMissingQuery.QueryType = QueryType.Select;
                    dedupMissingQuery.SelectColumn(dedupMissingQuery.BuildAggregation(ProtectedVmDataSize.ProtectedDataSize.Name, AggregationType.Sum, "SumProtectedSize"));
                    dedupMissingQuery.SelectFromTable(ProtectedVmDataSize.TableName);
                    // Same sum for rows with the deduplication flag off. Its result is parsed the
                    // same way into dedupMissing.
                    dedupMissingQuery.AddWhere(ProtectedVmDataSize.DedupEnabled.FullName, Comparison.Equals, 0);
                    dedupMissingQuery.AddWhere(ProtectedVmDataSize.VirtualMachineSystemId.FullName, Comparison.In, BuildInList(vms.Select(x => x.VirtualMachineSystemId)));
                    dedupMissingQuery.AddWhere(ProtectedVmDataSize.ClusterId.FullName, Comparison.In, BuildInList(clusters.Select(x => x.ID)));
                    dedupMissingQuery.AddWhere(ProtectedVmDataSize.OperationType.FullName, Comparison.Equals, 1);

                    string dedupMissingQueryString = dedupMissingQuery.BuildQuery();

                    long.TryParse(dbContext.ExecuteScalar(dedupMissingQueryString), out dedupMissing);

                    // Actual Backup Folder Size
                    IQueryBuilder deduplicationDataSavedQuery = this.database.GetQueryBuilder();

                    // Groups folder size rows by location and takes MAX(RecordDate). In SQLite a
                    // bare column next to a single MAX aggregate comes from the row holding that
                    // maximum, so BackupFolderSizeLatest is each location's most recent size.
                    var deduplicationDataSavedColumns = new List<string>
                    {
                        BackupFolderSize.BackupLocationDbId.FullName,
                        BackupFolderSize.BackupFolderSizeLatest.FullName,
                        deduplicationDataSavedQuery.BuildAggregation(BackupFolderSize.RecordDate.Name, AggregationType.Max, "MaxBackupDataDate"),
                    };

                    deduplicationDataSavedQuery.QueryType = QueryType.Select;
                    deduplicationDataSavedQuery.SelectColumns(deduplicationDataSavedColumns.ToArray());
                    deduplicationDataSavedQuery.SelectFromTable(BackupFolderSize.TableName);
                    // Only the first locations of the pools collected above are included.
                    deduplicationDataSavedQuery.AddWhere(BackupFolderSize.BackupLocationDbId.FullName, Comparison.In, BuildInList(locationIds));

                    var deduplicationDataSavedGroupByClauses = new List<GroupByClause>
                    {
                        new GroupByClause(BackupFolderSize.BackupLocationDbId.FullName, ComparisonMode.SqliteDefault)
                    };
                    deduplicationDataSavedQuery.GroupBy(deduplicationDataSavedGroupByClauses.ToArray());
                    string deduplicationDataSavedQueryString = deduplicationDataSavedQuery.BuildQuery();
                    var deduplicationDataSavedDataTable = dbContext.ExecuteQuery(deduplicationDataSavedQueryString);

                    foreach (DataRow row in deduplicationDataSavedDataTable.Rows)
                    {
                        // The latest sizes of all locations are added into the treated total.
                        deduplicationDataSaved += this.database.ParseDataRowMember<long>(row, BackupFolderSize.BackupFolderSizeLatest.Name);
                    }

                    // Calculate the Deduplication Ratio
                    if ((dedupEnabled + dedupMissing) > 0)
                    {
                        var res = new DeduplicationRatioChart
                        {
                            Original = dedupEnabled + dedupMissing,
                            Treated = deduplicationDataSaved
                        };
                        // DeduplicationMode is set only when one group is empty: false when only
                        // non-deduplicated data exists, true when only deduplicated data exists.
                        // With both present it keeps its default.
                        if (dedupMissing > 0 && dedupEnabled <= 0)
                        {
                            res.DeduplicationMode = false;
                        }
                        if (dedupMissing <= 0 && dedupEnabled > 0)
                        {
                            res.DeduplicationMode = true;
                        }
                        results.Add(res);
                    }
                }
            }
            return results;
        }

        /// <summary>
        /// Returns, for each requested location, all BackupFolderSize rows of the most recent day
        /// that location has records for.
        /// </summary>
        public IEnumerable<BackupSizePieChart> QueryBackupSizePieChart(ChartQuery chartQuery)
        {
            // No locations returns an empty list before any filter check, so the
            // unsupported-filter exceptions below are raised only when locations were given.
            if (chartQuery.BackupLocationIds == null || chartQuery.BackupLocationIds.Any() == false)
            {
                return new List<BackupSizePieChart>();
            }

            if (chartQuery.DateFrom.HasValue)
            {
                throw new NotSupportedException(string.Format("Backup Folder Size Chart does not support the parameter {0}", chartQuery.DateFrom));
            }

            if (chartQuery.DateTo.HasValue)
            {
                throw new NotSupportedException(string.Format("Backup Folder Size Chart does not support the parameter {0}", chartQuery.DateTo));
            }

            if (chartQuery.ClusterIds != null && chartQuery.ClusterIds.Any())
            {
                throw new NotSupportedException(string.Format("Backup Folder Size Chart does not support the parameter {0}", string.Join(",", chartQuery.ClusterIds.Select(x => "'" + x + "'").ToArray())));
            }

            if (chartQuery.HostIds != null && chartQuery.HostIds.Any())
            {
                throw new NotSupportedException(string.Format("Backup Folder Size Chart does not support the parameter {0}", string.Join(",", chartQuery.HostIds.Select(x => "'" + x + "'").ToArray())));
            }

            if (chartQuery.VirtualMachineIds != null && chartQuery.VirtualMachineIds.Any())
            {
                throw new NotSupportedException(string.Format("Backup Folder Size Chart does not support the parameter {0}", string.Join(",", chartQuery.VirtualMachineIds.Select(x => "'" + x + "'").ToArray())));
            }

            if (chartQuery.Editions != null && chartQuery.Editions.Any())
            {
                throw new NotSupportedException(string.Format("Backup Folder Size Chart does not support the parameter {0}", string.Join(",", chartQuery.Editions.Select(x => "'" + x + "'").ToArray())));
            }

            List<BackupSizePieChart> results = new List<BackupSizePieChart>();

            using (var dbContext = this.database.GetContext(this.connectionStringDetails, true))
            {
                // Two queries per location, all inside the same read context.
                foreach (var backupLocationId in chartQuery.BackupLocationIds)
                {
                    // Get Latest Date
                    DateTime? latestDate = null;
                    // MAX over the location's rows gives its latest record time. The value is read
                    // back by the alias MaxBackupDataDate.
                    IQueryBuilder latestDateQuery = this.database.GetQueryBuilder();
                    latestDateQuery.QueryType = QueryType.Select;
                    latestDateQuery.SelectColumn(latestDateQuery.BuildAggregation(DataTransfered.RecordDate.Name, AggregationType.Max, "MaxBackupDataDate"));
                    latestDateQuery.SelectFromTable(BackupFolderSize.TableName);
                    latestDateQuery.AddWhere(BackupFolderSize.BackupLocationDbId.FullName, Comparison.Equals, backupLocationId);
                    var latestDateTable = dbContext.ExecuteQuery(latestDateQuery.BuildQuery());
                    // When no row comes back or the value parses to null, latestDate stays empty
                    // and this location adds nothing to the result.
                    if (latestDateTable.Rows.Count > 0)
                    {
                        latestDate = this.database.ParseDataRowMember<DateTime?>(latestDateTable.Rows[0], "MaxBackupDataDate");
                    }

                    // From BackupFolderSizeTable from ExpectedFolderSizeRecord.BackupFolderSizeLatest
                    if (latestDate.HasValue)
                    {
                        IQueryBuilder query = this.database.GetQueryBuilder();

                        var columns = new List<string>
                        {
                            BackupFolderSize.BackupLocationDbId.FullName,
                            BackupFolderSize.DiskSize.FullName,
                            BackupFolderSize.BackupFolderSizeLatest.FullName,
                            BackupFolderSize.FreeSpace.FullName,
                        };

                        query.QueryType = QueryType.Select;
                        query.SelectColumns(columns.ToArray());
                        query.SelectFromTable(BackupFolderSize.TableName);
                        query.AddWhere(BackupFolderSize.BackupLocationDbId.FullName, Comparison.Equals, backupLocationId);
                        // The window is the whole calendar day of the latest value, 00:00:00 to
                        // 23:59:59 built from its year, month and day. Every row of that day is
                        // returned, not only the row holding the maximum.
                        query.AddWhere(BackupFolderSize.RecordDate.FullName, Comparison.GreaterOrEquals, new DateTime(latestDate.Value.Year, latestDate.Value.Month, latestDate.Value.Day, 0, 0, 0))
                             .AddClause(LogicOperator.And, BackupFolderSize.RecordDate.FullName, Comparison.LessOrEquals, new DateTime(latestDate.Value.Year, latestDate.Value.Month, latestDate.Value.Day, 23, 59, 59));

                        DataTable dbResult = dbContext.ExecuteQuery(query.BuildQuery());
                        // Each row becomes one pie entry through Map, so a location with several
                        // rows on its latest day contributes several entries.
                        results.AddRange(dbResult.Rows.Cast<DataRow>().Select(row => Map.BackupSizePieChart(row, this.database)));
                    }
                }
            }
            return results;
        }

        /// <summary>
        /// Produces one TrendBackupSizeChart per local calendar day, totalling the latest folder
        /// size of every row on that day across the requested locations. Date bounds are honoured
        /// after conversion to UTC; cluster, host, machine and edition filters throw.
        /// </summary>
        public IEnumerable<TrendBackupSizeChart> QueryTrendBackupSizeChart(ChartQuery chartQuery)
        {
            List<TrendBackupSizeChart> results = new List<TrendBackupSizeChart>();

            // Only available when backup locations is not empty
            if (chartQuery.BackupLocationIds == null || chartQuery.BackupLocationIds.Any() == false)
            {
                return new List<TrendBackupSizeChart>();
            }

            if (chartQuery.ClusterIds != null && chartQuery.ClusterIds.Any())
            {
                throw new NotSupportedException(string.Format("Total Backup Size per Day does not support the parameter {0}", string.Join(",", chartQuery.ClusterIds.Select(x => "'" + x + "'").ToArray())));
            }

            if (chartQuery.HostIds != null && chartQuery.HostIds.Any())
            {
                throw new NotSupportedException(string.Format("Total Backup Size per Day does not support the parameter {0}", string.Join(",", chartQuery.HostIds.Select(x => "'" + x + "'").ToArray())));
            }

            if (chartQuery.VirtualMachineIds != null && chartQuery.VirtualMachineIds.Any())
            {
                throw new NotSupportedException(string.Format("Total Backup Size per Day does not support the parameter {0}", string.Join(",", chartQuery.VirtualMachineIds.Select(x => "'" + x + "'").ToArray())));
            }

            if (chartQuery.Editions != null && chartQuery.Editions.Any())
            {
                throw new NotSupportedException(string.Format("Total Backup Size per Day does not support the parameter {0}", string.Join(",", chartQuery.Editions.Select(x => "'" + x + "'").ToArray())));
            }

            using (var dbContext = this.database.GetContext(this.connectionStringDetails, true))
            {
                IQueryBuilder query = this.database.GetQueryBuilder();

                var columns = new List<string>
                {
                    BackupFolderSize.RecordDate.FullName,
                    BackupFolderSize.BackupLocationDbId.FullName,
                    BackupFolderSize.BackupFolderSizeLatest.FullName,
                };

                query.QueryType = QueryType.Select;
                query.SelectColumns(columns.ToArray());
                query.SelectFromTable(BackupFolderSize.TableName);

                DateTime? dateFromUtc;
                // A Local DateFrom is converted to UTC. An Unspecified or Utc value keeps its
                // ticks and is relabelled Utc, so the ToUniversalTime that follows does not shift
                // it. For example, an Unspecified midnight is compared as midnight UTC.
                if (chartQuery.DateFrom.HasValue)
                {
                    dateFromUtc = chartQuery.DateFrom.Value.Kind == DateTimeKind.Local
                                      ? chartQuery.DateFrom.Value.ToUniversalTime()
                                      : new DateTime(chartQuery.DateFrom.Value.Ticks, DateTimeKind.Utc).ToUniversalTime();
                    query.AddWhere(BackupFolderSize.RecordDate.FullName, Comparison.GreaterOrEquals, dateFromUtc.Value);
                }
                // DateTo goes through the same conversion as DateFrom, and the bound is inclusive.
                if (chartQuery.DateTo.HasValue)
                {
                    var dateToUtc = chartQuery.DateTo.Value.Kind == DateTimeKind.Local
                                        ? chartQuery.DateTo.Value.ToUniversalTime()
                                        : new DateTime(chartQuery.DateTo.Value.Ticks, DateTimeKind.Utc).ToUniversalTime();
                    query.AddWhere(BackupFolderSize.RecordDate.FullName, Comparison.LessOrEquals, dateToUtc);
                }

                if (chartQuery.BackupLocationIds != null && chartQuery.BackupLocationIds.Any())
                {
                    query.AddWhere(BackupFolderSize.BackupLocationDbId.FullName, Comparison.In, BuildInList(chartQuery.BackupLocationIds));
                }

                string queryString = query.BuildQuery();
                // Rows come back unordered by the query, so grouping by day is done in memory
                // below.
                DataTable result = dbContext.ExecuteQuery(queryString);

                foreach (DataRow dataRow in result.Rows)
                {
                    // RecordDate must come back as text in yyyy-MM-dd HH:mm:ss, or ParseExact
                    // throws. With AssumeUniversal and without AdjustToUniversal the result is
                    // converted to local time. At a UTC-5 offset, for example, a row stored at
                    // 00:00 UTC becomes 19:00 of the previous local day.
                    DateTime recordDate = DateTime.ParseExact(database.ParseDataRowMember<string>(dataRow, BackupFolderSize.RecordDate.Name), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);
                    // Local midnight of that day serves both as the grouping key and as the chart
                    // date.
                    DateTime recordDateLocal = new DateTime(recordDate.Year, recordDate.Month, recordDate.Day, 0, 0, 0, DateTimeKind.Local);
                    // Linear search of the results built so far. The first row of a day creates
                    // its entry through Map; later rows only add their BackupFolderSizeLatest to
                    // TotalBackupSize.
                    var currentDayRecord = results.FirstOrDefault(x => x.Date.Equals(recordDateLocal));
                    if (currentDayRecord == null)
                    {
                        results.Add(Map.TrendBackupSizeChart(dataRow, this.database, recordDateLocal));
                    }
                    else
                    {
                        currentDayRecord.TotalBackupSize += this.database.ParseDataRowMember<long>(dataRow, BackupFolderSize.BackupFolderSizeLatest.Name);
                    }
                }
            }
            return results;
        }

        /// <summary>
        /// Sums original, compressed and deduplicated data per formatted day from the
        /// DataTransfered table. Date range, cluster and machine filters apply, backup locations
        /// and hosts throw, and editions are not read.
        /// </summary>
        public IEnumerable<TrendBackupTransferChart> QueryTrendBackupTransferChart(ChartQuery chartQuery)
        {
            // "Original Size" ( ( June 16th ) 8142 MB ), "Size Transferred Over Network" ( ( June 16th ) 5121 MB ), "Size Stored on the Backup Location" ( ( June 16th ) 3104 MB )
            if (chartQuery.BackupLocationIds != null && chartQuery.BackupLocationIds.Any())
            {
                throw new NotSupportedException(string.Format("Backup Transfer Chart does not support the parameter {0}", string.Join(",", chartQuery.BackupLocationIds.Select(x => "'" + x + "'").ToArray())));
            }

            if (chartQuery.HostIds != null && chartQuery.HostIds.Any())
            {
                throw new NotSupportedException(string.Format("Deduplication Ratio Chart does not support the parameter {0}", string.Join(",", chartQuery.HostIds.Select(x => "'" + x + "'").ToArray())));
            }

            List<TrendBackupTransferChart> results = new List<TrendBackupTransferChart>();

            using (var dbContext = this.database.GetContext(this.connectionStringDetails, true))
            {
                // The aggregation columns are built from this same builder instance so their
                // aliases match what BuildQuery emits.
                IQueryBuilder query = this.database.GetQueryBuilder();

                var columns = new List<string>
                {
                    query.BuildAggregation(DataTransfered.OriginalData.Name, AggregationType.Sum),
                    query.BuildAggregation(DataTransfered.CompressedData.Name, AggregationType.Sum),
                    query.BuildAggregation(DataTransfered.DeduplicatedData.Name, AggregationType.Sum),
                    query.BuildFormattedDateField(DataTransfered.RecordDate.Name, Lannoto.Contracts.Data.Database.Enums.DateFormat.DayMonthYearDigits, "DateStarted"),
                };

                query.QueryType = QueryType.Select;
                query.SelectColumns(columns.ToArray());
                query.SelectFromTable(DataTransfered.TableName);

                // Date bounds are passed to the builder as given, with none of the UTC conversion
                // done in QueryTrendBackupSizeChart.
                if (chartQuery.DateFrom.HasValue)
                {
                    query.AddWhere(DataTransfered.RecordDate.Name, Comparison.GreaterOrEquals, chartQuery.DateFrom.Value);
                }
                if (chartQuery.DateTo.HasValue)
                {
                    query.AddWhere(DataTransfered.RecordDate.Name, Comparison.LessOrEquals, chartQuery.DateTo.Value);
                }
                if (chartQuery.ClusterIds != null && chartQuery.ClusterIds.Any())
                {
                    query.AddWhere(DataTransfered.ClusterId.Name, Comparison.In, BuildInList(chartQuery.ClusterIds));
                }
                if (chartQuery.VirtualMachineIds != null && chartQuery.VirtualMachineIds.Any())
                {
                    query.AddWhere(DataTransfered.VirtualMachineSystemId.Name, Comparison.In, BuildInList(chartQuery.VirtualMachineIds));
                }

                // Grouping by the formatted date alias collapses every row of one day, across
                // operation types, clusters and machines, into a single point.
                var groupBy = new List<GroupByClause>()
                    {
                        new GroupByClause("DateStarted", ComparisonMode.SqliteDefault)
                    };
                query.GroupBy(groupBy.ToArray());

                string queryString = query.BuildQuery();
                DataTable result = dbContext.ExecuteQuery(queryString);
                // Map receives the query and the alias name so it can read the day back from each
                // row.
                results.AddRange(result.Rows.Cast<DataRow>().Select(row => Map.TrendBackupTransferChart(row, this.database, chartQuery, "DateStarted")));
            }
            return results;
        }

        /// <summary>
        /// Turns the hourly activity flags of the Duration table into start and end hour segments
        /// per day, shown in local hours. Backup and offsite backup are handled separately.
        /// Location and host filters throw; editions are not read.
        /// </summary>
        public IEnumerable<TrendBackupDurationChart> QueryTrendBackupDurationChart(ChartQuery chartQuery)
        {
            if (chartQuery.BackupLocationIds != null && chartQuery.BackupLocationIds.Any())
            {
                throw new NotSupportedException(string.Format("Backup Duration Chart does not support the parameter {0}", string.Join(",", chartQuery.BackupLocationIds.Select(x => "'" + x + "'").ToArray())));
            }

            if (chartQuery.HostIds != null && chartQuery.HostIds.Any())
            {
                throw new NotSupportedException(string.Format("Backup Duration Chart does not support the parameter {0}", string.Join(",", chartQuery.HostIds.Select(x => "'" + x + "'").ToArray())));
            }

            List<TrendBackupDurationChart> results = new List<TrendBackupDurationChart>();
            using (var dbContext = this.database.GetContext(this.connectionStringDetails, true))
            {
                IQueryBuilder query = this.database.GetQueryBuilder();

                // Column order matters: the loop below reads values by position. It expects
                // DateStarted at index 0, OperationType at 1 and hours 0 to 23 at indexes 2 to 25.
                // With MAX per hour, an hour counts as active if any matching cluster or machine
                // was active in it.
                var columns = new List<string>
                {
                    query.BuildFormattedDateField(Duration.RecordDate.Name, DateFormat.DayMonthYearDigits, "DateStarted"),
                    Duration.OperationType.Name,
                    query.BuildAggregation(Duration.HourZero.Name, AggregationType.Max),
                    query.BuildAggregation(Duration.HourOne.Name, AggregationType.Max),
                    query.BuildAggregation(Duration.HourTwo.Name, AggregationType.Max),
                    query.BuildAggregation(Duration.HourThree.Name, AggregationType.Max),
                    query.BuildAggregation(Duration.HourFour.Name, AggregationType.Max),
                    query.BuildAggregation(Duration.HourFive.Name, AggregationType.Max),
                    query.BuildAggregation(Duration.HourSix.Name, AggregationType.Max),
                    query.BuildAggregation(Duration.HourSeven.Name, AggregationType.Max),
                    query.BuildAggregation(Duration.HourEight.Name, AggregationType.Max),
                    query.BuildAggregation(Duration.HourNine.Name, AggregationType.Max),
                    query.BuildAggregation(Duration.HourTen.Name, AggregationType.Max),
                    query.BuildAggregation(Duration.HourEleven.Name, AggregationType.Max),
                    query.BuildAggregation(Duration.HourTwelve.Name, AggregationType.Max),
                    query.BuildAggregation(Duration.HourThirteen.Name, AggregationType.Max),
                    query.BuildAggregation(Duration.HourFourteen.Name, AggregationType.Max),
                    query.BuildAggregation(Duration.HourFifteen.Name, AggregationType.Max),
                    query.BuildAggregation(Duration.HourSixteen.Name, AggregationType.Max),
                    query.BuildAggregation(Duration.HourSeventeen.Name, AggregationType.Max),
                    query.BuildAggregation(Duration.HourEighteen.Name, AggregationType.Max),
                    query.BuildAggregation(Duration.HourNineteen.Name, AggregationType.Max),
                    query.BuildAggregation(Duration.HourTwenty.Name, AggregationType.Max),
                    query.BuildAggregation(Duration.HourTwentyOne.Name, AggregationType.Max),
                    query.BuildAggregation(Duration.HourTwentyTwo.Name, AggregationType.Max),
                    query.BuildAggregation(Duration.HourTwentyThree.Name, AggregationType.Max),
                };

                query.QueryType = QueryType.Select;
                query.SelectColumns(columns.ToArray());
                query.SelectFromTable(Duration.TableName);

                if (chartQuery.DateFrom.HasValue)
                {
                    query.AddWhere(Duration.RecordDate.Name, Comparison.GreaterOrEquals, chartQuery.DateFrom.Value);
                }
                if (chartQuery.DateTo.HasValue)
                {
                    query.AddWhere(Duration.RecordDate.Name, Comparison.LessOrEquals, chartQuery.DateTo.Value);
                }
                if (chartQuery.ClusterIds != null && chartQuery.ClusterIds.Any())
                {
                    query.AddWhere(Duration.ClusterId.Name, Comparison.In, BuildInList(chartQuery.ClusterIds));
                }
                if (chartQuery.VirtualMachineIds != null && chartQuery.VirtualMachineIds.Any())
                {
                    query.AddWhere(Duration.VirtualMachineSystemId.Name, Comparison.In, BuildInList(chartQuery.VirtualMachineIds));
                }

                // One row per day and operation type.
                var groupBy = new List<GroupByClause>()
                    {
                        new GroupByClause("DateStarted", ComparisonMode.SqliteDefault),
                        new GroupByClause(Duration.OperationType.Name, ComparisonMode.SqliteDefault),
                    };
                query.GroupBy(groupBy.ToArray());

                string queryString = query.BuildQuery();
                DataTable dt = dbContext.ExecuteQuery(queryString);
                // Each day can appear once per operation type. The set lets only the first row of
                // a day do the work; that pass looks up both the backup and the offsite row of the
                // day.
                var handledDates = new HashSet<DateTime>();
                foreach (DataRow row in dt.Rows)
                {
                    var dateCurrent = database.ParseDataRowMember<string>(row, "DateStarted");
                    // The formatted date is parsed as "dd-MM-yyyy". The DateFormat.DayMonthYearDigits
                    // builder has to produce this layout, or the parse throws.
                    var dateDate = DateTime.ParseExact(database.ParseDataRowMember<string>(row, "DateStarted"), "dd-MM-yyyy", CultureInfo.InvariantCulture);
                    // DataTable.Select finds this day's grouped row for each operation type. Only
                    // the first match is read, and after grouping it is the only one.
                    DataRow[] filterBackupRows = dt.Select(string.Format("{0} = '{1}' AND {2} = {3}", "DateStarted", dateCurrent, Duration.OperationType.Name, (int)JobOperationType.Backup));
                    DataRow[] filterBackupCopyRows = dt.Select(string.Format("{0} = '{1}' AND {2} = {3}", "DateStarted", dateCurrent, Duration.OperationType.Name, (int)JobOperationType.OffsiteBackup));

                    // Days whose rows hold only other operation types are marked as handled but
                    // add no segments, because both filters come back empty.
                    if (handledDates.Add(dateDate))
                    {
                        var durationSegmentsBackup = new List<KeyValuePair<int, int>>();
                        var durationSegmentsBackupCopy = new List<KeyValuePair<int, int>>();

                        int chartStartHour = -1;
                        int chartEndHour = -1;
                        int chartStartHourCopy = -1;
                        int chartEndHourCopy = -1;

                        // Walks the hour columns. A segment starts at the first active hour and
                        // ends on the column whose next hour is inactive, or on the last column.
                        // The end is one past the last active hour. Example: with hours 3 to 5
                        // active, column 5 sets start 3 and column 7 sees next hour 0, so end is 6
                        // and the segment is 3 to 6 in UTC.
                        for (var i = 2; i < dt.Columns.Count; i++)
                        {
                            if (filterBackupRows.Any())
                            {
                                var hourValue = Convert.ToInt32(filterBackupRows[0][i]);
                                // On the last column the index is not advanced, so the next value
                                // equals the current one. The last-column check then closes any
                                // open segment.
                                var hourValueNext = Convert.ToInt32(filterBackupRows[0][i == dt.Columns.Count - 1 ? i : (i + 1)]);

                                if (chartStartHour < 0 && hourValue > 0)
                                {
                                    chartStartHour = i - 2 < 0 ? 0 : i - 2;
                                }
                                // The end test runs in the same pass that sets the start, so a
                                // single active hour at 3 closes at once with end 4.
                                if (chartStartHour >= 0 && chartEndHour < 0)
                                {
                                    if (hourValueNext == 0 || i == dt.Columns.Count - 1)
                                    {
                                        chartEndHour = i - 1 < 0 ? 0 : i - 1;
                                    }
                                }
                                // A window is recorded only when both bounds are set. The
                                // trackers are then reset to -1, so a later run of active hours
                                // starts a new window.
                                if (chartStartHour >= 0 && chartEndHour >= 0)
                                {
                                    if (chartStartHour > 23)
                                    {
                                        chartStartHour = 0;
                                    }
                                    // An end of 24 arises only when hour 23 is active. It wraps to
                                    // 0, and the split below turns this into a segment ending at
                                    // the next day's hour 0.
                                    if (chartEndHour > 23)
                                    {
                                        chartEndHour = 0;
                                    }

                                    // Hours are converted from UTC to the machine's local zone,
                                    // and only the hour is kept. A shift across local midnight
                                    // therefore shows up only as a start greater than the end.
                                    var timeStartUtc = new DateTime(dateDate.Year, dateDate.Month, dateDate.Day, chartStartHour, 0, 0, DateTimeKind.Utc).ToLocalTime().Hour;
                                    var timeEndUtc = new DateTime(dateDate.Year, dateDate.Month, dateDate.Day, chartEndHour, 0, 0, DateTimeKind.Utc).ToLocalTime().Hour;

                                    durationSegmentsBackup.Add(new KeyValuePair<int, int>(timeStartUtc, timeEndUtc));
                                    chartStartHour = -1;
                                    chartEndHour = -1;
                                }
                            }
                            // The offsite row is scanned in the same pass with its own trackers,
                            // so the two operation types never share a segment.
                            if (filterBackupCopyRows.Any())
                            {
                                var hourValue = Convert.ToInt32(filterBackupCopyRows[0][i]);
                                var hourValueNext = Convert.ToInt32(filterBackupCopyRows[0][i == dt.Columns.Count - 1 ? i : (i + 1)]);

                                if (chartStartHourCopy < 0 && hourValue > 0)
                                {
                                    chartStartHourCopy = i - 2 < 0 ? 0 : i - 2;
                                }

                                if (chartStartHourCopy >= 0 && chartEndHourCopy < 0)
                                {
                                    if (hourValueNext == 0 || i == dt.Columns.Count - 1)
                                    {
                                        chartEndHourCopy = i - 1 < 0 ? 0 : i - 1;
                                    }
                                }

                                if (chartStartHourCopy >= 0 && chartEndHourCopy >= 0)
                                {
                                    if (chartStartHourCopy > 23)
                                    {
                                        chartStartHourCopy = 0;
                                    }
                                    if (chartEndHourCopy > 23)
                                    {
                                        chartEndHourCopy = 0;
                                    }

                                    var timeStartUtc = new DateTime(dateDate.Year, dateDate.Month, dateDate.Day, chartStartHourCopy, 0, 0, DateTimeKind.Utc).ToLocalTime().Hour;
                                    var timeEndUtc = new DateTime(dateDate.Year, dateDate.Month, dateDate.Day, chartEndHourCopy, 0, 0, DateTimeKind.Utc).ToLocalTime().Hour;

                                    durationSegmentsBackupCopy.Add(new KeyValuePair<int, int>(timeStartUtc, timeEndUtc));
                                    chartStartHourCopy = -1;
                                    chartEndHourCopy = -1;
                                }
                            }
                        }

                        // For each day, offsite segments are added to the results before backup
                        // segments.
                        if (durationSegmentsBackupCopy.Any())
                        {
                            foreach (KeyValuePair<int, int> entry in durationSegmentsBackupCopy)
                            {
                                // A start after the end means the segment crosses midnight. It is
                                // split into start to 23 on this day and 0 to end on the next.
                                // Example: UTC 22 to 24 at zero offset becomes 22 and 0, recorded
                                // as 22-23 and then 0-0 on the following day.
                                if (entry.Key > entry.Value)
                                {
                                    results.Add(new TrendBackupDurationChart
                                    {
                                        Date = dateDate,
                                        OperationType = Lannoto.Vmb.SharedContracts.Data.Jobs.JobOperationType.OffsiteBackup,
                                        Start = entry.Key,
                                        End = 23
                                    });
                                    results.Add(new TrendBackupDurationChart
                                    {
                                        Date = dateDate.AddDays(1),
                                        OperationType = Lannoto.Vmb.SharedContracts.Data.Jobs.JobOperationType.OffsiteBackup,
                                        Start = 0,
                                        End = entry.Value
                                    });
                                }
                                else
                                {
                                    results.Add(new TrendBackupDurationChart
                                    {
                                        Date = dateDate,
                                        OperationType = Lannoto.Vmb.SharedContracts.Data.Jobs.JobOperationType.OffsiteBackup,
                                        Start = entry.Key,
                                        End = entry.Value
                                    });
                                }
                            }
                        }
                        // Backup segments are split by the same midnight rule and labelled Backup.
                        if (durationSegmentsBackup.Any())
                        {
                            foreach (KeyValuePair<int, int> entry in durationSegmentsBackup)
                            {
                                if (entry.Key > entry.Value)
                                {
                                    results.Add(new TrendBackupDurationChart
                                    {
                                        Date = dateDate,
                                        OperationType = Lannoto.Vmb.SharedContracts.Data.Jobs.JobOperationType.Backup,
                                        Start = entry.Key,
                                        End = 23
                                    });
                                    results.Add(new TrendBackupDurationChart
                                    {
                                        Date = dateDate.AddDays(1),
                                        OperationType = Lannoto.Vmb.SharedContracts.Data.Jobs.JobOperationType.Backup,
                                        Start = 0,
                                        End = entry.Value
                                    });
                                }
                                else
                                {
                                    results.Add(new TrendBackupDurationChart
                                    {
                                        Date = dateDate,
                                        OperationType = Lannoto.Vmb.SharedContracts.Data.Jobs.JobOperationType.Backup,
                                        Start = entry.Key,
                                        End = entry.Value
                                    });
                                }
                            }
                        }
                    }
                }
            }
            return results;
        }

        /// <summary>
        /// Returns the raw DurationRange rows. The window keeps only ranges that start on or after
        /// DateFrom and end on or before DateTo, so a run overlapping either edge is excluded.
        /// </summary>
        public IEnumerable<TrendBackupDurationChart> QueryTrendBackupDurationRangeChart(ChartQuery chartQuery)
        {
            if (chartQuery.BackupLocationIds != null && chartQuery.BackupLocationIds.Any())
            {
                throw new NotSupportedException(string.Format("Backup Duration Chart does not support the parameter {0}", string.Join(",", chartQuery.BackupLocationIds.Select(x => "'" + x + "'").ToArray())));
            }

            if (chartQuery.HostIds != null && chartQuery.HostIds.Any())
            {
                throw new NotSupportedException(string.Format("Backup Duration Chart does not support the parameter {0}", string.Join(",", chartQuery.HostIds.Select(x => "'" + x + "'").ToArray())));
            }

            List<TrendBackupDurationChart> results = new List<TrendBackupDurationChart>();
            using (IDatabaseContext dbContext = this.database.GetContext(this.connectionStringDetails, true))
            {
                IQueryBuilder query = this.database.GetQueryBuilder();
                query.QueryType = QueryType.Select;
                // Every schema field is selected by name so Map can read all the columns of each
                // range.
                query.SelectColumns(DurationRange.Fields.Select(x => x.Name).ToArray());
                query.SelectFromTable(DurationRange.TableName);

                if (chartQuery.DateFrom.HasValue)
                {
                    query.AddWhere(DurationRange.StartTime.Name, Comparison.GreaterOrEquals, chartQuery.DateFrom.Value);
                }
                if (chartQuery.DateTo.HasValue)
                {
                    query.AddWhere(DurationRange.EndTime.Name, Comparison.LessOrEquals, chartQuery.DateTo.Value);
                }
                if (chartQuery.ClusterIds != null && chartQuery.ClusterIds.Any())
                {
                    query.AddWhere(DurationRange.ClusterId.Name, Comparison.In, BuildInList(chartQuery.ClusterIds));
                }
                if (chartQuery.VirtualMachineIds != null && chartQuery.VirtualMachineIds.Any())
                {
                    query.AddWhere(DurationRange.VirtualMachineSystemId.Name, Comparison.In, BuildInList(chartQuery.VirtualMachineIds));
                }

                DataTable dt = dbContext.ExecuteQuery(query.BuildQuery());
                results.AddRange(dt.Rows.Cast<DataRow>().Select(row => Map.MapTrendBackupDurationRecord(row, this.database)));
            }
            return results;
        }

        #endregion

        #region Calculate & Update

        /// <summary>
        /// Gate shared by the folder size, transfer and protected size updates. It accepts only
        /// successful backup or offsite backup jobs with a real operation time. For the two result
        /// types it checks, the BackupVersionFormat must be BackupChain; any other result type
        /// skips the format test.
        /// </summary>
        private bool CheckWhetherJobSupportsChartData(Job job)
        {
            if (job.JobType.OperationType != JobOperationType.Backup && job.JobType.OperationType != JobOperationType.OffsiteBackup)
            {
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, string.Format("No interest in Operation Type: {0}, clusterId {1}, virtualMachineSystemId {2}.", job.JobType.OperationType, job.ClusterId, job.VirtualMachineSystemId));
                return false;
            }

            if (job.OperationResult is BackupOperationResult)
            {
                var backupResult = job.OperationResult as BackupOperationResult;
                if (backupResult.BackupVersionFormat != BackupVersionFormat.BackupChain)
                {
                    this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, string.Format("No interest in non v7 Backup Controller, clusterId {0}, virtualMachineSystemId {1}.", job.ClusterId, job.VirtualMachineSystemId));
                    return false;
                }
            }
            if (job.OperationResult is OffsiteCopyOperationResult)
            {
                var backupCopyResult = job.OperationResult as OffsiteCopyOperationResult;
                if (backupCopyResult.BackupVersionFormat != BackupVersionFormat.BackupChain)
                {
                    this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, string.Format("No interest in non v7 Offsite Copy Controller, clusterId {0}, virtualMachineSystemId {1}.", job.ClusterId, job.VirtualMachineSystemId));
                    return false;
                }
            }

            // This runs after the type and format tests. A failed job of another format is
            // rejected with a trace, while a failed BackupChain job is rejected without one.
            if (job.OperationResult.JobResult != BaseResult.Success)
            {
                return false;
            }

            // DateTime.MinValue marks a missing operation time. Such jobs are skipped because they
            // have no day to file under.
            if (job.OperationTime == DateTime.MinValue)
            {
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, string.Format("Min DataTime Operation Time: {0}, clusterId {1}, virtualMachineSystemId {2}.", job.OperationTime, job.ClusterId, job.VirtualMachineSystemId));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Keeps one BackupFolderSize row per UTC day and backup location. A later job on the same
        /// day replaces the sizes instead of adding to them, so the row holds the last reported
        /// state.
        /// </summary>
        public void UpdateBackupFolderSize(Job job)
        {
            if (!CheckWhetherJobSupportsChartData(job))
            {
                return;
            }

            DateTime backupTime = job.OperationTime;

            long backupFolderSizeLatest = job.OperationResult.TotalSize;
            // The old-version and obsolete sizes are always written as 0.
            long backupFolderSizeOldVersions = 0;
            long backupFolderSizeObsolete = 0;
            long freeSpace = job.OperationResult.DiskFreeSpace;
            long diskSize = job.OperationResult.DiskSize;

            string backupLocationId = null;

            // The location comes from the retrospective: the location a backup was stored to, or
            // the one a copy was sent to. Any other retrospective leaves it null and the method
            // throws.
            if (job.OperationRetrospective is BackupRetrospective)
            {
                backupLocationId = (job.OperationRetrospective as BackupRetrospective).BackedUpToLocation.ID;
            }
            else if (job.OperationRetrospective is OffsiteCopyRetrospective)
            {
                backupLocationId = (job.OperationRetrospective as OffsiteCopyRetrospective).CopiedToLocation.ID;
            }

            if (string.IsNullOrEmpty(backupLocationId))
            {
                throw new NullReferenceException("backupLocationId");
            }

            lock (this.updateLock)
            {
                using (var dbCxt = this.database.GetContext(this.connectionStringDetails))
                {
                    // The key day is the UTC date of the operation time. ToUniversalTime treats an
                    // Unspecified time as local before converting it.
                    DateTime recordDateUtc = backupTime.ToUniversalTime().Date;

                    this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, string.Format("Inserting Backup Folder Stats for BackupLocationId {0} and Date {1}.",
                                                                                             backupLocationId, recordDateUtc.ToString("yyyyMMdd")));

                    IQueryBuilder qb = this.database.GetQueryBuilder();

                    // Get data from CHARTS data
                    qb.SelectFromTable(BackupFolderSize.TableName);
                      qb.SelectAllColumns();
                    qb.QueryType = QueryType.Select;

                    // Add Where clause
                    qb.AddWhere(BackupFolderSize.RecordDate.Name, Comparison.Equals, recordDateUtc);
                    qb.AddWhere(BackupFolderSize.BackupLocationDbId.Name, Comparison.Equals, backupLocationId);

                    string queryString = qb.BuildQuery();
                    DataTable dt = dbCxt.ExecuteQuery(queryString);

                    // This is an Insert operation
                    if (dt.Rows.Count == 0)
                    {
                        this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "No records found - this is an insert.");

                        var trendQuery = this.database.GetQueryBuilder();
                        trendQuery.SelectFromTable(BackupFolderSize.TableName);
                        trendQuery.QueryType = QueryType.Insert;
                        trendQuery.Inserts = Map.MapBackupFolderSizeValues(recordDateUtc, backupLocationId, backupFolderSizeLatest, backupFolderSizeOldVersions, backupFolderSizeObsolete, freeSpace, diskSize);
                        dbCxt.ExecuteNonQuery(trendQuery.BuildQuery());
                        this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Inserted new record.");
                    }
                    else
                    {
                        this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Record found - this is an update.");

                        // Only the first matching row is read, but the WHERE below updates every
                        // row with this key.
                        BackupFolderSizeRecord existingData = Map.MapBackupFolderSizeRecord(dt.Rows[0], this.database);
                        // A zero latest size is rejected on update by throwing before anything is
                        // written, so an existing row is never overwritten with zero. An insert
                        // still accepts zero.
                        if (backupFolderSizeLatest == 0)
                        {
                            throw new Exception("ALTERR_CHARTSPROVIDER7_001");
                        }
                        existingData.BackupFolderSizeLatest = backupFolderSizeLatest;
                        existingData.BackupFolderSizeOldVersions = backupFolderSizeOldVersions;
                        existingData.BackupFolderSizeObsolete = backupFolderSizeObsolete;
                        existingData.DiskSize = diskSize;
                        existingData.FreeSpace = freeSpace;

                        var trendQuery = this.database.GetQueryBuilder();
                        trendQuery.SelectFromTable(BackupFolderSize.TableName);
                        trendQuery.QueryType = QueryType.Update;
                        // Date and location are written back from the existing row, which was
                        // selected with the same key the WHERE clause uses.
                        trendQuery.Updates = Map.MapBackupFolderSizeValues(existingData.RecordDateUtc, existingData.BackupLocationDbId, existingData.BackupFolderSizeLatest, existingData.BackupFolderSizeOldVersions, existingData.BackupFolderSizeObsolete, existingData.FreeSpace, existingData.DiskSize);
                        trendQuery.AddWhere(BackupFolderSize.RecordDate.Name, Comparison.Equals, recordDateUtc);
                        trendQuery.AddWhere(BackupFolderSize.BackupLocationDbId.Name, Comparison.Equals, backupLocationId);
                        dbCxt.ExecuteNonQuery(trendQuery.BuildQuery());

                        this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Updated record.");
                    }

                    // Commit runs only when no step threw. An exception leaves the context to be
                    // disposed without committing.
                    dbCxt.Commit();
                }
            }
        }

        /// <summary>
        /// Accumulates transfer sizes in one DataTransfered row per UTC day, operation type,
        /// cluster, machine and deduplication flag. Each job adds its sizes to that row.
        /// </summary>
        public void UpdateDataTransferred(Job job)
        {
            if (!CheckWhetherJobSupportsChartData(job))
            {
                return;
            }

            DateTime dateStarted = job.OperationTime;
            JobOperationType operationType = job.JobType.OperationType;
            string clusterId = job.ClusterId;
            string virtualMachineSystemId = job.VirtualMachineSystemId;
            long originalData = job.OperationResult.OriginalSizeProcessed;
            long deduplicatedData = job.OperationResult.UncompressedWrittenData;
            long compressedData = job.OperationResult.TreatedSizeProcessed;
            bool deduplicationEnabled = job.OperationResult.DedupEnabled ?? false; // This should have a value - but require a default value for exception proofing

            // fudge sizes with 0 deduplication
            if (deduplicatedData == 0 && !deduplicationEnabled) {
                // Example: 500 original with 0 deduplicated and deduplication off stores 500 as
                // deduplicated data.
                deduplicatedData = originalData;
            }

            // These checks come after the support gate, so unsupported jobs return before an empty
            // id can throw.
            if (string.IsNullOrEmpty(clusterId))
            {
                throw new NullReferenceException("clusterId");
            }
            if (string.IsNullOrEmpty(virtualMachineSystemId))
            {
                throw new NullReferenceException("virtualMachineSystemId");
            }

            lock (this.updateLock)
            {
                using (var dbCxt = this.database.GetContext(this.connectionStringDetails))
                {
                    DateTime recordDateUtc = dateStarted.ToUniversalTime().Date;

                    this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, string.Format("Inserting Data Transferred Stats for operationType {0}, clusterId {1}, virtualMachineSystemId {2} and Date {3}.",
                                                                                             operationType, clusterId, virtualMachineSystemId, recordDateUtc.ToString("yyyyMMdd")));

                    IQueryBuilder selectQuery = this.database.GetQueryBuilder();

                    // Get data from CHARTS data
                    selectQuery.SelectFromTable(DataTransfered.TableName);
                               selectQuery.SelectAllColumns();
                    selectQuery.QueryType = QueryType.Select;

                    // Add Where clause
                    selectQuery.AddWhere(DataTransfered.RecordDate.Name, Comparison.Equals, recordDateUtc);
                    selectQuery.AddWhere(DataTransfered.OperationType.Name, Comparison.Equals, operationType);
                    selectQuery.AddWhere(DataTransfered.ClusterId.Name, Comparison.Equals, clusterId);
                    selectQuery.AddWhere(DataTransfered.VirtualMachineSystemId.Name, Comparison.Equals, virtualMachineSystemId);
                    // The deduplication flag is part of the key, so the same machine on the same
                    // day gets separate rows when the flag differs between jobs.
                    selectQuery.AddWhere(DataTransfered.DedupEnabled.Name, Comparison.Equals, deduplicationEnabled ? 1 : 0);

                    string queryString = selectQuery.BuildQuery();
                    DataTable dt = dbCxt.ExecuteQuery(queryString);

                    // This is an Insert operation
                    if (dt.Rows.Count == 0)
                    {
                        this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "No records found - this is an insert.");

                        var trendQuery = this.database.GetQueryBuilder();
                        trendQuery.SelectFromTable(DataTransfered.TableName);
                        trendQuery.QueryType = QueryType.Insert;
                        trendQuery.Inserts = Map.MapDataTransferredValues(recordDateUtc, operationType, clusterId, virtualMachineSystemId, originalData, deduplicatedData, compressedData, deduplicationEnabled ? 1 : 0);
                        dbCxt.ExecuteNonQuery(trendQuery.BuildQuery());
                        this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Inserted new record.");
                    }
                    else
                    {
                        this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Record found - this is an update.");

                        DataTransferredRecord existingData = Map.MapDataTransferredRecord(dt.Rows[0], this.database);
                        // Sizes are added together: a second job of the day with 200 original, on
                        // top of 300 already stored, gives 500.
                        existingData.OriginalData += originalData;
                        existingData.DeduplicatedData += deduplicatedData;
                        existingData.CompressedData += compressedData;

                        var trendQuery = this.database.GetQueryBuilder();
                        trendQuery.SelectFromTable(DataTransfered.TableName);
                        trendQuery.QueryType = QueryType.Update;
                        trendQuery.Updates = Map.MapDataTransferredValues(existingData.RecordDateUtc, existingData.OperationType, existingData.ClusterId, existingData.VirtualMachineSystemId, existingData.OriginalData, existingData.DeduplicatedData, existingData.CompressedData, existingData.DedupEnabled);
                        trendQuery.AddWhere(DataTransfered.RecordDate.Name, Comparison.Equals, recordDateUtc);
                        trendQuery.AddWhere(DataTransfered.OperationType.Name, Comparison.Equals, operationType);
                        trendQuery.AddWhere(DataTransfered.ClusterId.Name, Comparison.Equals, clusterId);
                        trendQuery.AddWhere(DataTransfered.VirtualMachineSystemId.Name, Comparison.Equals, virtualMachineSystemId);
                        trendQuery.AddWhere(DataTransfered.DedupEnabled.Name, Comparison.Equals, deduplicationEnabled ? 1 : 0);
                        dbCxt.ExecuteNonQuery(trendQuery.BuildQuery());

                        this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Updated record.");
                    }

                    dbCxt.Commit();
                }
            }
        }

        /// <summary>
        /// Keeps the latest protected data size per operation type, cluster and virtual machine.
        /// The key has no date, so each job overwrites the single row for its machine and operation
        /// type. QueryDeduplicationRatioChart sums this table.
        /// </summary>
        public void UpdateProtectedVmDataSize(Job job)
        {
            if (!CheckWhetherJobSupportsChartData(job))
            {
                return;
            }

            DateTime dateStarted = job.OperationTime;
            JobOperationType operationType = job.JobType.OperationType;
            string clusterId = job.ClusterId;
            string virtualMachineSystemId = job.VirtualMachineSystemId;
            long protectedDataSize = job.OperationResult.TotalProtectedVmDataSize;
            bool deduplicationEnabled = job.OperationResult.DedupEnabled ?? false; // This should have a value - but require a default value for exception proofing

            if (string.IsNullOrEmpty(clusterId))
            {
                throw new NullReferenceException("clusterId");
            }
            if (string.IsNullOrEmpty(virtualMachineSystemId))
            {
                throw new NullReferenceException("virtualMachineSystemId");
            }

            lock (this.updateLock)
            {
                using (var dbCxt = this.database.GetContext(this.connectionStringDetails))
                {
                    DateTime recordDateUtc = dateStarted.ToUniversalTime().Date;

                    this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, string.Format("Inserting ProtectedVmSize Stats for operationType {0}, clusterId {1}, virtualMachineSystemId {2} and Date {3}.",
                                                                                             operationType, clusterId, virtualMachineSystemId, recordDateUtc.ToString("yyyyMMdd")));

                    IQueryBuilder selectQuery = this.database.GetQueryBuilder();

                    // Get data from CHARTS data
                    selectQuery.SelectFromTable(ProtectedVmDataSize.TableName);
                               selectQuery.SelectAllColumns();
                    selectQuery.QueryType = QueryType.Select;

                    // Add Where clause
                    selectQuery.AddWhere(ProtectedVmDataSize.OperationType.Name, Comparison.Equals, operationType);
                    selectQuery.AddWhere(ProtectedVmDataSize.ClusterId.Name, Comparison.Equals, clusterId);
                    selectQuery.AddWhere(ProtectedVmDataSize.VirtualMachineSystemId.Name, Comparison.Equals, virtualMachineSystemId);

                    string queryString = selectQuery.BuildQuery();
                    DataTable dt = dbCxt.ExecuteQuery(queryString);

                    // This is an Insert operation
                    if (dt.Rows.Count == 0)
                    {
                        this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "No records found - this is an insert.");

                        var trendQuery = this.database.GetQueryBuilder();
                        trendQuery.SelectFromTable(ProtectedVmDataSize.TableName);
                        trendQuery.QueryType = QueryType.Insert;
                        trendQuery.Inserts = Map.MapProtectedVmDataSizeValues(recordDateUtc, operationType, clusterId, virtualMachineSystemId, protectedDataSize, deduplicationEnabled ? 1 : 0);
                        dbCxt.ExecuteNonQuery(trendQuery.BuildQuery());
                        this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Inserted new record.");
                    }
                    else
                    {
                        this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Record found - this is an update.");

                        ProtectedVmDataSizeRecord existingData = Map.MapProtectedVmDataSizeRecord(dt.Rows[0], this.database);
                        // Only the size changes. The record date and deduplication flag are
                        // written back from the existing row, so they keep the values from the
                        // first insert.
                        existingData.ProtectedDataSize = protectedDataSize;

                        var trendQuery = this.database.GetQueryBuilder();
                        trendQuery.SelectFromTable(ProtectedVmDataSize.TableName);
                        trendQuery.QueryType = QueryType.Update;
                        trendQuery.Updates = Map.MapProtectedVmDataSizeValues(existingData.RecordDateUtc, existingData.OperationType, existingData.ClusterId, existingData.VirtualMachineSystemId, existingData.ProtectedDataSize, existingData.DedupEnabled);
                        trendQuery.AddWhere(ProtectedVmDataSize.OperationType.Name, Comparison.Equals, operationType);
                        trendQuery.AddWhere(ProtectedVmDataSize.ClusterId.Name, Comparison.Equals, clusterId);
                        trendQuery.AddWhere(ProtectedVmDataSize.VirtualMachineSystemId.Name, Comparison.Equals, virtualMachineSystemId);
                        dbCxt.ExecuteNonQuery(trendQuery.BuildQuery());

                        this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Updated record.");
                    }

                    dbCxt.Commit();
                }
            }
        }

        /// <summary>
        /// Marks in the Duration table which UTC hours of each day a job was running. More
        /// operation types are accepted here than in the size updates, including restores and
        /// pruning. The job result is not checked, so failed jobs are recorded too.
        /// </summary>
        public void UpdateDuration(Job job)
        {
            if ((Lannoto.Vmb.SharedContracts.Data.Jobs.JobOperationType)job.JobType.OperationType != Lannoto.Vmb.SharedContracts.Data.Jobs.JobOperationType.Backup
                && (Lannoto.Vmb.SharedContracts.Data.Jobs.JobOperationType)job.JobType.OperationType != Lannoto.Vmb.SharedContracts.Data.Jobs.JobOperationType.OffsiteBackup
                && (Lannoto.Vmb.SharedContracts.Data.Jobs.JobOperationType)job.JobType.OperationType != Lannoto.Vmb.SharedContracts.Data.Jobs.JobOperationType.RestorePointsPruning
                && (Lannoto.Vmb.SharedContracts.Data.Jobs.JobOperationType)job.JobType.OperationType != Lannoto.Vmb.SharedContracts.Data.Jobs.JobOperationType.ContinuousDataProtectionPruning
                && (Lannoto.Vmb.SharedContracts.Data.Jobs.JobOperationType)job.JobType.OperationType != Lannoto.Vmb.SharedContracts.Data.Jobs.JobOperationType.VmRestore
                && (Lannoto.Vmb.SharedContracts.Data.Jobs.JobOperationType)job.JobType.OperationType != Lannoto.Vmb.SharedContracts.Data.Jobs.JobOperationType.VmFileRestore
                && (Lannoto.Vmb.SharedContracts.Data.Jobs.JobOperationType)job.JobType.OperationType != Lannoto.Vmb.SharedContracts.Data.Jobs.JobOperationType.ReplicationUpdate)
            {
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, string.Format("No interest in Operation Type: {0}, clusterId {1}, virtualMachineSystemId {2}.", job.JobType.OperationType, job.ClusterId, job.VirtualMachineSystemId));
                return;
            }

            if (job.OperationTime == DateTime.MinValue)
            {
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, string.Format("Min DataTime Operation Time: {0}, clusterId {1}, virtualMachineSystemId {2}.", job.OperationTime, job.ClusterId, job.VirtualMachineSystemId));
                return;
            }

            // TimeStarted is only checked for presence. The start actually used below is
            // OperationTime.
            if (job.OperationResult.TimeStarted == null)
            {
                throw new NullReferenceException("job.OperationResult.TimeStarted");
            }

            if (job.OperationResult.TimeEnded == null)
            {
                throw new NullReferenceException("job.OperationResult.TimeEnded");
            }

            DateTime jobStart = job.OperationTime.ToUniversalTime();
            DateTime jobEnd = job.OperationResult.TimeEnded.Value.ToUniversalTime();
            JobOperationType operationType = job.JobType.OperationType;
            string clusterId = job.ClusterId;
            string virtualMachineSystemId = job.VirtualMachineSystemId;

            // Jobs longer than seven days are skipped, which bounds the hour loop to about 169
            // steps. When the end precedes the start, the loop adds no day and only an empty
            // commit runs.
            if ((jobEnd - jobStart).TotalDays > 7)
            {
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                                       string.Format("Duration is greater than 7 days: jobStart {0}, jobEnd {1}, clusterId {2}, virtualMachineSystemId {3}.", jobStart, jobEnd, job.ClusterId, job.VirtualMachineSystemId));
                return;
            }

            if (string.IsNullOrEmpty(clusterId))
            {
                throw new NullReferenceException("clusterId");
            }
            if (string.IsNullOrEmpty(virtualMachineSystemId))
            {
                throw new NullReferenceException("virtualMachineSystemId");
            }

            lock (this.updateLock)
            {
                // Steps one hour at a time from the start and marks each step's hour in a 24-flag
                // array for its UTC day. Example: start 22:30, end 01:10 the next day. Steps at
                // 22:30, 23:30 and 00:30 mark hours 22 and 23 on the first day and 0 on the
                // second. The 01:30 step passes the end, so hour 1 stays unmarked.
                var dates = new Dictionary<DateTime, bool[]>();
                for (DateTime date = jobStart; date <= jobEnd; date = date.AddHours(1))
                {
                    var recordDate = date.Date;
                    if (!dates.ContainsKey(recordDate))
                    {
                        dates.Add(recordDate, new bool[24]);
                    }

                    dates[recordDate][date.Hour] = true;
                }

                // All days of the job are written in one context and committed together.
                using (IDatabaseContext dbCxt = database.GetContext(connectionStringDetails))
                {
                    foreach (KeyValuePair<DateTime, bool[]> dateEntry in dates)
                    {
                        AddDurationEntry(dbCxt, dateEntry, operationType, clusterId, virtualMachineSystemId);
                    }

                    dbCxt.Commit();
                }
            }
        }

        /// <summary>
        /// Inserts or updates one day's flags for the key of date, operation type, cluster and
        /// machine. The caller owns and commits the context and already holds updateLock.
        /// </summary>
        private void AddDurationEntry(IDatabaseContext dbContext, KeyValuePair<DateTime, bool[]> dayHours, JobOperationType operationType, string clusterId, string virtualMachineSystemId)
        {
            var recordDateUtc = dayHours.Key;
            var hours = dayHours.Value;

            this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, string.Format("Inserting Duration Stats for operationType {0}, clusterId {1}, virtualMachineSystemId {2} and Date {3}.",
                                                                                     operationType, clusterId, virtualMachineSystemId, recordDateUtc.ToString("yyyyMMdd")));

            IQueryBuilder selectQuery = this.database.GetQueryBuilder();

            // Get data from CHARTS data
            selectQuery.SelectFromTable(Duration.TableName);
                       selectQuery.SelectAllColumns();
            selectQuery.QueryType = QueryType.Select;

            // Add Where clause
            selectQuery.AddWhere(Duration.RecordDate.Name, Comparison.Equals, recordDateUtc);
            selectQuery.AddWhere(Duration.OperationType.Name, Comparison.Equals, operationType);
            selectQuery.AddWhere(Duration.ClusterId.Name, Comparison.Equals, clusterId);
            selectQuery.AddWhere(Duration.VirtualMachineSystemId.Name, Comparison.Equals, virtualMachineSystemId);

            DataTable dbResult = dbContext.ExecuteQuery(selectQuery.BuildQuery());

            // No row for the key yet: the job's flags are stored as they are.
            if (dbResult.Rows.Count == 0)
            {
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "No records found - this is an insert.");
                var trendQuery = this.database.GetQueryBuilder();
                trendQuery.SelectFromTable(Duration.TableName);
                trendQuery.QueryType = QueryType.Insert;
                trendQuery.Inserts = Map.MapDurationValues(recordDateUtc, operationType, clusterId, virtualMachineSystemId, hours);
                dbContext.ExecuteNonQuery(trendQuery.BuildQuery());
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Inserted new record.");
            }
            else
            {
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Record found - this is an update.");

                var existingData = Map.MapDurationRecord(dbResult.Rows[0], this.database);

                // Merges with OR: hours already set stay set and new hours are added, so an
                // overlapping job never clears an hour.
                for (int i = 0; i <= 23; i++)
                {
                    if (existingData.Hours[i] == false && hours[i])
                    {
                        existingData.Hours[i] = true;
                    }
                }

                var query = this.database.GetQueryBuilder();
                query.SelectFromTable(Duration.TableName);
                query.QueryType = QueryType.Update;
                query.Updates = Map.MapDurationValues(existingData.RecordDateUtc, existingData.OperationType, existingData.ClusterId, existingData.VirtualMachineSystemId, existingData.Hours);
                query.AddWhere(Duration.RecordDate.Name, Comparison.Equals, recordDateUtc);
                query.AddWhere(Duration.OperationType.Name, Comparison.Equals, operationType);
                query.AddWhere(Duration.ClusterId.Name, Comparison.Equals, clusterId);
                query.AddWhere(Duration.VirtualMachineSystemId.Name, Comparison.Equals, virtualMachineSystemId);
                dbContext.ExecuteNonQuery(query.BuildQuery());
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Updated record.");
            }
        }

        /// <summary>
        /// Records one DurationRange row per accepted job, holding its UTC start and end. The gates
        /// match UpdateDuration, but there is no lookup, so every call adds a row, including for a
        /// job passed twice.
        /// </summary>
        public void UpdateDurationRange(Job job)
        {
            if ((Lannoto.Vmb.SharedContracts.Data.Jobs.JobOperationType)job.JobType.OperationType != Lannoto.Vmb.SharedContracts.Data.Jobs.JobOperationType.Backup
                && (Lannoto.Vmb.SharedContracts.Data.Jobs.JobOperationType)job.JobType.OperationType != Lannoto.Vmb.SharedContracts.Data.Jobs.JobOperationType.OffsiteBackup
                && (Lannoto.Vmb.SharedContracts.Data.Jobs.JobOperationType)job.JobType.OperationType != Lannoto.Vmb.SharedContracts.Data.Jobs.JobOperationType.RestorePointsPruning
                && (Lannoto.Vmb.SharedContracts.Data.Jobs.JobOperationType)job.JobType.OperationType != Lannoto.Vmb.SharedContracts.Data.Jobs.JobOperationType.ContinuousDataProtectionPruning
                && (Lannoto.Vmb.SharedContracts.Data.Jobs.JobOperationType)job.JobType.OperationType != Lannoto.Vmb.SharedContracts.Data.Jobs.JobOperationType.VmRestore
                && (Lannoto.Vmb.SharedContracts.Data.Jobs.JobOperationType)job.JobType.OperationType != Lannoto.Vmb.SharedContracts.Data.Jobs.JobOperationType.VmFileRestore
                && (Lannoto.Vmb.SharedContracts.Data.Jobs.JobOperationType)job.JobType.OperationType != Lannoto.Vmb.SharedContracts.Data.Jobs.JobOperationType.ReplicationUpdate)
            {
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, string.Format("No interest in Operation Type: {0}, clusterId {1}, virtualMachineSystemId {2}.", job.JobType.OperationType, job.ClusterId, job.VirtualMachineSystemId));
                return;
            }

            if (job.OperationTime == DateTime.MinValue)
            {
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, string.Format("Min DataTime Operation Time: {0}, clusterId {1}, virtualMachineSystemId {2}.", job.OperationTime, job.ClusterId, job.VirtualMachineSystemId));
                return;
            }

            if (job.OperationResult.TimeStarted == null)
            {
                throw new NullReferenceException("job.OperationResult.TimeStarted");
            }

            if (job.OperationResult.TimeEnded == null)
            {
                throw new NullReferenceException("job.OperationResult.TimeEnded");
            }

            // The start is OperationTime, as in UpdateDuration, and both bounds are stored in UTC.
            DateTime jobStart = job.OperationTime.ToUniversalTime();
            DateTime jobEnd = job.OperationResult.TimeEnded.Value.ToUniversalTime();
            JobOperationType operationType = job.JobType.OperationType;
            string clusterId = job.ClusterId;
            string virtualMachineSystemId = job.VirtualMachineSystemId;

            if ((jobEnd - jobStart).TotalDays > 7)
            {
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                                       string.Format("Duration is greater than 7 days: jobStart {0}, jobEnd {1}, clusterId {2}, virtualMachineSystemId {3}.", jobStart, jobEnd, job.ClusterId, job.VirtualMachineSystemId));
                return;
            }

            if (string.IsNullOrEmpty(clusterId))
            {
                throw new NullReferenceException("clusterId");
            }
            if (string.IsNullOrEmpty(virtualMachineSystemId))
            {
                throw new NullReferenceException("virtualMachineSystemId");
            }

            lock (this.updateLock)
            {
                using (IDatabaseContext dbCxt = database.GetContext(connectionStringDetails))
                {
                    this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, string.Format("Inserting Duration Range Stats for operationType {0}, clusterId {1}, virtualMachineSystemId {2} and Date {3}.",
                                                                                             operationType, clusterId, virtualMachineSystemId, jobStart));

                    // This is an Insert operation
                    this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "This is an insert.");

                    var trendQuery = this.database.GetQueryBuilder();
                    trendQuery.SelectFromTable(DurationRange.TableName);
                    trendQuery.QueryType = QueryType.Insert;
                    // Operation type, cluster, machine and both times go into the row that
                    // QueryTrendBackupDurationRangeChart later filters by StartTime and EndTime.
                    trendQuery.Inserts = Map.MapDurationRangeValues(operationType, clusterId, virtualMachineSystemId, jobStart, jobEnd);
                    dbCxt.ExecuteNonQuery(trendQuery.BuildQuery());
                    this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Inserted new record.");
                    dbCxt.Commit();
                }
            }
        }

        #endregion
    }
}
