/*
 * Reads virtual machine rows from the configuration database for one partial of the
 * VirtualMachines repository. Each public query follows the same path: it builds a SELECT with the
 * shared query builder, joins the host table and often the backup settings and grouped offsite
 * pool tables, runs it on a command from Context, and maps each reader row into a new object.
 * Every query except GetBaseByHostId leaves out VMs on hosts flagged as removed, two of them only
 * by default. GetByHostId also attaches pool objects from a dictionary the caller supplies.
 * GetVmDetailsOnlyByBackupLocationPoolId filters by primary or offsite backup location pool, using
 * offsite rows passed in or loaded once.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Database.Clauses;
using Lannoto.Contracts.Data.Database.Enums;
using Lannoto.Contracts.Interfaces.Config.Repositories;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Mappers;
using Lannoto.Providers.Config.Helpers;
using Lannoto.Vmb.SharedContracts.Data.Config;
using VirtualMachineType = Lannoto.Vmb.SharedContracts.Data.Config.VirtualMachineType;
using HostType = Lannoto.Vmb.SharedContracts.Data.Config.HostType;
using ClusterVmIdentifier = Lannoto.Vmb.SharedContracts.Data.Config.ClusterVmIdentifier;
using BackupLocationPool = Lannoto.Vmb.SharedContracts.Data.Config.BackupLocationPool;
using Host = Lannoto.Providers.Config.Helpers.Schema.Host;
using VirtualMachine = Lannoto.Providers.Config.Helpers.Schema.VirtualMachine;
using VirtualMachineBackupSetting = Lannoto.Providers.Config.Helpers.Schema.VirtualMachineBackupSetting;
using VirtualMachineData = Lannoto.Vmb.SharedContracts.Data.Config.VirtualMachine;
using VirtualMachineOffsiteLocationPool = Lannoto.Contracts.Data.Config.VirtualMachineOffsiteLocationPool;

namespace Lannoto.Providers.Config.Repositories
{
    public partial class VirtualMachines : Repository<VirtualMachineBase>, IVirtualMachines, IVirtualMachinesRead
    {
        /// <summary>
        /// Returns every VM on one host, with full details and resolved pools, sorted by VM name.
        /// The pools dictionary is keyed by backup location pool id and is only read here, never
        /// changed.
        /// </summary>
        public IEnumerable<VirtualMachineData> GetByHostId(string hostId, Dictionary<string, BackupLocationPool> pools)
        {
            var virtualMachines = new List<VirtualMachineData>();
            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectAllColumns();
            queryBuilder.SelectFromTable(VirtualMachine.TableName);
            // The left join keeps VMs that have no backup settings row, while the inner join on
            // the host drops any VM whose host row is missing.
            queryBuilder.AddJoin(
                JoinType.LeftJoin,
                VirtualMachineBackupSetting.TableName, VirtualMachineBackupSetting.VmDatabaseId.Name,
                Comparison.Equals, VirtualMachine.TableName, VirtualMachine.VirtualMachineDbId.Name, ComparisonMode.SqliteDefault);
            queryBuilder.AddJoin(
                JoinType.InnerJoin,
                Host.TableName, Host.HostId.Name,
                Comparison.Equals, VirtualMachine.TableName, VirtualMachine.HostFk.Name, ComparisonMode.SqliteDefault);

            // Adds the grouped offsite pool join so that MapSecondaryBackupLocations has columns
            // to read from.
            queryBuilder.AddJoin(
                new JoinClause(
                    Helpers.Schema.VirtualMachineOffsiteLocationPool.PoolGrouped
                )
            );
            queryBuilder.AddWhere(VirtualMachine.HostFk.Name, Comparison.Equals, hostId, ComparisonMode.SqliteDefault,
                LogicOperator.And);
            // The removed flag check puts null in its own branch, because in SQL a NULL compared
            // with != 1 is not true, so unset rows would otherwise be lost. The two branches
            // together keep hosts whose flag is null or anything but 1.
            var whereClause = new WhereClause(Host.Removed.Name, Comparison.Equals, null, ComparisonMode.SqliteDefault,
                LogicOperator.And, false);
            whereClause.AddClause(LogicOperator.Or, Host.Removed.Name, Comparison.NotEquals, 1, ComparisonMode.SqliteDefault);
            queryBuilder.AddWhere(whereClause);

            queryBuilder.AddOrderBy(VirtualMachine.VirtualMachineName.Name, Sorting.Ascending, ComparisonMode.SqliteDefault);

            var query = queryBuilder.BuildQuery(nameof(GetByHostId));
            using (var command = Context.CreateCommand())
            {
                command.CommandText = query;
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var virtualMachine = new VirtualMachineData();
                        // The mappers run in this order so that MapBackupLocationPools, which
                        // comes last, can read the primary and secondary ids the earlier mappers
                        // set on the object.
                        Map(reader, virtualMachine);
                        MapSecondaryBackupLocations(reader, virtualMachine);
                        MapEncryptionKeyOverride(reader, virtualMachine);
                        MapBackupSetting(reader, virtualMachine);
                        MapBackupLocationPools(reader, virtualMachine, pools);
                        virtualMachines.Add(virtualMachine);
                    }
                }
            }

            return virtualMachines;
        }

        /// <summary>
        /// Replaces pool ids on the VM with pool objects from the caller's dictionary. An id that
        /// is blank, or not a key in the dictionary, is skipped without error, so the matching pool
        /// property stays unset.
        /// </summary>
        private void MapBackupLocationPools(IDataRecord record, VirtualMachineData virtualMachine,
            Dictionary<string, BackupLocationPool> pools)
        {
            if (!string.IsNullOrWhiteSpace(virtualMachine.PrimaryBackupLocationId) &&
                pools.ContainsKey(virtualMachine.PrimaryBackupLocationId))
            {
                virtualMachine.PrimaryRepositoryPool = pools[virtualMachine.PrimaryBackupLocationId];
            }

            // A null id list becomes an empty list, so callers can always iterate
            // SecondaryBackupLocationsIds after this method.
            if (virtualMachine.SecondaryBackupLocationsIds == null)
            {
                virtualMachine.SecondaryBackupLocationsIds = new List<string>();
            }

            // SecondaryRepositoryPools is rebuilt on every call, and keeps the order of the ids.
            // For ids ["p1", "", "p9"] with only p1 in the dictionary, the list ends up as [pool
            // p1].
            virtualMachine.SecondaryRepositoryPools = new List<BackupLocationPool>();
            if (virtualMachine.SecondaryBackupLocationsIds.Count > 0)
            {
                foreach (var secondaryId in virtualMachine.SecondaryBackupLocationsIds)
                {
                    if (!string.IsNullOrWhiteSpace(secondaryId) && pools.ContainsKey(secondaryId))
                    {
                        virtualMachine.SecondaryRepositoryPools.Add(pools[secondaryId]);
                    }
                }
            }

            // The replication pool id is read straight from the record rather than from the VM
            // object, so this method needs the current reader row.
            var replicationBackupLocationPoolId = database.ParseDataRowMember<string>(record[VirtualMachine.ReplicationBackupLocationPoolFk.Name], false);
            if (!string.IsNullOrWhiteSpace(replicationBackupLocationPoolId) &&
                pools.ContainsKey(replicationBackupLocationPoolId))
            {
                virtualMachine.ReplicationRepositoryPool = pools[replicationBackupLocationPoolId];
            }
        }

        /// <summary>
        /// Returns base VM details for one host, or for all hosts when hostId is empty or
        /// whitespace. includeRemovedHosts set to true drops the removed flag filter.
        /// </summary>
        public List<VirtualMachineBase> GetVirtualMachinesBase(string hostId = "",
            bool includeRemovedHosts = false)
        {
            var result = new List<VirtualMachineBase>();
            IQueryBuilder qb = database.GetQueryBuilder();
            qb.QueryType = QueryType.Select;
            qb.SelectAllColumns();
            qb.SelectFromTable(VirtualMachine.TableName);

            qb.AddJoin(
                JoinType.LeftJoin,
                VirtualMachineBackupSetting.TableName, VirtualMachineBackupSetting.VmDatabaseId.Name,
                Comparison.Equals, VirtualMachine.TableName, VirtualMachine.VirtualMachineDbId.Name,
                ComparisonMode.SqliteDefault);
            qb.AddJoin(
                JoinType.InnerJoin,
                Host.TableName, Host.HostId.Name,
                Comparison.Equals, VirtualMachine.TableName, VirtualMachine.HostFk.Name, ComparisonMode.SqliteDefault);

            qb.AddJoin(
                new JoinClause(
                    Helpers.Schema.VirtualMachineOffsiteLocationPool.PoolGrouped
                )
            );
            // With no host filter the query still joins the host table, so VMs whose host row is
            // missing are left out even here.
            if (!string.IsNullOrWhiteSpace(hostId))
            {
                qb.AddWhere(VirtualMachine.HostFk.Name, Comparison.Equals, hostId, ComparisonMode.SqliteDefault, LogicOperator.And);
            }

            if (!includeRemovedHosts)
            {
                WhereClause whereClause = new WhereClause(
                    Host.Removed.Name, Comparison.Equals,
                    null, ComparisonMode.SqliteDefault, LogicOperator.And, false);
                whereClause.AddClause(LogicOperator.Or, Host.Removed.Name, Comparison.NotEquals, 1, ComparisonMode.SqliteDefault);
                qb.AddWhere(whereClause);
            }

            qb.AddOrderBy(VirtualMachine.VirtualMachineName.Name, Sorting.Ascending, ComparisonMode.SqliteDefault);

            var query = qb.BuildQuery(nameof(GetVirtualMachinesBase));
            using (var command = Context.CreateCommand())
            {
                command.CommandText = query;
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // The same mappers as GetByHostId, minus pool resolution, since this
                        // method takes no pool dictionary.
                        var virtualMachine = new VirtualMachineBase();
                        Map(reader, virtualMachine);
                        MapSecondaryBackupLocations(reader, virtualMachine);
                        MapEncryptionKeyOverride(reader, virtualMachine);
                        MapBackupSetting(reader, virtualMachine);
                        result.Add(virtualMachine);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Finds one VM by its system id within one cluster, on hosts not flagged as removed.
        /// Returns null when no row matches.
        /// </summary>
        public VirtualMachineBase GetVirtualMachineBase(ClusterVmIdentifier clusterVmIdentifier)
        {
            IQueryBuilder qb = database.GetQueryBuilder();
            qb.QueryType = QueryType.Select;
            qb.SelectAllColumns();
            qb.SelectFromTable(VirtualMachine.TableName);
            qb.AddJoin(
                JoinType.LeftJoin,
                VirtualMachineBackupSetting.TableName, VirtualMachineBackupSetting.VmDatabaseId.Name,
                Comparison.Equals, VirtualMachine.TableName, VirtualMachine.VirtualMachineDbId.Name, ComparisonMode.SqliteDefault);
            qb.AddJoin(
                JoinType.InnerJoin,
                Host.TableName, Host.HostId.Name,
                Comparison.Equals, VirtualMachine.TableName, VirtualMachine.HostFk.Name, ComparisonMode.SqliteDefault);

            qb.AddWhere(VirtualMachine.VirtualMachineSystemId.Name, Comparison.Equals, clusterVmIdentifier.VirtualMachineSystemId,
                ComparisonMode.SqliteDefault, LogicOperator.And);
            // The cluster filter goes through the joined host row, so a VM system id may repeat
            // across clusters without clashing.
            qb.AddWhere(Host.ClusterFk.Name, Comparison.Equals, clusterVmIdentifier.ClusterId,
                ComparisonMode.SqliteDefault, LogicOperator.And);
            WhereClause whereClause = new WhereClause(
                Host.Removed.Name, Comparison.Equals,
            null, ComparisonMode.SqliteDefault, LogicOperator.And, false);
            whereClause.AddClause(LogicOperator.Or, Host.Removed.Name, Comparison.NotEquals, 1, ComparisonMode.SqliteDefault);
            qb.AddWhere(whereClause);

            qb.AddOrderBy(VirtualMachine.VirtualMachineName.Name, Sorting.Ascending, ComparisonMode.SqliteDefault);

            var query = qb.BuildQuery(nameof(GetVirtualMachineBase));
            using (var command = Context.CreateCommand())
            {
                command.CommandText = query;
                using (var reader = command.ExecuteReader())
                {
                    // Only the first row is mapped and returned. If several rows match, the name
                    // ordering decides which one is returned.
                    while (reader.Read())
                    {
                        var virtualMachine = new VirtualMachineBase();
                        Map(reader, virtualMachine);
                        MapEncryptionKeyOverride(reader, virtualMachine);
                        MapBackupSetting(reader, virtualMachine);
                        return virtualMachine;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns light discovery identifiers for every VM on one host, sorted by name. There is
        /// no host join and no removed flag filter, so the host's state has no effect on the
        /// result.
        /// </summary>
        public IEnumerable<IVirtualMachineDiscoveryIdentifier> GetBaseByHostId(string hostId)
        {
            var virtualMachines = new List<VirtualMachineDiscoveryIdentifier>();
            IQueryBuilder qb = database.GetQueryBuilder();
            qb.QueryType = QueryType.Select;

            qb.SelectAllColumns();
            qb.SelectFromTable(VirtualMachine.TableName);
            qb.AddWhere(VirtualMachine.HostFk.Name, Comparison.Equals, hostId, ComparisonMode.SqliteDefault, LogicOperator.And);

            qb.AddOrderBy(VirtualMachine.VirtualMachineName.Name, Sorting.Ascending, ComparisonMode.SqliteDefault);

            var query = qb.BuildQuery(nameof(GetBaseByHostId));
            using (var command = Context.CreateCommand())
            {
                command.CommandText = query;
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // The stored type text is parsed to the enum ignoring case, so "hyperv"
                        // and "HyperV" both map to the same member. Enum.Parse throws if the text
                        // is null or names no member, which ends the whole read.
                        VirtualMachineDiscoveryIdentifier virtualMachine = new VirtualMachineDiscoveryIdentifier
                        {
                            ID = database.ParseDataRowMember<string>(reader[VirtualMachine.VirtualMachineDbId.Name], false),
                            HostId = database.ParseDataRowMember<string>(reader[VirtualMachine.HostFk.Name], false),
                            LicenseId = database.ParseDataRowMember<string>(reader[VirtualMachine.LicenseKeyFk.Name],
                                false),
                            VirtualMachineName = database.ParseDataRowMember<string>(
                                 reader[VirtualMachine.VirtualMachineName.Name],
                                false),
                            VirtualMachineSystemId = database.ParseDataRowMember<string>(
                                reader[VirtualMachine.VirtualMachineSystemId.Name],
                                false),
                            VirtualMachineType =
                                (VirtualMachineType)Enum.Parse(
                                    typeof(VirtualMachineType),
                                    database.ParseDataRowMember<string>(
                                        reader[VirtualMachine.VirtualMachineType.Name],
                                        false), true)                        };
                        virtualMachines.Add(virtualMachine);
                    }
                }
            }

            return virtualMachines;
        }

        /// <summary>
        /// Returns only VM base details linked to one backup location pool id
        /// </summary>
        /// <param name="backupLocationPoolId">The backup location pool ID</param>
        /// <param name="isPrimary">If true, then the VMs retrieved are those that have the provided backup location pool as a Primary</param>
        /// <param name="isConnectedToHost">If true, then only the VMs that are either connected to HyperV, or which have the last used 
        /// backup location set as primary, will be returned</param>
        /// <param name="isDefault">If true, the then the VMs retrieved are those that use the default backup pool configured</param>
        /// <param name="includeRemovedHosts">If true, include virtual machines linked to removed hosts</param>
        /// <param name="vmOffsitePools">The list of virtual machine offsite location pools</param>
        /// If this is populated, it will be used to map the values instead of fetching it from the DB... This is a large performace
        /// improvement when we're getting VM base values inside a WHILE loop
        /// <returns>A list of VM base values linked to the backup location pool id</returns>
        public IEnumerable<VirtualMachineBase> GetVmDetailsOnlyByBackupLocationPoolId(
            string backupLocationPoolId, bool isPrimary, bool isConnectedToHost, bool isDefault,
            bool includeRemovedHosts = false, List<VirtualMachineOffsiteLocationPool> vmOffsitePools = null)
        {
            // The result stays empty and is returned early when a non-primary search names a pool
            // that no offsite row uses.
            var result = new List<VirtualMachineBase>();

            // Both sets stay null when isPrimary is true. Every later use of them sits on a
            // non-primary branch or behind a !isPrimary check that short-circuits first.
            HashSet<string> vmIds = null;
            HashSet<string> backupLocationPoolIds = null;
            //if we don't have any offsite locations, then just load all of them
            if (vmOffsitePools == null || !vmOffsitePools.Any())
            {
                // A caller's empty list is filled in place with all offsite rows from the
                // repository, so that caller can pass the same list on later calls without loading
                // it again.
                if (vmOffsitePools == null)
                {
                    vmOffsitePools = new List<VirtualMachineOffsiteLocationPool>();
                }

                var vmOffsiteRepository = RepositoryProvider.GetRepository<IVirtualMachineOffsiteLocationPools>();
                vmOffsitePools.AddRange(vmOffsiteRepository.Get());
            }

            if (!isPrimary)
            {
                // vmIds holds every VM that has at least one offsite pool, and
                // backupLocationPoolIds holds every pool used offsite. Null ids are dropped from
                // both.
                vmIds = vmOffsitePools.Select(vmPool => vmPool.VirtualMachineId).Where(vmId => vmId != null).ToHashSet();
                backupLocationPoolIds = vmOffsitePools.Select(vmPool => vmPool.BackupLocationPoolId)
                    .Where(pool => pool != null).ToHashSet();
            }

            IQueryBuilder qb = database.GetQueryBuilder();

            qb.QueryType = QueryType.Select;
            qb.SelectAllColumns();
            qb.SelectFromTable(VirtualMachine.TableName);

            qb.AddJoin(
                JoinType.LeftJoin,
                VirtualMachineBackupSetting.TableName, VirtualMachineBackupSetting.VmDatabaseId.Name,
                Comparison.Equals, VirtualMachine.TableName, VirtualMachine.VirtualMachineDbId.Name, ComparisonMode.SqliteDefault);
            qb.AddJoin(
                JoinType.InnerJoin,
                Host.TableName, Host.HostId.Name,
                Comparison.Equals, VirtualMachine.TableName, VirtualMachine.HostFk.Name,
                ComparisonMode.SqliteDefault);

            // isDefault adds a clause for VMs with no specific pool: for primary, the pool foreign
            // key is null or empty; for offsite, the VM id is absent from every offsite row. The
            // clause passes Or as its operator, and it is added before the specific pool clause.
            if (isDefault)
            {
                WhereClause defaultRepositoryWhereClause;
                if (isPrimary == true)
                {
                    defaultRepositoryWhereClause = new WhereClause(
                        VirtualMachine.PrimaryBackupLocationPoolFk.FullName, Comparison.Equals,
                        null, ComparisonMode.SqliteDefault,
                        LogicOperator.Or, false);
                    defaultRepositoryWhereClause.AddClause(
                        LogicOperator.Or,
                        VirtualMachine.PrimaryBackupLocationPoolFk.FullName,
                        Comparison.Equals, string.Empty,
                        ComparisonMode.SqliteDefault
                    );
                }
                else
                {
                    // The id list is written into the SQL as quoted literals, with each single
                    // quote doubled. For vmIds {"a", "o'b"} the value becomes 'a','o''b'.
                    defaultRepositoryWhereClause = new WhereClause(
                        VirtualMachine.VirtualMachineDbId.FullName, Comparison.NotIn,
                        $"'{string.Join("','", vmIds.Select(vmId => vmId.Replace("'", "''")))}'",
                        ComparisonMode.SqliteDefault,
                        LogicOperator.Or, false);
                }
                qb.AddWhere(defaultRepositoryWhereClause);
            }

            WhereClause nonDefaultRepositoryWhereClause;
            if (isPrimary == true)
            {
                nonDefaultRepositoryWhereClause = new WhereClause(
                    VirtualMachine.PrimaryBackupLocationPoolFk.FullName,
                    Comparison.Equals, backupLocationPoolId,
                    ComparisonMode.SqliteDefault,
                    LogicOperator.And, false);
            }
            else
            {
                // This HashSet lookup is case-sensitive, using the set's default comparer, while
                // the filter below matches pool ids ignoring case.
                if (!backupLocationPoolIds.Contains(backupLocationPoolId))
                {
                    return result;
                }

                if (vmOffsitePools != null)
                {
                    // Collects the VMs that have an offsite row for this pool, with the pool id
                    // compared ordinally and ignoring case. These VMs become the IN list for the
                    // specific pool clause.
                    var subQueryResult =
                        vmOffsitePools.Where(vmPool => string.Equals(vmPool.BackupLocationPoolId, backupLocationPoolId,
                            StringComparison.OrdinalIgnoreCase)).Select(vmPool => vmPool.VirtualMachineId);

                    nonDefaultRepositoryWhereClause = new WhereClause(
                        VirtualMachine.VirtualMachineDbId.FullName, Comparison.In,
                        $"'{string.Join("','", subQueryResult.Select(vmId => vmId?.Replace("'", "''")).ToArray())}'",
                        ComparisonMode.SqliteDefault,
                        LogicOperator.And, false);
                }
                else
                {
                    return result;
                }
            }

            qb.AddWhere(nonDefaultRepositoryWhereClause);

            // The removed host filter is skipped when includeRemovedHosts is true. There is no
            // ORDER BY here, so rows come back in database order.
            if (!includeRemovedHosts)
            {
                var whereClause = new WhereClause(
                    Host.Removed.Name, Comparison.Equals,
                null, ComparisonMode.SqliteDefault, LogicOperator.And, false);
                whereClause.AddClause(LogicOperator.Or, Host.Removed.Name, Comparison.NotEquals, 1, ComparisonMode.SqliteDefault);
                qb.AddWhere(whereClause);
            }

            var query = qb.BuildQuery(nameof(GetVmDetailsOnlyByBackupLocationPoolId));
            using (var command = Context.CreateCommand())
            {
                command.CommandText = query;
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var virtualMachine = new VirtualMachineBase();
                        Map(reader, virtualMachine);
                        MapBackupSetting(reader, virtualMachine);

                        // Secondary ids are rebuilt from the offsite rows rather than from joined
                        // columns, since this query has no offsite join. The match on ID is
                        // ordinal and case-sensitive.
                        virtualMachine.SecondaryBackupLocationsIds = vmOffsitePools
                            .Where(w => string.Equals(w.VirtualMachineId, virtualMachine.ID)).Select(s => s.BackupLocationPoolId)
                            .ToList();

                        var currentVirtualMachineId = database.ParseDataRowMember<string>(
                            reader[VirtualMachine.VirtualMachineDbId.Name], false);

                        var primaryBackLocationPoolId = database.ParseDataRowMember<string>(
                            reader[VirtualMachine.PrimaryBackupLocationPoolFk.Name], false);
                        // Host type is read per row, because the two skips below apply only to
                        // HyperV hosts, and only when isConnectedToHost is true.
                        var isHostTypeHyperV = database.ParseDataRowMember<HostType>(
                            reader[Host.HostType.Name], true) == HostType.HyperV;

                        // A primary search with isDefault can match HyperV VMs whose primary pool
                        // is null or empty. With isConnectedToHost true, those rows are dropped
                        // here. For example, a HyperV VM with an empty primary pool is left out,
                        // while a VM on any other host type is kept.
                        if (isHostTypeHyperV && isConnectedToHost && isPrimary &&
                           string.IsNullOrEmpty(primaryBackLocationPoolId))
                        {
                            continue;
                        }

                        // In a non-primary search, a HyperV VM with no offsite row at all is
                        // dropped when isConnectedToHost is true. This check walks vmIds one by
                        // one with an ordinal Equals, not a set lookup.
                        if (isHostTypeHyperV && isConnectedToHost &&
                            !isPrimary && !vmIds.Where(vmId => vmId.Equals(currentVirtualMachineId)).Any())
                        {
                            continue;
                        }

                        result.Add(virtualMachine);
                    }
                }
            }

            return result;
        }
    }
}
