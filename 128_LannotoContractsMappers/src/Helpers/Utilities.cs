/*
 * Static helpers that turn backup data into display text: dates, byte sizes, ordinals, enum names
 * and schedule descriptions, plus resource lookups that substitute a product-name token. Resource
 * text flows through GetResource or GetSimpleResource, both of which swallow lookup exceptions, so
 * callers fall back to the key or to AddSpacesToSentence on the raw enum name. The two schedule
 * formatters share the same day-set rules and both use AsOrdinal, and FormatScheduleLabel also
 * emits HTML fragments through out parameters. The en-GB CultureInfoFormatting field is public and
 * static, so a change to it affects every later call that formats with it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Resources;
using System.Text;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.SandboxRestore;
using Lannoto.Resources.Strings;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using WelleRix.Contracts.Dto;
using Exceptions = Lannoto.Resources.Strings.Exceptions;

namespace Lannoto.Contracts.Mappers.Helpers
{
    using ScheduleType = Lannoto.Vmb.SharedContracts.Data.Config.ScheduleType;

    public static class Utilities
    {
        /// <summary>
        /// Picks one format by checking the flags in a fixed order: foolProof, then
        /// fileNameFriendly, then restoreFriendly, then emailNotificationFriendly. The first flag
        /// that is set wins, so passing several flags yields only the earliest format. With no flag
        /// set, the default is the en-GB "ddd, dd MMM yyyy HH:mm" form, which puts the abbreviated
        /// weekday name first.
        /// </summary>
        public static string FormatDateTime(DateTime? dateTime, string nullText, bool fileNameFriendly = false,
            bool foolProof = false, bool restoreFriendly = false, bool emailNotificationFriendly = false)
        {
            // A null input returns nullText unchanged, which may itself be null.
            if (dateTime == null)
            {
                return nullText;
            }

            var _dt = dateTime.Value;

            // Gives year-month-day, then 24-hour time with seconds. Every part after the year is
            // padded to two digits, but the year uses its plain integer form and so is not padded.
            if (foolProof)
                return string.Format("{0}-{1}-{2} {3}:{4}:{5}",
                    _dt.Year,
                    _dt.Month.ToString("00"),
                    _dt.Day.ToString("00"),
                    DateTime.Parse(_dt.ToString("HH:mm:ss")).Hour.ToString("00"),
                    _dt.Minute.ToString("00"),
                    _dt.Second.ToString("00")
                );

            // Uses day-month-year order and writes the time like 14h05m07, so the result contains
            // no colons. The seconds follow the m with no unit letter after them.
            if (fileNameFriendly)
                return string.Format("{0}-{1}-{2} {3}h{4}m{5}",
                    _dt.Day.ToString("00"),
                    _dt.Month.ToString("00"),
                    _dt.Year,
                    DateTime.Parse(_dt.ToString("HH:mm")).Hour.ToString("00"),
                    _dt.Minute.ToString("00"),
                    _dt.Second.ToString("00")
                );
            
            // Joins year-month-day and hours-minutes with hyphens, so the time ends like 14-05.
            // Seconds are dropped in this form.
            if (restoreFriendly)
                return string.Format("{0}-{1}-{2} {3}-{4}",
                    _dt.Year,
                    _dt.Month.ToString("00"),
                    _dt.Day.ToString("00"),
                    DateTime.Parse(_dt.ToString("HH:mm:ss")).Hour.ToString("00"),
                    _dt.Minute.ToString("00")
                );
            
            // Same as the default format but without the leading weekday name.
            // CultureInfoFormatting keeps the English month abbreviations whatever the thread
            // culture is.
            if (emailNotificationFriendly)
                return _dt.ToString("dd MMM yyyy HH:mm", CultureInfoFormatting);

            return _dt.ToString("ddd, dd MMM yyyy HH:mm", CultureInfoFormatting);
        }
        
        /// <summary>
        /// Assigned during static initialisation, before any method of the class runs, so its
        /// position after FormatDateTime does not matter. Because it is a public mutable field,
        /// reassigning it changes the output of every method that formats with it.
        /// </summary>
        public static CultureInfo CultureInfoFormatting = new CultureInfo("en-GB");

        /// <summary>
        /// Picks the largest binary unit (powers of 1024) that the value strictly exceeds. Exactly
        /// 1024 bytes therefore stays "1024 bytes", and exactly 1048576 shows as "1024 KB". Numbers
        /// use the invariant culture, so the decimal mark is always a dot, while unit names come
        /// from UiStrings. Negative input falls through to the bytes branch.
        /// </summary>
        public static string FormatBytesReadable(long bytes)
        {
            string output;
            // TB values always keep two decimals.
            if (bytes > 1099511627776) //TB
                output = Math.Round(bytes / 1099511627776d, 2).ToString(CultureInfo.InvariantCulture) + " " + UiStrings.str_TB;
            else if (bytes > 1073741824) //GB
            {
                var value = (bytes / 1073741824d);
                // Values above 10 are rounded to whole units and smaller ones keep two decimals.
                // For example, 1610612736 bytes gives 1.5 and shows "1.5 GB", while 13.6 GB shows
                // "14 GB".
                output = Math.Round(value, value > 10 ? 0 : 2).ToString(CultureInfo.InvariantCulture) + " " + UiStrings.str_GB;
            }
            else if (bytes > 1048576) //MB
            {
                var value = (bytes / 1048576d);
                // Same rounding rule as GB: 5.25 MB stays "5.25", while 42.7 MB becomes "43".
                output = Math.Round(value, value > 10 ? 0 : 2).ToString(CultureInfo.InvariantCulture) + " " + UiStrings.str_MB;
            }
            else if (bytes > 1024) //KB
                output = Math.Round(bytes / 1024d, 0).ToString(CultureInfo.InvariantCulture) + " " + UiStrings.str_KB;
            else
                output = Math.Round(Convert.ToDouble(bytes), 0).ToString(CultureInfo.InvariantCulture) + " " + UiStrings.str_bytes;

            return output;
        }

        /// <summary>
        /// Treats a value of Unspecified kind as UTC and converts UTC to the machine's local time
        /// zone. A value already marked Local is rejected with InvalidTimeZoneException, so a local
        /// value is never shifted twice.
        /// </summary>
        public static DateTime ToLocalDateTime(this DateTime dateTime)
        {
            if (dateTime.Kind == DateTimeKind.Unspecified)
            {
                // SpecifyKind only relabels the value and does not adjust the ticks, so the clock
                // reading is taken to be UTC as it stands.
                dateTime = DateTime.SpecifyKind(dateTime, DateTimeKind.Utc);
            }

            if (dateTime.Kind != DateTimeKind.Utc)
            {
                throw new InvalidTimeZoneException("DateTime is not UTC");
            }

            return dateTime.ToLocalTime();
        }

        /// <summary>
        /// Replaces every [%PRODUCTNAME%] token in the text with productName. Null, empty or
        /// whitespace-only text is returned untouched, so a null resource lookup stays null for
        /// GetErrorMessageTextByCode to detect.
        /// </summary>
        public static string SanitizeProductName(this string toBeSanitized, string productName)
        {
            if (string.IsNullOrWhiteSpace(toBeSanitized))
            {
                return toBeSanitized;
            }

            if (string.IsNullOrWhiteSpace(productName))
            {
                // A blank product name falls back to this fixed default, so the token is still
                // replaced rather than left in the text.
                productName = "VM Backup";
            }

            return toBeSanitized.Replace("[%PRODUCTNAME%]", productName);
        }

        /// <summary>
        /// Looks up resourceKey and substitutes the product name. If the lookup throws (for example
        /// with a null resourceManager or a missing resource assembly), the key itself is returned.
        /// A key that is simply absent gives null from GetString, and that null passes through
        /// SanitizeProductName unchanged.
        /// </summary>
        public static string GetResource(ResourceManager resourceManager, string resourceKey,
            string productName = null)
        {
            try
            {
                return SanitizeProductName(resourceManager.GetString(resourceKey), productName);
            }
            catch (Exception)
            {
                return resourceKey;
            }
        }

        /// <summary>
        /// Maps a schedule to the name of a RestScheduleType value. Backup jobs ignore sandbox, and
        /// a non-empty SecondaryDays marks a backup followed by an offsite copy. Verification jobs
        /// need a sandbox setting, whose type picks SandboxRestore or Verification. Any other
        /// combination, including a verification job with no sandbox, returns null.
        /// </summary>
        public static string GetBackupScheduleType(this Vmb.SharedContracts.Data.Config.BackupSchedule schedule, SandboxRestoreSetting sandbox = null)
        {
            if (schedule.PrimaryJobType.OperationType == JobOperationType.Backup)
            {
                if (schedule.SecondaryDays != null && schedule.SecondaryDays.Any())
                {
                    return RestScheduleType.BackupAndOffsiteCopy.ToString();
                }

                return RestScheduleType.Backup.ToString();
            }

            if (schedule.PrimaryJobType.OperationType == JobOperationType.Verification && sandbox != null)
            {
                if (sandbox.SandboxRestoreType == SandboxRestoreType.TestRestore)
                {
                    return RestScheduleType.SandboxRestore.ToString();
                }

                if (sandbox.SandboxRestoreType == SandboxRestoreType.Verification)
                {
                    return RestScheduleType.Verification.ToString();
                }
            }

            return null;
        }

        /// <summary>
        /// Builds a plain-text description of the schedule using the same rules as
        /// FormatScheduleLabel, but without HTML. Schedule types other than Weekly,
        /// MonthlyDayOfMonth and MonthlyWeekOfMonth leave the label empty, though the offsite
        /// sentence can still be appended.
        /// </summary>
        public static string GetScheduleDescriptiveLabel(this Vmb.SharedContracts.Data.Config.BackupSchedule schedule)
        {
            var scheduleLabel = "";

            // Weekly cases are tested from most to least specific: no days, all seven, exactly
            // Monday to Friday, exactly Saturday and Sunday, then an explicit list. Only the
            // weekday and weekend cases also require the other days to be absent, so a set of all
            // seven days plus duplicates still reads as daily.
            if (schedule.ScheduleType == ScheduleType.Weekly)
            {
                if (!schedule.PrimaryDays.Any())
                {
                    scheduleLabel = "Manual backups only";
                }
                else if (schedule.PrimaryDays.Contains(DayOfWeek.Monday) &&
                         schedule.PrimaryDays.Contains(DayOfWeek.Tuesday) &&
                         schedule.PrimaryDays.Contains(DayOfWeek.Wednesday) &&
                         schedule.PrimaryDays.Contains(DayOfWeek.Thursday) &&
                         schedule.PrimaryDays.Contains(DayOfWeek.Friday) &&
                         schedule.PrimaryDays.Contains(DayOfWeek.Saturday) &&
                         schedule.PrimaryDays.Contains(DayOfWeek.Sunday))
                {
                    scheduleLabel = $"daily at {schedule.StartTime.Hours.ToString("00")}:{schedule.StartTime.Minutes.ToString("00")}";
                }
                else if (schedule.PrimaryDays.Contains(DayOfWeek.Monday) &&
                         schedule.PrimaryDays.Contains(DayOfWeek.Tuesday) &&
                         schedule.PrimaryDays.Contains(DayOfWeek.Wednesday) &&
                         schedule.PrimaryDays.Contains(DayOfWeek.Thursday) &&
                         schedule.PrimaryDays.Contains(DayOfWeek.Friday) &&
                         !schedule.PrimaryDays.Contains(DayOfWeek.Saturday) &&
                         !schedule.PrimaryDays.Contains(DayOfWeek.Sunday))
                {
                    scheduleLabel = $"Weekdays at {schedule.StartTime.Hours.ToString("00")}:{schedule.StartTime.Minutes.ToString("00")}";
                }
                else if (!schedule.PrimaryDays.Contains(DayOfWeek.Monday) &&
                         !schedule.PrimaryDays.Contains(DayOfWeek.Tuesday) &&
                         !schedule.PrimaryDays.Contains(DayOfWeek.Wednesday) &&
                         !schedule.PrimaryDays.Contains(DayOfWeek.Thursday) &&
                         !schedule.PrimaryDays.Contains(DayOfWeek.Friday) &&
                         schedule.PrimaryDays.Contains(DayOfWeek.Saturday) &&
                         schedule.PrimaryDays.Contains(DayOfWeek.Sunday))
                {
                    scheduleLabel = $"Weekends at {schedule.StartTime.Hours.ToString("00")}:{schedule.StartTime.Minutes.ToString("00")}";
                }
                else
                {
                    // Lists days in the order PrimaryDays yields them. Short names are used when
                    // more than two days are set and plural names otherwise. Monday, Wednesday and
                    // Friday give "Mon, Wed, Fri at 09:30", while Tuesday plus Thursday give
                    // "Tuesdays, Thursdays at 09:30".
                    var dayList = "";
                    var counter = 0;
                    foreach (var day in schedule.PrimaryDays)
                    {
                        switch (day)
                        {
                            case System.DayOfWeek.Monday:
                                dayList += schedule.PrimaryDays.Count() > 2 ? "Mon" : "Mondays";
                                break;
                            case System.DayOfWeek.Tuesday:
                                dayList += schedule.PrimaryDays.Count() > 2 ? "Tue" : "Tuesdays";
                                break;
                            case System.DayOfWeek.Wednesday:
                                dayList += schedule.PrimaryDays.Count() > 2 ? "Wed" : "Wednesdays";
                                break;
                            case System.DayOfWeek.Thursday:
                                dayList += schedule.PrimaryDays.Count() > 2 ? "Thu" : "Thursdays";
                                break;
                            case System.DayOfWeek.Friday:
                                dayList += schedule.PrimaryDays.Count() > 2 ? "Fri" : "Fridays";
                                break;
                            case System.DayOfWeek.Saturday:
                                dayList += schedule.PrimaryDays.Count() > 2 ? "Sat" : "Saturdays";
                                break;
                            case System.DayOfWeek.Sunday:
                                dayList += schedule.PrimaryDays.Count() > 2 ? "Sun" : "Sundays";
                                break;
                            default:
                                break;
                        }

                        counter++;
                        // A separator goes after every day except the last, which is found by
                        // comparing the running counter with the collection's count. Duplicates
                        // are counted too, so a repeated day appears twice but the separators
                        // still come out right.
                        if (counter != schedule.PrimaryDays.Count())
                        {
                            dayList += ", ";
                        }
                        else
                        {
                            dayList = dayList ?? "";
                        }
                    }
                    scheduleLabel = dayList + " at " + schedule.StartTime.Hours.ToString("00") + ":" + schedule.StartTime.Minutes.ToString("00");
                }
            }
           
            // The monthly branches overwrite the label. For example, DayOfMonth 22 gives "The 22nd
            // of every month at 09:30".
            if (schedule.ScheduleType == ScheduleType.MonthlyDayOfMonth)
            {
                var ofDayofMonth = AsOrdinal(schedule.DayOfMonth);
                scheduleLabel = $"The {ofDayofMonth} of every month at {schedule.StartTime.Hours.ToString("00")}:{schedule.StartTime.Minutes.ToString("00")}";
            }
            else if (schedule.ScheduleType == ScheduleType.MonthlyWeekOfMonth)
            {
                string day;
                // For this type DayOfMonth holds the week index, and 5 is shown as "Last" rather
                // than "5th". For example, 2 with Tuesday gives "The 2nd Tuesday of every Month at
                // 07:00".
                if (schedule.DayOfMonth == 5)
                {
                    day = "Last";
                }
                else
                {
                    day = AsOrdinal(schedule.DayOfMonth);
                }

                var isDayofWeek = "";
                var dayofWeek = DayOfWeek.Monday;
                // Only the first primary day is used, and Monday is assumed when there are none.
                if (schedule.PrimaryDays.Any())
                {
                    dayofWeek = schedule.PrimaryDays.First();
                }
                    
                switch (dayofWeek)
                {
                    case DayOfWeek.Monday:
                        isDayofWeek = "Monday";
                        break;
                    case DayOfWeek.Tuesday:
                        isDayofWeek = "Tuesday";
                        break;
                    case DayOfWeek.Wednesday:
                        isDayofWeek = "Wednesday";
                        break;
                    case DayOfWeek.Thursday:
                        isDayofWeek = "Thursday";
                        break;
                    case DayOfWeek.Friday:
                        isDayofWeek = "Friday";
                        break;
                    case DayOfWeek.Saturday:
                        isDayofWeek = "Saturday";
                        break;
                    case DayOfWeek.Sunday:
                        isDayofWeek = "Sunday";
                        break;
                    default:
                        break;
                }
                //Date:
                scheduleLabel =
                    $"The {day} {isDayofWeek} of every Month at {schedule.StartTime.Hours.ToString("00", Utilities.CultureInfoFormatting)}:{schedule.StartTime.Minutes.ToString("00", Utilities.CultureInfoFormatting)}";
            }

            //If there is both a primary and a secondary schedule that require warning and badge. Via: is done for weekly only (is at LHS).
            if ((((schedule.ScheduleType == ScheduleType.Weekly) && schedule.SecondaryDays.Any()) ||
                 ((schedule.ScheduleType != ScheduleType.Weekly) && schedule.SecondaryMonthly)))
            {
                // Weekly schedules get the offsite sentence when any secondary day exists; other
                // types get it when SecondaryMonthly is set. The sentence is appended to whatever
                // label was built, so an empty label yields a string that starts with a full stop.
                scheduleLabel +=
                    ". Follow up with an Offsite copy.";
            }

            return scheduleLabel;
        }

        /// <summary>
        /// Adds an English ordinal suffix. Numbers whose last two digits are 11, 12 or 13 take
        /// "th", so 111 gives "111th", while 21 gives "21st" and 0 gives "0th". Negative input
        /// throws ArgumentOutOfRangeException.
        /// </summary>
        public static string AsOrdinal(this int number)
        {
            if (number < 0)
            {
                throw new ArgumentOutOfRangeException("number");
            }
            // The "n0" format uses the current culture's group separator, so 1234 may come out as
            // "1,234th".
            var r = number.ToString("n0");
            int tenRemainder = number % 100;
            if (tenRemainder == 11 || tenRemainder == 12 || tenRemainder == 13)
            {
                return r + "th";
            }
            switch (number % 10)
            {
                case 1:
                    r += "st";
                    break;
                case 2:
                    r += "nd";
                    break;
                case 3:
                    r += "rd";
                    break;
                default:
                    r += "th";
                    break;
            }
            return r;
        }

        /// <summary>
        /// Case-insensitive parse of an enum name. Enum.Parse also accepts numeric strings, and it
        /// throws ArgumentException for unknown names or when T is not an enum type.
        /// </summary>
        public static T ToEnum<T>(this string value)
        {
            return (T) Enum.Parse(typeof(T), value, true);
        }

        /// <summary>
        /// Resolves an error code to its message in the Exceptions resources, with the product name
        /// substituted. A code with no message returns the bare code, without the parenthesised
        /// suffix. Parameters fill {0}, {1} and so on; if formatting fails, the failure is traced
        /// and the unformatted message is used. With appendCode true, "Disk full" for code E1
        /// becomes "Disk full (E1)".
        /// </summary>
        public static string GetErrorMessageTextByCode(string errorCode, List<string> errorParameters, string productName, bool appendCode = true)
        {
            var message = GetResource(Exceptions.ResourceManager, errorCode, productName);
            if (string.IsNullOrEmpty(message))
            {
                return errorCode;
            }

            // Formatting runs only when at least one parameter is supplied, so a message with
            // placeholders but no parameters keeps its braces as written.
            if (errorParameters != null && errorParameters.Count > 0)
            {
                try
                {
                    message = string.Format(message, errorParameters.Cast<object>().ToArray());
                }
                catch (Exception ex)
                {
                    Tracer.Info($"Failed to process error notification parameters with error: {ex.Message}", ex, typeof(Utilities), nameof(GetErrorMessageTextByCode));
                }
            }

            if (appendCode)
            {
                // The code is appended as plain text, so any brace left in the message is kept as
                // it is.
                message = $"{message} ({errorCode})";
            }
            
            return message;
        }

        /// <summary>
        /// Uses the ErrorJobTypeOperations resource text for the enum name. When none is found, it
        /// splits the name at capitals with AddSpacesToSentence.
        /// </summary>
        public static string FormatErrorJobOperationTypeReadable(ErrorMessageOperationType jobOperationType)
        {
            return GetSimpleResource(typeof(ErrorJobTypeOperations), jobOperationType.ToString()) ?? AddSpacesToSentence(jobOperationType.ToString());
        }

        /// <summary>
        /// Does the same lookup for the main operation. A sub-operation other than None is appended
        /// in parentheses, such as "... (Sandbox Restore)".
        /// </summary>
        public static string FormatJobOperationTypeReadable(JobOperationType jobOperationType, JobSubOperationType jobSubOperationType)
        {
            var jobOperationTypeText = GetSimpleResource(typeof(JobTypeOperations), jobOperationType.ToString()) ?? AddSpacesToSentence(jobOperationType.ToString());
            return jobSubOperationType != JobSubOperationType.None ? $"{jobOperationTypeText} ({FormatJobSubOperationTypeReadable(jobSubOperationType)})" : jobOperationTypeText;
        }

        /// <summary>
        /// Creates a new ResourceManager for the given type on each call and returns the string for
        /// the key. It returns null when the key is missing or the lookup throws, which lets
        /// callers chain a fallback with ??.
        /// </summary>
        public static string GetSimpleResource(Type resourceType, string resourceKey)
        {
            try
            {
                return new ResourceManager(resourceType).GetString(resourceKey);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Inserts a space before each uppercase letter after the first character, unless the
        /// previous character is already a space. "ReplicationAdd" becomes "Replication Add", and
        /// consecutive capitals split apart, so "VMBackup" becomes "V M Backup". A capacity of
        /// twice the length covers the worst case of one space per character. Null or empty input
        /// yields an empty string.
        /// </summary>
        public static string AddSpacesToSentence(string text)
        {
            if (string.IsNullOrEmpty(text))
                return "";
            var newText = new StringBuilder(text.Length * 2);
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
        /// Gives spaced names for the listed sub-operations. Any other value falls back to its raw
        /// enum name, with no spaces added.
        /// </summary>
        public static string FormatJobSubOperationTypeReadable(JobSubOperationType jobSubOperationType)
        {
            switch (jobSubOperationType)
            {
                case JobSubOperationType.None:
                    return "None";
                case JobSubOperationType.SandboxRestore:
                    return "Sandbox Restore";
                case JobSubOperationType.ReplicationAdd:
                    return "Replication Add";
                case JobSubOperationType.ReplicationAttach:
                    return "Replication Attach";
                default:
                    return jobSubOperationType.ToString();
            }
        }

        /// <summary>
        /// Returns true only for "y", "yes", "true" or "1" in any letter case. Everything else,
        /// including "no", "false" and the empty string, is false. value must not be null, because
        /// Equals is called on it.
        /// </summary>
        public static bool ConvertUriStringToBoolean(string value)
        {
            return value.Equals("y", StringComparison.OrdinalIgnoreCase) || value.Equals("yes", StringComparison.OrdinalIgnoreCase) || value.Equals("true", StringComparison.OrdinalIgnoreCase) || value.Equals("1", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds the same text as GetScheduleDescriptiveLabel from separate arguments and also
        /// returns two HTML fragments. primaryLabel holds a row of weekday badges for weekly
        /// schedules, or a short ordinal phrase for monthly ones. secondaryLabel starts as the
        /// start time followed by a space. Where an offsite copy applies, a cloud icon with a
        /// tooltip is added to both the returned label and secondaryLabel instead of the plain-text
        /// sentence.
        /// </summary>
        public static string FormatScheduleLabel(ScheduleType scheduleType, TimeSpan startTime, IEnumerable<DayOfWeek> primaryDays, IEnumerable<DayOfWeek> secondaryDays, int dayOfMonth, bool secondaryMonthly, out string primaryLabel, out string secondaryLabel)
        {
            var scheduleLabel = "";
            primaryLabel = "";
            // The time text is set for every schedule type, so secondaryLabel is never empty, even
            // when no offsite copy is scheduled.
            secondaryLabel = $"{startTime.Hours.ToString("00")}:{startTime.Minutes.ToString("00")} ";

            if (scheduleType == ScheduleType.Weekly)
            {
                if (!primaryDays.Any())
                {
                    scheduleLabel = "Manual backups only";
                }
                else if (primaryDays.Contains(DayOfWeek.Monday) && primaryDays.Contains(DayOfWeek.Tuesday) &&
                         primaryDays.Contains(DayOfWeek.Wednesday) && primaryDays.Contains(DayOfWeek.Thursday) &&
                         primaryDays.Contains(DayOfWeek.Friday) && primaryDays.Contains(DayOfWeek.Saturday) &&
                         primaryDays.Contains(DayOfWeek.Sunday))
                {
                    scheduleLabel =
                        $"daily at {startTime.Hours.ToString("00")}:{startTime.Minutes.ToString("00")}";
                }
                else if (primaryDays.Contains(DayOfWeek.Monday) && primaryDays.Contains(DayOfWeek.Tuesday) &&
                         primaryDays.Contains(DayOfWeek.Wednesday) && primaryDays.Contains(DayOfWeek.Thursday) &&
                         primaryDays.Contains(DayOfWeek.Friday) && !primaryDays.Contains(DayOfWeek.Saturday) &&
                         !primaryDays.Contains(DayOfWeek.Sunday))
                {
                    scheduleLabel =
                        $"Weekdays at {startTime.Hours.ToString("00")}:{startTime.Minutes.ToString("00")}";
                }
                else if (!primaryDays.Contains(DayOfWeek.Monday) && !primaryDays.Contains(DayOfWeek.Tuesday) &&
                         !primaryDays.Contains(DayOfWeek.Wednesday) && !primaryDays.Contains(DayOfWeek.Thursday) &&
                         !primaryDays.Contains(DayOfWeek.Friday) && primaryDays.Contains(DayOfWeek.Saturday) &&
                         primaryDays.Contains(DayOfWeek.Sunday))
                {
                    scheduleLabel =
                        $"Weekends at {startTime.Hours.ToString("00")}:{startTime.Minutes.ToString("00")}";
                }
                else
                {
                    var dayList = "";
                    var counter = 0;
                    foreach (var day in primaryDays)
                    {
                        switch (day)
                        {
                            case DayOfWeek.Monday:
                                dayList += primaryDays.Count() > 2 ? "Mon" : "Mondays";
                                break;
                            case DayOfWeek.Tuesday:
                                dayList += primaryDays.Count() > 2 ? "Tue" : "Tuesdays";
                                break;
                            case DayOfWeek.Wednesday:
                                dayList += primaryDays.Count() > 2 ? "Wed" : "Wednesdays";
                                break;
                            case DayOfWeek.Thursday:
                                dayList += primaryDays.Count() > 2 ? "Thu" : "Thursdays";
                                break;
                            case DayOfWeek.Friday:
                                dayList += primaryDays.Count() > 2 ? "Fri" : "Fridays";
                                break;
                            case DayOfWeek.Saturday:
                                dayList += primaryDays.Count() > 2 ? "Sat" : "Saturdays";
                                break;
                            case DayOfWeek.Sunday:
                                dayList += primaryDays.Count() > 2 ? "Sun" : "Sundays";
                                break;
                            default:
                                break;
                        }

                        counter++;
                        if (counter != primaryDays.Count())
                        {
                            dayList += ", ";
                        }
                        else
                        {
                            dayList = dayList ?? "";
                        }
                    }

                    scheduleLabel =
                        $"{dayList} at {startTime.Hours.ToString("00")}:{startTime.Minutes.ToString("00")}";
                }

                primaryLabel = "";
                // Loops from 1 to 7 and maps 7 to Sunday (0), so the badges run Monday to Sunday.
                // Each day gets a span whose class includes "included" when the day is in
                // primaryDays. For example, Monday and Friday mark only the first and fifth spans.
                for (var i = 1; i < 8; i++)
                {
                    var dayofWeek = (DayOfWeek) (i == 7 ? 0 : i);
                    string dayAbbreviation;
                    switch (dayofWeek)
                    {
                        case DayOfWeek.Sunday:
                            dayAbbreviation = "Su";
                            break;
                        case DayOfWeek.Monday:
                            dayAbbreviation = "Mo";
                            break;
                        case DayOfWeek.Tuesday:
                            dayAbbreviation = "Tu";
                            break;
                        case DayOfWeek.Wednesday:
                            dayAbbreviation = "We";
                            break;
                        case DayOfWeek.Thursday:
                            dayAbbreviation = "Th";
                            break;
                        case DayOfWeek.Friday:
                            dayAbbreviation = "Fr";
                            break;
                        case DayOfWeek.Saturday:
                            dayAbbreviation = "Sa";
                            break;
                        default:
                            // The mapping above produces only values 0 to 6, and each of them is
                            // handled by a case above.
                            throw new ArgumentOutOfRangeException();
                    }

                    var include = primaryDays.Any(week => week == dayofWeek);
                    primaryLabel += $"<span class='day {(include ? "included" : "")}'>{dayAbbreviation}</span>";
                }
            }

            if (scheduleType == ScheduleType.MonthlyDayOfMonth)
            {
                var ofDayofMonth = AsOrdinal(dayOfMonth);
                scheduleLabel =
                    $"The {ofDayofMonth} of every month at {startTime.Hours.ToString("00")}:{startTime.Minutes.ToString("00")}";
                // The monthly badge text omits the time and capitalises Month, for example "22nd
                // of every Month".
                primaryLabel = $"{ofDayofMonth} of every Month";
            }
            else if (scheduleType == ScheduleType.MonthlyWeekOfMonth)
            {
                string day;
                // As in GetScheduleDescriptiveLabel, 5 stands for the last week of the month.
                if (dayOfMonth == 5)
                {
                    day = "Last";
                }
                else
                {
                    day = AsOrdinal(dayOfMonth);
                }

                var isDayofWeek = "";
                var dayofWeek = DayOfWeek.Monday;
                if (primaryDays.Any())
                {
                    // Only the first day is used, with Monday assumed when none is given.
                    dayofWeek = primaryDays.First();
                }
                
                switch (dayofWeek)
                {
                    case DayOfWeek.Monday:
                        isDayofWeek = "Monday";
                        break;
                    case DayOfWeek.Tuesday:
                        isDayofWeek = "Tuesday";
                        break;
                    case DayOfWeek.Wednesday:
                        isDayofWeek = "Wednesday";
                        break;
                    case DayOfWeek.Thursday:
                        isDayofWeek = "Thursday";
                        break;
                    case DayOfWeek.Friday:
                        isDayofWeek = "Friday";
                        break;
                    case DayOfWeek.Saturday:
                        isDayofWeek = "Saturday";
                        break;
                    case DayOfWeek.Sunday:
                        isDayofWeek = "Sunday";
                        break;
                    default:
                        break;
                }
            
                //Date:
                    scheduleLabel =
                    $"The {day} {isDayofWeek} of every Month at {startTime.Hours.ToString("00", Utilities.CultureInfoFormatting)}:{startTime.Minutes.ToString("00", Utilities.CultureInfoFormatting)}";
                // For example, "Last Friday of every Month".
                primaryLabel = $"{day} {isDayofWeek} of every Month";
            }

            //If there is both a primary and a secondary schedule that require warning and badge. Via: is done for weekly only (is at LHS).
            if ((((scheduleType == ScheduleType.Weekly) && secondaryDays.Any()) ||
                 ((scheduleType != ScheduleType.Weekly) && secondaryMonthly)))
            {
                // The icon element is built once and reused in both outputs, so the returned label
                // and secondaryLabel show the same tooltip.
                var cloudIcon =
                    $" <i class='fa fa-cloud-upload tooltips' data-original-title='{UiStrings.str_Follow_up_with_an_Offsite_copy}'></i>";
                scheduleLabel += cloudIcon;
                // secondaryLabel becomes the start time, then this span holding a plus sign and
                // the icon; the leading spaces built into each piece separate them.
                secondaryLabel += $" <span>+ {cloudIcon}</span>";
            }

            return scheduleLabel;
        }
    }
}
