/*
 * Creates virtual machine rows and reads them back, working against the shared query builder
 * (`database`) and the command factory (`Context`). Creating a machine inserts its row and then
 * its default backup settings, in that order. The licensing path decides whether deduplication is
 * on and which values go to `InsertBackupSettings`. Batch overloads repeat the single path per
 * machine or reuse one host license for the whole batch. The read queries find machines that share
 * a system id, fetch machines by host and system ids, and load a host's machines either in basic
 * form or with joined backup settings and pools.
 */
using System;
using Lannoto.Contracts.Data.Config.DatabaseMappings;
using Lannoto.Contracts.Data.Database.Clauses;
using Lannoto.Contracts.Data.Database.Enums;
using Lannoto.Contracts.Interfaces.Config.Repositories;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Mappers.BackupData;
using Lannoto.Providers.Config.Helpers;
using Lannoto.Vmb.SharedContracts.Data.Config;
using VirtualMachine = Lannoto.Vmb.SharedContracts.Data.Config.VirtualMachine;
using TemplateAppliedStatus = Lannoto.Vmb.SharedContracts.Data.Config.TemplateAppliedStatus;
using Lannoto.Vmb.SharedContracts.Data.Licensing;
using System.Collections.Generic;
using System.Linq;
using WelleRix.Contracts.Dto.Enums.Common;

namespace Lannoto.Providers.Config.Repositories {
	public partial class VirtualMachines : Repository<VirtualMachineBase>, IVirtualMachines, IVirtualMachinesRead {
		/// <summary>
		/// Rejects a machine whose system id already exists on the same host, inserts it, then
		/// writes default backup settings. Returns its id paired with a host/system-id key.
		/// `licenseKeysCache` is read and written, so callers can share it across calls to avoid
		/// repeated license lookups.
		/// </summary>
		public KeyValuePair<string, HostVmIdentifier> Create(VirtualMachineDei virtualMachine,
			Dictionary<string, LicenseDetails> licenseKeysCache, bool skipVssOverride = false,
			bool checkLicensingRequirements = true, bool setDedupDefaultDisableOverride = false) {
			// Check if VM exists already. In such cases, throw an error.
			var queryVm = database.GetQueryBuilder();
			queryVm.QueryType = QueryType.Select;
			queryVm.SelectFromTable(Schema.VirtualMachine.TableName);
			// The two conditions are joined with And.
			queryVm.AddWhere(Schema.VirtualMachine.VirtualMachineSystemId.Name, Comparison.Equals, virtualMachine.VirtualMachineSystemId, ComparisonMode.SqliteDefault,
				LogicOperator.And);
			queryVm.AddWhere(Schema.VirtualMachine.HostFk.Name, Comparison.Equals, virtualMachine.HostId, ComparisonMode.SqliteDefault,
				LogicOperator.And);
			var vmSql = queryVm.BuildQuery("Create");

			using (var cmd = Context.CreateCommand()) {
				cmd.CommandText = vmSql;
				using (var reader = cmd.ExecuteReader()) {
					// Any returned row means the host already has this system id, so the method
					// throws before anything is inserted.
					while (reader.Read()) {
						throw new Exception("ALTERR_CONFIGREPOS_178");
					}
				}
			}

			// Create property if it does not exist yet
			if (string.IsNullOrEmpty(virtualMachine.VirtualMachineId)) {
				// The generated id is written back onto the caller's object. It is later used as
				// the key for the backup settings and as the returned key.
				virtualMachine.VirtualMachineId = Guid.NewGuid().ToString();
			}

			var query = database.GetQueryBuilder();
			query.QueryType = QueryType.Insert;
			query.SelectFromTable(Schema.VirtualMachine.TableName);
			query.Inserts = MapVirtualMachineValues(virtualMachine);
			var sql = query.BuildQuery("Create");

			bool result;
			using (var cmd = Context.CreateCommand()) {
				cmd.CommandText = sql;
				// Success means the insert reported at least one affected row; otherwise the
				// method falls through to the exception at the end.
				result = cmd.ExecuteNonQuery() > 0;
			}

			if (result) {
				var vm = new HostVmIdentifier {
					HostId = virtualMachine.HostId,
					VirtualMachineSystemId = virtualMachine.VirtualMachineSystemId
				};

				var enableDeduplication = false;
				// With licensing checks off, deduplication is on unless
				// `setDedupDefaultDisableOverride` is set, and `enableDeduplication` stays false.
				var dedupEnabled = !setDedupDefaultDisableOverride;
				if (checkLicensingRequirements) {
					var licenses = RepositoryProvider.GetRepository<ILicenses>();
					LicenseDetails license;
					// A blank license id falls back to the host's license. A known id is served
					// from the cache, and an unknown id is fetched and cached. Every fetched
					// license is cached under its own `LicenseId`.
					if (string.IsNullOrWhiteSpace(virtualMachine.LicenseId)) {
						license = licenses.GetByHostId(virtualMachine.HostId);
						licenseKeysCache[license.LicenseId] = license;
					} else if (!licenseKeysCache.ContainsKey(virtualMachine.LicenseId)) {
						license = licenses.Get(virtualMachine.LicenseId, false);
						licenseKeysCache[license.LicenseId] = license;
					} else {
						license = licenseKeysCache[virtualMachine.LicenseId];
					}
					// A missing license or one that disallows deduplication turns deduplication
					// off, whatever the override said.
					if (license == null || !license.AllowDeduplication) {
						dedupEnabled = false;
					}

					// `&&` binds tighter than `||`, so this is true for no license, a freeware
					// license with an expiry date already past, or any trial license. For example,
					// a freeware license with no expiry date leaves it false.
					if (license == null 
						|| (license.Edition == LicenseKeyEdition.Freeware 
							&& license.ExpiryDate.HasValue
							&& license.ExpiryDate < DateTime.UtcNow
							|| license.Edition == LicenseKeyEdition.Trial)) {
						enableDeduplication = true;
					}
				}

				// This fresh settings object only supplies the default CDP and GFS values copied
				// into the inserted settings.
				var backupSettings = new VirtualMachineBackupSettings();
				var backupSettingsToInsert = new VirtualMachineBackupSettingsDei {
					ReverseDeltaResetCount = 30,
					UseCompression = true,
					CbtEnabled = true,
					AutoEnableCbt = true,
					BackupVersionFormat = BackupVersionFormatMapper.LatestBackupVersionFormat,
					DedupEnabled = dedupEnabled,
					CmcConfigurationTemplateVersionGuid = null,
					CdpFrequency = backupSettings.CdpFrequency,
					CdpAppConsistency = backupSettings.CdpAppConsistency,
					GfsArchivalPolicy = backupSettings.GfsArchivalPolicy,
					GfsArchiveWeekly = backupSettings.GfsArchiveWeekly,
					GfsArchiveMonthly = backupSettings.GfsArchiveMonthly,
					GfsArchiveYearly = backupSettings.GfsArchiveYearly,
					SkipVss = true,
					CmcConfigurationTemplateStatus = TemplateAppliedStatus.Unknown
				};

				if (skipVssOverride) {
					// Default behavior - skip VSS for newly created virtual machines
					backupSettingsToInsert.SkipVss = true;
				}

				// Both trailing arguments are 0 when the license check set `enableDeduplication`,
				// otherwise 14. For example, a trial license gives 0 and 0, and a valid paid
				// license gives 14 and 14.
				InsertBackupSettings(virtualMachine.VirtualMachineId, backupSettingsToInsert,
					enableDeduplication ? 0 : 14,
					enableDeduplication ? 0 : 14);

				return new KeyValuePair<string, HostVmIdentifier>(virtualMachine.VirtualMachineId, vm);
			}

			// Reached only when the insert affected no rows.
			throw new Exception("ALTERR_CONFIGREPOS_078");
		}

