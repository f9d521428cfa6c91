/*
 * Looks up one virtual machine, or one fact about it, by building a SELECT with the database's
 * query builder, running it through a command from Context and reading the rows with the shared
 * Map helpers. Most lookups inner-join the VM table to the Host table. Unless told otherwise, they
 * keep only hosts whose Removed flag is null or not 1. Lookups that return a full VM also
 * left-join the backup-setting table so that MapBackupSetting has its columns. Cluster-based
 * lookups limit the search to one cluster, either through a host-id list from the hosts repository
 * or through the host's cluster column.
 */
using System;
using Lannoto.Contracts.Data.Database.Clauses;
using Lannoto.Contracts.Data.Database.Enums;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Config.Repositories;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Providers.Config.Helpers;
using Lannoto.Vmb.SharedContracts.Data.Config;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Lannoto.Providers.Config.Repositories
{
	public partial class VirtualMachines : Repository<VirtualMachineBase>, IVirtualMachines, IVirtualMachinesRead
	{
		/// <summary>
		/// Returns a VM built from the first matching row, or null when no row matches. Because of
		/// the inner join on Host, a VM whose HostFk has no host row also gives null.
		/// </summary>
		public VirtualMachineBase GetVirtualMachine(string virtualMachineDbId, bool includeRemovedHosts = false, bool getSecondaryPoolIds = false)
		{
			var qb = database.GetQueryBuilder();
			qb.QueryType = QueryType.Select;
			qb.SelectAllColumns();
			qb.SelectFromTable(Schema.VirtualMachine.TableName);

			// A left join keeps the VM row even when it has no backup-setting row; the
			// backup-setting columns then come back empty for MapBackupSetting.
			qb.AddJoin(JoinType.LeftJoin,
				Schema.VirtualMachineBackupSetting.TableName,
				Schema.VirtualMachineBackupSetting.VmDatabaseId.Name,
				Comparison.Equals,
				Schema.VirtualMachine.TableName,
				Schema.VirtualMachine.VirtualMachineDbId.Name,
				ComparisonMode.SqliteDefault);

			// The inner join drops VMs with no matching host row and supplies the host's Removed
			// column that the filter below tests.
			qb.AddJoin(JoinType.InnerJoin,
				Schema.Host.TableName,
				Schema.Host.HostId.Name,
				Comparison.Equals,
				Schema.VirtualMachine.TableName,
				Schema.VirtualMachine.HostFk.Name,
				ComparisonMode.SqliteDefault);

			// Ordering only matters if the id matches more than one row, because only the first
			// row is read.
			qb.AddOrderBy(Schema.VirtualMachine.VirtualMachineName.Name);
			qb.AddWhere(Schema.VirtualMachine.VirtualMachineDbId.Name, Comparison.Equals, virtualMachineDbId, ComparisonMode.SqliteDefault);

			List<string> secondaryBaseLocationIds = null;
			if (getSecondaryPoolIds)
			{
				// The pool ids are fetched before the query runs, so this lookup happens even when
				// no VM row is later found; the list is then dropped.
				secondaryBaseLocationIds = RepositoryProvider.GetRepository<IVirtualMachineOffsiteLocationPools>().GetPoolIdsByVirtualMachineId(virtualMachineDbId);
			}

			if (!includeRemovedHosts)
			{
				// Removed equals null is joined by Or to Removed not equal to 1, so a host passes
				// when the flag is null or any value but 1. In SQL, null compared with not-equals
				// is unknown, so the second test alone would drop hosts whose flag is null.
				var wc = new WhereClause(Schema.Host.Removed.Name, Comparison.Equals, null, ComparisonMode.SqliteDefault, LogicOperator.And);
				wc.AddClause(LogicOperator.Or, Schema.Host.Removed.Name, Comparison.NotEquals, 1, ComparisonMode.SqliteDefault);
				qb.AddWhere(wc);
			}

			var sqlQuery = qb.BuildQuery("GetVirtualMachine");

			using (IDbCommand command = Context.CreateCommand())
			{
				command.CommandText = sqlQuery;
				using (IDataReader reader = command.ExecuteReader())
				{
					// The loop returns on its first pass, so it acts as a single-row read and
					// ignores any later rows.
					while (reader.Read())
					{
						var vm = new VirtualMachineBase();
						// Map fills the base columns first; the pool ids, encryption-key override
						// and backup setting are then layered onto the same object.
						Map(reader, vm);

						if (getSecondaryPoolIds)
						{
							vm.SecondaryBackupLocationsIds = secondaryBaseLocationIds;
						}

						MapEncryptionKeyOverride(reader, vm);
						MapBackupSetting(reader, vm);

						return vm;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Reads the VM table alone, with no Host join and no removed-host filter, so it returns an
		/// identifier even for a VM on a removed or missing host. The first row wins; with no row
		/// the method returns null.
		/// </summary>
		public IVirtualMachineDiscoveryIdentifier GetVMIdentifier(string virtualMachineDbId)
		{
			var qb = database.GetQueryBuilder();
			qb.QueryType = QueryType.Select;
			qb.SelectAllColumns();
			qb.SelectFromTable(Schema.VirtualMachine.TableName);

			qb.AddOrderBy(Schema.VirtualMachine.VirtualMachineName.Name);
			qb.AddWhere(Schema.VirtualMachine.VirtualMachineDbId.Name, Comparison.Equals, virtualMachineDbId, ComparisonMode.SqliteDefault);

			var sqlQuery = qb.BuildQuery("GetVMIdentifier");

			using (IDbCommand command = Context.CreateCommand())
			{
				command.CommandText = sqlQuery;

				using (IDataReader reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						// VirtualMachineType is parsed with Enum.Parse ignoring case, so a stored
						// value differing only in letter case still parses. A value that names no
						// member makes Enum.Parse throw instead of returning null.
						return new VirtualMachineDiscoveryIdentifier()
						{
							ID = database.ParseDataRowMember<string>(reader[Schema.VirtualMachine.VirtualMachineDbId.Name]),
							HostId = database.ParseDataRowMember<string>(reader[Schema.VirtualMachine.HostFk.Name]),
							LicenseId = database.ParseDataRowMember<string>(reader[Schema.VirtualMachine.LicenseKeyFk.Name]),
							VirtualMachineName = database.ParseDataRowMember<string>(reader[Schema.VirtualMachine.VirtualMachineName.Name]),
							VirtualMachineSystemId = database.ParseDataRowMember<string>(reader[Schema.VirtualMachine.VirtualMachineSystemId.Name]),
							VirtualMachineType = (VirtualMachineType)Enum.Parse(typeof(VirtualMachineType), database.ParseDataRowMember<string>(reader[Schema.VirtualMachine.VirtualMachineType.Name]), true)
						};
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Selects only the host's type column for the VM's host, always excluding removed hosts.
		/// The id is compared with Like rather than Equals.
		/// </summary>
		public HostType GetHostType(string virtualMachineDbId)
		{
			var qb = database.GetQueryBuilder();
			qb.QueryType = QueryType.Select;
			qb.SelectColumn(Schema.Host.HostType.Name);
			qb.SelectFromTable(Schema.VirtualMachine.TableName);
			qb.AddJoin(JoinType.InnerJoin,
				Schema.Host.TableName,
				Schema.Host.HostId.Name,
				Comparison.Equals,
				Schema.VirtualMachine.TableName,
				Schema.VirtualMachine.HostFk.Name,
				ComparisonMode.SqliteDefault);
			qb.AddWhere(Schema.VirtualMachine.VirtualMachineDbId.Name, Comparison.Like, virtualMachineDbId, ComparisonMode.SqliteDefault);
			var wc = new WhereClause(Schema.Host.Removed.Name, Comparison.Equals, null, ComparisonMode.SqliteDefault, LogicOperator.And);
			wc.AddClause(LogicOperator.Or, Schema.Host.Removed.Name, Comparison.NotEquals, 1, ComparisonMode.SqliteDefault);
			qb.AddWhere(wc);

			var sqlQuery = qb.BuildQuery("GetHostType");

			using (IDbCommand command = Context.CreateCommand())
			{
				command.CommandText = sqlQuery;
				using (IDataReader reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						// Enum.Parse is called with ignoreCase true, so stored text such as
						// "hyperv" maps to HostType.HyperV.
						return (HostType)Enum.Parse(typeof(HostType), database.ParseDataRowMember<string>(reader[Schema.Host.HostType.Name]), true);
					}
				}
			}

			// With no matching row (unknown VM, or only a removed host) the method returns HyperV
			// rather than failing. A caller therefore can't tell a missing VM from a HyperV host.
			return HostType.HyperV;
		}

		/// <summary>
		/// Same query as GetHostType but keyed on the VM system id, again through Like. There is no
		/// ordering, so if several non-removed rows match, the first row the database returns
		/// decides the type.
		/// </summary>
		public HostType GetHostTypeBySystemId(string VirtualMachineSystemId)
		{
			var qb = database.GetQueryBuilder();
			qb.QueryType = QueryType.Select;
			qb.SelectColumn(Schema.Host.HostType.Name);
			qb.SelectFromTable(Schema.VirtualMachine.TableName);
			qb.AddJoin(JoinType.InnerJoin,
				Schema.Host.TableName,
				Schema.Host.HostId.Name,
				Comparison.Equals,
				Schema.VirtualMachine.TableName,
				Schema.VirtualMachine.HostFk.Name,
				ComparisonMode.SqliteDefault);
			qb.AddWhere(Schema.VirtualMachine.VirtualMachineSystemId.Name, Comparison.Like, VirtualMachineSystemId, ComparisonMode.SqliteDefault);
			var wc = new WhereClause(Schema.Host.Removed.Name, Comparison.Equals, null, ComparisonMode.SqliteDefault, LogicOperator.And);
			wc.AddClause(LogicOperator.Or, Schema.Host.Removed.Name, Comparison.NotEquals, 1, ComparisonMode.SqliteDefault);
			qb.AddWhere(wc);

			var sqlQuery = qb.BuildQuery("GetHostTypeBySystemId");

			using (IDbCommand command = Context.CreateCommand())
			{
				command.CommandText = sqlQuery;
				using (IDataReader reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						return (HostType)Enum.Parse(typeof(HostType), database.ParseDataRowMember<string>(reader[Schema.Host.HostType.Name]), true);
					}
				}
			}

			return HostType.HyperV;
		}
		/// <summary>
		/// Finds a VM by its system id within one cluster. The cluster is first turned into its
		/// host ids, and only VMs on those hosts are matched. Every matching row is mapped into the
		/// same object, so with several rows the fields of the last row read are what remain.
		/// </summary>
		public VirtualMachine GetByClusterVmIdentifier(ClusterVmIdentifier clusterVmIdentifier, bool includeRemovedHosts = false)
		{
			VirtualMachine retVal = new VirtualMachine();
			// The host ids are fetched through the hosts repository before the query is built,
			// because the IN filter below needs them as a literal list.
			IEnumerable<string> hostIds = RepositoryProvider.GetRepository<IHosts>().GetHostIdsByClusterId(clusterVmIdentifier.ClusterId, false);
			var qb = database.GetQueryBuilder();
			qb.QueryType = QueryType.Select;
			qb.SelectAllColumns();
			qb.SelectFromTable(Schema.VirtualMachine.TableName);

			qb.AddJoin(JoinType.LeftJoin,
				Schema.VirtualMachineBackupSetting.TableName,
				Schema.VirtualMachineBackupSetting.VmDatabaseId.Name,
				Comparison.Equals,
				Schema.VirtualMachine.TableName,
				Schema.VirtualMachine.VirtualMachineDbId.Name,
				ComparisonMode.SqliteDefault);

			qb.AddJoin(JoinType.InnerJoin,
				Schema.Host.TableName,
				Schema.Host.HostId.Name,
				Comparison.Equals,
				Schema.VirtualMachine.TableName,
				Schema.VirtualMachine.HostFk.Name,
				ComparisonMode.SqliteDefault);

			qb.AddWhere(Schema.VirtualMachine.VirtualMachineSystemId.Name, Comparison.Equals, clusterVmIdentifier.VirtualMachineSystemId, ComparisonMode.SqliteDefault);
			// Each host id is wrapped in single quotes with inner quotes doubled, and the ids are
			// joined by commas. For example, ids a and b'c become 'a','b''c', and a null id
			// becomes ''.
			qb.AddWhere(Schema.VirtualMachine.HostFk.Name, Comparison.In, string.Join(",", hostIds.Select(s => "'" + (s ?? string.Empty).Replace("'", "''") + "'").ToArray()));

			if (!includeRemovedHosts)
			{
				var wc = new WhereClause(Schema.Host.Removed.Name, Comparison.Equals, null, ComparisonMode.SqliteDefault, LogicOperator.And);
				wc.AddClause(LogicOperator.Or, Schema.Host.Removed.Name, Comparison.NotEquals, 1, ComparisonMode.SqliteDefault);
				qb.AddWhere(wc);
			}

			var sqlQuery = qb.BuildQuery("GetByClusterVmIdentifier");

			using (IDbCommand command = Context.CreateCommand())
			{
				command.CommandText = sqlQuery;
				using (IDataReader reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						// This runs once per row with no ordering, so when several rows match, the
						// row order the database returns decides the final values. Unlike the base
						// variant, this one also maps backup location pools.
						this.Map(reader, retVal);
						MapEncryptionKeyOverride(reader, retVal);
						MapBackupSetting(reader, retVal);
						MapBackupLocationPools(reader, retVal);
					}
				}
			}
			// Don't lie to the data layer, if no VM was found, return NULL
			if (string.IsNullOrEmpty(retVal.ID))
			{
				// An empty ID after the loop counts as no match, so the caller gets null instead
				// of a blank object.
				retVal = null;
			}
			return retVal;
		}
		/// <summary>
		/// Same lookup as GetByClusterVmIdentifier but fills a VirtualMachineBase and skips the
		/// backup location pools.
		/// </summary>
		public VirtualMachineBase GetBaseByClusterVmIdentifier(ClusterVmIdentifier clusterVmIdentifier, bool includeRemovedHosts = false)
		{
			var retVal = new VirtualMachineBase();
			IEnumerable<string> hostIds = RepositoryProvider.GetRepository<IHosts>().GetHostIdsByClusterId(clusterVmIdentifier.ClusterId, false);
			var qb = database.GetQueryBuilder();
			qb.QueryType = QueryType.Select;
			qb.SelectAllColumns();
			qb.SelectFromTable(Schema.VirtualMachine.TableName);

			qb.AddJoin(JoinType.LeftJoin,
				Schema.VirtualMachineBackupSetting.TableName,
				Schema.VirtualMachineBackupSetting.VmDatabaseId.Name,
				Comparison.Equals,
				Schema.VirtualMachine.TableName,
				Schema.VirtualMachine.VirtualMachineDbId.Name,
				ComparisonMode.SqliteDefault);

			qb.AddJoin(JoinType.InnerJoin,
				Schema.Host.TableName,
				Schema.Host.HostId.Name,
				Comparison.Equals,
				Schema.VirtualMachine.TableName,
				Schema.VirtualMachine.HostFk.Name,
				ComparisonMode.SqliteDefault);

			qb.AddWhere(Schema.VirtualMachine.VirtualMachineSystemId.Name, Comparison.Equals, clusterVmIdentifier.VirtualMachineSystemId, ComparisonMode.SqliteDefault);
			qb.AddWhere(Schema.VirtualMachine.HostFk.Name, Comparison.In, string.Join(",", hostIds.Select(s => "'" + (s ?? string.Empty).Replace("'", "''") + "'").ToArray()));

			if (!includeRemovedHosts)
			{
				var wc = new WhereClause(Schema.Host.Removed.Name, Comparison.Equals, null, ComparisonMode.SqliteDefault, LogicOperator.And);
				wc.AddClause(LogicOperator.Or, Schema.Host.Removed.Name, Comparison.NotEquals, 1, ComparisonMode.SqliteDefault);
				qb.AddWhere(wc);
			}

			var sqlQuery = qb.BuildQuery("GetBaseByClusterVmIdentifier");

			using (IDbCommand command = Context.CreateCommand())
			{
				command.CommandText = sqlQuery;
				using (IDataReader reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						this.Map(reader, retVal);
						MapEncryptionKeyOverride(reader, retVal);
						MapBackupSetting(reader, retVal);
					}
				}
			}
			// Don't lie to the data layer, if no VM was found, return NULL
			if (string.IsNullOrEmpty(retVal.ID))
			{
				retVal = null;
			}
			return retVal;
		}

		/// <summary>
		/// Returns only the VM's database id for a system id within a cluster. The cluster is
		/// matched on the host's cluster column, not on a host-id list, and there is no
		/// backup-setting join. The first row wins, and with no row the method returns null.
		/// </summary>
		public string GetVMIdByClusterVmIdentifier(ClusterVmIdentifier clusterVmIdentifier, bool includeRemovedHosts = false)
		{
			var qb = database.GetQueryBuilder();
			qb.QueryType = QueryType.Select;
			qb.SelectAllColumns();
			qb.SelectFromTable(Schema.VirtualMachine.TableName);

			qb.AddJoin(
				JoinType.InnerJoin,
				Schema.Host.TableName,
				Schema.Host.HostId.Name,
				Comparison.Equals,
				Schema.VirtualMachine.TableName,
				Schema.VirtualMachine.HostFk.Name,
				ComparisonMode.SqliteDefault);

			qb.AddWhere(
				Schema.VirtualMachine.VirtualMachineSystemId.Name,
				Comparison.Equals,
				clusterVmIdentifier.VirtualMachineSystemId,
				ComparisonMode.SqliteDefault);
			// Filtering on the joined host's cluster column needs the inner join above; a VM with
			// no host row can never match.
			qb.AddWhere(
				Schema.Host.ClusterFk.Name,
				Comparison.Equals,
				clusterVmIdentifier.ClusterId,
				ComparisonMode.SqliteDefault);

			if (!includeRemovedHosts)
			{
				var wc = new WhereClause(
					Schema.Host.Removed.Name,
					Comparison.Equals,
					null,
					ComparisonMode.SqliteDefault,
					LogicOperator.And);
				wc.AddClause(
					LogicOperator.Or,
					Schema.Host.Removed.Name,
					Comparison.NotEquals,
					1,
					ComparisonMode.SqliteDefault);
				qb.AddWhere(wc);
			}

			var sqlQuery = qb.BuildQuery("GetVMIdByClusterVmIdentifier");

			using (IDbCommand command = Context.CreateCommand())
			{
				command.CommandText = sqlQuery;
				using (IDataReader reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						return database.ParseDataRowMember<string>(
							reader[Schema.VirtualMachine.VirtualMachineDbId.Name]);
					}
				}
			}

			return null;
		}
		/// <summary>
		/// Matches on system id and the host's cluster column but adds no removed-host filter, so
		/// VMs on removed hosts are returned. It also maps neither the encryption-key override nor
		/// the backup location pools.
		/// </summary>
		public VirtualMachine GetVmDetailsOnlyByClusterVmIdentifier(ClusterVmIdentifier clusterVmIdentifier)
		{
			var retVal = new VirtualMachine();
			var qb = database.GetQueryBuilder();
			qb.QueryType = QueryType.Select;
			qb.SelectAllColumns();
			qb.SelectFromTable(Schema.VirtualMachine.TableName);

			qb.AddJoin(JoinType.InnerJoin,
				Schema.Host.TableName,
				Schema.Host.HostId.Name,
				Comparison.Equals,
				Schema.VirtualMachine.TableName,
				Schema.VirtualMachine.HostFk.Name,
				ComparisonMode.SqliteDefault);

			qb.AddJoin(JoinType.LeftJoin,
				Schema.VirtualMachineBackupSetting.TableName,
				Schema.VirtualMachineBackupSetting.VmDatabaseId.Name,
				Comparison.Equals,
				Schema.VirtualMachine.TableName,
				Schema.VirtualMachine.VirtualMachineDbId.Name,
				ComparisonMode.SqliteDefault);

			qb.AddWhere(Schema.VirtualMachine.VirtualMachineSystemId.Name, Comparison.Equals, clusterVmIdentifier.VirtualMachineSystemId, ComparisonMode.SqliteDefault);
			qb.AddWhere(Schema.Host.ClusterFk.Name, Comparison.Equals, clusterVmIdentifier.ClusterId, ComparisonMode.SqliteDefault);

			var sqlQuery = qb.BuildQuery("GetVmDetailsOnlyByClusterVmIdentifier");

			using (IDbCommand command = Context.CreateCommand())
			{
				command.CommandText = sqlQuery;
				using (IDataReader reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						// As in the other cluster lookups, every matching row overwrites the same
						// object, so the last row read wins.
						this.Map(reader, retVal);
						MapBackupSetting(reader, retVal);
					}
				}
			}
			// Don't lie to the data layer, if no VM was found, return NULL
			if (string.IsNullOrEmpty(retVal.ID))
			{
				// No mapped row leaves ID empty, which is turned into a null result.
				retVal = null;
			}
			return retVal;
		}
	}
}
