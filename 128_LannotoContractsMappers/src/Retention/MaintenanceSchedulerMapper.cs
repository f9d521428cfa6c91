/*
 * Builds maintenance routine records for the scheduler. One factory copies its arguments straight
 * into a new routine. A second uses that factory to produce the built-in set of two weekly
 * routines: one for retention cleanup and one for backup location optimization, each with a fixed
 * id and start time.
 */
using System;
using System.Collections.Generic;
using Lannoto.Contracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Jobs;

namespace Lannoto.Contracts.Mappers.Retention
{
    public static class MaintenanceSchedulerMapper
    {
        /// <summary>
        /// Only assigns values and checks none of them, so null days, id or settings pass through
        /// as given. If the optional arguments are omitted, the routine has no duration limit, is
        /// active and has null settings.
        /// </summary>
        public static MaintenanceRoutine MapNewMaintenanceRoutine(JobOperationType operationType, List<DayOfWeek> scheduleDays, Data.Config.ScheduleType scheduleType,
            DateTime start, string id,
            int? maxDurationHours = null, bool active = true, string settings = null)
        {
            var routine = new MaintenanceRoutine
            {
                Id = id,
                Active = active,
                JobOperationType = operationType,
                MaxDuration = maxDurationHours,
                ScheduleDays = scheduleDays,
                ScheduleType = scheduleType,
                Start = start,
                Settings = settings
            };

            return routine;
        }

        public static List<MaintenanceRoutine> DefaultMaintenanceRoutines()
        {
            // Both default routines get this same empty list instance, not a copy each.
            var defaultDays = new List<DayOfWeek>();

            // The cleanup routine starts at 05:00 UTC and the optimization routine at 00:00 UTC on
            // the same day. The hard-coded ids are the same on every call.
            var defaultRoutines = new List<MaintenanceRoutine> {
                    MapNewMaintenanceRoutine(JobOperationType.RetentionCleanup, defaultDays, Data.Config.ScheduleType.Weekly, new DateTime(2017, 01, 01, 5, 0, 0, DateTimeKind.Utc),
                        "010870f4-54a8-4085-9e0c-baada8b07a8c"),
                    MapNewMaintenanceRoutine(JobOperationType.BackupLocationOptimization, defaultDays, Data.Config.ScheduleType.Weekly,
                        new DateTime(2017, 01, 01, 0, 0, 0, DateTimeKind.Utc),
                        "87c65de6-377e-4592-a59e-72f5917a5445")
                };

            return defaultRoutines;
        }
    }
}