		/// <summary>
		/// Inserts a batch of machines for one host license and returns discovery identifiers for
		/// them. The license is looked up once and its deduplication rules apply to every machine
		/// in the batch.
		/// </summary>
		public IEnumerable<IVirtualMachineDiscoveryIdentifier> Create(IEnumerable<VirtualMachineDei> virtualMachines, string hostCurrentLicenseKey,
			bool skipVssOverride = false, bool checkLicensingRequirements = true, bool setDedupDefaultDisableOverride = false,
			string defaultPrimaryPoolId = null) {
			var enableDeduplication = false;
			var dedupEnabled = !setDedupDefaultDisableOverride;
			if (checkLicensingRequirements) {
				// The license comes from `hostCurrentLicenseKey` only; any per-machine `LicenseId`
				// is ignored for the deduplication decision.
				var hostLicense = RepositoryProvider.GetRepository<ILicenses>().Get(hostCurrentLicenseKey, false);
				if (hostLicense == null || !hostLicense.AllowDeduplication) {
					dedupEnabled = false;

				}

				// Same rule as the single overload: a missing, expired freeware or trial license
				// sets the trailing settings arguments to 0.
				if (hostLicense == null 
				    || (hostLicense.Edition == LicenseKeyEdition.Freeware 
				        && hostLicense.ExpiryDate.HasValue
				        && hostLicense.ExpiryDate < DateTime.UtcNow
				        || hostLicense.Edition == LicenseKeyEdition.Trial)) {
					enableDeduplication = true;
				}
			}

			var discoveryIdentifiers = new List<VirtualMachineDiscoveryIdentifier>();

			// Machines are processed one at a time, so an exception part way through leaves the
			// earlier rows and settings in place.
			foreach (var virtualMachine in virtualMachines) {
				// Create property if it does not exist yet
				if (string.IsNullOrEmpty(virtualMachine.VirtualMachineId)) {
					virtualMachine.VirtualMachineId = Guid.NewGuid().ToString();
				}

				var query = database.GetQueryBuilder();
				query.QueryType = QueryType.Insert;
				query.SelectFromTable(Schema.VirtualMachine.TableName);
				query.Inserts = MapVirtualMachineValues(virtualMachine);
				// When a default pool id is given, every machine is stored with that primary pool
				// and flagged as using the default location.
				if (!string.IsNullOrWhiteSpace(defaultPrimaryPoolId)) {
					query.Inserts.Add(Schema.VirtualMachine.PrimaryBackupLocationPoolFk.Name, defaultPrimaryPoolId);
					query.Inserts.Add(Schema.VirtualMachine.PrimaryLocationIsDefault.Name, true);
				}
				var sql = query.BuildQuery("Create");

				using (var cmd = Context.CreateCommand()) {
					cmd.CommandText = sql;
					// Unlike the single overload, there is no existence check beforehand and the
					// affected-row count is not inspected.
					cmd.ExecuteNonQuery();
				}

				var vm = new HostVmIdentifier();
				vm.HostId = virtualMachine.HostId;
				vm.VirtualMachineSystemId = virtualMachine.VirtualMachineSystemId;

				var backupSettings = new VirtualMachineBackupSettings();
				var backupSettingsToInsert = new VirtualMachineBackupSettingsDei {
					ReverseDeltaResetCount = 30,
					UseCompression = true,
					CbtEnabled = true,
					AutoEnableCbt = true,
					BackupVersionFormat = BackupVersionFormatMapper.LatestBackupVersionFormat,
					DedupEnabled = dedupEnabled,
					CmcConfigurationTemplateVersionGuid = null,
					CdpFrequency = backupSettings.CdpFrequency,
					CdpAppConsistency = backupSettings.CdpAppConsistency,
					GfsArchivalPolicy = backupSettings.GfsArchivalPolicy,
					GfsArchiveWeekly = backupSettings.GfsArchiveWeekly,
					GfsArchiveMonthly = backupSettings.GfsArchiveMonthly,
					GfsArchiveYearly = backupSettings.GfsArchiveYearly,
					SkipVss = true,
					CmcConfigurationTemplateStatus = TemplateAppliedStatus.Unknown
				};

				if (skipVssOverride) {
					// Default behavior - skip VSS for newly created virtual machines
					backupSettingsToInsert.SkipVss = true;
				}

				// Settings are written only after the machine row, keyed by the id assigned above.
				InsertBackupSettings(virtualMachine.VirtualMachineId, backupSettingsToInsert,
					enableDeduplication ? 0 : 14,
					enableDeduplication ? 0 : 14);

				// The identifier copies the machine's own `LicenseId`, which may be blank even
				// though the host license decided the deduplication settings.
				discoveryIdentifiers.Add(
					new VirtualMachineDiscoveryIdentifier {
						HostId = virtualMachine.HostId,
						ID = virtualMachine.VirtualMachineId,
						LicenseId = virtualMachine.LicenseId,
						VirtualMachineName = virtualMachine.VirtualMachineName,
						VirtualMachineSystemId = virtualMachine.VirtualMachineSystemId,
						VirtualMachineType = virtualMachine.VirtualMachineType
					});
			}

			// The list is fully built before returning, so all inserts have already run.
			return discoveryIdentifiers;
		}

