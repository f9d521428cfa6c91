/*
 * Reads virtual machine records from the configuration database in three shapes: base records,
 * full records with backup location pools, and discovery identifiers. Each method asks the
 * database for a query builder, selects from the virtual machine table, joins the backup setting
 * and host tables as needed, adds filters and a name ordering, builds the SQL text and runs it on
 * a command from Context. Each reader row is then turned into an object. Id filters are written as
 * comma-separated quoted literals inside an IN clause. Unless includeRemovedHosts is set, rows on
 * hosts flagged as removed are dropped. The shared Map helpers all read from the current reader
 * row.
 */
using Lannoto.Providers.Config.Helpers;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Lannoto.Contracts.Data.Database.Enums;
using Lannoto.Contracts.Data.Database.Clauses;
using Lannoto.Contracts.Interfaces.Config.Repositories;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Vmb.SharedContracts.Data.Config;
using VirtualMachine = Lannoto.Providers.Config.Helpers.Schema.VirtualMachine;

namespace Lannoto.Providers.Config.Repositories {
    public partial class VirtualMachines : Repository <VirtualMachineBase>, IVirtualMachines, IVirtualMachinesRead {
        /// <summary>
        /// Returns base records for the given database ids, sorted by name, or for every virtual
        /// machine when the id list is null. The two flags widen the query and the per-row mapping.
        /// getSecondaryPoolIds adds a column, a join and a mapper. getProtectData only adds the
        /// encryption key override mapper and leaves the SQL unchanged.
        /// </summary>
        public List<VirtualMachineBase> GetBase(IEnumerable<string> virtualMachineDbIds, bool getProtectData = false, bool getSecondaryPoolIds = false)
        {
            var virtualMachineBase = new List<VirtualMachineBase>();
            var qb = database.GetQueryBuilder();
            qb.QueryType = QueryType.Select;
            var columns = new List<string>();
            // Columns are listed one by one rather than selecting all. The result holds every
            // virtual machine field, every backup setting field and only the host label from the
            // host table.
            columns.AddRange(Schema.VirtualMachine.Fields.Select(s => s.FullName));
            columns.AddRange(Schema.VirtualMachineBackupSetting.Fields.Select(s => s.FullName));
            columns.Add(Schema.Host.HostLabel.FullName);

            if (getSecondaryPoolIds)
            {
                // SecondaryPoolIds comes from the grouped pool join added further down under the
                // same flag, so the column and the join must stay controlled by one condition.
                columns.Add("SecondaryPoolIds");
            }

            qb.SelectColumns(columns.ToArray());
            qb.SelectFromTable(Schema.VirtualMachine.TableName);
            qb.AddJoin(JoinType.LeftJoin, Schema.VirtualMachineBackupSetting.TableName, Schema.VirtualMachineBackupSetting.VmDatabaseId.Name, Comparison.Equals, Schema.VirtualMachine.TableName, Schema.VirtualMachine.VirtualMachineDbId.Name);
            // The host join is a left join here, so a virtual machine with no matching host row is
            // still returned, with a null host label. The other methods use an inner join and drop
            // such rows.
            qb.AddJoin(JoinType.LeftJoin, Schema.Host.TableName, Schema.Host.HostId.Name, Comparison.Equals, Schema.VirtualMachine.TableName, Schema.VirtualMachine.HostFk.Name);
            if (getSecondaryPoolIds)
            {
                qb.AddJoin(new JoinClause(Schema.VirtualMachineOffsiteLocationPool.PoolGrouped));
            }
            qb.AddOrderBy(Schema.VirtualMachine.VirtualMachineName.Name);

            if (virtualMachineDbIds != null)
            {
                // Each id is wrapped in single quotes and any quote inside it is doubled. For
                // example, ids a1 and b'2 become 'a1', 'b''2'. A null element becomes an empty
                // quoted literal because of the null-conditional call.
                var virtualMachineDbIdsAsString = string.Join(", ", virtualMachineDbIds.Select(i => $"'{i?.Replace("'", "''")}'"));
                qb.AddWhere(Schema.VirtualMachine.VirtualMachineDbId.Name, Comparison.In, virtualMachineDbIdsAsString);
            }

            var query = qb.BuildQuery(nameof(this.GetBase));

            using (var command = Context.CreateCommand())
            {
                command.CommandText = query;

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var vm = new VirtualMachineBase();
                        // Map fills the fields common to every lookup first. The optional mappers
                        // then add data to the same object from the same row, before the reader
                        // advances.
                        this.Map(reader, vm);

                        if (getSecondaryPoolIds)
                        {
                            MapSecondaryBackupLocations(reader, vm);
                        }

                        if (getProtectData)
                        {
                            // This runs only when the caller asks for protect data.
                            // GetVirtualMachineBase, Get and GetVmsBase map the override on every
                            // row.
                            MapEncryptionKeyOverride(reader, vm);
                        }

                        MapBackupSetting(reader, vm);

                        virtualMachineBase.Add(vm);
                    }
                }
            }

            return virtualMachineBase;
        }

