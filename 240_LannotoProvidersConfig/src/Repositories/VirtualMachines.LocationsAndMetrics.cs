/*
 * Reads and updates how virtual machines are tied to backup location pools, and builds per-host
 * summaries and counts for them. Each method gets a fresh query builder from the shared database
 * object, fills in table, columns, joins, filter and updates, and renders SQL text. That text runs
 * on a command created from the repository context, which the using block disposes. Read methods
 * turn each returned row into DTOs or dictionary entries. Update methods report true only when at
 * least one row changed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.Config.DatabaseMappings;
using Lannoto.Contracts.Data.Database;
using Lannoto.Contracts.Data.Database.Clauses;
using Lannoto.Contracts.Data.Database.Enums;
using Lannoto.Contracts.Dto;
using Lannoto.Contracts.Interfaces.Config.Repositories;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Providers.Config.Helpers;
using Lannoto.Vmb.SharedContracts.Data.Config;
using WelleRix.Contracts.Dto;

namespace Lannoto.Providers.Config.Repositories
{
    public partial class VirtualMachines : Repository<VirtualMachineBase>, IVirtualMachines, IVirtualMachinesRead
    {
        /// <summary>
        /// Returns one entry per host, and each entry holds every virtual machine row found for
        /// that host. The inner join to Host drops machines whose host row is missing. The left
        /// joins keep machines that have no backup setting or whose host has no cluster. The last
        /// join adds the grouped secondary pool ids that are later read as "SecondaryPoolIds".
        /// </summary>
        public Dictionary<string, SummaryHostBaseBrief> GetConfiguredSummarySettings()
        {
            Dictionary<string, SummaryHostBaseBrief> summaryHostsBrief = new Dictionary<string, SummaryHostBaseBrief>();

            IQueryBuilder queryBuilder = database.GetQueryBuilder();

            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectAllColumns();
            queryBuilder.SelectFromTable(Schema.VirtualMachine.TableName);
            queryBuilder.AddJoin(JoinType.LeftJoin, Schema.VirtualMachineBackupSetting.TableName, Schema.VirtualMachineBackupSetting.VmDatabaseId.Name, Comparison.Equals, Schema.VirtualMachine.TableName, Schema.VirtualMachine.VirtualMachineDbId.Name);
            queryBuilder.AddJoin(JoinType.InnerJoin, Schema.Host.TableName, Schema.Host.HostId.Name, Comparison.Equals, Schema.VirtualMachine.TableName, Schema.VirtualMachine.HostFk.Name);
            queryBuilder.AddJoin(JoinType.LeftJoin, Schema.Cluster.TableName, Schema.Cluster.ClusterId.Name, Comparison.Equals, Schema.Host.TableName, Schema.Host.ClusterFk.Name);
            queryBuilder.AddJoin(new JoinClause(Schema.VirtualMachineOffsiteLocationPool.PoolGrouped));

            // Keeps hosts whose Removed value is either NULL or anything other than 1, so that
            // hosts flagged as removed are skipped. A plain "not equals 1" test would also drop
            // the NULL rows, because a comparison with NULL is never true in SQL.
            var whereClause = new WhereClause(Schema.Host.Removed.Name, Comparison.Equals, null);
            whereClause.AddClause(LogicOperator.Or, Schema.Host.Removed.Name, Comparison.NotEquals, 1);
            queryBuilder.AddWhere(whereClause);

            string query = queryBuilder.BuildQuery("GetConfiguredSummarySettings");

            using (IDbCommand command = this.Context.CreateCommand())
            {
                command.CommandText = query;

                using (IDataReader dataReader = command.ExecuteReader())
                {
                    while (dataReader.Read())
                    {
                        string hostId = database.ParseDataRowMember<string>(dataReader[Schema.VirtualMachine.HostFk.Name], false);
                        string clusterId = database.ParseDataRowMember<string>(dataReader[Schema.Host.ClusterFk.Name], false);
                        // The key joins the cluster id and the host id, so cluster "c1" with host
                        // "h7" gives "c1h7". If the cluster id parses to null, C# concatenation
                        // treats it as empty and the key is the host id alone.
                        string dictionaryKey = clusterId + hostId;
                        // Only the first row seen for a key builds the host entry. Later rows for
                        // the same key just add their machine to that entry's list.
                        if (!summaryHostsBrief.ContainsKey(dictionaryKey))
                        {
                            var summaryHostBrief = new SummaryHostBaseBrief
                            {
                                ClusterId = clusterId,
                                ClusterName = database.ParseDataRowMember<string>(dataReader[Schema.Cluster.ClusterName.Name], false),
                                ClusterType = database.ParseDataRowMember<int>(dataReader[Schema.Cluster.ClusterType.Name], false),
                                HostAddress = database.ParseDataRowMember<string>(dataReader[Schema.Host.HostAddress.Name], false),
                                HostLabel = database.ParseDataRowMember<string>(dataReader[Schema.Host.HostLabel.Name], false),
                                HostName = database.ParseDataRowMember<string>(dataReader[Schema.Host.HostName.Name], false),
                                HostType = database.ParseDataRowMember<HostType>(dataReader[Schema.Host.HostType.Name], true),
                                Id = database.ParseDataRowMember<string>(dataReader[Schema.Host.HostId.Name], false),
                                VirtualMachines = new List<SummaryVMBaseBrief>()
                            };
                            summaryHostsBrief.Add(dictionaryKey, summaryHostBrief);
                        }

                        // Built for every row, so a machine appears once per row the query returns
                        // for it.
                        var summaryVMBaseBrief = new SummaryVMBaseBrief
                        {
                            ClusterId = clusterId,
                            HostId = hostId,
                            BackupLocationPoolId = database.ParseDataRowMember<string>(dataReader[Schema.VirtualMachine.PrimaryBackupLocationPoolFk.Name], false),
                            OffsiteLocationPoolId = database.ParseDataRowMember<string>(dataReader["SecondaryPoolIds"], false).Split(','),
                            HostLabel = database.ParseDataRowMember<string>(dataReader[Schema.Host.HostLabel.Name], false),
                            HostName = database.ParseDataRowMember<string>(dataReader[Schema.Host.HostName.Name], false),
                            HostType = database.ParseDataRowMember<int>(dataReader[Schema.Host.HostType.Name], false),
                            VirtualMachineName = database.ParseDataRowMember<string>(dataReader[Schema.VirtualMachine.VirtualMachineName.Name], false),
                            VirtualMachineId = database.ParseDataRowMember<string>(dataReader[Schema.VirtualMachine.VirtualMachineDbId.Name], false),
                            VirtualMachineSystemId = database.ParseDataRowMember<string>(dataReader[Schema.VirtualMachine.VirtualMachineSystemId.Name], false),
                            VirtualMachineType = database.ParseDataRowMember<int>(dataReader[Schema.VirtualMachine.VirtualMachineType.Name], false)
                        };
                        // For VmWare hosts the display name puts the system id first, for example
                        // "vm-42 - Web01 (esx1)". Other host types give "Web01 (esx1)", with the
                        // host label always in parentheses.
                        summaryVMBaseBrief.VirtualMachineFullyQualifiedName = $"{(summaryVMBaseBrief.HostType == (int)HostType.VmWare ? summaryVMBaseBrief.VirtualMachineSystemId + " - " + summaryVMBaseBrief.VirtualMachineName : summaryVMBaseBrief.VirtualMachineName)} ({summaryVMBaseBrief.HostLabel})";
                        summaryHostsBrief[dictionaryKey].VirtualMachines.Add(summaryVMBaseBrief);
                    }
                }
            }

            return summaryHostsBrief;
        }

        /// <summary>
        /// Replaces currentPoolId with newPoolId in every matching row. It returns false when no
        /// row matched, which includes a currentPoolId that is not in use.
        /// </summary>
        public bool ChangeVirtualMachinesSecondaryPoolId(string currentPoolId, string newPoolId)
        {
            IQueryBuilder queryBuilder = database.GetQueryBuilder();

            queryBuilder.QueryType = QueryType.Update;
            queryBuilder.SelectFromTable(Schema.VirtualMachine.TableName);
            queryBuilder.Updates = new Dictionary<string, object>{ { Schema.VirtualMachineOffsiteLocationPool.BackupLocationPoolFk.Name , newPoolId } };
            queryBuilder.AddWhere(Schema.VirtualMachineOffsiteLocationPool.BackupLocationPoolFk.Name, Comparison.Equals, currentPoolId);

            string query = queryBuilder.BuildQuery("ChangeVirtualMachinesSecondaryPoolId");

            using (IDbCommand command = this.Context.CreateCommand())
            {
                command.CommandText = query;
                var result = command.ExecuteNonQuery() > 0;
                return result;
            }
        }
        
        /// <summary>
        /// Moves every machine whose replication pool is currentPoolId over to newPoolId. The
        /// return value only says whether any row changed.
        /// </summary>
        public bool ChangeVirtualMachinesReplicationPoolId(string currentPoolId, string newPoolId)
        {
            IQueryBuilder queryBuilder = database.GetQueryBuilder();

            queryBuilder.QueryType = QueryType.Update;
            queryBuilder.SelectFromTable(Schema.VirtualMachine.TableName);
            queryBuilder.Updates = new Dictionary<string, object> { { Schema.VirtualMachine.ReplicationBackupLocationPoolFk.Name, newPoolId } };
            queryBuilder.AddWhere(Schema.VirtualMachine.ReplicationBackupLocationPoolFk.Name, Comparison.Equals, currentPoolId);

            string query = queryBuilder.BuildQuery("ChangeVirtualMachinesReplicationPoolId");

            using (IDbCommand command = this.Context.CreateCommand())
            {
                command.CommandText = query;
                var result = command.ExecuteNonQuery() > 0;
                return result;
            }
        }

        /// <summary>
        /// Works only on machines whose primary pool was set as a default, and sets both their pool
        /// and the default flag back to empty. Machines given a primary pool explicitly keep it.
        /// The trace records how many rows changed, even when the count is zero.
        /// </summary>
        public bool ClearVirtualMachinePrimaryDefaultLocation()
        {
            IQueryBuilder queryBuilder = database.GetQueryBuilder();

            queryBuilder.QueryType = QueryType.Update;
            queryBuilder.SelectFromTable(Schema.VirtualMachine.TableName);
            queryBuilder.Updates = new Dictionary<string, object>{ 
                { Schema.VirtualMachine.PrimaryBackupLocationPoolFk.Name, null },
                { Schema.VirtualMachine.PrimaryLocationIsDefault.Name, false }
            };
            // Filtering on the default flag, not on the pool id, means every default assignment is
            // cleared whatever pool it points to.
            queryBuilder.AddWhere(Schema.VirtualMachine.PrimaryLocationIsDefault.Name, Comparison.Equals, true);

            string query = queryBuilder.BuildQuery("ClearVirtualMachinePrimaryDefaultLocation");

            using (IDbCommand command = this.Context.CreateCommand())
            {
                command.CommandText = query;
                int itemsAffected = command.ExecuteNonQuery();
                Tracer.Trace($"ClearVirtualMachinePrimaryDefaultLocation {itemsAffected} items changed", this, "ClearVirtualMachinePrimaryDefaultLocation");
                return itemsAffected > 0;
            }
        }

        /// <summary>
        /// Follows each secondary pool link of the given machine to the backup locations in that
        /// pool, and counts those marked immutable. Any count above zero returns true. An unknown
        /// machine id gives zero and so returns false.
        /// </summary>
        public bool HasSecondaryAssignedToImmutable(string virtualMachineId)
        {
            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectCount();
            queryBuilder.SelectFromTable(Schema.VirtualMachine.TableName);
            queryBuilder.AddJoin(JoinType.InnerJoin, Schema.VirtualMachineOffsiteLocationPool.TableName, Schema.VirtualMachineOffsiteLocationPool.VirtualMachineFk.Name, Comparison.Equals, Schema.VirtualMachine.TableName, Schema.VirtualMachine.VirtualMachineDbId.Name);
            queryBuilder.AddJoin(JoinType.InnerJoin, Schema.BackupLocation.TableName, Schema.BackupLocation.BackupLocationPoolFk.Name, Comparison.Equals, Schema.VirtualMachineOffsiteLocationPool.TableName, Schema.VirtualMachineOffsiteLocationPool.BackupLocationPoolFk.Name);
            queryBuilder.AddWhere(Schema.VirtualMachine.VirtualMachineDbId.Name, Comparison.Equals, virtualMachineId);
            queryBuilder.AddWhere(Schema.BackupLocation.IsImmutable.Name, Comparison.Equals, true);
            string query = queryBuilder.BuildQuery("HasSecondaryAssignedToImmutable");

            using (IDbCommand command = this.Context.CreateCommand())
            {
                command.CommandText = query;
                // The scalar is converted with Convert.ToInt32 because different providers return
                // COUNT as different numeric types.
                return Convert.ToInt32(command.ExecuteScalar()) > 0;
            }
        }

        /// <summary>
        /// Returns the database ids of machines that have no row in the offsite pool table. The
        /// list is empty when every machine has at least one secondary pool.
        /// </summary>
        public List<string> GetVirtualMachinesWithoutSecondaryLocationSet()
        {
            List<string> ids = new List<string>();
            IQueryBuilder queryBuilder = database.GetQueryBuilder();

            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectColumn(Schema.VirtualMachine.VirtualMachineDbId.Name);
            queryBuilder.SelectFromTable(Schema.VirtualMachine.TableName);
            // The NOT IN subquery is passed as raw SQL text, so the builder adds it to the filter
            // unchanged.
            queryBuilder.AddWhereQuery(Schema.VirtualMachine.VirtualMachineDbId.Name, Comparison.NotIn, $" Select {Schema.VirtualMachineOffsiteLocationPool.VirtualMachineFk} FROM {Schema.VirtualMachineOffsiteLocationPool.TableName} ", ComparisonMode.SqliteDefault);

            string query = queryBuilder.BuildQuery("GetVirtualMachinesWithoutSecondaryLocationSet");

            using (IDbCommand command = this.Context.CreateCommand())
            {
                command.CommandText = query;

                using (IDataReader dataReader = command.ExecuteReader())
                {
                    while (dataReader.Read())
                    {
                        ids.Add(database.ParseDataRowMember<string>(dataReader[Schema.VirtualMachine.VirtualMachineDbId.Name], false));
                    }
                }
            }

            return ids;
        }

        /// <summary>
        /// Gives the pool to every machine whose primary pool is NULL and marks those assignments
        /// as default. Rows emptied by ClearVirtualMachinePrimaryDefaultLocation become eligible
        /// here, so calling that first and then this one moves all default assignments to the new
        /// pool.
        /// </summary>
        public bool SetVirtualMachinePrimaryDefaultLocationForUnassigned(string backupLocationPoolId)
        {
            IQueryBuilder queryBuilder = database.GetQueryBuilder();

            queryBuilder.QueryType = QueryType.Update;
            queryBuilder.SelectFromTable(Schema.VirtualMachine.TableName);
            queryBuilder.Updates = new Dictionary<string, object>{
                { Schema.VirtualMachine.PrimaryBackupLocationPoolFk.Name, backupLocationPoolId },
                { Schema.VirtualMachine.PrimaryLocationIsDefault.Name, true }
            };
            queryBuilder.AddWhere(Schema.VirtualMachine.PrimaryBackupLocationPoolFk.Name, Comparison.Equals, null);

            string query = queryBuilder.BuildQuery("SetVirtualMachinePrimaryDefaultLocationForUnassigned");

            using (IDbCommand command = this.Context.CreateCommand())
            {
                command.CommandText = query;
                return command.ExecuteNonQuery() > 0;
            }
        }

        /// <summary>
        /// Same update as the unassigned variant, but it targets machines by their system id, not
        /// by whether a pool is already set. Existing assignments of the listed machines are
        /// overwritten.
        /// </summary>
        public bool SetVirtualMachinePrimaryDefaultLocationForAutoConfig(string backupLocationPoolId, List<string> virtualMachineIds)
        {
            IQueryBuilder queryBuilder = database.GetQueryBuilder();

            queryBuilder.QueryType = QueryType.Update;
            queryBuilder.SelectFromTable(Schema.VirtualMachine.TableName);
            queryBuilder.Updates = new Dictionary<string, object>{
                { Schema.VirtualMachine.PrimaryBackupLocationPoolFk.Name, backupLocationPoolId },
                { Schema.VirtualMachine.PrimaryLocationIsDefault.Name, true }
            };

            // Each id is wrapped in single quotes, and any quote inside it is doubled, so ["a",
            // "b'c"] becomes 'a','b''c'. A null element becomes '' because x?.Replace yields null,
            // which interpolation renders as empty.
            var stringifiedVmIds = string.Join(",", virtualMachineIds.Select(x => $"'{x?.Replace("'", "''")}'"));
            // The filter compares against VirtualMachineSystemId, so the list must hold system
            // ids, not the database ids used elsewhere in this class.
            queryBuilder.AddWhere(Schema.VirtualMachine.VirtualMachineSystemId.Name, Comparison.In, stringifiedVmIds);

            string query = queryBuilder.BuildQuery("SetVirtualMachinePrimaryDefaultLocationForAutoConfig");

            using (IDbCommand command = this.Context.CreateCommand())
            {
                command.CommandText = query;
                return command.ExecuteNonQuery() > 0;
            }
        }

        /// <summary>
        /// Raw SQL, not built through the query builder. It touches only machines whose own host
        /// carries a license with Type = 1. It sets their LicenseKeyFk to the value the scalar
        /// subquery returns, and returns the number of rows the database reports as changed.
        /// </summary>
        public int FixVirtualMachineLicenseKey()
        {
            using (IDbCommand command = this.Context.CreateCommand())
            {
                command.CommandText = "UPDATE VirtualMachine " +
                                      "SET LicenseKeyFk = " +
                                      "(SELECT Host.LicenseKeyFk FROM Host JOIN License ON Host.LicenseKeyFk = License.LicenseId WHERE License.Type = 1) " +
                                      "WHERE EXISTS ( " +
                                      "SELECT 1 " +
                                      "FROM Host JOIN License ON Host.LicenseKeyFk = License.LicenseId " +
                                      "WHERE License.Type = 1 AND Host.HostId = VirtualMachine.HostFk" +
                                      ");";
                return command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Per host, returns a tuple of (CDP count, replication count, GFS count). The CDP and
        /// replication values are sums of their enabled flags, and GFS counts the settings whose
        /// policy equals GfsArchivalPolicy.ArchiveOldBackups.
        /// </summary>
        public Dictionary<string, (int, int, int)> GetHostsVmMetricsDetails()
        {
            // The builder is taken before the column list because BuildAggregation is called on it
            // while the list is built.
            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            Dictionary<string, (int, int, int)> hostetsVmsCdpReplicationGfs = new Dictionary<string, (int, int, int)>();
            // The first column is the grouping key. Each of the three SUM expressions is read back
            // under a column name in the loop below.
            string[] columns =
            {
                Schema.VirtualMachine.HostFk.Name,
                queryBuilder.BuildAggregation(Schema.VirtualMachineBackupSetting.CdpEnabled.Name, AggregationType.Sum),
                queryBuilder.BuildAggregation(Schema.VirtualMachineBackupSetting.ReplicationEnabled.Name, AggregationType.Sum),
                queryBuilder.BuildAggregation($"CASE {Schema.VirtualMachineBackupSetting.GfsArchivalPolicy.Name} WHEN {(int)Lannoto.Vmb.SharedContracts.Data.Cdp.GfsArchivalPolicy.ArchiveOldBackups} THEN 1 ELSE 0 END", AggregationType.Sum, Schema.VirtualMachineBackupSetting.GfsArchivalPolicy.Name)
            };

            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectColumns(columns);
            queryBuilder.SelectFromTable(Schema.VirtualMachineBackupSetting.TableName);

            // The inner join limits the result to settings that belong to an existing machine. A
            // host with no such settings is absent from the dictionary rather than listed with
            // zeros.
            queryBuilder.AddJoin(JoinType.InnerJoin, Schema.VirtualMachine.TableName, Schema.VirtualMachine.VirtualMachineDbId.Name, Comparison.Equals, Schema.VirtualMachineBackupSetting.TableName, Schema.VirtualMachineBackupSetting.VmDatabaseId.Name);
            // Grouping by host gives one row per host, which keeps the Add call below from meeting
            // a duplicate key.
            queryBuilder.GroupBy(new GroupByClause(Schema.VirtualMachine.HostFk.Name));


            string query = queryBuilder.BuildQuery("GetHostsVmMetricsDetails");

            using (IDbCommand command = this.Context.CreateCommand())
            {
                command.CommandText = query;

                using (IDataReader dataReader = command.ExecuteReader())
                {
                    while (dataReader.Read())
                    {
                        string hostId = database.ParseDataRowMember<string>(dataReader[Schema.VirtualMachine.HostFk.Name], false);
                        // SUM over only NULL values yields NULL in SQL, so CDP and replication are
                        // read as nullable and default to 0. For example, CDP flags 1, NULL, 1 sum
                        // to 2, and all NULL gives 0.
                        int cdpCount = database.ParseDataRowMember<int?>(dataReader[Schema.VirtualMachineBackupSetting.CdpEnabled.Name], false) ?? 0;
                        int replicationCount = database.ParseDataRowMember<int?>(dataReader[Schema.VirtualMachineBackupSetting.ReplicationEnabled.Name], false) ?? 0;
                        // Read as a non-nullable int, which works because the CASE expression
                        // never yields NULL for a row.
                        int gfsCount = database.ParseDataRowMember<int>(dataReader[Schema.VirtualMachineBackupSetting.GfsArchivalPolicy.Name], false);
                        hostetsVmsCdpReplicationGfs.Add(hostId, (cdpCount, replicationCount, gfsCount));
                    }
                }
            }

            return hostetsVmsCdpReplicationGfs;
        }

        /// <summary>
        /// Counts, per host, the machines that have a primary pool. Hosts whose machines are all
        /// unassigned still appear, with 0. For example, a host with five machines, three of them
        /// assigned, maps to 3.
        /// </summary>
        public Dictionary<string, int> GetConfiguratedVmsCount()
        {
            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            Dictionary<string, int> hostetsConfiguratedVmsCount = new Dictionary<string, int>();
            string[] columns =
            {
                Schema.VirtualMachine.HostFk.Name,
                queryBuilder.BuildAggregation("CASE WHEN " + Schema.VirtualMachine.PrimaryBackupLocationPoolFk.Name + " IS NOT NULL THEN 1 ELSE 0 END", AggregationType.Sum, "Configured")

            };

            queryBuilder.SelectColumns(columns);
            queryBuilder.SelectFromTable(Schema.VirtualMachine.TableName);
            queryBuilder.GroupBy(new GroupByClause(Schema.VirtualMachine.HostFk.Name));

            string query = queryBuilder.BuildQuery("GetConfiguratedVmsCount");

            using (IDbCommand command = this.Context.CreateCommand())
            {
                command.CommandText = query;

                using (IDataReader dataReader = command.ExecuteReader())
                {
                    while (dataReader.Read())
                    {
                        string hostId = database.ParseDataRowMember<string>(dataReader[Schema.VirtualMachine.HostFk.Name], false);
                        int configuratedCount = database.ParseDataRowMember<int>(dataReader["Configured"], false);
                        hostetsConfiguratedVmsCount.Add(hostId, configuratedCount);
                    }
                }
            }

            return hostetsConfiguratedVmsCount;
        }

        /// <summary>
        /// Counts how many rows refer to the pool. For the primary pool these are machines whose
        /// primary pool matches. Otherwise they are rows in the offsite pool table, so a machine
        /// linked to the pool through several rows is counted once per row.
        /// </summary>
        public int GetVmsByBackupLocationPoolCount(string backupLocationPoolId, bool isPrimary)
        {
            IQueryBuilder queryBuilder = database.GetQueryBuilder();

            queryBuilder.SelectCount();

            // The flag picks both the table and the filter column, since primary pools are stored
            // on the machine row and secondary pools in a separate link table.
            if (isPrimary)
            {
                queryBuilder.SelectFromTable(Schema.VirtualMachine.TableName);
                queryBuilder.AddWhere(Schema.VirtualMachine.PrimaryBackupLocationPoolFk.Name, Comparison.Equals, backupLocationPoolId);
            }
            else
            {
                queryBuilder.SelectFromTable(Schema.VirtualMachineOffsiteLocationPool.TableName);
                queryBuilder.AddWhere(Schema.VirtualMachineOffsiteLocationPool.BackupLocationPoolFk, Comparison.Equals, backupLocationPoolId);
            }

            using (IDbCommand command = this.Context.CreateCommand())
            {
                command.CommandText = queryBuilder.BuildQuery("GetVmsByBackupLocationPoolCount");
                // An unknown pool id matches no rows and returns 0, not an error.
                return Convert.ToInt32(command.ExecuteScalar());
            }
        }
    }
}