		/// <summary>
		/// Runs the single-machine `Create` for each machine, sharing one license cache across the
		/// batch.
		/// </summary>
		public IEnumerable<KeyValuePair<string, HostVmIdentifier>> Create(
			IEnumerable<VirtualMachineDei> virtualMachines,
			Dictionary<string, LicenseDetails> licenseKeysCache,
			bool skipVssOverride = false,
			bool checkLicensingRequirements = true,
			bool setdedupDefaultDisableOverride = false) {
			// `ToList` forces every creation to run now; without it, nothing would be inserted
			// until the caller enumerated the result. The first duplicate or failed insert throws
			// and stops the remaining machines.
			return virtualMachines.Select(
					virtualMachine =>
						
						Create(
							virtualMachine,
							licenseKeysCache,
							skipVssOverride
							,checkLicensingRequirements
							,setdedupDefaultDisableOverride))
				.ToList();
		}

		/// <summary>
		/// Finds system ids used by more than one row, across all hosts, then loads every row
		/// carrying those ids.
		/// </summary>
		public List<VirtualMachine> GetDuplicateVirtualMachines() {
			//find virtualMachines with same VirtualMachineSystemId
			var systemIds = new List<string>();
			var query = database.GetQueryBuilder();
			query.QueryType = QueryType.Select;
			query.SelectFromTable(Schema.VirtualMachine.TableName);
			query.SelectColumns(Schema.VirtualMachine.VirtualMachineSystemId.Name);
			query.GroupBy(new GroupByClause(Schema.VirtualMachine.VirtualMachineSystemId.Name, ComparisonMode.SqliteDefault));
			// Example: rows with system ids a, a and b group to counts 2 and 1, so only "a" is
			// kept.
			query.AddHaving("Count(VirtualMachineSystemId)", Comparison.GreaterThan, 1, ComparisonMode.SqliteDefault,
				LogicOperator.And);
			using (var cmd = Context.CreateCommand()) {
				cmd.CommandText = query.BuildQuery("GetDuplicateVirtualMachines");
				using (var reader = cmd.ExecuteReader()) {
					while (reader.Read()) {
						// Because we are using VirtualMachineSystemId in the second query as well (with encoding), there is no need
						// to encode this result as well
						systemIds.Add(database.ParseDataRowMember<string>(reader[Schema.VirtualMachine.VirtualMachineSystemId.Name], false));
					}
				}
			}

			// Skips the second query when there are no duplicates, returning an empty list.
			if (systemIds.Count > 0)
				return GetVirtualMachinesBySystemIds(systemIds);

			return new List<VirtualMachine>();
		}