        /// <summary>
        /// Obtian the Base Information of Virtual Maxhine by a list of Host ID and virtual machine system Id
        /// </summary>
        public IEnumerable<VirtualMachineBase> GetVirtualMachineBase(List<string> hostIdList, string virtualMachineSystemId, bool includeRemovedHosts = false)
        {
            var virtualMachineBase = new List<VirtualMachineBase>();
            var qb = database.GetQueryBuilder();
            qb.QueryType = QueryType.Select;
            qb.SelectAllColumns();
            qb.SelectFromTable(Schema.VirtualMachine.TableName);
            qb.AddJoin(JoinType.LeftJoin, Schema.VirtualMachineBackupSetting.TableName, Schema.VirtualMachineBackupSetting.VmDatabaseId.Name, Comparison.Equals, Schema.VirtualMachine.TableName, Schema.VirtualMachine.VirtualMachineDbId.Name);
            // The inner join on the host table means a virtual machine whose host foreign key has
            // no host row is left out of the result.
            qb.AddJoin(JoinType.InnerJoin, Schema.Host.TableName, Schema.Host.HostId.Name, Comparison.Equals, Schema.VirtualMachine.TableName, Schema.VirtualMachine.HostFk.Name);
            qb.AddOrderBy(Schema.VirtualMachine.VirtualMachineName.Name);

            // A null or empty host list adds no host filter, so the lookup spans all hosts and is
            // narrowed only by the system id.
            if (hostIdList != null && hostIdList.Any())
            {
                // For hosts h1 and h2 this yields 'h1', 'h2'. ToString on a string returns the
                // same text, and quotes are doubled as in GetBase.
                string hostIdListAsString = string.Join(", ", hostIdList.Select(i => $"'{i.ToString().Replace("'", "''")}'").ToArray());
                qb.AddWhere(Schema.VirtualMachine.HostFk.Name, Comparison.In, hostIdListAsString);
            }

            // The system id filter is always added, and it is added without the quoting used for
            // the host list.
            qb.AddWhere(Schema.VirtualMachine.VirtualMachineSystemId.Name, Comparison.Equals, virtualMachineSystemId);

            if (!includeRemovedHosts)
            {
                // A host row passes when its Removed flag equals null or is not equal to 1. Both
                // conditions sit in one clause, so the OR stays grouped and is combined with the
                // other filters as a single condition.
                var filters = new WhereClause(Schema.Host.Removed.Name, Comparison.Equals, null);
                filters.AddClause(LogicOperator.Or, Schema.Host.Removed.Name, Comparison.NotEquals, 1);

                qb.AddWhere(filters);
            }

            var query = qb.BuildQuery(nameof(this.GetVirtualMachineBase));

            using (var command = Context.CreateCommand())
            {
                command.CommandText = query;

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var vm = new VirtualMachineBase();
                        Map(reader, vm);

                        MapEncryptionKeyOverride(reader, vm);
                        MapBackupSetting(reader, vm);

                        virtualMachineBase.Add(vm);
                    }
                }
            }

            return virtualMachineBase;
        }
        
