/*
 * Reads backup schedules from the config cache database and maps each stored record to a
 * BackupSchedule through BackupScheduleMapper. Lookups by id take the first case-insensitive
 * match, and list queries filter on the enabled flag, the primary job operation type or a virtual
 * machine id. The subscription methods pair schedules with new lists of their virtual machine ids,
 * using an empty list when none is stored.
 */
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Contracts.Interfaces.Config.Repositories;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Mappers.BackupSchedule;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Providers.Config.Cache.Repositories
{
    public class BackupSchedulesRead : IBackupSchedulesRead
    {
        private readonly IConfigCacheDatabase configCacheDatabase;

        public BackupSchedulesRead(IConfigCacheDatabase configCacheDatabase)
        {
            if (configCacheDatabase == null) throw new ArgumentNullException(nameof(configCacheDatabase));
            this.configCacheDatabase = configCacheDatabase;
        }

        public BackupSchedule Get(string scheduleId)
        {
            // Ids match ignoring case and culture. A null scheduleId never matches, and when
            // nothing matches the mapper receives null.
            return BackupScheduleMapper.ToBackupSchedule(configCacheDatabase.BackupSchedule
                .FirstOrDefault(w => w.Id.Equals(scheduleId, StringComparison.InvariantCultureIgnoreCase)));
        }

        /// <summary>
        /// True returns only the enabled schedules and false returns every schedule.
        /// The query is deferred and is evaluated against the cache on each enumeration.
        /// </summary>
        public IEnumerable<BackupSchedule> Get(bool enabledOnly)
        {
            return configCacheDatabase.BackupSchedule
                .Where(w => !enabledOnly || w.Enabled)
                .Select(s => BackupScheduleMapper.ToBackupSchedule(s));
        }

        public IEnumerable<BackupSchedule> GetVirtualMachineSchedules(string virtualMachineDbId)
        {
            // This is deferred like the enabled-only overload, so the filter runs against the
            // cache each time the result is enumerated.
            return configCacheDatabase.BackupSchedule
                .Where(w => w.VirtualMachineDbIds.Contains(virtualMachineDbId))
                .Select(s => BackupScheduleMapper.ToBackupSchedule(s));
        }
    

        /// <summary>
        /// Unlike the other list queries, this one is materialized with ToList, so callers get a
        /// snapshot taken at call time.
        /// </summary>
        public IEnumerable<BackupSchedule> Get(bool enabledOnly, JobOperationType jobOperationType)
        {
            // As the configuration database does: enabledOnly filters, and only the primary job
            // type is matched.
            return configCacheDatabase.BackupSchedule
                .Where(w => (!enabledOnly || w.Enabled) && w.PrimaryJobType.OperationType == jobOperationType)
                .Select(s => BackupScheduleMapper.ToBackupSchedule(s)).ToList();
        }

        public Dictionary<BackupSchedule, List<string>> GetBackupScheduleSubscriptions()
        {
            // ToList gives each entry its own list, so editing it leaves the cache's id collection
            // unchanged.
            return configCacheDatabase.BackupSchedule.ToDictionary(
                s => BackupScheduleMapper.ToBackupSchedule(s),
                s => s.VirtualMachineDbIds?.ToList() ?? new List<string>());
        }

        public Dictionary<BackupSchedule, List<string>> GetBackupScheduleSubscriptions(List<BackupSchedule> schedules)
        {
            // Keys are the caller's own objects. A schedule missing from the cache maps to an
            // empty list, and passing the same object twice makes ToDictionary throw.
            return schedules.ToDictionary(
                s => s,
                s => configCacheDatabase.BackupSchedule.FirstOrDefault(w => w.Id.Equals(s.ID, StringComparison.InvariantCultureIgnoreCase))?.VirtualMachineDbIds?.ToList() ?? new List<string>());
        }

        public bool IsCmcWithNoSubscriptions(string scheduleId)
        {
            var schedule = configCacheDatabase.BackupSchedule.FirstOrDefault(w => w.Id.Equals(scheduleId, StringComparison.InvariantCultureIgnoreCase));
            // An unknown id gives false. A Cmc schedule with a null or empty id list gives true.
            return schedule != null && schedule.Cmc && (schedule.VirtualMachineDbIds == null || !schedule.VirtualMachineDbIds.Any());
        }
}
}