		/// <summary>
		/// Loads full rows whose system id is in the list, joined to their host. Machines whose
		/// host row is missing are excluded by the inner join.
		/// </summary>
		private List<VirtualMachine> GetVirtualMachinesBySystemIds(List<string> systemIds) {
			var virtualMachines = new List<VirtualMachine>();
			var query = database.GetQueryBuilder();
			query.QueryType = QueryType.Select;
			query.SelectAllColumns();
			query.SelectFromTable(Schema.VirtualMachine.TableName);
			query.AddJoin(JoinType.InnerJoin, Schema.Host.TableName, Schema.Host.HostId.Name, Comparison.Equals, Schema.VirtualMachine.TableName, Schema.VirtualMachine.HostFk.Name,
				ComparisonMode.SqliteDefault);
			// Each id is wrapped in single quotes with embedded quotes doubled, so ab'c becomes
			// 'ab''c'. The pieces are comma-joined into the IN list.
			query.AddWhere(Schema.VirtualMachine.VirtualMachineSystemId.Name, Comparison.In,
				string.Join(",", systemIds.Select(s => $"'{s?.Replace("'", "''")}'").ToArray()
				
				), ComparisonMode.SqliteDefault);
			var sql = query.BuildQuery("GetVirtualMachinesBySystemIds");
			
			using (var cmd = Context.CreateCommand()) {
				cmd.CommandText = sql;
				using (var reader = cmd.ExecuteReader()) {
					while (reader.Read()) {
						var vm = new VirtualMachine();
						Map(reader, vm);
						virtualMachines.Add(vm);
					}
				}
			}

			return virtualMachines;
		}

		/// <summary>
		/// Same lookup as `GetVirtualMachinesBySystemIds`, but further limited to one host with an
		/// And condition.
		/// </summary>
		public List<VirtualMachine> GetVirtualMachinesByHostIdAndSystemIds(string hostId, List<string> systemIds) {
			var virtualMachines = new List<VirtualMachine>();
			var query = database.GetQueryBuilder();
			query.QueryType = QueryType.Select;
			query.SelectAllColumns();
			query.SelectFromTable(Schema.VirtualMachine.TableName);
			query.AddJoin(JoinType.InnerJoin, Schema.Host.TableName, Schema.Host.HostId.Name, Comparison.Equals, Schema.VirtualMachine.TableName, Schema.VirtualMachine.HostFk.Name,
				ComparisonMode.SqliteDefault);
			query.AddWhere(Schema.VirtualMachine.VirtualMachineSystemId.Name, Comparison.In, 
				string.Join(",", systemIds.Select(s => $"'{s?.Replace("'", "''")}'").ToArray()), ComparisonMode.SqliteDefault);
			query.AddWhere(Schema.VirtualMachine.HostFk.Name, Comparison.Equals, hostId, ComparisonMode.SqliteDefault, LogicOperator.And);

			var sql = query.BuildQuery("GetVirtualMachinesByHostIdAndSystemIds");

			using (var cmd = Context.CreateCommand()) {
				cmd.CommandText = sql;
				using (var reader = cmd.ExecuteReader()) {
					while (reader.Read()) {
						var vm = new VirtualMachine();
						Map(reader, vm);
						virtualMachines.Add(vm);
					}
				}
			}

			return virtualMachines;
		}

		/// <summary>
		/// Reads a host's machines without joins and maps only the basic columns. Machines on
		/// removed hosts are not filtered out here.
		/// </summary>
		public IEnumerable<VirtualMachine> GetBasicDetailsOnlyByHostId(string hostId) {
			var virtualMachines = new List<VirtualMachine>();
			var query = database.GetQueryBuilder();
			query.QueryType = QueryType.Select;
			query.SelectAllColumns();
			query.SelectFromTable(Schema.VirtualMachine.TableName);
			query.AddWhere(Schema.VirtualMachine.HostFk.Name, Comparison.Equals, hostId, ComparisonMode.SqliteDefault, LogicOperator.And);
			var sql = query.BuildQuery("GetBasicDetailsOnlyByHostId");

			using (var cmd = Context.CreateCommand()) {
				cmd.CommandText = sql;
				using (var reader = cmd.ExecuteReader()) {
					while (reader.Read()) {
						var vm = new VirtualMachine();
						MapBasicDetailsOnly(reader, vm);
						virtualMachines.Add(vm);
					}
				}
			}

			return virtualMachines;
		}

		/// <summary>
		/// Loads a host's machines with their backup settings and pool data, sorted by machine
		/// name. By default, hosts flagged as removed are excluded.
		/// </summary>
		public IEnumerable<VirtualMachine> GetByHostId(string hostId, bool includeRemovedHosts = false) {
			var virtualMachines = new List<VirtualMachine>();
			var query = database.GetQueryBuilder();
			query.QueryType = QueryType.Select;
			query.SelectAllColumns();
			query.SelectFromTable(Schema.VirtualMachine.TableName);
			// A left join keeps machines that have no backup settings row yet.
			query.AddJoin(JoinType.LeftJoin, Schema.VirtualMachineBackupSetting.TableName, Schema.VirtualMachineBackupSetting.VmDatabaseId.Name,
				Comparison.Equals, Schema.VirtualMachine.TableName,
				Schema.VirtualMachine.VirtualMachineDbId.Name, ComparisonMode.SqliteDefault);
			query.AddJoin(JoinType.InnerJoin, Schema.Host.TableName, Schema.Host.HostId.Name, Comparison.Equals, Schema.VirtualMachine.TableName, Schema.VirtualMachine.HostFk.Name,
				ComparisonMode.SqliteDefault);
			query.AddJoin(new JoinClause(Schema.VirtualMachineOffsiteLocationPool.PoolGrouped));
			query.AddWhere(Schema.VirtualMachine.HostFk.Name, Comparison.Equals, hostId, ComparisonMode.SqliteDefault, LogicOperator.And);
			// The filter is Removed equal to null or Removed not equal to 1. The explicit null
			// branch is needed because in SQL a null compared with 1 is not true, so hosts with no
			// Removed value would otherwise be dropped.
			if (!includeRemovedHosts) {
				var whereClause = new WhereClause(Schema.Host.Removed.Name, Comparison.Equals, null, ComparisonMode.SqliteDefault,
					LogicOperator.And, false);
				whereClause.AddClause(LogicOperator.Or, Schema.Host.Removed.Name, Comparison.NotEquals, 1, ComparisonMode.SqliteDefault);
				query.AddWhere(whereClause);
			}

			query.AddOrderBy(Schema.VirtualMachine.VirtualMachineName.Name);
			var sql = query.BuildQuery("GetByHostId");
			using (var cmd = Context.CreateCommand()) {
				cmd.CommandText = sql;
				using (var reader = cmd.ExecuteReader()) {
					while (reader.Read()) {
						var vm = new VirtualMachine();
						Map(reader, vm);

						// Each row is mapped by the base mapper and then by four further mappers
						// that read the joined columns into the same machine object.
						MapSecondaryBackupLocations(reader, vm);
						MapEncryptionKeyOverride(reader, vm);
						MapBackupSetting(reader, vm);
						MapBackupLocationPools(reader, vm);
						virtualMachines.Add(vm);
					}
				}
			}

			return virtualMachines;
		}
	}
}
