/*
 * Converts backup schedules to the schedule brief DTO and back. Outbound, labels and a preview are
 * computed through Utilities, days become invariant integer strings, and subscribed virtual
 * machines are attached by looking the schedule up by ID in a subscriptions dictionary. Inbound,
 * the string forms are parsed back into enums, a TimeSpan and DayOfWeek values. The collection
 * overload applies the single mapping to each schedule with the same dictionary and log provider.
 */
namespace Lannoto.UI.Service.Mappers
{
    using Lannoto.Contracts.Interfaces.Logging;
    using System.Linq;
    using System.Collections.Generic;
    using Lannoto.Contracts.Data.Config;
    using Helpers;
    using Interface.Dto;
    using Resources.Strings;

    public static class BackupScheduleMapper
    {
        /// <summary>
        /// FormatScheduleLabel returns the full label and also fills primaryLabel and
        /// secondaryLabel through out parameters, which is why the two locals are declared before
        /// the initializer.
        /// </summary>
        public static BackupScheduleItemBrief Map(BackupSchedule backupSchedule,
            Dictionary<BackupSchedule, List<VirtualMachine>> subscriptions, ILogProvider logProvider)
        {
            string primaryLabel;
            string secondaryLabel;
            // ScheduleType is sent as the enum name and StartTime as TimeSpan text, such as
            // "08:30:00". FollowWithOffsite is true for a Weekly schedule with any secondary day,
            // or for any other type with SecondaryMonthly set, so a Weekly schedule with
            // SecondaryMonthly true but no secondary days gives false.
            var result = new BackupScheduleItemBrief()
            {
                Id = backupSchedule.ID,
                Label = Utilities.FormatScheduleLabel(backupSchedule, out primaryLabel, out secondaryLabel),
                PrimaryLabel = primaryLabel,
                SecondaryLabel = secondaryLabel,
                Selected = false,
                DayOfMonth = backupSchedule.DayOfMonth,
                Enabled = backupSchedule.Enabled,
                ScheduleType = System.Enum.GetName(typeof(ScheduleType), backupSchedule.ScheduleType),
                SecondaryMonthly = backupSchedule.SecondaryMonthly,
                StartTime = backupSchedule.StartTime.ToString(),
                Preview = Utilities.FormatSchedulePreview(new List<BackupSchedule> {backupSchedule}, logProvider),
                SubscriberCount = backupSchedule.SubscriberCount,
                FollowWithOffsite =
                    (backupSchedule.ScheduleType == ScheduleType.Weekly &&
                     backupSchedule.SecondaryDays.Any())
                    ||
                    (backupSchedule.ScheduleType != ScheduleType.Weekly && backupSchedule.SecondaryMonthly)
            };

            // Days are stored as invariant-culture integer strings, so DayOfWeek.Monday becomes
            // "1", which the inverse Map reads back through Convert.ToInt16.
            foreach (var day in backupSchedule.PrimaryDays)
            {
                result.PrimaryDays.Add(((int) day).ToString(System.Globalization.CultureInfo.InvariantCulture));
            }

            foreach (var day in backupSchedule.SecondaryDays)
            {
                result.SecondaryDays.Add(((int) day).ToString(System.Globalization.CultureInfo.InvariantCulture));
            }

            if (subscriptions != null)
            {
                // The match is made by ID rather than by dictionary key equality, so a different
                // schedule instance with the same ID still finds its subscribers; when no key
                // matches, VirtualMachines stays as the brief created it.
                var backupScheduleFound = subscriptions.Keys.FirstOrDefault(x => x.ID == backupSchedule.ID);
                if (backupScheduleFound != null)
                {
                    var virtualMachineList = subscriptions[backupScheduleFound];

                    foreach (var vm in virtualMachineList.OrderBy(x => x.VirtualMachineName))
                    {
                        result.VirtualMachines.Add(
                            VirtualMachineSummaryMapper.MapVirtualMachine(
                                vm,
                                vm.HostLabel,
                                subscriptions));
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Enum.Parse and TimeSpan.Parse throw on text they cannot read, and Label, Preview,
        /// VirtualMachines and FollowWithOffsite are not carried back into the schedule.
        /// </summary>
        public static BackupSchedule Map(BackupScheduleItemBrief backupScheduleItemBrief)
        {
            return new BackupSchedule()
                       {
                           ID = backupScheduleItemBrief.Id,
                           DayOfMonth = backupScheduleItemBrief.DayOfMonth,
                           Enabled = backupScheduleItemBrief.Enabled,
                           ScheduleType =
                               (ScheduleType) System.Enum.Parse(typeof (ScheduleType), backupScheduleItemBrief.ScheduleType),
                           SecondaryMonthly = backupScheduleItemBrief.SecondaryMonthly,
                           StartTime = System.TimeSpan.Parse(backupScheduleItemBrief.StartTime),
                           PrimaryDays =
                               backupScheduleItemBrief.PrimaryDays.Select(day => (System.DayOfWeek)System.Convert.ToInt16(day))
                               .ToList(),
                           SecondaryDays =
                               backupScheduleItemBrief.SecondaryDays.Select(day => (System.DayOfWeek)System.Convert.ToInt16(day))
                               .ToList(),
                           SubscriberCount = backupScheduleItemBrief.SubscriberCount,
                       };
        }

        /// <summary>
        /// ToList maps every schedule at call time, each with the same subscriptions dictionary and
        /// log provider.
        /// </summary>
        public static IEnumerable<BackupScheduleItemBrief> Map(IEnumerable<BackupSchedule> backupSchedule,
            Dictionary<BackupSchedule, List<VirtualMachine>> subscriptions, ILogProvider logProvider)
        {
            return backupSchedule.Select((BackupSchedule schedule) => Map(schedule, subscriptions, logProvider)).ToList
                ();
        }
    }
}
