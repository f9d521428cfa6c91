/*
 * Converts backup schedules between the stored BackupSchedule form and the BackupScheduleItemBrief
 * DTO. Going out, it flattens enums and days of the week to strings and adds display labels, a
 * preview and the subscribed virtual machines. Coming back, it parses those strings to rebuild the
 * schedule. Selected, the labels, Preview, FollowWithOffsite and VirtualMachines are not read on
 * the way back.
 */
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Services.UserInterface.Interface.Dto;
using Lannoto.Services.UserInterface.Worker.Helpers;
using Lannoto.Vmb.SharedContracts.Data.Config;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Lannoto.Services.UserInterface.Worker.Mappers
{
    public static class BackupScheduleMapper
    {
        public static BackupScheduleItemBrief Map(
            BackupSchedule backupSchedule,
            Dictionary<BackupSchedule, List<VirtualMachineBase>> subscriptions,
            ILogProvider logProvider)
        {
            // FormatScheduleLabel fills these two out values while it builds Label, so they are
            // ready when the next initializer lines read them.
            string primaryLabel, secondaryLabel;
            var backupScheduleItemBrief = new BackupScheduleItemBrief
            {
                Id = backupSchedule.ID,
                Label = Utilities.FormatScheduleLabel(backupSchedule, out primaryLabel, out secondaryLabel),
                PrimaryLabel = primaryLabel,
                SecondaryLabel = secondaryLabel,
                Selected = false,
                DayOfMonth = backupSchedule.DayOfMonth,
                Enabled = backupSchedule.Enabled,
                Cmc = backupSchedule.Cmc,
                ScheduleType = System.Enum.GetName(typeof(ScheduleType), backupSchedule.ScheduleType),
                SecondaryMonthly = backupSchedule.SecondaryMonthly
            };

            // The reverse Map reads this with TimeSpan.Parse, so this string form must stay
            // parseable.
            backupScheduleItemBrief.StartTime = backupSchedule.StartTime.ToString();
            // The preview helper takes a list, so the single schedule is wrapped in a one-item
            // list.
            backupScheduleItemBrief.Preview = Utilities.FormatSchedulePreview(
                new List<BackupSchedule> { backupSchedule }, logProvider
            );
            backupScheduleItemBrief.SubscriberCount = backupSchedule.SubscriberCount;
            // && binds tighter than ||. A Daily schedule needs at least one secondary day; any
            // other type needs SecondaryMonthly. So a Weekly schedule with SecondaryMonthly set
            // gives true, while a Daily one with SecondaryMonthly set but no secondary days gives
            // false.
            backupScheduleItemBrief.FollowWithOffsite = backupSchedule.ScheduleType == ScheduleType.Daily &&
                                                        backupSchedule.SecondaryDays.Any() ||
                                                        backupSchedule.ScheduleType != ScheduleType.Daily &&
                                                        backupSchedule.SecondaryMonthly;

            var itemBrief = backupScheduleItemBrief;

            foreach (var primaryDay in backupSchedule.PrimaryDays)
            {
                // Each DayOfWeek is stored as its number in invariant culture, so Monday becomes
                // "1" and Sunday "0". The reverse Map reads that back with Convert.ToInt16.
                itemBrief.PrimaryDays.Add(((int)primaryDay).ToString(CultureInfo.InvariantCulture));
            }
            foreach (var secondaryDay in backupSchedule.SecondaryDays)
            {
                itemBrief.SecondaryDays.Add(((int)secondaryDay).ToString(CultureInfo.InvariantCulture));
            }

            if (subscriptions != null)
            {
                // The key is found by ID rather than by dictionary key equality, so a different
                // BackupSchedule instance with the same ID still matches. The found key is then
                // used for the lookup.
                var schedule = subscriptions.Keys.FirstOrDefault(x => x.ID == backupSchedule.ID);
                if (schedule != null)
                {
                    // order the VM's
                    foreach (var virtualMachine in subscriptions[schedule].OrderBy(x => x.VirtualMachineName))
                    {
                        itemBrief.VirtualMachines.Add(VirtualMachineSummaryMapper.MapVirtualMachine(virtualMachine,
                            virtualMachine.HostLabel, subscriptions, null));
                    }
                }
            }

            return itemBrief;
        }

        /// <summary>
        /// Enum.Parse throws if ScheduleType is not an exact enum name, and the day lists must hold
        /// numeric strings.
        /// </summary>
        public static BackupSchedule Map(BackupScheduleItemBrief backupScheduleItemBrief)
        {
            return new BackupSchedule
            {
                ID = backupScheduleItemBrief.Id,
                DayOfMonth = backupScheduleItemBrief.DayOfMonth,
                Enabled = backupScheduleItemBrief.Enabled,
                ScheduleType = (ScheduleType)System.Enum.Parse(typeof(ScheduleType), backupScheduleItemBrief.ScheduleType),
                SecondaryMonthly = backupScheduleItemBrief.SecondaryMonthly,
                StartTime = System.TimeSpan.Parse(backupScheduleItemBrief.StartTime),
                PrimaryDays = backupScheduleItemBrief.PrimaryDays.Select(day => (System.DayOfWeek)System.Convert.ToInt16(day)).ToList(),
                SecondaryDays = backupScheduleItemBrief.SecondaryDays.Select(day => (System.DayOfWeek)System.Convert.ToInt16(day)).ToList(),
                SubscriberCount = backupScheduleItemBrief.SubscriberCount,
                Cmc = backupScheduleItemBrief.Cmc
            };
        }

        public static IEnumerable<BackupScheduleItemBrief> Map(
            IEnumerable<BackupSchedule> backupSchedule,
            Dictionary<BackupSchedule, List<VirtualMachineBase>> subscriptions,
            ILogProvider logProvider)
        {
            // ToList runs every Map call at once, so the result is not re-evaluated on each
            // enumeration.
            return backupSchedule.Select(schedule => Map(schedule, subscriptions, logProvider)).ToList();
        }
    }
}