      /// <summary>
        /// Find all VMs where assigned to a backup pool
        /// </summary>
        /// <returns>
        /// True if at least one vm where assigned to a pool
        /// false otherwise
        /// </returns>
        public bool AtLeastOneVMAssignedToBackupLocation()
        {
            // Counts rows instead of reading them, so only one scalar travels back from the
            // database.
            var qb = this.database.GetQueryBuilder();

            qb.QueryType = QueryType.Select;

            qb.SelectCount();
            qb.SelectFromTable(Schema.VirtualMachine.TableName);
            // Only the primary pool foreign key is checked. Virtual machines linked to secondary
            // or offsite pools alone are not counted.
            qb.AddWhere(Schema.VirtualMachine.PrimaryBackupLocationPoolFk.Name, Comparison.NotEquals, null);

            var query = qb.BuildQuery(nameof(this.AtLeastOneVMAssignedToBackupLocation));

            using (var command = this.Context.CreateCommand())
            {
                command.CommandText = query;

                // Convert.ToInt32 accepts whichever numeric type the provider returns for a count.
                // Any count above zero gives true.
                return Convert.ToInt32(command.ExecuteScalar()) > 0;
            }
        }

        /// <summary>
        /// Get Identifier of Virtual Machine
        /// </summary>
        /// <param name="virtualMachineSystemId">Virtual Machine System Id</param>
        /// <param name="includeRemovedHosts">Include VMs that are running on a Host that has been removed</param>
        /// <returns>Returns a list of Identifier of Virtual Machine everywhere the VM System Id is</returns>
        public Dictionary<string, List<VirtualMachineDiscoveryIdentifier>> GetVirtualMachineIdentifier(List<string> hostIdList, string virtualMachineSystemId = null, bool includeRemovedHosts = false)
        {
            var vms = new Dictionary<string, List<VirtualMachineDiscoveryIdentifier>>();
            var qb = this.database.GetQueryBuilder();

            qb.QueryType = QueryType.Select;

            qb.SelectAllColumns();
            qb.SelectFromTable(Schema.VirtualMachine.TableName);
            qb.AddJoin(JoinType.InnerJoin, Schema.Host.TableName, Schema.Host.HostId.Name, Comparison.Equals, Schema.VirtualMachine.TableName, Schema.VirtualMachine.HostFk.Name);
            qb.AddOrderBy(Schema.VirtualMachine.VirtualMachineName.Name);

            // This method does not check the host list, unlike GetVirtualMachineBase. A null list
            // throws when Select runs, and the host filter is always applied.
            string hostIdListAsString = string.Join(", ", hostIdList.Select(i => $"'{i.ToString().Replace("'", "''")}'").ToArray());
            qb.AddWhere(Schema.VirtualMachine.HostFk.Name, Comparison.In, hostIdListAsString);

            // A null or empty system id skips that filter, returning every virtual machine on the
            // listed hosts.
            if (!string.IsNullOrEmpty(virtualMachineSystemId))
            {
                qb.AddWhere(Schema.VirtualMachine.VirtualMachineSystemId.Name, Comparison.Equals, virtualMachineSystemId);
            }

            if (!includeRemovedHosts)
            {
                var filters = new WhereClause(Schema.Host.Removed.Name, Comparison.Equals, null);
                filters.AddClause(LogicOperator.Or, Schema.Host.Removed.Name, Comparison.NotEquals, 1);

                qb.AddWhere(filters);
            }

            var query = qb.BuildQuery(nameof(this.GetVirtualMachineIdentifier));
            using (var command = this.Context.CreateCommand())
            {
                command.CommandText = query;

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // The type column is parsed case-insensitively into the enum. Enum.Parse
                        // throws if the stored text is null or names no member, and that stops the
                        // whole read.
                        var vm = new VirtualMachineDiscoveryIdentifier()
                        {
                            ID = this.database.ParseDataRowMember<string>(reader[Schema.VirtualMachine.VirtualMachineDbId.Name]),
                            HostId = this.database.ParseDataRowMember<string>(reader[Schema.VirtualMachine.HostFk.Name]),
                            LicenseId = this.database.ParseDataRowMember<string>(reader[Schema.VirtualMachine.LicenseKeyFk.Name]),
                            VirtualMachineName = this.database.ParseDataRowMember<string>(reader[Schema.VirtualMachine.VirtualMachineName.Name]),
                            VirtualMachineSystemId = this.database.ParseDataRowMember<string>(reader[Schema.VirtualMachine.VirtualMachineSystemId.Name]),
                            VirtualMachineType = (VirtualMachineType)Enum.Parse(typeof(VirtualMachineType), this.database.ParseDataRowMember<string>(reader[Schema.VirtualMachine.VirtualMachineType.Name]), true),
                        };

                        // Rows are grouped by system id, so one virtual machine seen on several
                        // hosts gives one key with several identifiers, in name order. A null
                        // system id would make ContainsKey throw.
                        if (vms.ContainsKey(vm.VirtualMachineSystemId))
                        {
                            vms[vm.VirtualMachineSystemId].Add(vm);
                        }
                        else
                        {
                            vms.Add(vm.VirtualMachineSystemId, new List<VirtualMachineDiscoveryIdentifier>() { vm });
                        }
                    }
                }
            }

            return vms;
        }

