/*
 * Reads virtual machine records from the config database for several lookups: by cluster, by
 * license key, by id list, by replication or CDP flag, plus a host-to-license grouping and a
 * schedule-to-VM grouping. Each method builds a select with the database's query builder, joining
 * the VM table to Host and, where needed, to the backup-setting table, and then turns it into SQL
 * text with BuildQuery. It runs that text on a command from Context and fills its result row by
 * row through the shared Map helpers. Most list methods skip VMs on removed hosts unless the
 * caller passes includeRemovedHosts.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Lannoto.Contracts.Data.Database.Clauses;
using Lannoto.Contracts.Data.Database.Enums;
using Lannoto.Contracts.Dto;
using Lannoto.Contracts.Interfaces.Config.Repositories;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Providers.Config.Helpers;
using Lannoto.Vmb.SharedContracts.Data;
using Lannoto.Vmb.SharedContracts.Data.Config;
using VirtualMachine = Lannoto.Providers.Config.Helpers.Schema.VirtualMachine;
using VirtualMachineData = Lannoto.Vmb.SharedContracts.Data.Config.VirtualMachine;

namespace Lannoto.Providers.Config.Repositories
{
    public partial class VirtualMachines : Repository<VirtualMachineBase>, IVirtualMachines, IVirtualMachinesRead
    {
        /// <summary>
        /// Host type value for which GetScheduledVms puts the VM's system id in front of its name
        /// in the display name; other host types get the name alone.
        /// </summary>
        private const int EsxiHostType = 4;

        /// <summary>
        /// Returns every VM whose host belongs to the given cluster, sorted by VM name. Because
        /// Host is inner-joined, a VM whose HostFk matches no host row is left out. Backup settings
        /// are left-joined, so VMs without a setting row stay in, but only Map is applied and
        /// setting columns are not copied onto the item.
        /// </summary>
        public IEnumerable<VirtualMachineData> GetByClusterId(string clusterId, bool includeRemovedHosts = false)
        {
            var output = new List<VirtualMachineData>();

            var queryBuilder = this.database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectAllColumns();
            queryBuilder.SelectFromTable(Schema.VirtualMachine.TableName);
            queryBuilder.AddJoin(JoinType.LeftJoin, Schema.VirtualMachineBackupSetting.TableName, Schema.VirtualMachineBackupSetting.VmDatabaseId.Name, Comparison.Equals, Schema.VirtualMachine.TableName, Schema.VirtualMachine.VirtualMachineDbId.Name);
            queryBuilder.AddJoin(JoinType.InnerJoin, Schema.Host.TableName, Schema.Host.HostId.Name, Comparison.Equals, Schema.VirtualMachine.TableName, Schema.VirtualMachine.HostFk.Name);
            queryBuilder.AddOrderBy(Schema.VirtualMachine.VirtualMachineName.Name, Sorting.Ascending);
            queryBuilder.AddWhere(Schema.Host.ClusterFk.Name, Comparison.Equals, clusterId);

            // The two Removed tests go into one WhereClause joined by Or, so they are added as a
            // single condition next to the cluster filter. A host passes when Removed is null or
            // anything but 1, so only hosts flagged with 1 are hidden.
            if (!includeRemovedHosts)
            {
                var whereClause = new WhereClause(Schema.Host.Removed.Name, Comparison.Equals, null);
                whereClause.AddClause(LogicOperator.Or, Schema.Host.Removed.Name, Comparison.NotEquals, 1);
                queryBuilder.AddWhere(whereClause);
            }

            var query = queryBuilder.BuildQuery("GetByClusterId");

            // All rows are copied into the list before returning, so the reader and command are
            // disposed here and the caller never iterates an open reader.
            using (IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = query;
                using (IDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        VirtualMachineData item = new VirtualMachineData();
                        Map(reader, item);
                        output.Add(item);
                    }
                }
            }

            return output;
        }

        /// <summary>
        /// Returns VMs assigned to the given license key, sorted by name. Host is left-joined and
        /// there is no Removed filter, so VMs on removed hosts and VMs whose host row is missing
        /// are both included. No backup-setting join is made.
        /// </summary>
        public IEnumerable<VirtualMachineData> GetByLicenseKey(string licenseKey)
        {
            var output = new List<VirtualMachineData>();

            var queryBuilder = this.database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectAllColumns();
            queryBuilder.SelectFromTable(Schema.VirtualMachine.TableName);
            queryBuilder.AddJoin(JoinType.LeftJoin, Schema.Host.TableName, Schema.Host.HostId.Name, Comparison.Equals, Schema.VirtualMachine.TableName, Schema.VirtualMachine.HostFk.Name);
            queryBuilder.AddOrderBy(Schema.VirtualMachine.VirtualMachineName.Name, Sorting.Ascending);
            queryBuilder.AddWhere(Schema.VirtualMachine.LicenseKeyFk.FullName, Comparison.Equals, licenseKey);

            var query = queryBuilder.BuildQuery("GetByLicenseKey");

            using (IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = query;
                using (IDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        VirtualMachineData item = new VirtualMachineData();
                        Map(reader, item);
                        output.Add(item);
                    }
                }
            }

            return output;
        }

        /// <summary>
        /// Groups license key ids by host id. The HashSet keeps each key once per host, so rows
        /// (h1,k1), (h1,k1), (h1,k2) give h1 → {k1, k2}. Rows whose LicenseKeyFk is null are
        /// filtered out in SQL, so every collected value comes from a licensed VM. The order-by has
        /// no effect on the sets.
        /// </summary>
        public Dictionary<string, HashSet<string>> GetUniqueVirtualMachineLicenseIdsPerHost()
        {
            var output = new Dictionary<string, HashSet<string>>();

            var queryBuilder = this.database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectAllColumns();
            queryBuilder.SelectFromTable(Schema.VirtualMachine.TableName);
            queryBuilder.AddJoin(JoinType.LeftJoin, Schema.Host.TableName, Schema.Host.HostId.Name, Comparison.Equals, Schema.VirtualMachine.TableName, Schema.VirtualMachine.HostFk.Name);
            queryBuilder.AddOrderBy(Schema.VirtualMachine.VirtualMachineName.Name, Sorting.Ascending);
            queryBuilder.AddWhere(Schema.VirtualMachine.LicenseKeyFk.FullName, Comparison.NotEquals, null);

            var query = queryBuilder.BuildQuery("GetUniqueVirtualMachineLicenseIdsPerHost");

            using (IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = query;
                using (IDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var hostId = database.ParseDataRowMember<string>(reader[Schema.VirtualMachine.HostFk.Name]);
                        // A host's set is created on its first row; later rows for the same host
                        // add to that set.
                        if (!output.ContainsKey(hostId))
                        {
                            output.Add(hostId, new HashSet<string>());
                        }
                        
                        output[hostId].Add(database.ParseDataRowMember<string>(reader[Schema.VirtualMachine.LicenseKeyFk.Name]));
                    }
                }
            }

            return output;
        }

        /// <summary>
        /// Returns VMs whose backup setting has replication enabled. The backup-setting table is
        /// inner-joined here, so VMs without a setting row never appear. MapBackupSetting runs
        /// after Map, so setting values are filled onto the item that Map created.
        /// </summary>
        public IEnumerable<VirtualMachineData> GetWithReplication(bool includeRemovedHosts = false)
        {
            var output = new List<VirtualMachineData>();

            var queryBuilder = this.database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectAllColumns();
            queryBuilder.SelectFromTable(Schema.VirtualMachine.TableName);
            queryBuilder.AddJoin(JoinType.InnerJoin, Schema.VirtualMachineBackupSetting.TableName, Schema.VirtualMachineBackupSetting.VmDatabaseId.Name, Comparison.Equals, Schema.VirtualMachine.TableName, Schema.VirtualMachine.VirtualMachineDbId.Name);
            queryBuilder.AddJoin(JoinType.InnerJoin, Schema.Host.TableName, Schema.Host.HostId.Name, Comparison.Equals, Schema.VirtualMachine.TableName, Schema.VirtualMachine.HostFk.Name);
            queryBuilder.AddOrderBy(Schema.VirtualMachine.VirtualMachineName.Name, Sorting.Ascending);
            queryBuilder.AddWhere(Schema.VirtualMachineBackupSetting.ReplicationEnabled.FullName, Comparison.Equals, true);

            if (!includeRemovedHosts)
            {
                var whereClause = new WhereClause(Schema.Host.Removed.Name, Comparison.Equals, null);
                whereClause.AddClause(LogicOperator.Or, Schema.Host.Removed.Name, Comparison.NotEquals, 1);
                queryBuilder.AddWhere(whereClause);
            }

            var query = queryBuilder.BuildQuery("GetWithReplication");

            using (IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = query;
                using (IDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        VirtualMachineData item = new VirtualMachineData();
                        Map(reader, item);
                        MapBackupSetting(reader, item);
                        output.Add(item);
                    }
                }
            }

            return output;
        }

        /// <summary>
        /// Same shape as GetWithReplication, but it filters on the CdpEnabled flag of the backup
        /// setting instead of ReplicationEnabled.
        /// </summary>
        public IEnumerable<VirtualMachineData> GetCDPEnabledVMs(bool includeRemovedHosts = false)
        {
            var output = new List<VirtualMachineData>();

            var queryBuilder = this.database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectAllColumns();
            queryBuilder.SelectFromTable(Schema.VirtualMachine.TableName);
            queryBuilder.AddJoin(JoinType.InnerJoin, Schema.VirtualMachineBackupSetting.TableName, Schema.VirtualMachineBackupSetting.VmDatabaseId.Name, Comparison.Equals, Schema.VirtualMachine.TableName, Schema.VirtualMachine.VirtualMachineDbId.Name);
            queryBuilder.AddJoin(JoinType.InnerJoin, Schema.Host.TableName, Schema.Host.HostId.Name, Comparison.Equals, Schema.VirtualMachine.TableName, Schema.VirtualMachine.HostFk.Name);
            queryBuilder.AddOrderBy(Schema.VirtualMachine.VirtualMachineName.Name, Sorting.Ascending);
            queryBuilder.AddWhere(Schema.VirtualMachineBackupSetting.CdpEnabled.FullName, Comparison.Equals, true);

            if (!includeRemovedHosts)
            {
                var whereClause = new WhereClause(Schema.Host.Removed.Name, Comparison.Equals, null);
                whereClause.AddClause(LogicOperator.Or, Schema.Host.Removed.Name, Comparison.NotEquals, 1);
                queryBuilder.AddWhere(whereClause);
            }

            var query = queryBuilder.BuildQuery("GetCDPEnabledVMs");

            using (IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = query;
                using (IDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        VirtualMachineData item = new VirtualMachineData();
                        Map(reader, item);
                        MapBackupSetting(reader, item);
                        output.Add(item);
                    }
                }
            }

            return output;
        }

        /// <summary>
        /// Loads the VMs with the given database ids, with backup settings, encryption key override
        /// and backup location pools mapped. The input is turned into an array once, unless it
        /// already is one, so a lazy sequence is not enumerated more than once.
        /// </summary>
        public List<VirtualMachineData> Get(IEnumerable<string> virtualMachineDbIds, bool includeRemovedHosts = false)
        {
            var virtualMachineDbIdsAr = virtualMachineDbIds as string[] ?? virtualMachineDbIds.ToArray();
            var output = new List<VirtualMachineData>();

            var queryBuilder = this.database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectAllColumns();
            queryBuilder.SelectFromTable(Schema.VirtualMachine.TableName);
            queryBuilder.AddJoin(JoinType.LeftJoin, Schema.VirtualMachineBackupSetting.TableName, Schema.VirtualMachineBackupSetting.VmDatabaseId.Name, Comparison.Equals, Schema.VirtualMachine.TableName, Schema.VirtualMachine.VirtualMachineDbId.Name);
            queryBuilder.AddJoin(JoinType.InnerJoin, Schema.Host.TableName, Schema.Host.HostId.Name, Comparison.Equals, Schema.VirtualMachine.TableName, Schema.VirtualMachine.HostFk.Name);
            queryBuilder.AddOrderBy(Schema.VirtualMachine.VirtualMachineName.Name, Sorting.Ascending);

            // Builds the IN list text by hand. Each id is wrapped in single quotes with inner
            // quotes doubled, so ["a", "o'b"] becomes 'a', 'o''b'. A null id becomes '' because
            // the null-conditional call yields null and interpolation writes nothing.
            var idString = string.Join(", ", virtualMachineDbIdsAr.Select(i => $"'{i?.Replace("'", "''")}'").ToArray());
            queryBuilder.AddWhere(Schema.VirtualMachine.VirtualMachineDbId.Name, Comparison.In, idString);

            if (!includeRemovedHosts)
            {
                var whereClause = new WhereClause(Schema.Host.Removed.Name, Comparison.Equals, null);
                whereClause.AddClause(LogicOperator.Or, Schema.Host.Removed.Name, Comparison.NotEquals, 1);
                queryBuilder.AddWhere(whereClause);
            }

            var query = queryBuilder.BuildQuery("Get");
            // Cache of pool objects keyed by primary pool id, shared across all rows of this call.
            // VMs with no pool id are filed under "Default".
            var backupLocationPools = new Dictionary<string, BackupLocationPool>();

            using (IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = query;
                using (IDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var item = new VirtualMachineData();
                        Map(reader, item);
                        MapEncryptionKeyOverride(reader, item);
                        MapBackupSetting(reader, item);
                        var poolId = database.ParseDataRowMember<string>(reader[Schema.VirtualMachine.PrimaryBackupLocationPoolFk.Name]);
                        if (string.IsNullOrWhiteSpace(poolId)) poolId = "Default";
                        // When an earlier row already produced a pool for this id, that pool is
                        // put on the item before MapBackupLocationPools runs, so the mapper sees
                        // it.
                        if (backupLocationPools.ContainsKey(poolId)) item.PrimaryRepositoryPool = backupLocationPools[poolId];

                        MapBackupLocationPools(reader, item);

                        // Only the first row for each pool id stores a value: whatever
                        // MapBackupLocationPools left in PrimaryRepositoryPool. Later rows with
                        // the same id get that same instance.
                        if (!backupLocationPools.ContainsKey(poolId))
                        {
                            backupLocationPools[poolId] = item.PrimaryRepositoryPool;
                        }

                        output.Add(item);
                    }
                }
            }

            return output;
        }

        /// <summary>
        /// Returns, for each sandbox restore setting id, the VMs subscribed to a schedule that has
        /// that setting. A VM under several settings shows up in each of their lists.
        /// </summary>
        public Dictionary<string, List<SummaryVirtualMachineBaseBrief>> GetScheduledVms()
        {
            var output = new Dictionary<string, List<SummaryVirtualMachineBaseBrief>>();

            var queryBuilder = this.database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;

            // The columns are listed explicitly: all VM fields, four host fields, and two computed
            // columns from the joins below. The rows are later read by these names.
            var columns = new List<string>();
            columns.AddRange(Schema.VirtualMachine.Fields.Select(s => s.FullName));
            columns.Add(Schema.Host.ClusterFk.FullName);
            columns.Add(Schema.Host.HostLabel.FullName);
            columns.Add(Schema.Host.HostName.FullName);
            columns.Add(Schema.Host.HostType.FullName);
            var sandboxRestoreSettingId = "SandboxRestoreSettingId";
            columns.Add("SecondaryPoolIds");
            columns.Add(sandboxRestoreSettingId);
            queryBuilder.SelectColumns(columns.ToArray());

            queryBuilder.SelectFromTable(Schema.VirtualMachine.TableName);
            queryBuilder.AddJoin(JoinType.LeftJoin, Schema.Host.TableName, Schema.Host.HostId.Name, Comparison.Equals, Schema.VirtualMachine.TableName, Schema.VirtualMachine.HostFk.Name);
            queryBuilder.AddJoin(new JoinClause(Schema.VirtualMachineOffsiteLocationPool.PoolGrouped));
            // The subquery concatenates, per VmFk, the SandboxRestoreSettingId values of every
            // subscribed schedule that has sandbox restore settings. The inner join drops VMs that
            // have none, so each returned row carries at least one id.
            queryBuilder.AddJoin(new JoinClause($"INNER JOIN (Select GROUP_CONCAT(SandboxRestoreSettingId) as SandboxRestoreSettingId, VmFk FROM ScheduleSubscriber INNER JOIN SandboxRestoreSetting ON (SandboxRestoreSetting.BackupScheduleFk = ScheduleSubscriber.BackupScheduleFk) GROUP BY VmFk) as ScheduleSubscriber ON ScheduleSubscriber.VmFk = {Schema.VirtualMachine.TableName}.{Schema.VirtualMachine.VirtualMachineDbId.Name} "));

            var query = queryBuilder.BuildQuery("GetScheduledVms");

            using (IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = query;

                using (IDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // One item is built per row and the same instance is added to every
                        // matching list, so changing it through one key's list shows through all
                        // of them.
                        var item = new SummaryVirtualMachineBaseBrief {SandboxRestoreSettings = new List<SummaryVirtualMachineBriefScheduleItem>()};
                        item.HostId = database.ParseDataRowMember<string>(reader[Schema.VirtualMachine.HostFk.Name]);
                        item.VirtualMachineId = database.ParseDataRowMember<string>(reader[Schema.VirtualMachine.VirtualMachineDbId.Name]);
                        item.VirtualMachineName = database.ParseDataRowMember<string>(reader[Schema.VirtualMachine.VirtualMachineName.Name]);
                        item.VirtualMachineSystemId = database.ParseDataRowMember<string>(reader[Schema.VirtualMachine.VirtualMachineSystemId.Name]);
                        item.VirtualMachineType = database.ParseDataRowMember<int>(reader[Schema.VirtualMachine.VirtualMachineType.Name]);
                        // A VM has a backup location when its primary pool id is non-empty. It has
                        // an offsite location when the grouped SecondaryPoolIds text is not blank.
                        item.HasBackupLocation = !string.IsNullOrEmpty(database.ParseDataRowMember<string>(reader[Schema.VirtualMachine.PrimaryBackupLocationPoolFk.Name]));
                        item.HasOffsiteLocation = !string.IsNullOrWhiteSpace(database.ParseDataRowMember<string>(reader["SecondaryPoolIds"]));
                        item.ClusterId = database.ParseDataRowMember<string>(reader[Schema.Host.ClusterFk.Name]);
                        item.HostLabel = database.ParseDataRowMember<string>(reader[Schema.Host.HostLabel.Name]);
                        item.HostName = database.ParseDataRowMember<string>(reader[Schema.Host.HostName.Name]);
                        item.HostType = database.ParseDataRowMember<int>(reader[Schema.Host.HostType.Name]);
                        // For HostType 4 with system id "vm-12", name "Web" and label "HostA",
                        // this gives "vm-12 - Web (HostA)". For any other type it gives "Web
                        // (HostA)".
                        item.VirtualMachineFullyQualifiedName = $"{(item.HostType == EsxiHostType ? item.VirtualMachineSystemId + " - " + item.VirtualMachineName : item.VirtualMachineName)} ({item.HostLabel})";
                        var scheduleIds = database.ParseDataRowMember<string>(reader[sandboxRestoreSettingId]);
                        // The concatenated ids are split on commas without trimming. If an id
                        // appears twice in the list, the item and a schedule entry are added twice
                        // for it.
                        var sListHash = scheduleIds.Split(',');
                        foreach (var elem in sListHash)
                        {
                            // A setting id's list is created the first time any VM references it.
                            if (!output.ContainsKey(elem))
                            {
                                output.Add(elem, new List<SummaryVirtualMachineBaseBrief>());
                            }

                            // Each setting id is recorded on the item as an assigned, unchanged
                            // schedule entry, in addition to filing the item under that id in the
                            // result.
                            item.SandboxRestoreSettings.Add(new SummaryVirtualMachineBriefScheduleItem{Assigned = true,Changed =false, ScheduleId = elem});

                            output[elem].Add(item);
                        }

                    }
                }
            }

            return output;
        }
    }
}
