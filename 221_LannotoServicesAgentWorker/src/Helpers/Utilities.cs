/*
 * Formats backup-related values as display text and works out upcoming backup and offsite-copy
 * times for schedule previews. GetNextBackups and GetNextOffsiteCopies expand each schedule into a
 * SortedList keyed by run time, each entry carrying a ready-made label. FormatSchedulePreview
 * merges both lists into a capped list of future run labels. GetSchedulePreviewDayBriefsForMonth
 * spreads the same times over the days of one month for each assigned virtual machine. The other
 * members turn dates, byte counts, durations, retention days, locations, reset reasons and
 * resource keys into text, several of them by passing straight through to
 * Lannoto.Contracts.Mappers.Helpers.Utilities. Static fields hold the culture used for day and
 * month names and the product name put into resources.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Resources;
using Lannoto.Contracts.Dto;
using Lannoto.Contracts.Mappers.Helpers;
using Lannoto.Resources.Strings;
using Lannoto.Services.Agent.Worker.Mappers;
using Lannoto.Store.Contracts;
using Lannoto.Common.Tracing;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Services.Agent.Worker.Helpers
{
    /// <summary>
    /// The methods whose first parameter is marked this are extension methods on string, DateTime?,
    /// long, TimeSpan, int and ResetBackupReason for any code that imports this namespace.
    /// </summary>
    public static class Utilities
    {
        /// <summary>
        /// This culture supplies the weekday and month names in every schedule label and in
        /// FormatDate's default pattern. It is a public mutable field, so reassigning it changes
        /// all labels produced afterwards.
        /// </summary>
        public static CultureInfo CultureInfoFormatting = new CultureInfo("en-GB");
        /// <summary>
        /// ProductName returns this fallback name for as long as no other name has been set.
        /// </summary>
        public static string DefaultProductName = "VM Backup";
        private static string _productName;

        /// <summary>
        /// The getter falls back with ??, so setting null restores the default. GetResource puts
        /// this value in place of each [%PRODUCTNAME%] marker.
        /// </summary>
        public static string ProductName
        {
            get { return _productName ?? DefaultProductName; }
            set { _productName = value; }
        }

        /// <summary>
        ///     Removes the characters from the end of the string. Leaves the input string unchanged if it doesn't end with the
        ///     suffix given.
        /// </summary>
        /// <param name="input">The input string.</param>
        /// <param name="suffixToRemove">The suffix to search for and remove from the end of the input string if present.</param>
        /// <returns>The input string, without the suffix provided.</returns>
        public static string TrimEnd(this string input, string suffixToRemove)
        {
            // A null input or null suffix returns the input unchanged, and string.EndsWith(string)
            // compares using the current culture. Only one trailing occurrence is removed:
            // "aa".TrimEnd("a") gives "a", and "backup.tmp".TrimEnd(".tmp") gives "backup".
            if (input != null && suffixToRemove != null && input.EndsWith(suffixToRemove))
            {
                return input.Substring(0, input.Length - suffixToRemove.Length);
            }

            return input;
        }

        /// <summary>
        ///     Formats the date time for bare or foolproof UI
        /// </summary>
        /// <param name="dateTime">The date time.</param>
        /// <param name="nullText">The default text.</param>
        /// <param name="fileNameFriendly">if set to <c>true</c> [format as filename format].</param>
        /// <param name="foolProof">if set to <c>true</c> [format as foolproof date time].</param>
        /// <param name="restoreFriendly">if set to <c>true</c> [format as restore friendly date time].</param>
        /// <returns></returns>
        public static string FormatDateTime(this DateTime? dateTime, string nullText, bool fileNameFriendly = false,
            bool foolProof = false, bool restoreFriendly = false)
        {
            // The shared helper in Lannoto.Contracts.Mappers.Helpers.Utilities does all the
            // formatting. This overload only passes the options through and fixes the helper's
            // last argument to false.
            return Lannoto.Contracts.Mappers.Helpers.Utilities.FormatDateTime(dateTime, nullText, fileNameFriendly, foolProof, restoreFriendly, false);
        }

        /// <summary>
        ///     Formats a date for the web interface: a UTC value (isUtc) is shown in local time, and
        ///     showFullDateTime adds the time of day to the date. No value gives an empty text.
        /// </summary>
        public static string FormatDateTime(DateTime? dateTime, bool isUtc = true, bool showFullDateTime = true)
        {
            if (!dateTime.HasValue)
            {
                return string.Empty;
            }

            // ToLocalTime returns a value whose Kind is already Local unchanged, so isUtc only has
            // an effect on Utc or Unspecified values.
            DateTime dt = isUtc ? dateTime.Value.ToLocalTime() : dateTime.Value;
            // dt converts implicitly to DateTime? and binds to the overloads that take nullText.
            // Because dt always has a value here, the empty nullText is never returned.
            return showFullDateTime ? FormatDateTime(dt, string.Empty) : FormatDate(dt, string.Empty);
        }

        /// <summary>
        ///     Formats the date for bare or foolproof UI
        /// </summary>
        /// <param name="dateTime">The date time.</param>
        /// <param name="nullText">The default text.</param>
        /// <param name="fileNameFriendly">if set to <c>true</c> [format as filename format].</param>
        /// <param name="foolProof">if set to <c>true</c> [format as foolproof date time].</param>
        /// <param name="restoreFriendly">if set to <c>true</c> [format as restore friendly date time].</param>
        /// <returns></returns>
        public static string FormatDate(DateTime? dateTime, string nullText, bool fileNameFriendly = false,
            bool foolProof = false, bool restoreFriendly = false)
        {
            // A missing value returns nullText, which may itself be null.
            if (!(dateTime.HasValue))
            {
                return nullText;
            }

            DateTime dt;
            // dt is produced by writing the value as text and parsing it back with the current
            // culture. If that parse fails, dt stays at DateTime.MinValue.
            DateTime.TryParse(dateTime.ToString(), out dt);
            // The flags are checked in the order foolProof, fileNameFriendly, restoreFriendly, and
            // the first one set decides the format. foolProof and restoreFriendly both give
            // year-month-day, while fileNameFriendly gives day-month-year. In all three, month and
            // day are padded to two digits and the year is written unpadded.
            if (foolProof)
            {
                return string.Format("{0}-{1}-{2}", dt.Year, dt.Month.ToString("00"), dt.Day.ToString("00"));
            }

            if (fileNameFriendly)
            {
                return string.Format("{0}-{1}-{2}", dt.Day.ToString("00"), dt.Month.ToString("00"), dt.Year);
            }

            if (restoreFriendly)
            {
                return string.Format("{0}-{1}-{2}", dt.Year, dt.Month.ToString("00"), dt.Day.ToString("00"));
            }

            // With no flag set, the en-GB pattern gives an abbreviated weekday, a two-digit day,
            // an abbreviated month and the four-digit year.
            return dt.ToString("ddd, dd MMM yyyy", CultureInfoFormatting);
        }

        public static string FormatBytesReadable(this long bytes)
        {
            // Delegates to the shared Lannoto.Contracts helper.
            return Lannoto.Contracts.Mappers.Helpers.Utilities.FormatBytesReadable(bytes);
        }

        public static string FormatTimeSpanReadable(this TimeSpan timeSpan)
        {
            // Only the largest non-zero unit picks the pattern, and seconds are dropped once
            // minutes or more are present. One day, 2 hours and 5 minutes uses d_h_m with 1, 2 and
            // 5. Ninety seconds has Minutes 1 and gives "1 " plus str_minute, losing the 30
            // seconds. A zero span falls through to the seconds branch and gives "0 " plus
            // str_seconds.
            return timeSpan.Days > 0
              ? string.Format(UiStrings.d_h_m, timeSpan.Days, timeSpan.Hours, timeSpan.Minutes)
              : timeSpan.Hours > 0
                ? string.Format(UiStrings.str_DashboardHistoryControl_h_Hour_m_Minute, timeSpan.Hours,
                    timeSpan.Minutes)
                : timeSpan.Minutes > 0
                  ? $"{timeSpan.Minutes} {(timeSpan.Minutes == 1 ? UiStrings.str_minute : UiStrings.str_minutes)}"
                  : $"{timeSpan.Seconds} {(timeSpan.Seconds == 1 ? UiStrings.str_second : UiStrings.str_seconds)}";
        }

        public static string FormatScheduleLabel(BackupSchedule schedule, out string primaryLabel, out string secondaryLabel)
        {
            // Unpacks the schedule's fields for the shared helper, which returns the text and also
            // fills primaryLabel and secondaryLabel.
            return Lannoto.Contracts.Mappers.Helpers.Utilities.FormatScheduleLabel(schedule.ScheduleType,
                schedule.StartTime, schedule.PrimaryDays, schedule.SecondaryDays, schedule.DayOfMonth,
                schedule.SecondaryMonthly, out primaryLabel, out secondaryLabel);
        }

        public static string FormatRetentionLabel(this int days)
        {
            // Zero or negative days means old versions are never deleted, so the fixed text is
            // returned before the period helpers run.
            if (days <= 0)
            {
                return UiStrings.RetentionGroupControl_CalculateRetentionGroupLabel_Never_delete_old_versions;
            }

            // The number and the unit come from two parallel switches. For example, 14 gives "2"
            // with str_weeks, 180 gives "6" with str_months, and an unlisted value such as 10
            // gives "10" with str_days.
            return $"{CalculateRetentionPeriodNumber(days)} {CalculateRetentionPeriodType(days)}";
        }

        /// <summary>
        /// Gives the short name of a location. The result stays empty when the object's runtime
        /// type does not match its LocationType, and for the AzureBlobStorage and S3 types, which
        /// have no case in this switch.
        /// </summary>
        public static string FormatBackupLocationName(BackupLocation backupLocation)
        {
            var result = string.Empty;
            switch (backupLocation.LocationType)
            {
                case LocationType.Local:
                    var localBackupLocation = backupLocation as LocalBackupLocation;
                    if (localBackupLocation != null)
                    {
                        // DeviceId is used when present, and LastUsedDeviceId stands in when
                        // DeviceId is null or empty. The volume name in brackets and " on " with
                        // the host label are appended only when present, giving the form "Drive
                        // <id> (<volume>) on <host>".
                        result =
                          $"Drive {(string.IsNullOrEmpty(localBackupLocation.DeviceId) ? localBackupLocation.LastUsedDeviceId : localBackupLocation.DeviceId)}";
                        if (!string.IsNullOrEmpty(localBackupLocation.VolumeName))
                        {
                            result += $" ({localBackupLocation.VolumeName})";
                        }

                        if (localBackupLocation.ConnectedToHost != null)
                        {
                            result += $" on {localBackupLocation.ConnectedToHost.HostLabel}";
                        }
                    }

                    break;
                case LocationType.Network:
                    var networkBackupLocation = backupLocation as NetworkBackupLocation;
                    if (networkBackupLocation != null)
                    {
                        //Format into //SERVER/share
                        var backslashFourthPosition = networkBackupLocation.UncPath.Select((c, i) => new { c, i })
                            .Where(x => x.c == '\\')
                            .Skip(3)
                            .FirstOrDefault()?.i;

                        // The index is that of the fourth backslash, found by pairing each
                        // character with its position and skipping the first three backslashes.
                        // For \\SRV\share\sub the backslashes sit at positions 0, 1, 5 and 11, so
                        // the text is cut to \\SRV\share. A path with fewer than four backslashes
                        // yields null, which becomes -1 here, and the path is shown whole.
                        var targetIndex = backslashFourthPosition ?? -1;
                        if (targetIndex > -1)
                        {
                            result = networkBackupLocation.UncPath.Substring(0, targetIndex);
                        }
                        else
                        {
                            result = networkBackupLocation.UncPath;
                        }
                    }

                    break;
                case LocationType.Server:
                    var serverBackupLocation = backupLocation as ServerBackupLocation;
                    if (serverBackupLocation != null)
                    {
                        result = serverBackupLocation.ServerAddress;
                    }

                    break;
                // Unknown returns at once. Types without a case reach the end and return the empty
                // default.
                case LocationType.Unknown:
                    return string.Empty;
            }

            return result;
        }

        /// <summary>
        /// Gives the longer description of a location. As in FormatBackupLocationName, a runtime
        /// type that does not match LocationType leaves the result empty.
        /// </summary>
        public static string FormatBackupLocationDescription(BackupLocation backupLocation)
        {
            var result = string.Empty;
            switch (backupLocation.LocationType)
            {
                case LocationType.Local:
                    var localBackupLocation = backupLocation as LocalBackupLocation;
                    if (localBackupLocation != null)
                    {
                        // Local locations are described by whatever their type's ToString
                        // produces.
                        result = localBackupLocation.ToString();
                    }

                    break;
                case LocationType.Network:
                    var networkBackupLocation = backupLocation as NetworkBackupLocation;
                    if (networkBackupLocation != null)
                    {
                        result = networkBackupLocation.UncPath;
                    }

                    break;
                case LocationType.Server:
                    var serverBackupLocation = backupLocation as ServerBackupLocation;
                    if (serverBackupLocation != null)
                    {
                        result = serverBackupLocation.ServerAddress;
                        // The port is appended as ":port" only when it is positive, so zero or a
                        // negative value shows the bare address.
                        if (serverBackupLocation.ControlPort > 0)
                        {
                            result += $":{serverBackupLocation.ControlPort.ToString(CultureInfo.InvariantCulture)}";
                        }
                    }

                    break;
                case LocationType.AzureBlobStorage:
                    var azureBackupLocation = backupLocation as CloudBackupLocation;
                    if (azureBackupLocation != null)
                    {
                        result = azureBackupLocation.ContainerName;
                    }

                    break;
                case LocationType.S3:
                    var s3BackupLocation = backupLocation as S3BackupLocation;
                    if (s3BackupLocation != null)
                    {
                        // Each S3 provider maps to its own resource key, looked up in the current
                        // culture. A provider without a case leaves the result empty, and an
                        // unknown key makes GetString return null.
                        switch (s3BackupLocation.S3Type)
                        {
                            case S3BackupLocationType.AWS:
                                result = UiStrings.ResourceManager.GetString("str_Aws_location_description", CultureInfo.CurrentCulture);
                                break;
                            case S3BackupLocationType.Wasabi:
                                result = UiStrings.ResourceManager.GetString("str_Wasabi_location_description", CultureInfo.CurrentCulture);
                                break;
                            case S3BackupLocationType.BackBlaze:
                                result = UiStrings.ResourceManager.GetString("str_Backblaze_location_description", CultureInfo.CurrentCulture);
                                break;
                            case S3BackupLocationType.ImpossibleCloud:
                                result = UiStrings.ResourceManager.GetString("str_ImpossibleCloud_location_description", CultureInfo.CurrentCulture);
                                break;
                        }
                    }
                    break;
                case LocationType.Unknown:
                    return string.Empty;
            }

            return result;
        }

        /// <summary>
        /// Builds the list of upcoming run labels. Each future primary backup becomes one line,
        /// tagged with the offsite-copy text when an offsite copy directly follows it in sort
        /// order.
        /// </summary>
        public static List<string> FormatSchedulePreview(List<BackupSchedule> schedules)
        {
            var result = new List<string>();
            var nextBackups = new List<BackupTimeReviewBrief>();

            // Both expansions use their default arguments: they start today and allowPastDates is
            // false.
            var offsiteCopySchedules = GetNextOffsiteCopies(schedules);

            // A time already present with the same primary or offsite flag is skipped, so each
            // pair of flag and time appears at most once.
            foreach (var backup in
              GetNextBackups(schedules).Where(kvp => !BackupListContainsTime(nextBackups, false, kvp.Key)))
            {
                nextBackups.Add(new BackupTimeReviewBrief(backup.Key, backup.Value, false));
            }

            foreach (var offsiteCopy in
              offsiteCopySchedules.Where(kvp => !BackupListContainsTime(nextBackups, true, kvp.Key)))
            {
                nextBackups.Add(new BackupTimeReviewBrief(offsiteCopy.Key, offsiteCopy.Value, true));
            }

            //Sort
            nextBackups.Sort();

            // Sorting relies on BackupTimeReviewBrief's own comparison. i follows the position of
            // br in nextBackups so the entry after it can be inspected, and it is advanced on
            // every path, including skipped offsite entries.
            var i = 0;
            foreach (var br in nextBackups)
            {
                // Offsite entries never become lines of their own. They only tag the primary entry
                // just before them.
                if (br.Secondary)
                {
                    i++;
                    continue;
                }

                var nextIndex = i + 1;

                // Primary times not later than now are dropped. The weekly expansion starts on the
                // Monday of the current week, so this also removes days of that week that are
                // already past.
                if (br.Time > DateTime.Now)
                {
                    // When the next sorted entry is an offsite copy, this run's label gets the
                    // copy text. The last entry has no successor and keeps its plain label.
                    if (nextIndex < nextBackups.Count())
                    {
                        result.Add(nextBackups[nextIndex].Secondary
                          ? $"{br.Label} ({UiStrings.str_Copy_Backup_to_Offsite_location})"
                          : br.Label);
                    }
                    else
                    {
                        result.Add(br.Label);
                    }
                }

                i++;
                // The count is checked after each primary entry, so no more than 100 labels are
                // returned.
                if (result.Count >= 100)
                {
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Returns one day entry for each calendar day of a month, each listing the machines due
        /// for a backup or offsite copy with hour and minute.
        /// </summary>
        public static List<SchedulePreviewDayBrief> GetSchedulePreviewDayBriefsForMonth(
          List<BackupScheduleItemBrief> schedules, List<SummaryVirtualMachineBrief> vmFilter,
          DateTime? startDate = null)
        {
            // Only the year and month of startDate are used; its day is ignored. Without a value,
            // the current month is used.
            startDate = startDate ?? DateTime.Now;
            var totalDays = DateTime.DaysInMonth(startDate.Value.Year, startDate.Value.Month);

            var result = new List<SchedulePreviewDayBrief>();
            // Creating one entry per calendar day in order lets index day - 1 place items later.
            // Each label holds the en-GB weekday, the ordinal day and the month name, so day 22
            // reads "..., 22nd" followed by the month name.
            for (var day = 1; day <= totalDays; day++)
            {
                result.Add(new SchedulePreviewDayBrief
                {
                    Day = day,
                    Month = startDate.Value.Month,
                    Year = startDate.Value.Year,
                    SchedulePreviewDayItemBriefs = new List<SchedulePreviewDayItemBrief>(),
                    Label =
            $"{new DateTime(startDate.Value.Year, startDate.Value.Month, day).ToString("dddd", CultureInfoFormatting)}, {day.AsOrdinal()} {CultureInfoFormatting.DateTimeFormat.GetMonthName(startDate.Value.Month)}"
                });
            }

            foreach (var backupScheduleItemBrief in schedules)
            {
                // Disabled schedules add nothing.
                if (!backupScheduleItemBrief.Enabled)
                {
                    continue;
                }

                // Each schedule is expanded on its own from the 1st of the month with
                // allowPastDates true, so earlier monthly-by-day runs in the month are kept. The
                // weekly expansion keeps past days anyway, while the MonthlyDayExclusion branch
                // still drops times not after now.
                var schedule = BackupScheduleMapper.Map(backupScheduleItemBrief);

                var tempScheduleList = new List<BackupSchedule>();
                tempScheduleList.Add(schedule);
                var backupSchedules = GetNextBackups(tempScheduleList,
                  new DateTime(startDate.Value.Year, startDate.Value.Month, 1), true);

                var tempOffsiteScheduleList = new List<BackupSchedule>();

                tempOffsiteScheduleList.Add(schedule);
                var offsiteCopySchedules = GetNextOffsiteCopies(tempOffsiteScheduleList,
                  new DateTime(startDate.Value.Year, startDate.Value.Month, 1), true);
                foreach (var sc in backupSchedules)
                {
                    // The weekly expansion starts on the Monday on or before the 1st and covers 40
                    // weeks, so times outside this month are dropped here.
                    if (sc.Key.Month != startDate.Value.Month || sc.Key.Year != startDate.Value.Year)
                    {
                        continue;
                    }

                    foreach (var virtualMachine in backupScheduleItemBrief.VirtualMachines)
                    {
                        // A machine is listed only if three things hold: its own schedule list
                        // contains this schedule id as assigned, it is not marked for
                        // unassignment, and the caller's vmFilter contains it by both system id
                        // and host id.
                        if (!virtualMachine.BackupSchedules.Any(item => item.ScheduleId == backupScheduleItemBrief.Id && item.Assigned)
                          || virtualMachine.MarkedForUnassignment
                          || !vmFilter.Any(brief => brief.VirtualMachineSystemId == virtualMachine.VirtualMachineSystemId && brief.HostId == virtualMachine.HostId))
                        {
                            continue;
                        }

                        // sc.Key.Day - 1 selects the matching day entry, and the month check above
                        // keeps that index inside the list.
                        result[sc.Key.Day - 1].SchedulePreviewDayItemBriefs.Add(new SchedulePreviewDayItemBrief
                        {
                            Hour = sc.Key.Hour,
                            Minutes = sc.Key.Minute,
                            IsSecondary = false,
                            VirtualMachineBrief = virtualMachine,
                            Label = virtualMachine.VirtualMachineFullyQualifiedName
                        });
                    }
                }

                // Offsite copies pass the same month and machine checks and are added with
                // IsSecondary set.
                foreach (var sc in offsiteCopySchedules)
                {
                    if (sc.Key.Month != startDate.Value.Month || sc.Key.Year != startDate.Value.Year)
                    {
                        continue;
                    }

                    foreach (var virtualMachine in backupScheduleItemBrief.VirtualMachines)
                    {
                        if (!virtualMachine.BackupSchedules.Any(item =>
                            item.ScheduleId == backupScheduleItemBrief.Id && item.Assigned)
                            || virtualMachine.MarkedForUnassignment
                            || !vmFilter.Any(brief => brief.VirtualMachineSystemId == virtualMachine.VirtualMachineSystemId && brief.HostId == virtualMachine.HostId))
                        {
                            continue;
                        }

                        result[sc.Key.Day - 1].SchedulePreviewDayItemBriefs.Add(new SchedulePreviewDayItemBrief
                        {
                            Hour = sc.Key.Hour,
                            Minutes = sc.Key.Minute,
                            IsSecondary = true,
                            VirtualMachineBrief = virtualMachine,
                            Label = virtualMachine.VirtualMachineFullyQualifiedName
                        });
                    }
                }
            }

            foreach (var schedulePreviewDayBrief in result)
            {
                // Distinct relies on SchedulePreviewDayItemBrief's equality. The reverse loop then
                // collapses items for the same machine at the same hour and minute.
                schedulePreviewDayBrief.SchedulePreviewDayItemBriefs =
                  schedulePreviewDayBrief.SchedulePreviewDayItemBriefs.Distinct().ToList();
                // Walking backwards keeps the remaining indices valid after RemoveAt. Items match
                // on machine id, system id, host id, hour and minute.
                for (var i = schedulePreviewDayBrief.SchedulePreviewDayItemBriefs.Count - 1; i >= 0; i--)
                {
                    var currentItem = schedulePreviewDayBrief.SchedulePreviewDayItemBriefs[i];

                    var matchingItems = schedulePreviewDayBrief.SchedulePreviewDayItemBriefs.Where(brief =>
                      brief.VirtualMachineBrief.VirtualMachineId == currentItem.VirtualMachineBrief.VirtualMachineId
                      && brief.VirtualMachineBrief.VirtualMachineSystemId ==
                      currentItem.VirtualMachineBrief.VirtualMachineSystemId
                      && brief.VirtualMachineBrief.HostId == currentItem.VirtualMachineBrief.HostId
                      && brief.Hour == currentItem.Hour
                      && brief.Minutes == currentItem.Minutes).ToList();

                    // Every visited item that has another match is removed, so a group shrinks to
                    // its first item. Example: a primary at index 0 and an offsite copy at index 1
                    // share a machine and time. Visiting index 1 marks both as secondary and
                    // removes it, leaving the item at index 0 shown as an offsite copy.
                    if (matchingItems.Count() > 1)
                    {
                        if (matchingItems.Any(brief => brief.IsSecondary))
                        {
                            //If we have a primary and a secondary - show only secondary
                            foreach (
                              var schedulePreviewDayItemBrief in matchingItems)
                            {
                                schedulePreviewDayItemBrief.IsSecondary = true;
                            }
                        }

                        // If we have more than one for a specific machine, remove the later ones
                        schedulePreviewDayBrief.SchedulePreviewDayItemBriefs.RemoveAt(i);
                    }
                }

                // Primaries come before offsite copies, then items follow time order through the
                // zero-padded "HHmm" text, where 9:05 becomes "0905" and sorts before "1000", and
                // finally machine name.
                schedulePreviewDayBrief.SchedulePreviewDayItemBriefs = schedulePreviewDayBrief
                  .SchedulePreviewDayItemBriefs.OrderBy(brief => brief.IsSecondary ? 1 : 0)
                  .ThenBy(brief => brief.Hour.ToString("D2", CultureInfo.InvariantCulture) + brief.Minutes.ToString("D2", CultureInfo.InvariantCulture)).ThenBy(brief =>
                      brief.VirtualMachineBrief.VirtualMachineName).ToList();
            }

            return result;
        }

        public static bool BackupListContainsTime(List<BackupTimeReviewBrief> list, bool secondary, DateTime time)
        {
            // A match needs both the same flag and exactly the same DateTime, down to the tick.
            return list.Any(item => item.Secondary == secondary && item.Time == time);
        }

        public static SortedList<DateTime, string> GetNextOffsiteCopies(List<BackupSchedule> schedules,
          DateTime? startDate = null, bool allowPastDates = false)
        {
            // Without a start date, the expansion begins today at midnight.
            startDate = startDate ?? DateTime.Today;
            //We are using a SortedList with the DateTime as the key, so that we can easily sort by date!
            var result = new SortedList<DateTime, string>();
            // An exception outside the per-month try ends the whole expansion and is only traced,
            // so the caller gets the times gathered up to that point.
            try
            {
                foreach (var schedule in schedules)
                {
                    switch (schedule.ScheduleType)
                    {
                        case ScheduleType.Weekly:
                            // Weekly copies start on the Monday on or before startDate and cover
                            // 40 weeks for each SecondaryDays entry. Past times are not filtered
                            // here, whatever allowPastDates says.
                            var startOfWeek =
                              StartOfWeek(startDate.Value,
                                DayOfWeek.Monday);
                            for (var j = 0; j < 40; j++)
                            {
                                //Check which days are set!
                                foreach (var secondaryDay in schedule.SecondaryDays)
                                {
                                    // Each date starts on that Monday at the schedule's hour and
                                    // minute. The switch adds 1 to 6 days for Tuesday to Sunday
                                    // and leaves Monday at 0, and then j whole weeks are added.
                                    var targetDateTime = new DateTime(startOfWeek.Year, startOfWeek.Month,
                                      startOfWeek.Day, schedule.StartTime.Hours, schedule.StartTime.Minutes, 0);
                                    switch (secondaryDay)
                                    {
                                        case DayOfWeek.Tuesday:
                                            targetDateTime = targetDateTime.AddDays(1);
                                            break;
                                        case DayOfWeek.Wednesday:
                                            targetDateTime = targetDateTime.AddDays(2);
                                            break;
                                        case DayOfWeek.Thursday:
                                            targetDateTime = targetDateTime.AddDays(3);
                                            break;
                                        case DayOfWeek.Friday:
                                            targetDateTime = targetDateTime.AddDays(4);
                                            break;
                                        case DayOfWeek.Saturday:
                                            targetDateTime = targetDateTime.AddDays(5);
                                            break;
                                        case DayOfWeek.Sunday:
                                            targetDateTime = targetDateTime.AddDays(6);
                                            break;
                                        default:
                                            break;
                                    }

                                    targetDateTime = targetDateTime.AddDays(7 * j);

                                    string label;
                                    // A run falling today or tomorrow gets the today or tomorrow
                                    // text. Any other run gets the en-GB weekday, abbreviated
                                    // month and day, then str_at and the time. The str_Status_
                                    // strings are joined to the time without a space.
                                    if (targetDateTime.Date == DateTime.Today)
                                    {
                                        label = UiStrings.str_Status_Today_at + targetDateTime.ToString("HH:mm");
                                    }
                                    else if (targetDateTime.Date == DateTime.Today.AddDays(1))
                                    {
                                        label = UiStrings.str_Status_Tomorrow_at + targetDateTime.ToString("HH:mm");
                                    }
                                    else
                                    {
                                        label = targetDateTime.ToString("dddd, MMM d", CultureInfoFormatting) + " " +
                                           UiStrings.str_at + " " + targetDateTime.ToString("HH:mm");
                                    }

                                    // A SortedList rejects duplicate keys, so a time produced
                                    // twice, by another day or another schedule, keeps its first
                                    // label.
                                    if (!result.ContainsKey(targetDateTime))
                                    {
                                        result.Add(targetDateTime, label);
                                    }
                                }
                            }

                            break;
                        case ScheduleType.MonthlyWeekOfMonth:
                            // This schedule type has offsite copies only when SecondaryMonthly is
                            // set.
                            if (schedule.SecondaryMonthly)
                            {
                                // Ten months are generated, starting with the 1st of startDate's
                                // month.
                                var actualStartDate = new DateTime(startDate.Value.Year, startDate.Value.Month, 1);
                                for (var j = 0; j < 10; j++)
                                {
                                    //Month
                                    try
                                    {
                                        var forThisMonth = j == 0 ? actualStartDate : actualStartDate.AddMonths(j);
                                        var daysInMonth = DateTime.DaysInMonth(forThisMonth.Year, forThisMonth.Month);
                                        // DayOfMonth is clamped to the month's length, so 31
                                        // becomes 30 in a 30-day month and 28 in a non-leap
                                        // February. A DayOfMonth of 0 or below makes the DateTime
                                        // constructor throw; the catch below traces it and moves
                                        // on to the next month.
                                        var targetDateTime = new DateTime(forThisMonth.Year, forThisMonth.Month,
                                          schedule.DayOfMonth > daysInMonth ? daysInMonth : schedule.DayOfMonth,
                                          schedule.StartTime.Hours, schedule.StartTime.Minutes, 0);
                                        string label;
                                        if (targetDateTime.Date == DateTime.Today)
                                        {
                                            label = UiStrings.str_Today_at + " " + targetDateTime.ToString("HH:mm");
                                        }
                                        else if (targetDateTime.Date == DateTime.Today.AddDays(1))
                                        {
                                            label = UiStrings.str_Tomorrow_at + " " + targetDateTime.ToString("HH:mm");
                                        }
                                        else
                                        {
                                            label = targetDateTime.ToString("dddd, MMM d", CultureInfoFormatting) + " " +
                                               UiStrings.str_at + " " + targetDateTime.ToString("HH:mm");
                                        }

                                        // | binds more tightly than &&, so this reads: the key is
                                        // not present AND (the time is later than now OR
                                        // allowPastDates is set).
                                        if (!result.ContainsKey(targetDateTime) && targetDateTime > DateTime.Now |
                                          allowPastDates)
                                        {
                                            result.Add(targetDateTime, label);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        //For strange months, this might fail...
                                        Tracer.Info($"Cannot Get times for UI: {ex.Message}", ex, typeof(Utilities),
                                          nameof(GetNextOffsiteCopies));
                                    }
                                }
                            }

                            break;
                        case ScheduleType.MonthlyDayExclusion:
                            // This type needs SecondaryMonthly and at least one secondary day, and
                            // only the first entry of SecondaryDays is used.
                            if (schedule.SecondaryMonthly && schedule.SecondaryDays.Any())
                            {
                                var firstDate = startDate.Value;
                                var actualDate = new DateTime(
                                  firstDate.Year,
                                  firstDate.Month,
                                  1,
                                  schedule.StartTime.Hours,
                                  schedule.StartTime.Minutes,
                                  0);

                                // returnDate and lastDayofMonth record the last matching weekday
                                // seen in the month. They are used when DayOfMonth is 5 or more.
                                var returnDate = new DateTime(
                                  firstDate.Year,
                                  firstDate.Month,
                                  1,
                                  schedule.StartTime.Hours,
                                  schedule.StartTime.Minutes,
                                  0);
                                var lastDayofMonth = 0;

                                // Up to 25 months are visited. Each pass finds the chosen weekday
                                // occurrence for the month, then jumps to the 1st of the next
                                // month.
                                for (var j = 0; j < 25; j++)
                                {
                                    var totaldays = DateTime.DaysInMonth(actualDate.Year, actualDate.Month);
                                    var selectedPosition = 0;
                                    // The walk goes day by day, counting days whose weekday equals
                                    // the chosen one. For DayOfMonth 1 to 4 it stops on that
                                    // occurrence and leaves actualDate there. For 5 or more it
                                    // runs to the end of the month, remembering the last
                                    // occurrence. Example: in a month whose 1st is a Thursday,
                                    // Tuesdays fall on the 6th, 13th, 20th and 27th, so DayOfMonth
                                    // 2 stops on the 13th and 5 picks the 27th.
                                    for (var k = 1; k <= totaldays; k++)
                                    {
                                        if (actualDate.DayOfWeek == schedule.SecondaryDays.First())
                                        {
                                            selectedPosition++;
                                            if (schedule.DayOfMonth < 5)
                                            {
                                                if (selectedPosition == schedule.DayOfMonth)
                                                {
                                                    break;
                                                }
                                            }
                                            else
                                            {
                                                lastDayofMonth = k;
                                                returnDate = actualDate;
                                            }
                                        }

                                        actualDate = actualDate.AddDays(1);
                                    }

                                    // By now the walk has carried actualDate past the month's end,
                                    // so it is rebuilt from the remembered last occurrence at the
                                    // schedule's start time.
                                    if (schedule.DayOfMonth > 4)
                                    {
                                        actualDate = new DateTime(
                                          returnDate.Year,
                                          returnDate.Month,
                                          lastDayofMonth,
                                          schedule.StartTime.Hours,
                                          schedule.StartTime.Minutes,
                                          0);
                                    }

                                    // An occurrence earlier than startDate is not listed, and the
                                    // walk moves on to the next month. When startDate is at
                                    // midnight, a run later that same day is still kept.
                                    if (firstDate > actualDate)
                                    {
                                        actualDate = new DateTime(actualDate.Year,
                                          actualDate.Month,
                                          1,
                                          schedule.StartTime.Hours,
                                          schedule.StartTime.Minutes,
                                          0);
                                        actualDate = actualDate.AddMonths(1);
                                    }
                                    else
                                    {
                                        string label;
                                        if (actualDate.Date == DateTime.Today)
                                        {
                                            label = UiStrings.str_Today_at + " " +
                                               actualDate.ToString("HH:mm");
                                        }
                                        else if (actualDate.Date == DateTime.Today.AddDays(1))
                                        {
                                            label = UiStrings.str_Tomorrow_at + " " +
                                               actualDate.ToString("HH:mm");
                                        }
                                        else
                                        {
                                            label = actualDate.ToString("dddd, MMM d", CultureInfoFormatting) + " " +
                                               UiStrings.str_at + " " + actualDate.ToString("HH:mm");
                                        }

                                        // Unlike the MonthlyWeekOfMonth branch, this one keeps
                                        // only future times and ignores allowPastDates.
                                        if (!result.ContainsKey(actualDate) && actualDate > DateTime.Now)
                                        {
                                            result.Add(actualDate, label);
                                        }

                                        // Going back to the 1st before AddMonths avoids any day
                                        // clamping, so the next pass starts its walk on day 1 of
                                        // the following month.
                                        actualDate = new DateTime(actualDate.Year,
                                          actualDate.Month,
                                          1,
                                          schedule.StartTime.Hours,
                                          schedule.StartTime.Minutes,
                                          0);
                                        actualDate = actualDate.AddMonths(1);
                                    }
                                }
                            }

                            break;
                        default:
                            //Unknown schedule, ignore.
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                Tracer.Info($" - cannot calculate. ERROR: {ex.Message}", ex, typeof(Utilities),
                  nameof(GetNextOffsiteCopies));
            }

            return result;
        }

        /// <summary>
        /// Mirrors GetNextOffsiteCopies, with three differences: it reads PrimaryDays, it needs no
        /// SecondaryMonthly flag, and it writes times with the invariant culture.
        /// </summary>
        public static SortedList<DateTime, string> GetNextBackups(List<BackupSchedule> schedules,
          DateTime? startDate = null, bool allowPastDates = false)
        {
            startDate = startDate ?? DateTime.Today;
            //We are using a SortedList with the DateTime as the key, so that we can easily sort by date!
            var result = new SortedList<DateTime, string>();
            try
            {
                foreach (var schedule in schedules)
                {
                    switch (schedule.ScheduleType)
                    {
                        case ScheduleType.Weekly:
                            var startOfWeek =
                              StartOfWeek(startDate.Value,
                                DayOfWeek.Monday);
                            // Weekly runs cover 40 weeks from the Monday on or before startDate,
                            // for each primary day. Past runs in that first week stay in the list,
                            // and FormatSchedulePreview is where they are dropped.
                            for (var j = 0; j < 40; j++)
                            {
                                //Check which days are set!
                                foreach (var primaryDay in schedule.PrimaryDays)
                                {
                                    var targetDateTime = new DateTime(startOfWeek.Year, startOfWeek.Month,
                                      startOfWeek.Day, schedule.StartTime.Hours, schedule.StartTime.Minutes, 0);
                                    switch (primaryDay)
                                    {
                                        case DayOfWeek.Tuesday:
                                            targetDateTime = targetDateTime.AddDays(1);
                                            break;
                                        case DayOfWeek.Wednesday:
                                            targetDateTime = targetDateTime.AddDays(2);
                                            break;
                                        case DayOfWeek.Thursday:
                                            targetDateTime = targetDateTime.AddDays(3);
                                            break;
                                        case DayOfWeek.Friday:
                                            targetDateTime = targetDateTime.AddDays(4);
                                            break;
                                        case DayOfWeek.Saturday:
                                            targetDateTime = targetDateTime.AddDays(5);
                                            break;
                                        case DayOfWeek.Sunday:
                                            targetDateTime = targetDateTime.AddDays(6);
                                            break;
                                        default:
                                            break;
                                    }

                                    targetDateTime = targetDateTime.AddDays(7 * j);

                                    string label;
                                    if (targetDateTime.Date == DateTime.Today)
                                    {
                                        label = UiStrings.str_Status_Today_at +
                                            targetDateTime.ToString("HH:mm", CultureInfo.InvariantCulture);
                                    }
                                    else if (targetDateTime.Date == DateTime.Today.AddDays(1))
                                    {
                                        label = UiStrings.str_Status_Tomorrow_at +
                                            targetDateTime.ToString("HH:mm", CultureInfo.InvariantCulture);
                                    }
                                    else
                                    {
                                        label = targetDateTime.ToString("dddd, MMM d", CultureInfoFormatting) + " " +
                                           UiStrings.str_at + " " + targetDateTime.ToString("HH:mm", CultureInfo.InvariantCulture);
                                    }

                                    // Duplicate times from several days or schedules keep the
                                    // first label added.
                                    if (!result.ContainsKey(targetDateTime))
                                    {
                                        result.Add(targetDateTime, label);
                                    }
                                }
                            }

                            break;
                        case ScheduleType.MonthlyWeekOfMonth:
                            {
                                // Ten monthly runs fall on DayOfMonth, starting from the 1st of
                                // startDate's month and clamped to each month's last day. An
                                // invalid date for one month is traced, and that month is skipped.
                                var actualStartDate = new DateTime(startDate.Value.Year, startDate.Value.Month, 1);
                                for (var j = 0; j < 10; j++)
                                {
                                    //Month
                                    try
                                    {
                                        var forThisMonth = j == 0 ? actualStartDate : actualStartDate.AddMonths(j);
                                        var daysInMonth = DateTime.DaysInMonth(forThisMonth.Year, forThisMonth.Month);
                                        var targetDateTime = new DateTime(forThisMonth.Year, forThisMonth.Month,
                                          schedule.DayOfMonth > daysInMonth ? daysInMonth : schedule.DayOfMonth,
                                          schedule.StartTime.Hours, schedule.StartTime.Minutes, 0);
                                        string label;
                                        if (targetDateTime.Date == DateTime.Today)
                                        {
                                            label = UiStrings.str_Today_at + " " +
                                                targetDateTime.ToString("HH:mm", CultureInfo.InvariantCulture);
                                        }
                                        else if (targetDateTime.Date == DateTime.Today.AddDays(1))
                                        {
                                            label = UiStrings.str_Tomorrow_at + " " +
                                                targetDateTime.ToString("HH:mm", CultureInfo.InvariantCulture);
                                        }
                                        else
                                        {
                                            label = targetDateTime.ToString("dddd, MMM d", CultureInfoFormatting) + " " +
                                               UiStrings.str_at + " " + targetDateTime.ToString("HH:mm", CultureInfo.InvariantCulture);
                                        }

                                        // Read as: the key is not present AND (the time is later
                                        // than now OR allowPastDates is set), since | binds more
                                        // tightly than &&.
                                        if (!result.ContainsKey(targetDateTime) && targetDateTime > DateTime.Now |
                                          allowPastDates)
                                        {
                                            result.Add(targetDateTime, label);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        //For strange months, this might fail...
                                        Tracer.Info($"Cannot Get times for UI: {ex.Message}", ex, typeof(Utilities),
                                          nameof(GetNextBackups));
                                    }
                                }
                                break;
                            }

                        case ScheduleType.MonthlyDayExclusion:
                            // Only the first PrimaryDays entry is used as the weekday. DayOfMonth
                            // 1 to 4 selects that occurrence, and 5 or more selects the last one
                            // in the month.
                            if (schedule.PrimaryDays.Any())
                            {
                                var firstDate = startDate.Value;
                                var actualDate = new DateTime(
                                  firstDate.Year,
                                  firstDate.Month,
                                  1,
                                  schedule.StartTime.Hours,
                                  schedule.StartTime.Minutes,
                                  0);

                                var returnDate = new DateTime(
                                  firstDate.Year,
                                  firstDate.Month,
                                  1,
                                  schedule.StartTime.Hours,
                                  schedule.StartTime.Minutes,
                                  0);
                                var lastDayofMonth = 0;

                                // Up to 25 months are tried, and each month is walked with the
                                // same counting as the offsite version.
                                for (var j = 0; j < 25; j++)
                                {
                                    var totaldays = DateTime.DaysInMonth(actualDate.Year, actualDate.Month);
                                    var selectedPosition = 0;
                                    for (var k = 1; k <= totaldays; k++)
                                    {
                                        if (actualDate.DayOfWeek == schedule.PrimaryDays.First())
                                        {
                                            selectedPosition++;
                                            if (schedule.DayOfMonth < 5)
                                            {
                                                if (selectedPosition == schedule.DayOfMonth)
                                                {
                                                    break;
                                                }
                                            }
                                            else
                                            {
                                                lastDayofMonth = k;
                                                returnDate = actualDate;
                                            }
                                        }

                                        actualDate = actualDate.AddDays(1);
                                    }

                                    // For the last-occurrence case, actualDate has already run
                                    // past the month, so it is rebuilt from lastDayofMonth.
                                    if (schedule.DayOfMonth > 4)
                                    {
                                        actualDate = new DateTime(
                                          returnDate.Year,
                                          returnDate.Month,
                                          lastDayofMonth,
                                          schedule.StartTime.Hours,
                                          schedule.StartTime.Minutes,
                                          0);
                                    }

                                    // Occurrences earlier than startDate move on to the next month
                                    // without being listed.
                                    if (firstDate > actualDate)
                                    {
                                        actualDate = new DateTime(actualDate.Year,
                                          actualDate.Month,
                                          1,
                                          schedule.StartTime.Hours,
                                          schedule.StartTime.Minutes,
                                          0);
                                        actualDate = actualDate.AddMonths(1);
                                    }
                                    else
                                    {
                                        string label;
                                        if (actualDate.Date == DateTime.Today)
                                        {
                                            label = UiStrings.str_Today_at + " " +
                                                actualDate.ToString("HH:mm", CultureInfo.InvariantCulture);
                                        }
                                        else if (actualDate.Date == DateTime.Today.AddDays(1))
                                        {
                                            label = UiStrings.str_Tomorrow_at + " " +
                                                actualDate.ToString("HH:mm", CultureInfo.InvariantCulture);
                                        }
                                        else
                                        {
                                            label = actualDate.ToString("dddd, MMM d", CultureInfoFormatting) + " " +
                                               UiStrings.str_at + " " + actualDate.ToString("HH:mm", CultureInfo.InvariantCulture);
                                        }

                                        // Only times after now are added here, whatever
                                        // allowPastDates says.
                                        if (!result.ContainsKey(actualDate) && actualDate > DateTime.Now)
                                        {
                                            result.Add(actualDate, label);
                                        }

                                        // Going back to day 1 before adding a month makes the next
                                        // walk start at the beginning of that month.
                                        actualDate = new DateTime(actualDate.Year,
                                          actualDate.Month,
                                          1,
                                          schedule.StartTime.Hours,
                                          schedule.StartTime.Minutes,
                                          0);
                                        actualDate = actualDate.AddMonths(1);
                                    }
                                }
                            }

                            break;
                        default:
                            //Unknown schedule, ignore.
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure outside the per-month try ends the expansion, and the schedules
                // processed before it keep their entries.
                Tracer.Info($" - cannot calculate. ERROR: {ex.Message}", ex, typeof(Utilities),
                  nameof(GetNextBackups));
            }

            return result;
        }

        private static string CalculateRetentionPeriodNumber(int days)
        {
            // Known day counts become a count in a larger unit: 7, 14 and 21 give 1, 2 and 3
            // weeks; 30, 60 and 180 give 1, 2 and 6 months; 365 and 712 give 1 and 2 years. Any
            // other value is written in invariant digits as a number of days.
            switch (days)
            {
                case 0:
                    return "";
                case 1:
                    return "1";
                case 7:
                    return "1";
                case 14:
                    return "2";
                case 21:
                    return "3";
                case 30:
                    return "1";
                case 60:
                    return "2";
                case 180:
                    return "6";
                case 365:
                    return "1";
                case 712:
                    return "2";
                default:
                    return $"{days.ToString(CultureInfo.InvariantCulture)}";
            }
        }

        private static string CalculateRetentionPeriodType(int days)
        {
            // Must stay in step with CalculateRetentionPeriodNumber. Each listed count picks the
            // singular or plural unit. Any other value uses str_days, and only 1 gets the singular
            // str_day.
            switch (days)
            {
                case 0:
                    return "";
                case 1:
                    return UiStrings.str_day;
                case 7:
                    return UiStrings.str_week;
                case 14:
                    return UiStrings.str_weeks;
                case 21:
                    return UiStrings.str_weeks;
                case 30:
                    return UiStrings.str_month;
                case 60:
                    return UiStrings.str_months;
                case 180:
                    return UiStrings.str_months;
                case 365:
                    return UiStrings.str_year;
                case 712:
                    return UiStrings.str_years;
                default:
                    return UiStrings.str_days;
            }
        }

        private static DateTime StartOfWeek(DateTime dt, DayOfWeek startOfWeek)
        {
            // diff is the number of days to step back. For a Sunday (0) with Monday (1) as start,
            // the difference is -1 and wraps to 6, so Sunday maps to the Monday six days earlier.
            // Date removes the time of day.
            var diff = (int)dt.DayOfWeek - (int)startOfWeek;
            if (diff < 0)
            {
                diff += 7;
            }

            return dt.AddDays(-1 * diff).Date;
        }

        public static string AddSpacesToSentence(string text)
        {
            // Delegates to the shared Lannoto.Contracts helper.
            return Lannoto.Contracts.Mappers.Helpers.Utilities.AddSpacesToSentence(text);
        }

        public static string GetResource(Type resourceType, string resourceKey)
        {
            var result = Lannoto.Contracts.Mappers.Helpers.Utilities.GetSimpleResource(resourceType, resourceKey);

            // A found resource has each [%PRODUCTNAME%] marker replaced by ProductName. When the
            // lookup gives null, the key itself is returned, so the UI shows the key rather than
            // nothing.
            return result?.Replace("[%PRODUCTNAME%]", ProductName) ?? resourceKey;
        }

        public static string GetResource(ResourceManager resourceManager, string resourceKey)
        {
            // ResourceManager.GetString uses the current UI culture and returns null for an
            // unknown key, which then falls back to the key text.
            var result = resourceManager.GetString(resourceKey);

            return result?.Replace("[%PRODUCTNAME%]", ProductName) ?? resourceKey;
        }

        public static string FormatResetRequiredReason(this ResetBackupReason resetRequiredReason, bool isPrimary)
        {
            // The key is str_resetflagreason_, then offsite_ when isPrimary is false, then the
            // enum member name. A member named Foo with isPrimary false looks up
            // str_resetflagreason_offsite_Foo. An undefined enum value has no name, so only the
            // prefix remains.
            var reasonUiKey = "str_resetflagreason_" + (!isPrimary ? "offsite_" : string.Empty) +
                       Enum.GetName(typeof(ResetBackupReason), resetRequiredReason);

            // Returns null when no resource has that key.
            return UiStrings.ResourceManager.GetString(reasonUiKey);
        }

        /// <summary>
        /// The disk's file name without the snapshot id its platform appends before the extension:
        /// Hyper-V's "_{GUID}" of a checkpoint (disk_6F1...A2.avhdx) or VMware's "-000001"
        /// (disk-000001.vmdk). Other names are returned as they are.
        /// </summary>
        public static string RemoveSpanshotIdFromFilename(this string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                return fileName;
            }

            // The lookahead anchors the match just before the final extension, which must contain
            // no dot, slash or backslash, and the GUID braces are optional. The -\d{6} part needs
            // exactly six digits: disk-000001.vmdk becomes disk.vmdk, but disk-0000012.vmdk is
            // left unchanged because a seventh digit sits before the dot.
            return System.Text.RegularExpressions.Regex.Replace(fileName,
                @"(_\{?[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}\}?|-\d{6})(?=\.[^.\\/]+$)", string.Empty);
        }

        public static string AsOrdinal(this int number)
        {
            // Negative numbers are rejected, and zero gives "0th".
            if (number < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(number));
            }

            // The "n0" format inserts the current culture's group separator, giving for example
            // "1,001st" under an English culture.
            var ordinal = number.ToString("n0");
            var lastTwoDigits = number % 100;
            // Numbers ending in 11, 12 or 13, such as 112, take "th" regardless of their last
            // digit.
            if (lastTwoDigits == 11 || lastTwoDigits == 12 || lastTwoDigits == 13)
            {
                return ordinal + "th";
            }

            // Otherwise the last digit decides: 1 gives st, 2 gives nd, 3 gives rd, and anything
            // else gives th. So 22 becomes "22nd" and 101 becomes "101st".
            switch (number % 10)
            {
                case 1:
                    ordinal += "st";
                    break;
                case 2:
                    ordinal += "nd";
                    break;
                case 3:
                    ordinal += "rd";
                    break;
                default:
                    ordinal += "th";
                    break;
            }

            return ordinal;
        }
    }
}