        /// <summary>
        ///     Gets the virtual machine.
        /// </summary>
        /// <returns>A virtual machine object contianing all information about machine</returns>
        public IEnumerable<Lannoto.Vmb.SharedContracts.Data.Config.VirtualMachine> Get(bool includeRemovedHosts = false)
        {
            var virtualMachines = new List<Lannoto.Vmb.SharedContracts.Data.Config.VirtualMachine>();

            var qb = database.GetQueryBuilder();
            qb.QueryType = QueryType.Select;
            qb.SelectAllColumns();
            qb.SelectFromTable(Schema.VirtualMachine.TableName);
            qb.AddJoin(JoinType.LeftJoin, Schema.VirtualMachineBackupSetting.TableName, Schema.VirtualMachineBackupSetting.VmDatabaseId.Name, Comparison.Equals, Schema.VirtualMachine.TableName, Schema.VirtualMachine.VirtualMachineDbId.Name);
            qb.AddJoin(JoinType.InnerJoin, Schema.Host.TableName, Schema.Host.HostId.Name, Comparison.Equals, Schema.VirtualMachine.TableName, Schema.VirtualMachine.HostFk.Name);

            if (!includeRemovedHosts)
            {
                var filters = new WhereClause(Schema.Host.Removed.Name, Comparison.Equals, null);
                filters.AddClause(LogicOperator.Or, Schema.Host.Removed.Name, Comparison.NotEquals, 1);
                qb.AddWhere(filters);
            }

            qb.AddOrderBy(Schema.VirtualMachine.VirtualMachineName.Name);

            var query = qb.BuildQuery(nameof(this.Get));
            // Caches one pool object per primary pool id for the duration of this read, so rows
            // sharing a pool id can be given the same instance.
            var backupLocationPools = new Dictionary<string, BackupLocationPool>();

            using (var command = this.Context.CreateCommand())
            {
                command.CommandText = query;

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var vm = new Lannoto.Vmb.SharedContracts.Data.Config.VirtualMachine();
                        Map(reader, vm);

                        MapEncryptionKeyOverride(reader, vm);
                        MapBackupSetting(reader, vm);

                        var poolId = this.database.ParseDataRowMember<string>(reader[Schema.VirtualMachine.PrimaryBackupLocationPoolFk.Name]);

                        // Virtual machines without a primary pool share the cache key Default. For
                        // example, two rows with a null pool foreign key both use that entry.
                        if (string.IsNullOrWhiteSpace(poolId))
                        {
                            poolId = "Default";
                        }

                        // On a later row with a known pool id, the cached pool is assigned before
                        // MapBackupLocationPools runs on this row.
                        if (backupLocationPools.ContainsKey(poolId))
                        {
                            vm.PrimaryRepositoryPool = backupLocationPools[poolId];
                        }

                        MapBackupLocationPools(reader, vm);

                        // The first row seen for a pool id stores whatever pool object the mapping
                        // left on that virtual machine. Later rows with the same id pick it up
                        // through the check above. For example, rows with pool ids null, null and
                        // p1 create the Default and p1 entries on the first and third rows.
                        if (!backupLocationPools.ContainsKey(poolId))
                        {
                            backupLocationPools[poolId] = vm.PrimaryRepositoryPool;
                        }

                        virtualMachines.Add(vm);
                    }
                }
            }

