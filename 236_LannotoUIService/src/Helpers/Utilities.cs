/*
 * Static helpers that turn backup configuration and runtime values (byte counts, time spans,
 * dates, schedules, backup locations, job types, reset reasons and resource strings) into display
 * text, some of it HTML with icon markup. Two projection methods, GetNextBackups for primary days
 * and GetNextOffsiteCopies for secondary (offsite) settings, expand schedules into upcoming times
 * in a SortedList keyed by time with a ready-made label. FormatSchedulePreview and
 * GetSchedulePreviewDayBriefsForMonth consume those lists: the first merges them into a capped
 * list of upcoming local backups, and the second lays them onto a calendar month per virtual
 * machine. Day and month names come from the shared en-GB CultureInfoFormatting, and ProductName
 * is filled with a default by GetResource the first time it is found empty. Failures inside the
 * projections are traced through the supplied ILogProvider and the partial result is still
 * returned.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Text;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Information;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Reset;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Resources.Strings;
using Lannoto.UI.Service.Interface.Dto;
using Lannoto.UI.Service.Mappers;

namespace Lannoto.UI.Service.Helpers
{
    public static class Utilities
    {
        /// <summary>
        /// Culture used for weekday and month names and the long date layouts, so labels read the
        /// same whatever the thread culture is. It is a public mutable static field, so assigning a
        /// new culture changes every label built afterwards, including month names in the calendar
        /// preview.
        /// </summary>
        public static CultureInfo CultureInfoFormatting = new CultureInfo("en-GB");


        /// <summary>
        /// Read by GetResource to fill the product-name placeholder. If it is null or empty at that
        /// moment, GetResource assigns a default, which then stays set for all later calls.
        /// </summary>
        public static string ProductName { set; get; }


        /// <summary>
        /// Removes one trailing occurrence of suffixToRemove. For example, "report.txt" with ".txt"
        /// gives "report", and "aa" with "a" gives "a", not "". A null input or a null suffix
        /// returns input unchanged. The string-argument overload of EndsWith compares using the
        /// current culture.
        /// </summary>
        public static string TrimEnd(this string input, string suffixToRemove)
        {
            if (input != null && suffixToRemove != null && input.EndsWith(suffixToRemove))
            {
                return input.Substring(0, input.Length - suffixToRemove.Length);
            }
            return input;
        }

        /// <summary>
        /// Returns nullText for a null value. Otherwise it builds one of four layouts, chosen by
        /// the flags, from the same parsed date.
        /// </summary>
        public static string FormatDateTime(DateTime? dateTime, string nullText, bool fileNameFriendly = false, bool foolProof = false, bool restoreFriendly = false)
        {
            if (dateTime == null)
            {
                return nullText;
            }
            var parsedDt = new DateTime();
            // The value goes through its default text form and back through TryParse in the
            // current culture. The default text includes seconds, so the parsed value keeps hour,
            // minute and second. If parsing fails, the out value is DateTime.MinValue.
            DateTime.TryParse(dateTime.ToString(), out parsedDt);
            // The flags are checked in this order, so foolProof wins over fileNameFriendly, and
            // both win over restoreFriendly. The long default layout is used only when all three
            // are false.
            if (foolProof)
            {
                // Produces year-month-day hour:minute:second, for example 14:07:09 on the 5th of
                // March as "yyyy-03-05 14:07:09". The year is not zero-padded. The hour is
                // recovered by formatting and reparsing the time, which yields the same 0–23
                // value.
                return string.Format(@"{0}-{1}-{2} {3}:{4}:{5}", parsedDt.Year, parsedDt.Month.ToString("00"), parsedDt.Day.ToString("00"), DateTime.Parse(parsedDt.ToString("HH:mm:ss")).Hour.ToString("00"), parsedDt.Minute.ToString("00"), parsedDt.Second.ToString("00"));
            }
            if (fileNameFriendly)
            {
                // Layout without colons, day first: 14:07:09 on the 5th of March becomes
                // "05-03-yyyy 14h07m09".
                return string.Format(@"{0}-{1}-{2} {3}h{4}m{5}", parsedDt.Day.ToString("00"), parsedDt.Month.ToString("00"), parsedDt.Year, DateTime.Parse(parsedDt.ToString("HH:mm")).Hour.ToString("00"), parsedDt.Minute.ToString("00"), parsedDt.Second.ToString("00"));
            }
            if (restoreFriendly)
            {
                // Year-month-day plus hour and minute joined by a dash, with seconds dropped:
                // 14:07:09 becomes "... 14-07".
                return string.Format(@"{0}-{1}-{2} {3}-{4}", parsedDt.Year, parsedDt.Month.ToString("00"), parsedDt.Day.ToString("00"), DateTime.Parse(parsedDt.ToString("HH:mm:ss")).Hour.ToString("00"), parsedDt.Minute.ToString("00"));
            }
            // Default layout uses en-GB abbreviated day and month names, for example "Tue, 05 Mar
            // yyyy 14:07". It has no seconds.
            return parsedDt.ToString("ddd, dd MMM yyyy HH:mm", CultureInfoFormatting);
        }

        /// <summary>
        /// Scales a byte count to the largest unit it strictly exceeds, rounds to two decimals and
        /// appends the localized unit name. Invariant culture is used, so the decimal separator is
        /// always a dot.
        /// </summary>
        public static string FormatBytesReadable(long bytes)
        {
            string humanReadable;
            // The comparisons are strict. Exactly 1024 stays "1024 bytes", and 1073741824 (one
            // GiB) is shown as "1024 MB". As a worked case, 1536 gives 1536/1024 = 1.5 kB, and
            // 5368709120 gives 5 GB.
            if (bytes > 1073741824)
            {
                // GB
                var valGb = Math.Round(((double) bytes/1024/1024/1024), 2);
                humanReadable = valGb.ToString(CultureInfo.InvariantCulture) + " " + UiStrings.str_GB;
            }
            else if (bytes > 1048576)
            {
                // MB
                var valMb = Math.Round(((double) bytes/1024/1024), 2);
                humanReadable = valMb.ToString(CultureInfo.InvariantCulture) + " " + UiStrings.str_MB;
            }
            else if (bytes > 1024)
            {
                // kB
                var valKb = Math.Round(((double) bytes/1024), 2);
                humanReadable = valKb.ToString(CultureInfo.InvariantCulture) + " " + UiStrings.str_KB;
            }
            else
            {
                // Everything at or below 1024, including zero and negative counts, ends here.
                // Rounding a whole number leaves it unchanged.
                humanReadable = Math.Round((double) bytes, 2).ToString(CultureInfo.InvariantCulture) + " " + UiStrings.str_bytes;
            }
            return humanReadable;
        }

        /// <summary>
        /// Describes a span using only its largest non-zero component group. Smaller parts are
        /// dropped: 1 day 2 hours 3 minutes 40 seconds shows days, hours and minutes, and the 40
        /// seconds are lost.
        /// </summary>
        public static string FormatTimeSpanReadable(TimeSpan timeSpan)
        {
            string humanReadable;
            // Uses the Days/Hours/Minutes components, not the Total values. So 90 minutes has
            // Hours = 1 and Minutes = 30 and lands in the hours branch, whose resource format
            // takes those two values.
            if (timeSpan.Days > 0)
            {
                humanReadable = string.Format(UiStrings.d_h_m, timeSpan.Days, timeSpan.Hours, timeSpan.Minutes);
            }
            else if (timeSpan.Hours > 0)
            {
                humanReadable = string.Format(UiStrings.str_DashboardHistoryControl_h_Hour_m_Minute, timeSpan.Hours, timeSpan.Minutes);
            }
            else if (timeSpan.Minutes > 0)
            {
                // Singular only when the count is exactly 1, so 1 gives the singular word and 2
                // gives the plural.
                humanReadable = string.Format(@"{0} {1}", timeSpan.Minutes, timeSpan.Minutes == 1 ? UiStrings.str_minute : UiStrings.str_minutes);
            }
            else
            {
                // A zero span falls through to here and reads "0" with the plural seconds word,
                // because 0 is not 1. A negative span also lands here, since its components are
                // negative.
                humanReadable = string.Format(@"{0} {1}", timeSpan.Seconds, timeSpan.Seconds == 1 ? UiStrings.str_second : UiStrings.str_seconds);
            }
            return humanReadable;
        }

        /// <summary>
        /// Convenience overload for callers that only want the full sentence. The two HTML/short
        /// labels are computed and discarded.
        /// </summary>
        public static string FormatScheduleLabel(BackupSchedule backupSchedule)
        {
            var primaryLabel = "";
            var morelabel = "";
            return FormatScheduleLabel(backupSchedule, out primaryLabel, out morelabel);
        }

        /// <summary>
        /// Returns a one-sentence description of the schedule and fills two shorter labels.
        /// primaryLabel is a seven-day HTML strip for weekly schedules, or a short "Nth of every
        /// Month" phrase for monthly ones. secondaryLabel is the start time "HH:mm " plus an
        /// offsite marker when one applies. A null schedule, or a null PrimaryDays or SecondaryDays
        /// where they are read, throws.
        /// </summary>
        public static string FormatScheduleLabel(BackupSchedule schedule, out string primaryLabel, out string secondaryLabel)
        {
            var returnValue = "";
            primaryLabel = "";
            // Set before the switch, so every schedule type gets the start time. It ends with a
            // trailing space, which is kept when the offsite span is appended.
            secondaryLabel = string.Format(@"{0}:{1} ", schedule.StartTime.Hours.ToString("00"), schedule.StartTime.Minutes.ToString("00"));
            switch (schedule.ScheduleType)
            {
                case ScheduleType.Weekly:

                    // For a weekly schedule, an empty day set means no automatic runs. This case
                    // gets the fixed manual text and no time.
                    if (!schedule.PrimaryDays.Any())
                    {
                        returnValue = "Manual backups only";
                    }
                    else if (schedule.PrimaryDays.Contains(DayOfWeek.Monday) &&
                             schedule.PrimaryDays.Contains(DayOfWeek.Tuesday) &&
                             schedule.PrimaryDays.Contains(DayOfWeek.Wednesday) &&
                             schedule.PrimaryDays.Contains(DayOfWeek.Thursday) &&
                             schedule.PrimaryDays.Contains(DayOfWeek.Friday) &&
                             schedule.PrimaryDays.Contains(DayOfWeek.Saturday) &&
                             schedule.PrimaryDays.Contains(DayOfWeek.Sunday))
                    {
                        // Reached only when all seven days are present. Since only Contains is
                        // tested, duplicate days in PrimaryDays do not change which wording is
                        // chosen.
                        returnValue = string.Format(@"daily at {0}:{1}", schedule.StartTime.Hours.ToString("00"), schedule.StartTime.Minutes.ToString("00"));
                    }
                    else if (schedule.PrimaryDays.Contains(DayOfWeek.Monday) &&
                             schedule.PrimaryDays.Contains(DayOfWeek.Tuesday) &&
                             schedule.PrimaryDays.Contains(DayOfWeek.Wednesday) &&
                             schedule.PrimaryDays.Contains(DayOfWeek.Thursday) &&
                             schedule.PrimaryDays.Contains(DayOfWeek.Friday) &&
                             !schedule.PrimaryDays.Contains(DayOfWeek.Saturday) &&
                             !schedule.PrimaryDays.Contains(DayOfWeek.Sunday))
                    {
                        // Needs exactly Monday to Friday with neither weekend day. Monday to
                        // Friday plus Saturday alone falls through to the listed-days wording.
                        returnValue = string.Format(@"Weekdays at {0}:{1}", schedule.StartTime.Hours.ToString("00"), schedule.StartTime.Minutes.ToString("00"));
                    }
                    else if (
                        !schedule.PrimaryDays.Contains(DayOfWeek.Monday) &&
                        !schedule.PrimaryDays.Contains(DayOfWeek.Tuesday) &&
                        !schedule.PrimaryDays.Contains(DayOfWeek.Wednesday) &&
                        !schedule.PrimaryDays.Contains(DayOfWeek.Thursday) &&
                        !schedule.PrimaryDays.Contains(DayOfWeek.Friday) &&
                        schedule.PrimaryDays.Contains(DayOfWeek.Saturday) &&
                        schedule.PrimaryDays.Contains(DayOfWeek.Sunday))
                    {
                        // Needs both weekend days and no weekday. Saturday alone is listed as
                        // "Saturdays at ...".
                        returnValue = string.Format(@"Weekends at {0}:{1}", schedule.StartTime.Hours.ToString("00"), schedule.StartTime.Minutes.ToString("00"));
                    }
                    else
                    {
                        // Builds a comma-separated list in the order PrimaryDays enumerates, not
                        // in calendar order.
                        var selecteddays = "";
                        var i = 0;
                        {
                            foreach (var day in schedule.PrimaryDays)
                            {
                                switch (day)
                                {
                                    case DayOfWeek.Monday:
                                        // More than two entries switch every name to its
                                        // three-letter form. For example, {Mon, Wed, Fri} gives
                                        // "Mon, Wed, Fri at 07:30", while {Tue, Thu} gives
                                        // "Tuesdays, Thursdays at 07:30". Count() counts
                                        // duplicates too.
                                        selecteddays += schedule.PrimaryDays.Count() > 2 ? "Mon" : "Mondays";
                                        break;
                                    case DayOfWeek.Tuesday:
                                        selecteddays += schedule.PrimaryDays.Count() > 2 ? "Tue" : "Tuesdays";
                                        break;
                                    case DayOfWeek.Wednesday:
                                        selecteddays += schedule.PrimaryDays.Count() > 2 ? "Wed" : "Wednesdays";
                                        break;
                                    case DayOfWeek.Thursday:
                                        selecteddays += schedule.PrimaryDays.Count() > 2 ? "Thu" : "Thursdays";
                                        break;
                                    case DayOfWeek.Friday:
                                        selecteddays += schedule.PrimaryDays.Count() > 2 ? "Fri" : "Fridays";
                                        break;
                                    case DayOfWeek.Saturday:
                                        selecteddays += schedule.PrimaryDays.Count() > 2 ? "Sat" : "Saturdays";
                                        break;
                                    case DayOfWeek.Sunday:
                                        selecteddays += schedule.PrimaryDays.Count() > 2 ? "Sun" : "Sundays";
                                        break;
                                }
                                // i counts days written so far. A separator is added after every
                                // day except the last, so the list has no trailing comma.
                                i++;
                                if (i != schedule.PrimaryDays.Count())
                                {
                                    selecteddays += ", ";
                                }
                                else
                                {
                                    selecteddays = selecteddays ?? "";
                                }
                            }
                        }
                        // Joins the day list with the zero-padded start time, for example "Mon,
                        // Wed, Fri at 07:30".
                        returnValue = string.Format(@"{0} at {1}:{2}", selecteddays, schedule.StartTime.Hours.ToString("00"), schedule.StartTime.Minutes.ToString("00"));
                    }
                    primaryLabel = "";
                    // Builds the HTML strip for weekly schedules in Monday-to-Sunday order.
                    for (var j = 1; j < 8; j++)
                    {
                        // DayOfWeek numbers Sunday as 0, so j runs 1 to 7 and maps 7 to 0. This
                        // puts Sunday last. The default branch below is never reached by these
                        // values.
                        var dayofWeek = j == 7 ? 0 : j;
                        string abrev;
                        switch ((DayOfWeek) dayofWeek)
                        {
                            case DayOfWeek.Sunday:
                                abrev = "Su";
                                break;
                            case DayOfWeek.Monday:
                                abrev = "Mo";
                                break;
                            case DayOfWeek.Tuesday:
                                abrev = "Tu";
                                break;
                            case DayOfWeek.Wednesday:
                                abrev = "We";
                                break;
                            case DayOfWeek.Thursday:
                                abrev = "Th";
                                break;
                            case DayOfWeek.Friday:
                                abrev = "Fr";
                                break;
                            case DayOfWeek.Saturday:
                                abrev = "Sa";
                                break;
                            default:
                                throw new ArgumentOutOfRangeException();
                        }
                        // Marks a day as included when any primary day equals it. Each cell
                        // becomes a span with class "day included" or "day " (trailing space)
                        // around a two-letter abbreviation, for example "<span class='day
                        // included'>Mo</span>".
                        var matched = schedule.PrimaryDays.Any(week => week == (DayOfWeek) dayofWeek);
                        primaryLabel += string.Format("<span class='day {0}'>{1}</span>", matched ? "included" : "", abrev);
                    }
                    break;
                case ScheduleType.Monthly:
                    // For Monthly, DayOfMonth is the calendar day, for example 3 gives "3rd". The
                    // projections clamp a day past the month's end to its last day, but this text
                    // does not.
                    var dayOfMonth = AsOrdinal(schedule.DayOfMonth);
                    returnValue = string.Format(@"The {0} of every month at {1}:{2}", dayOfMonth, schedule.StartTime.Hours.ToString("00"), schedule.StartTime.Minutes.ToString("00"));
                    primaryLabel = string.Format(@"{0} of every Month", dayOfMonth);
                    break;
                case ScheduleType.MonthlyRelative:
                    string which;
                    // For MonthlyRelative, DayOfMonth is which occurrence of the weekday to use.
                    // The value 5 is shown as "Last", and any other value as an ordinal, for
                    // example 2 gives "2nd". This matches the projection methods, where any value
                    // above 4 means the last occurrence.
                    switch (schedule.DayOfMonth)
                    {
                        case 5:
                            which = "Last";
                            break;
                        default:
                            which = AsOrdinal(schedule.DayOfMonth);
                            break;
                    }
                    var dayOfWk = "";
                    var gotmyday = DayOfWeek.Monday;
                    // Only the first primary day is used. With none configured, the label defaults
                    // to Monday.
                    if (schedule.PrimaryDays.Any())
                    {
                        gotmyday = schedule.PrimaryDays.First();
                    }
                    switch (gotmyday)
                    {
                        case DayOfWeek.Monday:
                            dayOfWk = "Monday";
                            break;
                        case DayOfWeek.Tuesday:
                            dayOfWk = "Tuesday";
                            break;
                        case DayOfWeek.Wednesday:
                            dayOfWk = "Wednesday";
                            break;
                        case DayOfWeek.Thursday:
                            dayOfWk = "Thursday";
                            break;
                        case DayOfWeek.Friday:
                            dayOfWk = "Friday";
                            break;
                        case DayOfWeek.Saturday:
                            dayOfWk = "Saturday";
                            break;
                        case DayOfWeek.Sunday:
                            dayOfWk = "Sunday";
                            break;
                    }
                    // Produces, for example, "The 2nd Tuesday of every Month at 09:00".
                    returnValue = string.Format(@"The {0} {1} of every Month at {2}:{3}", which, dayOfWk, schedule.StartTime.Hours.ToString("00", CultureInfoFormatting), schedule.StartTime.Minutes.ToString("00", CultureInfoFormatting));
                    primaryLabel = string.Format(@"{0} {1} of every Month", which, dayOfWk);
                    break;
            }
            // Decides whether the offsite marker applies. Weekly schedules use the presence of any
            // secondary day. The monthly kinds use the SecondaryMonthly flag alone, even when no
            // secondary day is set.
            var offline = (schedule.ScheduleType == ScheduleType.Weekly && schedule.SecondaryDays.Any()) || (schedule.ScheduleType != ScheduleType.Weekly && schedule.SecondaryMonthly);
            {
                if (offline)
                {
                    // The same icon markup, with a localized tooltip, is appended to both the
                    // sentence and secondaryLabel. Callers that render either as plain text will
                    // show the raw HTML.
                    var post = string.Format(@" <i class='fa fa-cloud-upload tooltips' data-original-title='{0}'></i>", UiStrings.str_Follow_up_with_an_Offsite_copy);
                    returnValue += post;
                    secondaryLabel += string.Format(@" <span>+ {0}</span>", post);
                }
                return returnValue;
            }
        }

        /// <summary>
        /// Turns a retention length in days into "number unit" text using the two lookup helpers
        /// below. Zero or negative means keep forever. For example, 14 gives "2" plus the plural
        /// week word, and 45 gives "45" plus the plural day word.
        /// </summary>
        public static string FormatRetentionLabel(int days)
        {
            if (days <= 0)
            {
                return UiStrings.RetentionGroupControl_CalculateRetentionGroupLabel_Never_delete_old_versions;
            }
            // Both helpers switch on the same set of exact values. Any value outside that set
            // falls back to a day count.
            var period = CalculateRetentionPeriodNumber(days);
            var type = CalculateRetentionPeriodType(days);
            return string.Format(@"{0} {1}", period, type);
        }

        /// <summary>
        /// Describes a pool by its first location only. The result is prefixed with an icon tag
        /// unless textOnly is set. A local drive attached to a host gets " on &lt;host&gt;". A null
        /// or empty pool gives "Not Set". BackupLocations itself must not be null, because Any() is
        /// called on it.
        /// </summary>
        public static string FormatBackupLocationPoolLabel(BackupLocationPool backupLocationPool, bool textOnly = false)
        {
            var result = "Not Set";
            if (backupLocationPool == null || !backupLocationPool.BackupLocations.Any())
            {
                return result;
            }
            // The emptiness check above makes this non-null unless the collection holds a null
            // entry. In that case the "Not Set" text is returned.
            var firstLocaiton = backupLocationPool.BackupLocations.FirstOrDefault();
            if (firstLocaiton == null)
            {
                return result;
            }
            // With textOnly, the prefix is cleared so only the location text remains. A location
            // type outside the three handled cases keeps "Not Set" as a prefix.
            if (!textOnly)
            {
                switch (firstLocaiton.LocationType)
                {
                    case LocationType.Local:
                        result = @"<i class='fa fa-hdd-o'></i> ";
                        break;
                    case LocationType.Network:
                        result = @"<i class='fa fa-sitemap'></i> ";
                        break;
                    case LocationType.Server:
                        result = @"<i class='fa fa-cloud'></i> ";
                        break;
                }
            }
            else
            {
                result = string.Empty;
            }
            // The location's own ToString supplies the main text after the icon.
            result += firstLocaiton.ToString();
            // A location whose type says Local must actually be a LocalBackupLocation. The direct
            // cast on the next line throws InvalidCastException otherwise.
            if (firstLocaiton.LocationType == LocationType.Local)
            {
                // Is connected to host
                var localBackupLocation = (LocalBackupLocation) firstLocaiton;
                if (localBackupLocation.ConnectedToHost != null)
                {
                    if (!textOnly)
                    {
                        // Shows the host label when it is non-empty, else the host name, wrapped
                        // in muted markup with a server icon.
                        result += string.Format(@" on <span class='text-muted'><i class='fa fa-server'></i> {0}</span>", string.IsNullOrEmpty(localBackupLocation.ConnectedToHost.HostLabel)
                            ? localBackupLocation.ConnectedToHost.HostName
                            : localBackupLocation.ConnectedToHost.HostLabel);
                    }
                    else
                    {
                        result += string.Format(@" on {0}", string.IsNullOrEmpty(localBackupLocation.ConnectedToHost.HostLabel)
                            ? localBackupLocation.ConnectedToHost.HostName
                            : localBackupLocation.ConnectedToHost.HostLabel);
                    }
                }
            }
            return result;
        }


        /// <summary>
        /// Short name for a location, built per type. Local drives give "Drive &lt;id&gt;
        /// (&lt;volume&gt;) on &lt;host label&gt;", network shares give the server-and-share part
        /// of the UNC path, servers give their address, and Auto gives an empty string. A null
        /// argument throws. A subtype mismatch leaves the name empty.
        /// </summary>
        public static string FormatBackupLocationName(BackupLocation backupLocation)
        {
            var locationName = string.Empty;
            switch (backupLocation.LocationType)
            {
                case LocationType.Local:
                    var localBackupLocation = backupLocation as LocalBackupLocation;
                    if (localBackupLocation != null)
                    {
                        // Falls back to the last used device id when the current one is null or
                        // empty. The volume part is added only when a volume name exists.
                        locationName = string.Format("Drive {0}",
                            string.IsNullOrEmpty(localBackupLocation.DeviceId) ? localBackupLocation.LastUsedDeviceId : localBackupLocation.DeviceId);
                        if (!string.IsNullOrEmpty(localBackupLocation.VolumeName))
                        {
                            locationName += string.Format(" ({0})", localBackupLocation.VolumeName);
                        }
                        if (localBackupLocation.ConnectedToHost != null)
                        {
                            // Uses HostLabel as is, with no fallback to HostName, unlike
                            // FormatBackupLocationPoolLabel.
                            locationName += string.Format(" on {0}", localBackupLocation.ConnectedToHost.HostLabel);
                        }
                    }
                    break;
                case LocationType.Network:
                    var networkLocation = backupLocation as NetworkBackupLocation;
                    if (networkLocation != null)
                    {
                        // Finds the fourth backslash, so the name keeps only the server and share.
                        // For example, \\srv\share\dir gives \\srv\share. A path with fewer than
                        // four backslashes is the name as it stands.
                        var nthSlash = networkLocation.UncPath.Select((c, i) => new {c, i}).Where(x => x.c == @"\"[0]).Skip(3).FirstOrDefault();
                        // -1 marks "no fourth backslash", in which case the whole path is used.
                        var n = nthSlash != null ? nthSlash.i : -1;
                        if (n > -1)
                        {
                            locationName = networkLocation.UncPath.Substring(0, n);
                        }
                        else
                        {
                            locationName = networkLocation.UncPath;
                        }
                    }
                    break;
                case LocationType.Server:
                    var serverLocation = backupLocation as ServerBackupLocation;
                    if (serverLocation != null)
                    {
                        // The server case shows the bare address. The port is added only by
                        // FormatBackupLocationDescription.
                        locationName = serverLocation.ServerAddress;
                    }
                    break;
                case LocationType.Auto:
                    return string.Empty;
            }
            return locationName;
        }

        /// <summary>
        /// Longer description of a location. Local drives use their ToString, network shares use
        /// the full UNC path, servers use "address:port" when the port is positive, and Auto gives
        /// an empty string.
        /// </summary>
        public static string FormatBackupLocationDescription(BackupLocation backupLocation)
        {
            var locationName = string.Empty;
            switch (backupLocation.LocationType)
            {
                case LocationType.Local:
                    var localBackupLocation = backupLocation as LocalBackupLocation;
                    if (localBackupLocation != null)
                    {
                        locationName = localBackupLocation.ToString();
                    }
                    break;
                case LocationType.Network:
                    var networkLocaiton = backupLocation as NetworkBackupLocation;
                    if (networkLocaiton != null)
                    {
                        locationName = networkLocaiton.UncPath;
                    }
                    break;
                case LocationType.Server:
                    var serverLocation = backupLocation as ServerBackupLocation;
                    if (serverLocation != null)
                    {
                        locationName = serverLocation.ServerAddress;
                        // A zero or negative port is left out, so the text is just the address.
                        if (serverLocation.ControlPort > 0)
                        {
                            locationName += string.Format(@":{0}", serverLocation.ControlPort.ToString(CultureInfo.InvariantCulture));
                        }
                    }
                    break;
                case LocationType.Auto:
                    return string.Empty;
            }
            return locationName;
        }

        /// <summary>
        /// Produces display labels for upcoming local backups of the given schedules. Each label
        /// gets an offsite note when the next entry in time order is an offsite copy. The list is
        /// capped at 100 labels. Both projections run with their defaults: start today and drop
        /// past monthly times.
        /// </summary>
        public static List<string> FormatSchedulePreview(List<BackupSchedule> schedules, ILogProvider logProvider)
        {
            var returnValue = new List<string>();
            // Combine all back-up times for selected virtual machines in each schedule
            var nextBackups = new List<BackupTimeReviewBrief>();
            // Offsite times come from the secondary settings and local times from the primary
            // days. Each is already unique by time within its own SortedList.
            var offsiteBackups = GetNextOffsiteCopies(schedules, logProvider);
            var localBackups = GetNextBackups(schedules, logProvider);
            // Where is evaluated lazily, so each check sees entries added earlier in the same
            // loop. A time appears at most once per kind, but the same time may exist once as
            // local and once as offsite.
            foreach (var item in localBackups.Where(kvp => !BackupListContainsTime(nextBackups.ToList(), false, kvp.Key)))
            {
                nextBackups.Add(new BackupTimeReviewBrief(item.Key, item.Value, false));
            }
            foreach (var item in offsiteBackups.Where(kvp => !BackupListContainsTime(nextBackups.ToList(), true, kvp.Key)))
            {
                nextBackups.Add(new BackupTimeReviewBrief(item.Key, item.Value, true));
            }
            // Ordering comes from BackupTimeReviewBrief's own comparison. Whether an offsite entry
            // at exactly the same minute as a local one comes after it depends on that comparison.
            nextBackups.Sort();
            // For Each Local Backup Time
            var i = 0;
            foreach (var item in nextBackups)
            {
                // Offsite entries are never listed themselves. They only annotate the local entry
                // just before them. i still advances so it keeps matching item's position in
                // nextBackups.
                if (item.Secondary)
                {
                    i++;
                    continue;
                }
                // nextIndex is the position of the entry right after this one in time order.
                var nextIndex = i + 1;
                {
                    // if (none) times in the future from local schedule on those VMs
                    if (item.Time <= DateTime.Now)
                    {
                        // Weekly projections start from Monday of the current week and are not
                        // filtered by time. Past days of this week therefore reach this loop and
                        // are skipped here.
                        i++;
                        continue;
                    }
                    // Is the next valid time an offsite copy?
                    if (nextIndex < nextBackups.Count())
                    {
                        // Only the directly following entry counts. For example, local backups at
                        // 01:00 and 02:00 with an offsite copy at 03:00 annotate just the 02:00
                        // label.
                        if (nextBackups[nextIndex].Secondary)
                        {
                            returnValue.Add(string.Format(@"{0} ({1})", item.Label, UiStrings.str_Copy_Backup_to_Offsite_location));
                        }
                        else
                        {
                            returnValue.Add(item.Label);
                        }
                    }
                    else
                    {
                        returnValue.Add(item.Label);
                    }
                    // The count is checked after each added label, so at most 100 labels are
                    // returned.
                    i++;
                    // Add limit
                    if (returnValue.Count >= 100)
                    {
                        break;
                    }
                }
            }
            return returnValue;
        }

        /// <summary>
        /// Returns midnight of the most recent startOfWeek day on or before dt. For a Wednesday
        /// with Monday as start, diff is 3 − 1 = 2, giving the Monday two days earlier. For a
        /// Sunday, diff is 0 − 1 = −1, adjusted to 6, giving the Monday six days earlier.
        /// </summary>
        private static DateTime StartOfWeek(DateTime dt, DayOfWeek startOfWeek)
        {
            var diff = (int) dt.DayOfWeek - (int) startOfWeek;
            if (diff < 0)
            {
                diff += 7;
            }
            return dt.AddDays(-1*diff).Date;
        }

        /// <summary>
        /// Builds one entry per day of the month containing startDate. It fills each day with the
        /// local and offsite run times of every enabled schedule, for each virtual machine that is
        /// assigned to that schedule, not marked for unassignment, and present in vmFilter.
        /// Same-minute duplicates per machine are then merged and each day is sorted. Only
        /// startDate's year and month matter, and vmFilter must not be null.
        /// </summary>
        public static List<SchedulePreviewDayBrief> GetSchedulePreviewDayBriefsForMonth(List<BackupScheduleItemBrief> schedules, List<SummaryVirtualMachineBrief> vmFilter, ILogProvider logProvider, DateTime? startDate = null)
        {
            if (startDate == null)
            {
                startDate = DateTime.Now;
            }
            // The list index equals day − 1. Later inserts rely on this, so the list must not be
            // reordered before they run.
            var daysInMonth = DateTime.DaysInMonth(startDate.Value.Year, startDate.Value.Month);
            var returnValue = new List<SchedulePreviewDayBrief>();
            // for each day in month
            for (var i = 1; i <= daysInMonth; i++)
            {
                // Each day label reads like "Tuesday, 5th March", using en-GB names and AsOrdinal
                // for the day number.
                returnValue.Add(new SchedulePreviewDayBrief()
                {
                    Day = i,
                    Month = startDate.Value.Month,
                    Year = startDate.Value.Year,
                    SchedulePreviewDayItemBriefs = new List<SchedulePreviewDayItemBrief>(),
                    Label = string.Format("{0}, {1} {2}", new DateTime(startDate.Value.Year, startDate.Value.Month, i).ToString("dddd", CultureInfoFormatting), AsOrdinal(i), CultureInfoFormatting.DateTimeFormat.GetMonthName(startDate.Value.Month))
                });
            }
            {
                // for each schedule
                foreach (var backupScheduleItemBrief in schedules)
                {
                    {
                        // if schedule enabled
                        if (backupScheduleItemBrief.Enabled)
                        {
                            // The brief is mapped to a BackupSchedule so the same projection code
                            // as the rest of this class can be reused. Each schedule is projected
                            // on its own so its times can be tied to its own virtual machines.
                            var backupSchedule = BackupScheduleMapper.Map(backupScheduleItemBrief);
                            // get local backup times
                            var tempList = new List<BackupSchedule>();
                            tempList.Add(backupSchedule);
                            // Starts from the 1st of the month with allowPastDates set, so monthly
                            // times earlier in the month are kept. Monthly-relative times are
                            // still limited to those after now by the projection itself.
                            var nextBackupTimesForMonth = GetNextBackups(tempList.ToList(), logProvider,
                                new DateTime(startDate.Value.Year, startDate.Value.Month, 1), true);
                            // get offsite copies backup times
                            var tempList2 = new List<BackupSchedule>();
                            tempList2.Add(backupSchedule);
                            var nextOffsiteCopyTimesForMonth = GetNextOffsiteCopies(tempList2.ToList(), logProvider,
                                new DateTime(startDate.Value.Year, startDate.Value.Month, 1), true);
                            // Local Backups
                            foreach (var pair in nextBackupTimesForMonth)
                            {
                                // Projections reach beyond the month: weekly ones start on the
                                // Monday of the week holding the 1st, possibly in the previous
                                // month, and run 40 weeks. Both month and year must match before
                                // the day index is used.
                                if (pair.Key.Month != startDate.Value.Month)
                                {
                                    continue;
                                }
                                if (pair.Key.Year != startDate.Value.Year)
                                {
                                    continue;
                                }
                                // for each VM
                                foreach (var virtualMachine in backupScheduleItemBrief.VirtualMachines)
                                {
                                    // A machine counts only if it has an assignment row for this
                                    // schedule id flagged Assigned, is not marked for
                                    // unassignment, and matches a filter entry on both system id
                                    // and host id.
                                    if ((virtualMachine.BackupSchedules.Any(item => item.ScheduleId == backupScheduleItemBrief.Id && item.Assigned)) && ((!virtualMachine.MarkedForUnassignment) && vmFilter.Any(brief => brief.VirtualMachineSystemId == virtualMachine.VirtualMachineSystemId && brief.HostId == virtualMachine.HostId)))
                                    {
                                        returnValue[pair.Key.Day - 1].SchedulePreviewDayItemBriefs.Add(new SchedulePreviewDayItemBrief()
                                        {
                                            Hour = pair.Key.Hour,
                                            Minutes = pair.Key.Minute,
                                            IsSecondary = false,
                                            VirtualMachineBrief = virtualMachine,
                                            Label = virtualMachine.VirtualMachineFullyQualifiedName
                                        });
                                    }
                                }
                            }
                            // Offsite Copy Backups
                            foreach (var pair in nextOffsiteCopyTimesForMonth)
                            {
                                if (pair.Key.Month != startDate.Value.Month)
                                {
                                    continue;
                                }
                                if (pair.Key.Year != startDate.Value.Year)
                                {
                                    continue;
                                }
                                // for each VM
                                foreach (var virtualMachine in backupScheduleItemBrief.VirtualMachines)
                                {
                                    if ((virtualMachine.BackupSchedules.Any(item => item.ScheduleId == backupScheduleItemBrief.Id && item.Assigned)) && ((!virtualMachine.MarkedForUnassignment) && vmFilter.Any(brief => brief.VirtualMachineSystemId == virtualMachine.VirtualMachineSystemId && brief.HostId == virtualMachine.HostId)))
                                    {
                                        returnValue[pair.Key.Day - 1].SchedulePreviewDayItemBriefs.Add(new SchedulePreviewDayItemBrief()
                                        {
                                            Hour = pair.Key.Hour,
                                            Minutes = pair.Key.Minute,
                                            IsSecondary = true,
                                            VirtualMachineBrief = virtualMachine,
                                            Label = virtualMachine.VirtualMachineFullyQualifiedName
                                        });
                                    }
                                }
                            }
                        } // end if enabled
                    }
                } // end for each schedule
            }
            // Post-processing per day: remove equal items, merge same-minute entries per machine,
            // then sort.
            foreach (var day in returnValue)
            {
                // Distinct uses SchedulePreviewDayItemBrief's own equality. Entries that are equal
                // only by content may survive it, which the merge pass below handles.
                day.SchedulePreviewDayItemBriefs = day.SchedulePreviewDayItemBriefs.Distinct().ToList();
                // Find duplicate time entries, if we find more than 1 duplicate, roll them into one and union the offsite bool ;
                for (var j = day.SchedulePreviewDayItemBriefs.Count - 1; j >= 0; j--)
                {
                    // The loop runs from the end, so RemoveAt(j) never shifts an entry that has
                    // not been visited yet.
                    var currentItem = day.SchedulePreviewDayItemBriefs[j];
                    // Groups entries for the same machine (by machine id, system id and host id)
                    // at the same hour and minute, whether local or offsite.
                    var itemsWithSameTime = day.SchedulePreviewDayItemBriefs.Where(brief => brief.VirtualMachineBrief.VirtualMachineId == currentItem.VirtualMachineBrief.VirtualMachineId && brief.VirtualMachineBrief.VirtualMachineSystemId == currentItem.VirtualMachineBrief.VirtualMachineSystemId && brief.VirtualMachineBrief.HostId == currentItem.VirtualMachineBrief.HostId && brief.Hour == currentItem.Hour && brief.Minutes == currentItem.Minutes).ToList();
                    // When the group has more than one entry, the current one is dropped after the
                    // offsite flag is spread over the group. The earliest-positioned copy is the
                    // one kept, because by the time j reaches it the group has one member. For
                    // example, local at index 0 and offsite at index 3 for the same machine at
                    // 02:00 leave one offsite entry at index 0.
                    if (itemsWithSameTime.Count() > 1)
                    {
                        // if any are offsite, make them all offsite.
                        if (itemsWithSameTime.Any(brief => brief.IsSecondary) == true)
                        {
                            foreach (var item in itemsWithSameTime)
                            {
                                item.IsSecondary = true;
                            }
                        }
                        // remove entry from collection
                        day.SchedulePreviewDayItemBriefs.RemoveAt(j);
                    }
                }
                // Sorts local entries before offsite ones. Then it orders by hour and minute
                // joined as invariant text and compared as strings, then by machine name.
                day.SchedulePreviewDayItemBriefs = day.SchedulePreviewDayItemBriefs.OrderBy(brief =>
                        brief.IsSecondary).ThenBy(brief => brief.Hour.ToString(CultureInfo.InvariantCulture) + brief.Minutes.ToString(CultureInfo.InvariantCulture))
                    .ThenBy(brief => brief.VirtualMachineBrief.VirtualMachineName).ToList();
            }
            return returnValue;
        }

        /// <summary>
        /// True only when an entry has both the same kind (offsite or local) and exactly the same
        /// time.
        /// </summary>
        public static bool BackupListContainsTime(List<BackupTimeReviewBrief> list, bool secondary, DateTime time)
        {
            return list.Any(item => item.Secondary == secondary && item.Time == time);
        }

        /// <summary>
        /// Projects offsite copy times for all schedules into a list sorted by time, with a ready
        /// label per time. When two schedules hit the same minute, the first label is kept.
        /// startDate defaults to today's midnight. An exception anywhere outside the per-month try
        /// stops the remaining schedules and returns what was gathered so far.
        /// </summary>
        public static SortedList<DateTime, string> GetNextOffsiteCopies(List<BackupSchedule> schedules, ILogProvider logProvider, DateTime? startDate = null, bool allowPastDates = false)
        {
            if (startDate == null)
            {
                startDate = DateTime.Today;
            }
            var result = new SortedList<DateTime, string>();
            // One try around the whole loop means a failing schedule is traced and the rest are
            // skipped. Whatever times were already added are still returned.
            try
            {
                foreach (var schedule in schedules)
                {
                    switch (schedule.ScheduleType)
                    {
                        case ScheduleType.Weekly:
                            // Weekly times are counted from the Monday of startDate's week, so
                            // days earlier in that week are produced too.
                            var dnow = StartOfWeek(startDate.Value, DayOfWeek.Monday);
                            // Covers 40 weeks, so a schedule with n secondary days yields up to 40
                            // × n entries.
                            for (var i = 0; i < 40; i++)
                            {
                                foreach (var dayOfWeek in schedule.SecondaryDays)
                                {
                                    var test = new DateTime(dnow.Year, dnow.Month, dnow.Day, schedule.StartTime.Hours, schedule.StartTime.Minutes, 0);
                                    // Offsets each day from Monday. Monday has no case and stays
                                    // at offset 0.
                                    switch (dayOfWeek)
                                    {
                                        case DayOfWeek.Tuesday:
                                            test = test.AddDays(1);
                                            break;
                                        case DayOfWeek.Wednesday:
                                            test = test.AddDays(2);
                                            break;
                                        case DayOfWeek.Thursday:
                                            test = test.AddDays(3);
                                            break;
                                        case DayOfWeek.Friday:
                                            test = test.AddDays(4);
                                            break;
                                        case DayOfWeek.Saturday:
                                            test = test.AddDays(5);
                                            break;
                                        case DayOfWeek.Sunday:
                                            test = test.AddDays(6);
                                            break;
                                    }
                                    // Moves the candidate i whole weeks forward. Weekly times are
                                    // not checked against now or allowPastDates.
                                    test = test.AddDays(7 * i);
                                    // Add string representation
                                    string label;
                                    // Today and tomorrow get relative wording. Any other date gets
                                    // en-GB "dddd, MMM d" plus the localized "at" and the time.
                                    // This weekly branch uses the status variants of the resource
                                    // strings with no added space.
                                    if (test.Date == DateTime.Today)
                                    {
                                        label = UiStrings.str_Status_Today_at + test.ToString("HH:mm");
                                    }
                                    else if (test.Date == DateTime.Today.AddDays(1))
                                    {
                                        label = UiStrings.str_Status_Tomorrow_at + test.ToString("HH:mm");
                                    }
                                    else
                                    {
                                        label = test.ToString("dddd, MMM d", CultureInfoFormatting) + @" " + UiStrings.str_at + @" " + test.ToString("HH:mm");
                                    }
                                    // SortedList.Add throws on a duplicate key, so the check both
                                    // avoids that and keeps the first label.
                                    if (!result.ContainsKey(test))
                                    {
                                        result.Add(test, label);
                                    }
                                }
                            }
                            break;
                        case ScheduleType.Monthly:
                            // Monthly offsite copies are produced only when SecondaryMonthly is
                            // set. Secondary days play no part here.
                            if (schedule.SecondaryMonthly)
                            {
                                // Starts from the 1st of startDate's month and covers it plus the
                                // next nine months.
                                var mnow = new DateTime(startDate.Value.Year, startDate.Value.Month, 1);
                                // For Months
                                for (var i = 0; i < 10; i++)
                                {
                                    // A failure for one month is traced and that month is skipped,
                                    // without stopping the rest.
                                    try
                                    {
                                        var dateInMonth = (i == 0) ? mnow : mnow.AddMonths(i);
                                        var days = DateTime.DaysInMonth(dateInMonth.Year, dateInMonth.Month);
                                        // Clamps the configured day to the month's length. For
                                        // example, 31 becomes 30 in a 30-day month, and 28 or 29
                                        // in February. A day value below 1 makes the constructor
                                        // throw, which the catch above logs.
                                        var daytime = new DateTime(dateInMonth.Year, dateInMonth.Month, (schedule.DayOfMonth > days) ? days : schedule.DayOfMonth, schedule.StartTime.Hours, schedule.StartTime.Minutes, 0);
                                        string label;
                                        if (daytime.Date == DateTime.Today)
                                        {
                                            label = UiStrings.str_Today_at + @" " + daytime.ToString("HH:mm");
                                        }
                                        else if (daytime.Date == DateTime.Today.AddDays(1))
                                        {
                                            label = UiStrings.str_Tomorrow_at + @" " + daytime.ToString("HH:mm");
                                        }
                                        else
                                        {
                                            label = daytime.ToString("dddd, MMM d", CultureInfoFormatting) + @" " + UiStrings.str_at + @" " + daytime.ToString("HH:mm");
                                        }
                                        if (!result.ContainsKey(daytime))
                                        {
                                            // Past times are kept only when allowPastDates is set,
                                            // as the calendar preview does.
                                            if (daytime > DateTime.Now || allowPastDates)
                                            {
                                                result.Add(daytime, label);
                                            }
                                        }
                                    }
                                    catch (Exception exception)
                                    {
                                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, string.Format(@"Cannot Get times for UI: {0}", exception.Message));
                                    }
                                }
                            }
                            break;
                        case ScheduleType.MonthlyRelative:
                            // Needs SecondaryMonthly and at least one secondary day. Only the
                            // first secondary day is used as the weekday to count.
                            if (schedule.SecondaryMonthly && schedule.SecondaryDays.Any())
                            {
                                var currentDate = startDate.Value;
                                // datestamp walks day by day through each month. lastday and
                                // lastdaynum remember the latest match for the "last occurrence"
                                // case.
                                var datestamp = new DateTime(currentDate.Year, currentDate.Month, 1, schedule.StartTime.Hours, schedule.StartTime.Minutes, 0);
                                var lastday = new DateTime(currentDate.Year, currentDate.Month, 1, schedule.StartTime.Hours, schedule.StartTime.Minutes, 0);
                                var lastdaynum = 0;
                                // for X months
                                for (var i = 0; i < 25; i++)
                                {
                                    // get qty days in month
                                    var daysinthismonth = DateTime.DaysInMonth(datestamp.Year, datestamp.Month);
                                    // ordinal counts occurrences of the weekday in the current
                                    // month, restarting each month.
                                    var ordinal = 0;
                                    // for x days in month
                                    for (var ii = 1; ii <= daysinthismonth; ii++)
                                    {
                                        // if day of week
                                        if (datestamp.DayOfWeek == schedule.SecondaryDays.First())
                                        {
                                            ordinal++;
                                            // if ordinal matches, break
                                            if (schedule.DayOfMonth < 5 && ordinal == schedule.DayOfMonth)
                                            {
                                                break;
                                            }
                                            // DayOfMonth 1 to 4 stops the walk at that occurrence,
                                            // which every month has. For example, for the 2nd
                                            // Tuesday in a month starting on a Thursday, matches
                                            // fall on the 6th and 13th, so the walk stops on the
                                            // 13th. Any value above 4 walks the whole month and
                                            // keeps the last match.
                                            if (schedule.DayOfMonth > 4)
                                            {
                                                lastdaynum = ii;
                                                lastday = datestamp;
                                            }
                                        }
                                        datestamp = datestamp.AddDays(1);
                                    }
                                    // For the last-occurrence case the walk has run past the
                                    // month's end, so datestamp is rebuilt from the remembered day
                                    // and month.
                                    if (schedule.DayOfMonth > 4)
                                    {
                                        // show the last day in the month
                                        datestamp = new DateTime(lastday.Year, lastday.Month, lastdaynum, schedule.StartTime.Hours, schedule.StartTime.Minutes, 0);
                                    }
                                    // if the date is past current date
                                    if (currentDate > datestamp)
                                    {
                                        // The time is before currentDate, so this month is
                                        // skipped. The walk resets to the 1st and moves one month
                                        // on. This comparison is against startDate, not the clock.
                                        datestamp = new DateTime(datestamp.Year, datestamp.Month, 1, schedule.StartTime.Hours, schedule.StartTime.Minutes, 0);
                                        datestamp = datestamp.AddMonths(1);
                                        continue;
                                    }
                                    // Add string representation
                                    string label;
                                    if (datestamp.Date == DateTime.Today)
                                    {
                                        label = UiStrings.str_Today_at + @" " + datestamp.ToString("HH:mm");
                                    }
                                    else if (datestamp.Date == DateTime.Today.AddDays(1))
                                    {
                                        label = UiStrings.str_Tomorrow_at + @" " + datestamp.ToString("HH:mm");
                                    }
                                    else
                                    {
                                        label = datestamp.ToString("dddd, MMM d", CultureInfoFormatting) + @" " + UiStrings.str_at + @" " + datestamp.ToString("HH:mm");
                                    }
                                    if (!result.ContainsKey(datestamp))
                                    {
                                        // Unlike the monthly branch, this branch ignores
                                        // allowPastDates and keeps only times after the current
                                        // clock time.
                                        if (datestamp > DateTime.Now)
                                        {
                                            result.Add(datestamp, label);
                                        }
                                    }
                                    // Resetting to the 1st before AddMonths ensures the next walk
                                    // starts at the beginning of the following month.
                                    datestamp = new DateTime(datestamp.Year, datestamp.Month, 1, schedule.StartTime.Hours, schedule.StartTime.Minutes, 0);
                                    datestamp = datestamp.AddMonths(1);
                                }
                            }
                            break;
                    }
                }
            }
            catch (Exception exception)
            {
                // Only the exception message is traced, and the partially filled list is returned.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, string.Format(@" - cannot calculate. ERROR: {0}", exception.Message));
            }
            return result;
        }

        /// <summary>
        /// Same projection as GetNextOffsiteCopies but for local backups. It uses PrimaryDays, and
        /// the monthly branch runs without any offsite flag. The time part of each label is
        /// formatted with the invariant culture.
        /// </summary>
        public static SortedList<DateTime, string> GetNextBackups(List<BackupSchedule> schedules, ILogProvider logProvider, DateTime? startDate = null, bool allowPastDates = false)
        {
            if (startDate == null)
            {
                startDate = DateTime.Today;
            }
            var result = new SortedList<DateTime, string>();
            try
            {
                foreach (var schedule in schedules)
                {
                    switch (schedule.ScheduleType)
                    {
                        case ScheduleType.Weekly:
                            var dnow = StartOfWeek(startDate.Value, DayOfWeek.Monday);
                            // For next 40 weeks
                            for (var i = 0; i < 40; i++)
                            {
                                // Weekly schedules with no primary days produce nothing. Each day
                                // is offset from the Monday of startDate's week, as in the offsite
                                // version.
                                foreach (var dayOfWeek in schedule.PrimaryDays)
                                {
                                    var test = new DateTime(dnow.Year, dnow.Month, dnow.Day, schedule.StartTime.Hours, schedule.StartTime.Minutes, 0);
                                    switch (dayOfWeek)
                                    {
                                        case DayOfWeek.Tuesday:
                                            test = test.AddDays(1);
                                            break;
                                        case DayOfWeek.Wednesday:
                                            test = test.AddDays(2);
                                            break;
                                        case DayOfWeek.Thursday:
                                            test = test.AddDays(3);
                                            break;
                                        case DayOfWeek.Friday:
                                            test = test.AddDays(4);
                                            break;
                                        case DayOfWeek.Saturday:
                                            test = test.AddDays(5);
                                            break;
                                        case DayOfWeek.Sunday:
                                            test = test.AddDays(6);
                                            break;
                                    }
                                    test = test.AddDays(7 * i);
                                    // Add string representation
                                    string label;
                                    if (test.Date == DateTime.Today)
                                    {
                                        label = UiStrings.str_Status_Today_at + test.ToString("HH:mm", CultureInfo.InvariantCulture);
                                    }
                                    else if (test.Date == DateTime.Today.AddDays(1))
                                    {
                                        label = UiStrings.str_Status_Tomorrow_at + test.ToString("HH:mm", CultureInfo.InvariantCulture);
                                    }
                                    else
                                    {
                                        label = test.ToString("dddd, MMM d", CultureInfoFormatting) + @" " + UiStrings.str_at + @" " + test.ToString("HH:mm", CultureInfo.InvariantCulture);
                                    }
                                    if (!result.ContainsKey(test))
                                    {
                                        result.Add(test, label);
                                    }
                                }
                            }
                            break;
                        case ScheduleType.Monthly:
                            // Runs for every Monthly schedule, clamping DayOfMonth to each month's
                            // length over ten months.
                            var mnow = new DateTime(startDate.Value.Year, startDate.Value.Month, 1);
                            // For Months
                            for (var i = 0; i < 10; i++)
                            {
                                try
                                {
                                    var dateInMonth = (i == 0) ? mnow : mnow.AddMonths(i);
                                    var days = DateTime.DaysInMonth(dateInMonth.Year, dateInMonth.Month);
                                    var daytime = new DateTime(dateInMonth.Year, dateInMonth.Month, (schedule.DayOfMonth > days) ? days : schedule.DayOfMonth, schedule.StartTime.Hours, schedule.StartTime.Minutes, 0);
                                    string label;
                                    if (daytime.Date == DateTime.Today)
                                    {
                                        label = UiStrings.str_Today_at + @" " + daytime.ToString("HH:mm", CultureInfo.InvariantCulture);
                                    }
                                    else if (daytime.Date == DateTime.Today.AddDays(1))
                                    {
                                        label = UiStrings.str_Tomorrow_at + @" " + daytime.ToString("HH:mm", CultureInfo.InvariantCulture);
                                    }
                                    else
                                    {
                                        label = daytime.ToString("dddd, MMM d", CultureInfoFormatting) + @" " + UiStrings.str_at + @" " + daytime.ToString("HH:mm", CultureInfo.InvariantCulture);
                                    }
                                    if (!result.ContainsKey(daytime))
                                    {
                                        if (daytime > DateTime.Now || allowPastDates)
                                        {
                                            result.Add(daytime, label);
                                        }
                                    }
                                }
                                catch (Exception exception)
                                {
                                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, string.Format(@"Cannot Get times for UI: {0}", exception.Message));
                                }
                            }
                            break;

                        case ScheduleType.MonthlyRelative:
                            // Only the first primary day is counted, and DayOfMonth above 4 means
                            // the last occurrence of that weekday. Times not after now are always
                            // dropped here, even with allowPastDates set.
                            if (schedule.PrimaryDays.Any())
                            {
                                var currentDate = startDate.Value;
                                var datestamp = new DateTime(currentDate.Year, currentDate.Month, 1, schedule.StartTime.Hours, schedule.StartTime.Minutes, 0);
                                var lastday = new DateTime(currentDate.Year, currentDate.Month, 1, schedule.StartTime.Hours, schedule.StartTime.Minutes, 0);
                                var lastdaynum = 0;
                                // for X months
                                for (var i = 0; i < 25; i++)
                                {
                                    // get qty days in month
                                    var daysinthismonth = DateTime.DaysInMonth(datestamp.Year, datestamp.Month);
                                    var ordinal = 0;
                                    // for x days in month
                                    for (var ii = 1; ii <= daysinthismonth; ii++)
                                    {
                                        // if day of week
                                        if (datestamp.DayOfWeek == schedule.PrimaryDays.First())
                                        {
                                            ordinal++;
                                            // if ordinal matches, break
                                            if (schedule.DayOfMonth < 5 && ordinal == schedule.DayOfMonth)
                                            {
                                                break;
                                            }
                                            if (schedule.DayOfMonth > 4)
                                            {
                                                lastdaynum = ii;
                                                lastday = datestamp;
                                            }
                                        }
                                        datestamp = datestamp.AddDays(1);
                                    }
                                    if (schedule.DayOfMonth > 4)
                                    {
                                        // show the last day in the month
                                        datestamp = new DateTime(lastday.Year, lastday.Month, lastdaynum, schedule.StartTime.Hours, schedule.StartTime.Minutes, 0);
                                    }
                                    // if the date is past current date
                                    if (currentDate > datestamp)
                                    {
                                        datestamp = new DateTime(datestamp.Year, datestamp.Month, 1, schedule.StartTime.Hours, schedule.StartTime.Minutes, 0);
                                        datestamp = datestamp.AddMonths(1);
                                        continue;
                                    }
                                    // Add string representation
                                    string label;
                                    if (datestamp.Date == DateTime.Today)
                                    {
                                        label = UiStrings.str_Today_at + @" " + datestamp.ToString("HH:mm", CultureInfo.InvariantCulture);
                                    }
                                    else if (datestamp.Date == DateTime.Today.AddDays(1))
                                    {
                                        label = UiStrings.str_Tomorrow_at + @" " + datestamp.ToString("HH:mm", CultureInfo.InvariantCulture);
                                    }
                                    else
                                    {
                                        label = datestamp.ToString("dddd, MMM d", CultureInfoFormatting) + @" " + UiStrings.str_at + @" " + datestamp.ToString("HH:mm", CultureInfo.InvariantCulture);
                                    }
                                    if (!result.ContainsKey(datestamp))
                                    {
                                        if (datestamp > DateTime.Now)
                                        {
                                            result.Add(datestamp, label);
                                        }
                                    }
                                    datestamp = new DateTime(datestamp.Year, datestamp.Month, 1, schedule.StartTime.Hours, schedule.StartTime.Minutes, 0);
                                    datestamp = datestamp.AddMonths(1);
                                }
                            }
                            break;
                    }
                }
            }
            catch (Exception exception)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, string.Format(@" - cannot calculate. ERROR: {0}", exception.Message));
            }
            return result;
        }

        /// <summary>
        /// Converts an operation type to words, adding the sub-operation in parentheses unless it
        /// is None. For example, SecondaryCopy with SandboxRestore gives "Offsite Copy (Sandbox
        /// Restore)".
        /// </summary>
        public static string FormatJobOperationTypeReadable(JobOperationType jobOperationType, JobSubOperationType jobSubOperationType)
        {
            /// Eg. BackupExecution => backup (execution)
            /// 
            var result = string.Empty;
            switch (jobOperationType)
            {
                case JobOperationType.SecondaryCopy:
                    {
                        result = @"Offsite Copy";
                        break;
                    }
                default:
                    {
                        // Any other value is split at capital letters by AddSpacesToSentence.
                        result = AddSpacesToSentence(jobOperationType.ToString());
                        break;
                    }
            }
            // Skipping None keeps a literal "(None)" out of the text, even though
            // FormatJobSubOperationTypeReadable would return "None".
            if (jobSubOperationType != JobSubOperationType.None)
            {
                result += string.Format(@" ({0})", FormatJobSubOperationTypeReadable(jobSubOperationType));
            }
            return result;
        }

        /// <summary>
        /// Only two values have hand-written text. All others return their enum name as is, without
        /// inserted spaces.
        /// </summary>
        public static string FormatJobSubOperationTypeReadable(JobSubOperationType jobSubOperationType)
        {
            switch (jobSubOperationType)
            {
                case JobSubOperationType.None:
                    {
                        return @"None";
                    }
                case JobSubOperationType.SandboxRestore:
                    {
                        return @"Sandbox Restore";
                    }
                default:
                    return jobSubOperationType.ToString();
            }
        }

        /// <summary>
        /// Returns the number half of a retention label for the fixed choices 1, 7, 14, 21, 30, 60,
        /// 180, 365 and 712 days. Any other count is returned unchanged and paired with the day
        /// unit by CalculateRetentionPeriodType.
        /// </summary>
        private static string CalculateRetentionPeriodNumber(int days)
        {
            switch (days)
            {
                // Manual Only
                case 0:
                    return "";
                // 1 Day
                case 1:
                    return "1";
                // 7 Days
                case 7:
                    return "1";
                // 14 Days
                case 14:
                    return "2";
                // 21 Days
                case 21:
                    return "3";
                // 1 Month
                case 30:
                    return "1";
                // 2 Months
                case 60:
                    return "2";
                // 6 Months
                case 180:
                    return "6";
                // 1 Year
                case 365:
                    return "1";
                // 2 Years
                case 712:
                    return "2";
            }
            // For example, 45 gives "45" here and the plural day word from the type lookup.
            return days.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Unit half of the retention label. It must keep the same set of keys as
        /// CalculateRetentionPeriodNumber, or a number and unit will not match. For example, 712
        /// pairs "2" with years, while 730 falls through to "730" days.
        /// </summary>
        private static string CalculateRetentionPeriodType(int days)
        {
            switch (days)
            {
                // Manual Only
                case 0:
                    return "";
                // 1 Day
                case 1:
                    return UiStrings.str_day;
                // 7 Days
                case 7:
                    return UiStrings.str_week;
                // 14 Days
                case 14:
                    return UiStrings.str_weeks;
                // 21 Days
                case 21:
                    return UiStrings.str_weeks;
                // 1 Month
                case 30:
                    return UiStrings.str_month;
                // 2 Months
                case 60:
                    return UiStrings.str_months;
                // 6 Months
                case 180:
                    return UiStrings.str_months;
                // 1 Year
                case 365:
                    return UiStrings.str_year;
                // 2 Years
                case 712:
                    return UiStrings.str_years;
            }
            // Every value outside the fixed set, including values like 2 or 3, gets the plural day
            // word.
            return UiStrings.str_days;
        }

        /// <summary>
        /// Inserts a space before each capital letter not already preceded by a space.
        /// "BackupExecution" becomes "Backup Execution", and runs of capitals are split letter by
        /// letter, so "VMBackup" becomes "V M Backup". Null or empty input returns "".
        /// </summary>
        public static string AddSpacesToSentence(string text)
        {
            if (string.IsNullOrEmpty(text))
                return "";
            // The first character is copied without a check, so a leading capital never gets a
            // space. The capacity allows for a space before every character.
            var newText = new StringBuilder(text.Length*2);
            newText.Append(text[0]);
            for (var i = 1; i < text.Length; i++)
            {
                if (char.IsUpper(text[i]) && text[i - 1] != ' ')
                    newText.Append(' ');
                newText.Append(text[i]);
            }
            return newText.ToString();
        }

        /// <summary>
        ///     Safely retrieves resource values by a key of the translation file.
        /// </summary>
        public static string GetResource(Type resourceType, string resourceKey)
        {
            // A new ResourceManager is built for the type on every call. The key itself is
            // returned when the lookup gives null or throws, so the caller always gets some text.
            var rm = new ResourceManager(resourceType);
            try
            {
                var s = rm.GetString(resourceKey);
                // Gives ProductName a default before the null check, so even a lookup for a
                // missing key sets it for later calls.
                if (string.IsNullOrEmpty(ProductName))
                {
                    ProductName = "Lannoto VM Backup";
                }
                if (s == null)
                {
                    return resourceKey;
                }
                // Every occurrence of the placeholder is replaced with the current product name.
                s = s.Replace("[%PRODUCTNAME%]", ProductName );
                return s;
            }
            catch (Exception)
            {
                return resourceKey;
            }
        }

        /// <summary>
        /// Looks up "str_resetflagreason_" followed by the enum member's name in UiStrings. It
        /// returns null when that key is missing.
        /// </summary>
        public static string FormatResetRequiredReason(ResetBackupReason resetRequiredReason)
        {
            // For a value with no named member, GetName returns null, so the key is just the
            // prefix.
            var key = "str_resetflagreason_" + System.Enum.GetName(typeof (ResetBackupReason), resetRequiredReason);
            return UiStrings.ResourceManager.GetString(key);
        }

        /// <summary>
        /// Appends the English ordinal suffix, for example 1 → "1st", 22 → "22nd", 113 → "113th", 0
        /// → "0th". Negative numbers throw.
        /// </summary>
        public static string AsOrdinal(this int number)
        {
            if (number < 0)
            {
                throw new ArgumentOutOfRangeException("number");
            }
            // "n0" uses the current culture's digit grouping, so 1001 may come out as "1,001st".
            var returnValue = number.ToString("n0");
            var m100 = number%100;
            // Numbers ending in 11, 12 or 13 (such as 11, 112, 213) take "th", overriding the
            // last-digit rule below.
            if (m100 == 11 || m100 == 12 || m100 == 13)
            {
                return returnValue + "th";
            }
            // Otherwise the last digit decides: 1 gives st, 2 gives nd, 3 gives rd, and everything
            // else gives th.
            switch (number%10)
            {
                case 1:
                    returnValue += "st";
                    break;
                case 2:
                    returnValue += "nd";
                    break;
                case 3:
                    returnValue += "rd";
                    break;
                default:
                    returnValue += "th";
                    break;
            }
            return returnValue;
        }

    }
}
