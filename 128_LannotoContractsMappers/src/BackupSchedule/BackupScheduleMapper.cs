/*
 * Converts backup schedules between the config-cache contract and the shared VMB contract, using
 * two extension overloads of ToBackupSchedule. The scalar schedule fields are copied one to one in
 * both directions. The list of virtual machine ids exists only on the cache side. Going to the
 * shared form, that list is reduced to a count, and coming back the caller must supply the ids
 * because the shared form cannot provide them.
 */
using System.Collections.Generic;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Contracts.Mappers.BackupSchedule
{
    public static class BackupScheduleMapper
    {
        public static Lannoto.Vmb.SharedContracts.Data.Config.BackupSchedule ToBackupSchedule(this Lannoto.Contracts.Data.ConfigCache.BackupSchedule backupSchedule)
        {
            // SubscriberCount is the size of VirtualMachineDbIds, so a schedule with ids [a, b, c]
            // maps to SubscriberCount 3; the id list must be set, since Count is read on it
            // directly.
            return new Lannoto.Vmb.SharedContracts.Data.Config.BackupSchedule
            {
                ID = backupSchedule.Id,
                Enabled = backupSchedule.Enabled,
                PrimaryDays = backupSchedule.PrimaryDays,
                SecondaryDays = backupSchedule.SecondaryDays,
                StartTime = backupSchedule.StartTime,
                ScheduleType = backupSchedule.ScheduleType,
                ScheduleHostType = backupSchedule.ScheduleHostType,
                DayOfMonth = backupSchedule.DayOfMonth,
                SecondaryMonthly = backupSchedule.SecondaryMonthly,
                PrimaryJobType = backupSchedule.PrimaryJobType,
                SecondaryJobType = backupSchedule.SecondaryJobType,
                SubscriberCount = backupSchedule.VirtualMachineDbIds.Count,
                Cmc = backupSchedule.Cmc
            };
        }

        public static Lannoto.Contracts.Data.ConfigCache.BackupSchedule ToBackupSchedule(this Lannoto.Vmb.SharedContracts.Data.Config.BackupSchedule backupSchedule, List<string> virtualMachines)
        {
            // VirtualMachineDbIds receives the caller's list itself, not a copy, so later changes
            // to that list show up in the returned schedule; the source's SubscriberCount is not
            // read.
            return new Lannoto.Contracts.Data.ConfigCache.BackupSchedule
            {
                Id = backupSchedule.ID,
                Enabled = backupSchedule.Enabled,
                PrimaryDays = backupSchedule.PrimaryDays,
                SecondaryDays = backupSchedule.SecondaryDays,
                StartTime = backupSchedule.StartTime,
                ScheduleType = backupSchedule.ScheduleType,
                ScheduleHostType = backupSchedule.ScheduleHostType,
                DayOfMonth = backupSchedule.DayOfMonth,
                SecondaryMonthly = backupSchedule.SecondaryMonthly,
                PrimaryJobType = backupSchedule.PrimaryJobType,
                SecondaryJobType = backupSchedule.SecondaryJobType,
                Cmc = backupSchedule.Cmc,
                VirtualMachineDbIds = virtualMachines
            };
        }
    }
}
