/*
 * Reads virtual machine summaries from a database view or table through a query builder, and adds
 * configuration data for the rows that carry a virtual machine id. Most read paths follow the same
 * steps. They build a select and, unless asked otherwise, drop rows whose HostRemoved column
 * equals 1. They map each row with Map.Summary and split the results by whether VirtualMachineId
 * is blank. They then call GetConfigData on the id-keyed dictionary inside a config unit of work
 * and merge both groups. The constructor creates and updates the schema before any query can run,
 * and prepares a five-slot semaphore for discovery work. Other queries count backed-up machines,
 * list machines whose immutable expiry has passed, find missed schedule times and group
 * unconfigured machines under their hosts.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;

using Lannoto.Contracts;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.Database;
using Lannoto.Contracts.Data.Database.Clauses;
using Lannoto.Contracts.Data.Database.Enums;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Dto;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.History;
using Lannoto.Contracts.Interfaces.HostManagement;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.ProfileMigration;
using Lannoto.Contracts.Interfaces.Scheduler;
using Lannoto.Providers.History.Summary.Helpers;
using static Lannoto.Providers.History.Summary.Helpers.Schema;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Base.Utilities.ExtensionMethods;

using Lannoto.Base.IO;
using UnconfiguredVirtualMachine = Lannoto.Providers.History.Summary.Helpers.Schema.UnconfiguredVirtualMachine;

namespace Lannoto.Providers.History.Summary
{
    public partial class VirtualMachineSummaryProvider : VirtualMachineSummaryProviderBase, IVirtualMachineSummaryProvider
    {
        /// <summary>
        /// Public field that the constructor never assigns, so it stays null until something
        /// outside sets it.
        /// </summary>
        public IProfileMigrationProvider ProfileMigrationProvider;
        private readonly object discoveryLock = new object();
        private readonly object hostBeingDiscoveredLock = new object();
        private readonly List<DiscoveryResult> inProgressDiscoveries = new List<DiscoveryResult>();
        private readonly string typeName;
        /// <summary>
        /// Serves as both the starting count and the maximum of discoveryPool, so releasing the
        /// semaphore past five slots throws SemaphoreFullException.
        /// </summary>
        private const short MaxConcurrentDiscoveries = 5;
        private readonly IConfig config;
        private readonly IScheduleSearcher scheduleSearcher;
        private readonly ILogProvider logProvider;
        private readonly IHostEnvironmentProvider vmwareEnvironmentProvider;
        private readonly IHostEnvironmentProvider hyperVEnvironmentProvider;
        /// <summary>
        /// Reflects only whether the override file existed when this provider was constructed.
        /// </summary>
        private bool skipVssOverride = false;
        private readonly Semaphore discoveryPool;

        public event EventHandler UpdateMspEventHandler;
        public event EventHandler<DataTransferAutoConfigEventArgs> AutoConfigUpdate;
        public event EventHandler SubscriptionLicenseSyncEventHandler;

        private HashSet<string> hostBeingDiscovered = new HashSet<string>();

        /// <summary>
        /// Rejects a null config, archivedJobProvider or scheduleSearcher with
        /// ArgumentNullException. It then prepares the schema, reads the VSS override flag and
        /// opens the discovery semaphore, so an instance is ready for queries once construction
        /// returns.
        /// </summary>
        public VirtualMachineSummaryProvider(IDatabase database, ConnectionStringDetails connectionStringDetails,
            IConfig config, IArchivedJobProvider archivedJobProvider, IScheduleSearcher scheduleSearcher,
            IHostEnvironmentProvider vmwareEnvironmentProvider, IHostEnvironmentProvider hyperVEnvironmentProvider,
            IProfileFolderProvider profileFolderProvider, ILogProvider logProvider = null)
            : base(database, connectionStringDetails)
        {
            if (config == null)
            {
                throw new ArgumentNullException("config");
            }

            if (archivedJobProvider == null)
            {
                throw new ArgumentNullException("archivedJobProvider");
            }

            if (scheduleSearcher == null)
            {
                throw new ArgumentNullException("scheduleSearcher");
            }

            // A missing log provider is replaced with BlankLogProvider, so the Trace call below
            // and any later logging need no null checks.
            if (logProvider == null)
            {
                logProvider = new BlankLogProvider();
            }

            this.config = config;
            this.scheduleSearcher = scheduleSearcher;
            this.logProvider = logProvider;
            this.vmwareEnvironmentProvider = vmwareEnvironmentProvider;
            this.hyperVEnvironmentProvider = hyperVEnvironmentProvider;

            // Uses the runtime type rather than this class's name, so a derived provider records
            // its own full name.
            typeName = GetType().FullName;

            // Schema creation must come before the update step, and both finish before any query
            // method can run on this instance.
            CreateVirtualMachineSummarySchema();
            UpdateVirtualMachineSummarySchema();

            try
            {
                // Any exception in this block is only traced, including one from reading the path
                // off a null profileFolderProvider. Construction continues with skipVssOverride
                // left false.
                if (FileOp.Exists(profileFolderProvider.VssSettingOverridePath))
                {
                    skipVssOverride = true;
                }
            }
            catch (Exception ex)
            {
                logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, "Could not set vss setting using override file", ex);
            }

            // Created with zero free slots and then released five times, which leaves five of five
            // slots free, the same state as new Semaphore(5, 5).
            discoveryPool = new Semaphore(0, MaxConcurrentDiscoveries);
            discoveryPool.Release(MaxConcurrentDiscoveries);
        }

        /// <summary>
        /// A non-empty identifier list goes to the chunked per-VM lookup. A null or empty list
        /// returns every summary in the view, subject only to the removed-host filter.
        /// </summary>
        public IEnumerable<VirtualMachineSummary> Get(List<ClusterVmIdentifier> clusterVmIdentifiers, bool includeRemovedHosts = false)
        {
            if (clusterVmIdentifiers != null && clusterVmIdentifiers.Count > 0)
            {
                return GetVirtualMachinesSummaryAndConfigForSelectedVms(clusterVmIdentifiers, includeRemovedHosts);
            }

            Dictionary<string, VirtualMachineSummary> identifiedSummaries;
            List<VirtualMachineSummary> unidentifiedSummaries;
            using (IDatabaseContext databaseContext = database.GetContext(connectionStringDetails))
            {
                IQueryBuilder queryBuilder = database.GetQueryBuilder();
                queryBuilder.QueryType = QueryType.Select;
                queryBuilder.SelectAllColumns();
                queryBuilder.SelectFromTable(VirtualMachineSummaryView.ViewName);

                // Keeps rows whose HostRemoved is null or not 1. The null test is needed because
                // under SQL three-valued logic a NotEquals comparison alone does not match a null
                // value.
                if (!includeRemovedHosts)
                {
                    WhereClause whereClause = new WhereClause(ConfiguredVirtualMachine.HostRemoved.Name, Comparison.Equals, null);
                    whereClause.AddClause(LogicOperator.Or, ConfiguredVirtualMachine.HostRemoved.Name, Comparison.NotEquals, 1);
                    queryBuilder.AddWhere(whereClause);
                }

                DataTable dataTable = databaseContext.ExecuteQuery(queryBuilder.BuildQuery());
                identifiedSummaries = new Dictionary<string, VirtualMachineSummary>(dataTable.Rows.Count);
                unidentifiedSummaries = new List<VirtualMachineSummary>(dataTable.Rows.Count);

                for (int i = 0; i < dataTable.Rows.Count; i++)
                {
                    VirtualMachineSummary summary = Map.Summary(dataTable.Rows[i], database);
                    // Rows without a VirtualMachineId cannot be keyed, so they go to a separate
                    // list. Dictionary.Add throws ArgumentException if two rows share an id.
                    if (String.IsNullOrWhiteSpace(summary.VirtualMachineId))
                    {
                        unidentifiedSummaries.Add(summary);
                    }
                    else
                    {
                        identifiedSummaries.Add(summary.VirtualMachineId, summary);
                    }
                }
            }

            // Only the id-keyed summaries receive configuration data. Unidentified rows are
            // returned exactly as Map.Summary produced them.
            using (IConfigUow configUow = config.GetConfigUow(true))
            {
                GetConfigData(identifiedSummaries, configUow);
            }

            // Union is deferred, so the merge runs when the caller enumerates. It yields
            // unidentified summaries first, then identified ones, and drops any items that compare
            // equal under the type's default equality.
            return unidentifiedSummaries.Union(identifiedSummaries.Values);
        }

        /// <summary>
        /// Queries the identifiers chunk by chunk. Each chunk gets its own database context and
        /// config unit of work, so the OR list in one query stays bounded by the chunk size of 500.
        /// </summary>
        private IEnumerable<VirtualMachineSummary> GetVirtualMachinesSummaryAndConfigForSelectedVms(List<ClusterVmIdentifier> clusterVmIdentifiers, bool includeRemovedHosts)
        {
            List<List<ClusterVmIdentifier>> chunkedClusterVmIdentifiers = clusterVmIdentifiers.SplitInChunks(500);
            // Doubles as the result list, sized for the total identifier count because each
            // identifier can match at most about one row.
            List<VirtualMachineSummary> unidentifiedSummaries = new List<VirtualMachineSummary>(clusterVmIdentifiers.Count);
            Dictionary<string, VirtualMachineSummary> identifiedSummaries = new Dictionary<string, VirtualMachineSummary>(500);

            foreach (List<ClusterVmIdentifier> chunk in chunkedClusterVmIdentifiers)
            {
                // Reusing the dictionary is safe because AddRange at the end of the previous pass
                // has already copied its values into the result. Clearing it stops earlier ids
                // from colliding with this chunk's ids or being configured twice.
                identifiedSummaries.Clear();
                using (IDatabaseContext databaseContext = database.GetContext(connectionStringDetails))
                {
                    IQueryBuilder queryBuilder = database.GetQueryBuilder();
                    queryBuilder.QueryType = QueryType.Select;
                    queryBuilder.SelectAllColumns();
                    queryBuilder.SelectFromTable(VirtualMachineSummaryView.ViewName);

                    if (!includeRemovedHosts)
                    {
                        WhereClause whereClause = new WhereClause(ConfiguredVirtualMachine.HostRemoved.Name, Comparison.Equals, null);
                        whereClause.AddClause(LogicOperator.Or, ConfiguredVirtualMachine.HostRemoved.Name, Comparison.NotEquals, 1);
                        // On its own level, ANDed with the level of OR'd identifiers below.
                        queryBuilder.AddWhereLevel(2, LogicOperator.And);
                        queryBuilder.AddWhere(whereClause, 2);
                    }

                    // Each identifier adds a ClusterId-and-VirtualMachineSystemId pair, passed
                    // with LogicOperator.Or so the pairs act as alternatives. With identifiers
                    // (c1, vm1) and (c2, vm9), a row matches if it equals either pair, and the
                    // level-2 host filter is ANDed onto that.
                    foreach (ClusterVmIdentifier clusterVmIdentifier in chunk)
                    {
                        WhereClause whereClause = new WhereClause(ConfiguredVirtualMachine.ClusterId.Name, Comparison.Equals, clusterVmIdentifier.ClusterId, ComparisonMode.SqliteDefault, LogicOperator.Or);
                        whereClause.AddClause(LogicOperator.And, ConfiguredVirtualMachine.VirtualMachineSystemId.Name, Comparison.Equals, clusterVmIdentifier.VirtualMachineSystemId);
                        queryBuilder.AddWhere(whereClause);
                    }

                    DataTable dataTable = databaseContext.ExecuteQuery(queryBuilder.BuildQuery("GetVirtualMachinesSummaryAndConfigForSelectedVms"));

                    for (int i = 0; i < dataTable.Rows.Count; i++)
                    {
                        VirtualMachineSummary summary = Map.Summary(dataTable.Rows[i], database);
                        if (String.IsNullOrWhiteSpace(summary.VirtualMachineId))
                        {
                            unidentifiedSummaries.Add(summary);
                        }
                        else
                        {
                            // A repeated VirtualMachineId within one chunk throws
                            // ArgumentException. The same id in two different chunks does not,
                            // because the dictionary is cleared between chunks.
                            identifiedSummaries.Add(summary.VirtualMachineId, summary);
                        }
                    }
                }

                using (IConfigUow configUow = config.GetConfigUow(true))
                {
                    GetConfigData(identifiedSummaries, configUow);
                }

                // The result order is chunk by chunk, with each chunk's identified rows after all
                // unidentified rows gathered so far. Unlike the list-less Get, no Union step
                // removes duplicates.
                unidentifiedSummaries.AddRange(identifiedSummaries.Values);
            }
            return unidentifiedSummaries;
        }

        /// <summary>
        /// Adds unconfigured machines, meaning view rows with a null VirtualMachineId on hosts not
        /// marked removed, into the caller's dictionary grouped per host. Entries already in the
        /// dictionary are reused and extended, never replaced.
        /// </summary>
        public void GetUnconfigured(Dictionary<string, SummaryHostBaseBrief> summary)
        {
            using (IDatabaseContext databaseContext = database.GetContext(connectionStringDetails))
            {
                IQueryBuilder queryBuilder = database.GetQueryBuilder();

                queryBuilder.QueryType = QueryType.Select;
                queryBuilder.SelectAllColumns();
                queryBuilder.SelectFromTable(VirtualMachineSummaryView.ViewName);

                queryBuilder.AddWhere(ConfiguredVirtualMachine.VirtualMachineId.Name, Comparison.Equals, null);

                WhereClause whereClause = new WhereClause(UnconfiguredVirtualMachine.HostRemoved.Name, Comparison.Equals, null);
                whereClause.AddClause(LogicOperator.Or, UnconfiguredVirtualMachine.HostRemoved.Name, Comparison.NotEquals, 1);
                queryBuilder.AddWhere(whereClause);

                DataTable dataTable = databaseContext.ExecuteQuery(queryBuilder.BuildQuery());
                for (int i = 0; i < dataTable.Rows.Count; i++)
                {
                    DataRow row = dataTable.Rows[i];
                    string hostId = database.ParseDataRowMember<string>(row, UnconfiguredVirtualMachine.HostId.Name);
                    string clusterId = database.ParseDataRowMember<string>(row, UnconfiguredVirtualMachine.ClusterId.Name);
                    // The host key is the plain concatenation of clusterId and hostId, so cluster
                    // "c1" with host "h7" gives "c1h7". A null clusterId adds nothing, which
                    // leaves hostId alone as the key.
                    string summaryId = clusterId + hostId;

                    // A host entry is created only on its first row. Every later row for the same
                    // key only appends a virtual machine to that entry's list.
                    if (!summary.ContainsKey(summaryId))
                    {
                        SummaryHostBaseBrief hostSummary = new SummaryHostBaseBrief
                                                               {
                                                                   ClusterId = clusterId,
                                                                   ClusterName = database.ParseDataRowMember<string>(row, UnconfiguredVirtualMachine.HostName.Name),
                                                                   HostAddress = database.ParseDataRowMember<string>(row, UnconfiguredVirtualMachine.HostAddress.Name),
                                                                   HostLabel = database.ParseDataRowMember<string>(row, UnconfiguredVirtualMachine.HostLabel.Name),
                                                                   HostName = database.ParseDataRowMember<string>(row, UnconfiguredVirtualMachine.HostName.Name),
                                                                   HostType = database.ParseDataRowMember<HostType>(row, UnconfiguredVirtualMachine.HostType.Name, true), Id = hostId,
                                                                   VirtualMachines = new List<SummaryVMBaseBrief>()
                                                               };

                        summary.Add(summaryId, hostSummary);
                    }

                    // Unconfigured machines have no id and no pool assignments, so those fields
                    // are set to null explicitly.
                    SummaryVMBaseBrief vm = new SummaryVMBaseBrief
                                                {
                                                    ClusterId = clusterId,
                                                    HostId = hostId,
                                                    BackupLocationPoolId = null,
                                                    OffsiteLocationPoolId = null,
                                                    HostLabel = database.ParseDataRowMember<string>(row, UnconfiguredVirtualMachine.HostLabel.Name),
                                                    HostName = database.ParseDataRowMember<string>(row, UnconfiguredVirtualMachine.HostName.Name),
                                                    HostType = database.ParseDataRowMember<int>(row, UnconfiguredVirtualMachine.HostType.Name),
                                                    VirtualMachineName = database.ParseDataRowMember<string>(row, UnconfiguredVirtualMachine.VirtualMachineName.Name),
                                                    VirtualMachineId = null,
                                                    VirtualMachineSystemId = database.ParseDataRowMember<string>(row, UnconfiguredVirtualMachine.VirtualMachineSystemId.Name),
                                                    VirtualMachineType = database.ParseDataRowMember<int>(row, UnconfiguredVirtualMachine.VirtualMachineType.Name)
                                                };

                    // For a Hyper-V host with system id "abc", name "web" and label "lab", this
                    // yields "abc - web (lab)". For any other host type the system id is left out,
                    // giving "web (lab)".
                    vm.VirtualMachineFullyQualifiedName = $"{(vm.HostType == (int)HostType.HyperV ? ($"{vm.VirtualMachineSystemId} - {vm.VirtualMachineName}") : vm.VirtualMachineName)} ({vm.HostLabel})";

                    summary[summaryId].VirtualMachines.Add(vm);
                }
            }
        }

        /// <summary>
        /// Reads the ConfiguredVirtualMachine table directly instead of the summary view, with
        /// Distinct on. Distinct removes only fully identical rows, so two rows with the same id
        /// that differ in any other column still make Dictionary.Add throw.
        /// </summary>
        public IEnumerable<VirtualMachineSummary> Get(bool includeRemovedHosts = false)
        {
            Dictionary<string, VirtualMachineSummary> completeSummary;
            List<VirtualMachineSummary> unconfiguredSummary;
            using (IDatabaseContext databaseContext = database.GetContext(connectionStringDetails))
            {
                IQueryBuilder queryBuilder = database.GetQueryBuilder();
                queryBuilder.Distinct = true;
                queryBuilder.QueryType = QueryType.Select;
                queryBuilder.SelectAllColumns();
                queryBuilder.SelectFromTable(ConfiguredVirtualMachine.TableName);

                if (!includeRemovedHosts)
                {
                    // Same null-or-not-1 removed-host filter as in the other reads, here passed
                    // with ComparisonMode.SqliteDefault.
                    WhereClause whereClause = new WhereClause(ConfiguredVirtualMachine.HostRemoved.Name, Comparison.Equals, null, ComparisonMode.SqliteDefault);
                    whereClause.AddClause(LogicOperator.Or, ConfiguredVirtualMachine.HostRemoved.Name, Comparison.NotEquals, 1, ComparisonMode.SqliteDefault);
                    queryBuilder.AddWhere(whereClause);
                }

                DataTable dataTable = databaseContext.ExecuteQuery(queryBuilder.BuildQuery());
                completeSummary = new Dictionary<string, VirtualMachineSummary>(dataTable.Rows.Count);
                unconfiguredSummary = new List<VirtualMachineSummary>(dataTable.Rows.Count);

                for (int i = 0; i < dataTable.Rows.Count; i++)
                {
                    VirtualMachineSummary summary = Map.Summary(dataTable.Rows[i], database);
                    if (String.IsNullOrWhiteSpace(summary.VirtualMachineId))
                    {
                        unconfiguredSummary.Add(summary);
                    }
                    else
                    {
                        completeSummary.Add(summary.VirtualMachineId, summary);
                    }
                }
            }

            using (IConfigUow configUow = config.GetConfigUow(true))
            {
                GetConfigData(completeSummary, configUow);
            }

            return unconfiguredSummary.Union(completeSummary.Values);
        }

        /// <summary>
        /// Selects distinct id and expiry pairs whose ImmutableExpiryDate is earlier than the
        /// current UTC time. When no row qualifies it returns an empty list, not null.
        /// </summary>
        public List<VirtualMachineSummaryImmutableAtRisk> GetVirtualMachineSummariesAtRisk()
        {
            List<VirtualMachineSummaryImmutableAtRisk> virtualMachinesImmutableAtRisk = new List<VirtualMachineSummaryImmutableAtRisk>();

            using (IDatabaseContext context = database.GetContext(connectionStringDetails))
            {
                var qb = database.GetQueryBuilder();
                qb.Distinct = true;
                qb.QueryType = QueryType.Select;
                qb.SelectColumns(ConfiguredVirtualMachine.ImmutableExpiryDate.FullName, ConfiguredVirtualMachine.VirtualMachineId.FullName);
                qb.SelectFromTable(ConfiguredVirtualMachine.TableName);
                // The current time is read once, while the query is built, and sent as the
                // comparison value.
                qb.AddWhere(ConfiguredVirtualMachine.ImmutableExpiryDate, Comparison.LessThan, DateTime.UtcNow);
                DataTable dataTable = context.ExecuteQuery(qb.BuildQuery());

                foreach (DataRow dr in dataTable.Rows)
                {
                    string virtualMachineId = database.ParseDataRowMember<string>(dr, ConfiguredVirtualMachine.VirtualMachineId.Name);
                    DateTime? immutableExpiryDate = database.ParseDataRowMember<DateTime?>(dr, ConfiguredVirtualMachine.ImmutableExpiryDate.Name);

                    virtualMachinesImmutableAtRisk.Add(new VirtualMachineSummaryImmutableAtRisk() { VirtualMachineId = virtualMachineId, ImmutableExpiryDate = immutableExpiryDate });
                }
            }

            return virtualMachinesImmutableAtRisk;
        }

        /// <summary>
        /// Counts rows whose LastBackupResult is greater than 0 and reports whether that count is
        /// positive. Convert.ToInt32 accepts whichever integer type the scalar comes back as.
        /// </summary>
        public bool AtLeastOneVMBackedUp()
        {
            using (IDatabaseContext databaseContext = database.GetContext(connectionStringDetails))
            {
                IQueryBuilder queryBuilder = database.GetQueryBuilder();
                queryBuilder.Distinct = true;
                queryBuilder.QueryType = QueryType.Select;
                queryBuilder.SelectCount();
                queryBuilder.SelectFromTable(ConfiguredVirtualMachine.TableName);
                queryBuilder.AddWhere(ConfiguredVirtualMachine.LastBackupResult.Name, Comparison.GreaterThan, 0);
                return Convert.ToInt32(databaseContext.ExecuteScalar(queryBuilder.BuildQuery())) > 0;
            }
        }
        /// <summary>
        /// Returns the given cluster's listed machines whose NextBackupTime or NextOffsiteCopyTime
        /// is already earlier than now. Rows are mapped directly, with no id split and no
        /// configuration data.
        /// </summary>
        public IEnumerable<VirtualMachineSummary> GetVirtualMachineSummaryWithSkippedSchedule(string clusterId, List<string> virtualMachineId)
        {
            List<VirtualMachineSummary> vmSummaryWithSkippedSchedule = new List<VirtualMachineSummary>();
            using (IDatabaseContext databaseContext = database.GetContext(connectionStringDetails))
            {
                IQueryBuilder queryBuilder = database.GetQueryBuilder();
                queryBuilder.QueryType = QueryType.Select;
                queryBuilder.SelectAllColumns();
                queryBuilder.SelectFromTable(ConfiguredVirtualMachine.TableName);
                queryBuilder.AddWhere(ConfiguredVirtualMachine.ClusterId, Comparison.Equals, clusterId);
                // Builds the In list as quoted, comma-separated text with embedded single quotes
                // doubled, so ids "a" and "o'b" become 'a','o''b'. A null id becomes ''. A null
                // list makes Select throw ArgumentNullException.
                queryBuilder.AddWhere(ConfiguredVirtualMachine.VirtualMachineId, Comparison.In, string.Join(",", virtualMachineId.Select(s => $"'{s?.Replace("'", "''")}'")));

                // One timestamp serves both comparisons, so both schedule columns are checked
                // against the same instant.
                DateTime dateTimeNow = DateTime.UtcNow;
                WhereClause whereClause = new WhereClause(ConfiguredVirtualMachine.NextBackupTime.Name, Comparison.LessThan, dateTimeNow, ComparisonMode.SqliteDefault,
                                                          LogicOperator.Or);
                whereClause.AddClause(LogicOperator.Or, ConfiguredVirtualMachine.NextOffsiteCopyTime.Name, Comparison.LessThan, dateTimeNow, ComparisonMode.SqliteDefault);
                queryBuilder.AddWhere(whereClause);

                DataTable dataTable = databaseContext.ExecuteQuery(queryBuilder.BuildQuery());

                vmSummaryWithSkippedSchedule.AddRange(dataTable.Rows.Cast<DataRow>().Select(row => Map.Summary(row, database)));
            }

            return vmSummaryWithSkippedSchedule;
        }

        /// <summary>
        /// Same read-and-split flow as the other Get overloads, restricted to one host.
        /// configuredOnly adds a Configured = true condition, which is ANDed with the host and
        /// removed-host filters.
        /// </summary>
        public IEnumerable<VirtualMachineSummary> Get(string hostId, bool configuredOnly = false, bool includeRemovedHosts = false)
        {
            Dictionary<string, VirtualMachineSummary> completeSummary;
            List<VirtualMachineSummary> unconfiguredSummary;
            using (IDatabaseContext databaseContext = database.GetContext(connectionStringDetails))
            {
                IQueryBuilder queryBuilder = database.GetQueryBuilder();
                queryBuilder.QueryType = QueryType.Select;
                queryBuilder.SelectAllColumns();
                queryBuilder.SelectFromTable(VirtualMachineSummaryView.ViewName);
                queryBuilder.AddWhere(ConfiguredVirtualMachine.HostId.Name, Comparison.Equals, hostId);

                if (configuredOnly)
                {
                    queryBuilder.AddWhere(ConfiguredVirtualMachine.Configured.Name, Comparison.Equals, true);
                }

                if (!includeRemovedHosts)
                {
                    WhereClause whereClause = new WhereClause(ConfiguredVirtualMachine.HostRemoved.Name, Comparison.Equals, null);
                    whereClause.AddClause(LogicOperator.Or, ConfiguredVirtualMachine.HostRemoved.Name, Comparison.NotEquals, 1);
                    queryBuilder.AddWhere(whereClause);
                }

                DataTable dataTable = databaseContext.ExecuteQuery(queryBuilder.BuildQuery());
                completeSummary = new Dictionary<string, VirtualMachineSummary>(dataTable.Rows.Count);
                unconfiguredSummary = new List<VirtualMachineSummary>(dataTable.Rows.Count);

                for (int i = 0; i < dataTable.Rows.Count; i++)
                {
                    VirtualMachineSummary summary = Map.Summary(dataTable.Rows[i], database);
                    if (String.IsNullOrWhiteSpace(summary.VirtualMachineId))
                    {
                        unconfiguredSummary.Add(summary);
                    }
                    else
                    {
                        completeSummary.Add(summary.VirtualMachineId, summary);
                    }
                }
            }

            using (IConfigUow configUow = config.GetConfigUow(true))
            {
                GetConfigData(completeSummary, configUow);
            }

            // Rows with a blank VirtualMachineId come first and carry no configuration data. The
            // merged sequence is evaluated lazily when the caller enumerates it.
            return unconfiguredSummary.Union(completeSummary.Values);
        }
    }
}
