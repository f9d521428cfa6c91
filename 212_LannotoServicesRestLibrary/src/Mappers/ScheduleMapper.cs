/*
 * Extension methods that convert backup schedules between the shared config type and REST shapes.
 * Going out, the DTO gets the schedule's ID and enabled flag plus a type and a descriptive label
 * computed by Utilities; the type can also depend on an optional sandbox restore setting. Coming
 * in, posted ScheduleBackupData text is parsed. Day names and the schedule type go through ToEnum,
 * the day of month through int.TryParse, and the start time must match "HH:mm" exactly.
 */
using Lannoto.Services.Rest.Library.Helpers;
using Lannoto.Services.Rest.Library.Interface.POST;
using Lannoto.Vmb.SharedContracts.Data.Config;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using Lannoto.Contracts.Data.Config;
using ScheduleType = Lannoto.Vmb.SharedContracts.Data.Config.ScheduleType;
using Utilities = Lannoto.Contracts.Mappers.Helpers.Utilities;

namespace Lannoto.Services.Rest.Library.Mappers
{
    public static class ScheduleMapper
    {
        public static Lannoto.Contracts.Dto.Rest.BackupSchedule ToDTOBackupSchedule(this Vmb.SharedContracts.Data.Config.BackupSchedule backupSchedule, SandboxRestoreSetting sandboxRestoreSetting = null)
        {
            var restBackupSchedule = new Lannoto.Contracts.Dto.Rest.BackupSchedule
            {
                ScheduleId = backupSchedule.ID,
                Enabled = backupSchedule.Enabled,
                ScheduleType = Utilities.GetBackupScheduleType(backupSchedule, sandboxRestoreSetting),
                ScheduleDetails = Utilities.GetScheduleDescriptiveLabel(backupSchedule)
            };

            return restBackupSchedule;
        }

        public static Vmb.SharedContracts.Data.Config.BackupSchedule ToBackupSchedule(this ScheduleBackupData scheduleBackupData)
        {
            // TryParse leaves dayOfMonth at 0 when the text is missing or not a number, so a bad
            // day of month maps to 0 instead of failing.
            int.TryParse(scheduleBackupData.DayOfMonth, out int dayOfMonth);

            // Null day lists become empty lists, so the mapped schedule never holds a null day
            // collection.
            var agentBackupSchedule = new Vmb.SharedContracts.Data.Config.BackupSchedule
            {
                DayOfMonth = dayOfMonth,
                Enabled = scheduleBackupData.Enabled,
                PrimaryDays = scheduleBackupData.PrimaryDays != null ? scheduleBackupData.PrimaryDays.ToDayOfWeeks() : new List<DayOfWeek>(),
                ScheduleType = scheduleBackupData.ScheduleType.ToScheduleType(),
                SecondaryDays = scheduleBackupData.SecondaryDays != null ? scheduleBackupData.SecondaryDays.ToDayOfWeeks() : new List<DayOfWeek>(),
                SecondaryMonthly = scheduleBackupData.SecondaryMonthly,
                StartTime = scheduleBackupData.StartTime.ToTimeSpan()
            };

            return agentBackupSchedule;
        }

        /// <summary>
        /// Names are converted in order and duplicates are kept; an empty list gives an empty
        /// result.
        /// </summary>
        private static IEnumerable<DayOfWeek> ToDayOfWeeks(this List<string> days)
        {
            List<DayOfWeek> dotNetDays = new List<DayOfWeek>();
            foreach (var day in days)
            {
                dotNetDays.Add(day.ToDayOfWeek());
            }
            return dotNetDays;
        }

        private static DayOfWeek ToDayOfWeek(this string day)
        {
            return day.ToEnum<DayOfWeek>();
        }

        private static ScheduleType ToScheduleType(this string scheduleType)
        {
            return scheduleType.ToEnum<ScheduleType>();
        }

        /// <summary>
        /// "HH:mm" needs two-digit 24-hour hours and minutes, so "07:30" gives 7 h 30 min, while
        /// "7:30", "07:30:00" and null fail. Only TimeOfDay is returned, and the parsed date part
        /// is dropped.
        /// </summary>
        private static TimeSpan ToTimeSpan(this string time)
        {
            var format = "HH:mm";
            if (!DateTime.TryParseExact(time, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out var trySplit))
            {
                // A failed parse throws a ValidationException that names the expected format,
                // rather than returning a zero TimeSpan.
                throw new ValidationException($"Time should be in the format of '{format}'");
            }

            return trySplit.TimeOfDay;
        }
    }
}
