/*
 * Maps backup schedules between the shared config type and the REST DTO and data types. Outgoing,
 * the schedule type and a descriptive label come from helper extensions. Incoming, string fields
 * are parsed: day of month leniently, day names and the schedule type through ToEnum, and the
 * start time strictly as "HH:mm".
 */
using Lannoto.Contracts.Dto.Rest;
using Lannoto.Contracts.Mappers.Helpers;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using scheduling = Lannoto.Contracts.Data;

namespace Lannoto.Contracts.Mappers.Rest
{
    using BackupSchedule = Lannoto.Contracts.Dto.Rest.BackupSchedule;

    public static class ScheduleMapper
    {
        /// <summary>
        /// Maps a local BackupSchedule into a Dto.Rest BackupSchedule
        /// </summary>
        public static BackupSchedule ToDTOBackupSchedule(this Vmb.SharedContracts.Data.Config.BackupSchedule backupSchedule, Data.Config.SandboxRestoreSetting sandboxRestoreSetting = null)
        {
            // The optional sandbox restore setting is passed only to GetBackupScheduleType. The
            // description text comes entirely from GetScheduleDescriptiveLabel.
            return new BackupSchedule
            {
                ScheduleId = backupSchedule.ID,
                Enabled = backupSchedule.Enabled,
                ScheduleType = backupSchedule.GetBackupScheduleType(sandboxRestoreSetting),
                ScheduleDetails = backupSchedule.GetScheduleDescriptiveLabel()
            };
        }

        /// <summary>
        /// Maps a Data.Rest.ScheduleBackupData into a BackupSchedule object
        /// </summary>
        public static Vmb.SharedContracts.Data.Config.BackupSchedule ToBackupSchedule(this scheduling.Rest.ScheduleBackupData scheduleBackupData)
        {
            // The TryParse result is ignored, so a null, empty or non-numeric value leaves
            // dayOfMonthInt at 0. For example, "15" gives 15 and "last" gives 0.
            int.TryParse(scheduleBackupData.DayOfMonth, out var dayOfMonthInt);
            // A null day list becomes an empty list rather than null. A bad StartTime throws
            // ValidationException while the initializer runs, so no schedule is returned.
            return new Vmb.SharedContracts.Data.Config.BackupSchedule
            {
                DayOfMonth = dayOfMonthInt,
                Enabled = scheduleBackupData.Enabled,
                PrimaryDays = scheduleBackupData.PrimaryDays != null ? scheduleBackupData.PrimaryDays.ToDayOfWeeks() : new List<DayOfWeek>(),
                ScheduleType = scheduleBackupData.ScheduleType.ToScheduleType(),
                SecondaryDays = scheduleBackupData.SecondaryDays != null ? scheduleBackupData.SecondaryDays.ToDayOfWeeks() : new List<DayOfWeek>(),
                SecondaryMonthly = scheduleBackupData.SecondaryMonthly,
                StartTime = scheduleBackupData.StartTime.ToTimeSpan()
            };
        }

        /// <summary>
        /// Converts the names in their given order and keeps duplicates. For example,
        /// ["Monday","Monday"] gives two Monday entries.
        /// </summary>
        private static IEnumerable<DayOfWeek> ToDayOfWeeks(this List<string> days)
        {
            var dayOfWeeks = new List<DayOfWeek>();
            foreach (var day in days)
            {
                dayOfWeeks.Add(day.ToDayOfWeek());
            }

            return dayOfWeeks;
        }

        private static DayOfWeek ToDayOfWeek(this string day)
        {
            return day.ToEnum<DayOfWeek>();
        }

        private static Vmb.SharedContracts.Data.Config.ScheduleType ToScheduleType(this string scheduleType)
        {
            return scheduleType.ToEnum<Vmb.SharedContracts.Data.Config.ScheduleType>();
        }

        private static TimeSpan ToTimeSpan(this string time)
        {
            // Parsing uses the invariant culture and the exact 24-hour pattern. "09:30" passes,
            // while a null string, "9:30pm" or "21:30:00" fail.
            if (!DateTime.TryParseExact(time, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var resultDateTime))
            {
                throw new ValidationException("Time should be in the format of 'HH:mm'");
            }
            // The parsed DateTime carries a date part as well, so only its time of day is kept.
            // For example, "21:45" gives a TimeSpan of 21h45m.
            return resultDateTime.TimeOfDay;
        }
    }
}