            return virtualMachines;
        }

        /// <summary>
        ///     Gets the virtual machine base.
        /// </summary>
        /// <returns>A virtual machine object contianing all information about machine</returns>
        public IEnumerable<VirtualMachineBase> GetVmsBase(bool includeRemovedHosts = false)
        {
            var virtualMachines = new List<VirtualMachineBase>();

            var qb = this.database.GetQueryBuilder();
            qb.QueryType = QueryType.Select;
            qb.SelectAllColumns();
            qb.SelectFromTable(Schema.VirtualMachine.TableName);
            qb.AddJoin(JoinType.LeftJoin, Schema.VirtualMachineBackupSetting.TableName, Schema.VirtualMachineBackupSetting.VmDatabaseId.Name, Comparison.Equals, Schema.VirtualMachine.TableName, Schema.VirtualMachine.VirtualMachineDbId.Name);
            qb.AddJoin(JoinType.InnerJoin, Schema.Host.TableName, Schema.Host.HostId.Name, Comparison.Equals, Schema.VirtualMachine.TableName, Schema.VirtualMachine.HostFk.Name);
            // Unlike GetBase, the grouped pool join is always added here, so
            // MapSecondaryBackupLocations can be called on every row below.
            qb.AddJoin(new JoinClause(Schema.VirtualMachineOffsiteLocationPool.PoolGrouped));

            if (!includeRemovedHosts)
            {
                var filters = new WhereClause(Schema.Host.Removed.Name, Comparison.Equals, null);
                filters.AddClause(LogicOperator.Or, Schema.Host.Removed.Name, Comparison.NotEquals, 1);
                qb.AddWhere(filters);
            }

            qb.AddOrderBy(Schema.VirtualMachine.VirtualMachineName.Name);

            var query = qb.BuildQuery(nameof(this.GetVmsBase));

            using (var command = this.Context.CreateCommand())
            {
                command.CommandText = query;

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var vm = new VirtualMachineBase();
                        this.Map(reader, vm);

                        // All three optional mappers run on every row, giving the same data as
                        // GetBase with both flags set, but filtered by host removal instead of by
                        // ids.
                        MapSecondaryBackupLocations(reader, vm);
                        MapEncryptionKeyOverride(reader, vm);
                        MapBackupSetting(reader, vm);

                        virtualMachines.Add(vm);
                    }
                }
            }

            return virtualMachines;
        }

        /// <summary>
        /// Gets the virtual machine Identifier.
        /// </summary>
        /// <returns>A list of identifier of virtual machine</returns>
        public IEnumerable<VirtualMachineDiscoveryIdentifier> GetVirtualMachinesIdentifier(bool includeRemovedHosts = false)
        {
            var virtualMachines = new List<VirtualMachineDiscoveryIdentifier>();
            
            var qb = this.database.GetQueryBuilder();
            qb.QueryType = QueryType.Select;
            qb.SelectAllColumns();
            qb.SelectFromTable(Schema.VirtualMachine.TableName);
            qb.AddJoin(JoinType.InnerJoin, Schema.Host.TableName, Schema.Host.HostId.Name, Comparison.Equals, Schema.VirtualMachine.TableName, Schema.VirtualMachine.HostFk.Name);
            if (!includeRemovedHosts)
            {
                var filters = new WhereClause(Schema.Host.Removed.Name, Comparison.Equals, null);
                filters.AddClause(LogicOperator.Or, Schema.Host.Removed.Name, Comparison.NotEquals, 1);
                qb.AddWhere(filters);
            }
            qb.AddOrderBy(Schema.VirtualMachine.VirtualMachineName.Name);

            var query = qb.BuildQuery(nameof(this.GetVirtualMachinesIdentifier));

            using (var command = this.Context.CreateCommand())
            {
                command.CommandText = query;

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var vm = new VirtualMachineDiscoveryIdentifier();
                        // Uses the identifier overload of Map, so the conversion of columns into
                        // fields is defined there and not inline as in
                        // GetVirtualMachineIdentifier.
                        this.Map(reader, vm);

                        virtualMachines.Add(vm);
                    }
                }
            }

            return virtualMachines;
        }        
    }
}
