/*
 * Reads sandbox restore settings from the configuration cache, where each setting is held by a
 * backup schedule record. Every lookup scans the cache's backup schedules and builds the result
 * with SandboxRestoreSettingsMapper, passing the schedule's setting together with the schedule
 * mapped by BackupScheduleMapper, so each returned setting carries its owning schedule. The
 * subscription methods then pair each setting with the VM database ids of that schedule, found
 * again in the cache by schedule id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Contracts.Interfaces.Config.Repositories;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Mappers.BackupSchedule;
using Lannoto.Contracts.Mappers.SandboxRestore;

namespace Lannoto.Providers.Config.Cache.Repositories
{
	public class SandboxRestoreSettingsRead : ISandboxRestoreSettingsRead
	{
		private readonly IConfigCacheDatabase configCacheDatabase;

		public SandboxRestoreSettingsRead(IConfigCacheDatabase configCacheDatabase)
		{
			if (configCacheDatabase == null) throw new ArgumentNullException(nameof(configCacheDatabase));
			this.configCacheDatabase = configCacheDatabase;
		}

		/// <summary>
		/// Skips schedules without a setting and matches the setting id ignoring case; returns null
		/// when nothing matches, and SingleOrDefault throws if two schedules hold settings with the
		/// same id.
		/// </summary>
		public Contracts.Data.Config.SandboxRestoreSetting Get(string sandboxRestoreId, bool includeRemovedHosts = false)
		{
			return configCacheDatabase.BackupSchedule
				.Where(w => w.SandboxRestoreSetting != null && w.SandboxRestoreSetting.SandboxRestoreSettingId.Equals(sandboxRestoreId, StringComparison.OrdinalIgnoreCase))
				.Select(s => SandboxRestoreSettingsMapper.ToSandboxRestoreSetting(s.SandboxRestoreSetting, BackupScheduleMapper.ToBackupSchedule(s)))
				.SingleOrDefault();
		}

		public IEnumerable<Contracts.Data.Config.SandboxRestoreSetting> Get(bool includeRemovedHosts = false)
		{
			// Does not filter out schedules without a setting, so the mapper is handed null for
			// those; the query is lazy and runs against the cache again on each enumeration.
			return configCacheDatabase.BackupSchedule.Select(s => SandboxRestoreSettingsMapper.ToSandboxRestoreSetting(s.SandboxRestoreSetting, BackupScheduleMapper.ToBackupSchedule(s)));
		}

		public Contracts.Data.Config.SandboxRestoreSetting GetByBackupScheduleId(string backupScheduleId, bool includeRemovedHosts = false)
		{
			return configCacheDatabase.BackupSchedule
				.Where(w => w.Id.Equals(backupScheduleId,StringComparison.OrdinalIgnoreCase))
				.Select(s => SandboxRestoreSettingsMapper.ToSandboxRestoreSetting(s.SandboxRestoreSetting, BackupScheduleMapper.ToBackupSchedule(s)))
				.SingleOrDefault();
		}

		/// <summary>
		/// Contains compares the VM id exactly and case-sensitively, unlike the id lookups above,
		/// which ignore case.
		/// </summary>
		public IEnumerable<Contracts.Data.Config.SandboxRestoreSetting> GetByVirtualMachineDbId(string virtualMachineDbId, bool includeRemovedHosts = false)
		{
			return configCacheDatabase.BackupSchedule
				.Where(w => w.VirtualMachineDbIds.Contains(virtualMachineDbId))
				.Select(s => SandboxRestoreSettingsMapper.ToSandboxRestoreSetting(s.SandboxRestoreSetting, BackupScheduleMapper.ToBackupSchedule(s)));
		}
	

		public Dictionary<Contracts.Data.Config.SandboxRestoreSetting, List<string>> GetSandboxRestoreScheduleSubscriptions()
		{
			// Materialises the settings first so the overload below works on a fixed list.
			return GetSandboxRestoreScheduleSubscriptions(Get().ToList());
		}

		/// <summary>
		/// Schedule ids are compared exactly; no matching schedule or a null id list gives an empty
		/// list, and a setting with no BackupSchedule gets an empty list unless a cached schedule
		/// has a null Id.
		/// </summary>
		public Dictionary<Contracts.Data.Config.SandboxRestoreSetting, List<string>> GetSandboxRestoreScheduleSubscriptions(List<Contracts.Data.Config.SandboxRestoreSetting> settings)
		{
			// A sandbox restore runs for the VMs of the backup schedule it belongs to.
			return settings.ToDictionary(
				s => s,
				s => configCacheDatabase.BackupSchedule.FirstOrDefault(w => w.Id == s.BackupSchedule?.ID)?.VirtualMachineDbIds?.ToList() ?? new List<string>());
		}
}
}
