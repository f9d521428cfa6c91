/*
 * Static display helpers for a backup user interface turn byte counts, time spans, dates, weekday
 * sets, retention periods, backup locations, schedules and job types into text, some of it HTML
 * fragments. The schedule helpers form a chain. GetNextBackups and GetNextOffsiteCopies expand
 * BackupSchedule objects into sorted lists of concrete run times with display labels.
 * FormatSchedulePreview merges both lists into a flat list of upcoming primary runs, and
 * GetSchedulePreviewDayBriefsForMonth spreads them over the days of one month for each assigned
 * virtual machine. Text comes from the UiStrings resources or from resource types looked up by key
 * through GetSimpleResource, and weekday and month names use the shared CultureInfoFormatting
 * culture. ProductName, CultureInfoFormatting and DefaultProductName are public static members, so
 * a change made by any caller affects every later call in the process.
 */
namespace Lannoto.Services.UserInterface.Worker.Helpers
{
    #region Imports

    using Lannoto.Common.Tracing;
    using Lannoto.Constants;
    using Lannoto.Contracts.Data;
    using Lannoto.Contracts.Data.Messages;
    using Lannoto.Contracts.Interfaces.Logging;
    using Lannoto.Contracts.Mappers;
    using Lannoto.Services.UserInterface.Interface.Dto;
    using Lannoto.Services.UserInterface.Worker.Mappers;
    using Lannoto.Vmb.SharedContracts.Data.Config;
    using Lannoto.Vmb.SharedContracts.Data.Jobs;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Reflection;
    using System.Resources;
    using System.Text;

    #endregion Imports

    /// <summary>
    /// Helper utilities
    /// </summary>
    public static class Utilities
    {
        #region Object Members

        /// <summary>
        /// Backing field for ProductName. It stays null until a value is set, which is what lets
        /// the getter fall back to DefaultProductName.
        /// </summary>
        private static string _productName;

        /// <summary>
        /// Product name substituted for the [%PRODUCTNAME%] placeholder in GetResource. Assigning
        /// null puts the getter back on DefaultProductName, so it returns null only if
        /// DefaultProductName itself has been set to null.
        /// </summary>
        public static string ProductName
        {
            get { return _productName ?? DefaultProductName; }
            set { _productName = value; }
        }

        /// <summary>
        /// Shared en-GB culture for weekday and month names and for the default FormatDate pattern,
        /// so those labels come out in British English whatever the thread culture is. It is a
        /// public mutable field, so replacing it changes every later label.
        /// </summary>
        public static CultureInfo CultureInfoFormatting = new CultureInfo("en-GB");

        /// <summary>
        /// Value returned by ProductName while no explicit name has been set; being a public field,
        /// it can itself be reassigned.
        /// </summary>
        public static string DefaultProductName = "VM Backup";

        #endregion Object Members

        /// <summary>
        /// Trims the end.
        /// </summary>
        /// <param name="input">The input.</param>
        /// <param name="suffixToRemove">The suffix to remove.</param>
        /// <returns></returns>
        public static string TrimEnd(this string input, string suffixToRemove)
        {
            // Removes one trailing occurrence of the suffix, e.g. "report.tmp" with ".tmp" gives
            // "report". A null input, a null suffix, or an input that does not end with the suffix
            // is returned unchanged. An empty suffix matches but cuts nothing. EndsWith here
            // follows the current culture's comparison rules.
            if (input != null && suffixToRemove != null && input.EndsWith(suffixToRemove))
            {
                return input.Substring(0, input.Length - suffixToRemove.Length);
            }
            return input;
        }

        /// <summary>
        ///  Formats the date time.
        /// </summary>
        /// <param name="dateTime">The date time.</param>
        /// <param name="nullText">The null text.</param>
        /// <param name="fileNameFriendly">if set to <c>true</c> [file name friendly].</param>
        /// <param name="foolProof">adds leading zeroes on month and day to display in a file name format friendly to MOST machines (to allow file name filtering).</param>
        /// <param name="restoreFriendly">if set to <c>true</c> [restore friendly].</param>
        /// <returns></returns>
        public static string FormatDateTime(DateTime? dateTime, string nullText, bool fileNameFriendly = false, bool foolProof = false,
            bool restoreFriendly = false)
        {
            // Passes every argument through to the shared Contracts.Mappers helper and adds a
            // fixed false as its last argument, so all formatting rules for date and time live
            // there.
            return Contracts.Mappers.Helpers.Utilities.FormatDateTime(dateTime, nullText, fileNameFriendly, foolProof, restoreFriendly, false);
        }

        /// <summary>
        ///  Formats the date only.
        /// </summary>
        /// <param name="dateTime">The date time.</param>
        /// <param name="nullText">The null text.</param>
        /// <param name="fileNameFriendly">if set to <c>true</c> [file name friendly].</param>
        /// <param name="foolProof">adds leading zeroes on month and day to display in a file name format friendly to MOST machines (to allow file name filtering).</param>
        /// <param name="restoreFriendly">if set to <c>true</c> [restore friendly].</param>
        /// <returns></returns>
        public static string FormatDate(DateTime? dateTime, string nullText, bool fileNameFriendly = false, bool foolProof = false,
            bool restoreFriendly = false)
        {
            // A missing date returns the caller's placeholder text as is, so nullText may itself
            // be null or empty.
            if (dateTime == null)
            {
                return nullText;
            }
            DateTime firstDate;
            // The value is written out with ToString and parsed back into firstDate. The branches
            // below read only its year, month and day, so the time of day plays no part in the
            // result.
            DateTime.TryParse(dateTime.ToString(), out firstDate);
            // The flags are tested in a fixed order: foolProof wins over fileNameFriendly, which
            // wins over restoreFriendly. foolProof and restoreFriendly both give year, two-digit
            // month and two-digit day joined by dashes, such as year-03-05 for the fifth of March,
            // which also sorts correctly as plain text.
            if (foolProof)
            {
                return string.Format("{0}-{1}-{2}", firstDate.Year, firstDate.Month.ToString("00"),
                    firstDate.Day.ToString("00"));
            }
            // Day-first variant with dashes: the fifth of March comes out as 05-03-year.
            if (fileNameFriendly)
            {
                return string.Format("{0}-{1}-{2}", firstDate.Day.ToString("00"), firstDate.Month.ToString("00"), firstDate.Year);
            }
            if (restoreFriendly)
            {
                return string.Format("{0}-{1}-{2}", firstDate.Year, firstDate.Month.ToString("00"),
                    firstDate.Day.ToString("00"));
            }
            // With no flag set the result is an abbreviated en-GB day name, a two-digit day, a
            // short month name and a four-digit year, e.g. "Thu, 05 Mar" followed by the year.
            return firstDate.ToString("ddd, dd MMM yyyy", CultureInfoFormatting);
        }

        /// <summary>
        /// Formats the bytes readable.
        /// </summary>
        /// <param name="bytes">The bytes.</param>
        /// <returns></returns>
        public static string FormatBytesReadable(long bytes)
        {
            string result;
            // Units are binary (1 KB = 1024 bytes) and each threshold is a strict greater-than, so
            // a value exactly on a boundary drops to the smaller unit: 1,048,576 bytes prints as
            // "1024" with the KB string, not "1" with MB.
            if (bytes > 1099511627776)
            {
                // Terabyte values keep up to two decimals with no second rounding step, e.g. 2.5
                // TiB prints as "2.5" followed by the TB string. InvariantCulture keeps the
                // decimal separator a dot whatever the UI culture.
                result = Math.Round(bytes / 1.099511627776e+12, 2).ToString(CultureInfo.InvariantCulture) + " " + Lannoto.Resources.Strings.UiStrings.str_TB;
            }
            else if (bytes > 1073741824 /*(1024 * 1024 * 1024)*/)
            {
                var gb = Math.Round(bytes / 1.073741824e+9, 2);
                // The gigabyte figure is first rounded to two decimals and then to a whole number
                // once it exceeds 10. For 1,610,612,736 bytes gb is 1.5 and prints "1.5"; for
                // 16,106,127,360 bytes gb is 15 and prints "15". Math.Round defaults to banker's
                // rounding, so 12.5 becomes 12.
                result = Math.Round(gb, gb > 10 ? 0 : 2).ToString(CultureInfo.InvariantCulture) + " " + Lannoto.Resources.Strings.UiStrings.str_GB;
            }
            else if (bytes > 1048576 /*(1024 * 1024)*/)
            {
                var mb = Math.Round(bytes / 1.048576e+6, 2);
                // Same two-step rounding as the gigabyte branch, applied to mebibytes: 5,242,880
                // bytes prints "5", while 2.25 MiB keeps "2.25".
                result = Math.Round(mb, mb > 10 ? 0 : 2).ToString(CultureInfo.InvariantCulture) + " " + Lannoto.Resources.Strings.UiStrings.str_MB;
            }
            else if (bytes > 1024)
            {
                // Kilobytes are always rounded to whole numbers with banker's rounding. 1,536
                // bytes is 1.5 KiB and prints "2", and 2,560 bytes is 2.5 KiB and also prints "2".
                result = Math.Round((double)bytes / 1024, 0).ToString(CultureInfo.InvariantCulture) + " " + Lannoto.Resources.Strings.UiStrings.str_KB;
            }
            else
            {
                // Counts up to and including 1024, along with zero and negative values, are
                // printed as whole bytes with the bytes string.
                result = Math.Round((double)bytes, 0).ToString(CultureInfo.InvariantCulture) + " " + Lannoto.Resources.Strings.UiStrings.str_bytes;
            }
            return result;
        }

        /// <summary>
        /// Formats the time span readable.
        /// </summary>
        /// <param name="timeSpan">The time span.</param>
        /// <returns></returns>
        public static string FormatTimeSpanReadable(TimeSpan timeSpan)
        {
            string result;
            // Only the largest non-zero component picks the format, and everything below the units
            // it shows is dropped. One day, 2 hours, 30 minutes and 15 seconds uses the
            // days-hours-minutes resource and loses the seconds; 90 seconds becomes "1" with the
            // singular minute string.
            if (timeSpan.Days > 0)
            {
                // The d_h_m resource receives days, hours and minutes as arguments {0}, {1} and
                // {2}.
                result = string.Format(Lannoto.Resources.Strings.UiStrings.d_h_m, timeSpan.Days, timeSpan.Hours, timeSpan.Minutes);
            }
            else if (timeSpan.Hours > 0)
            {
                // Under one day, hours and minutes fill the resource's first two placeholders, and
                // seconds are not shown.
                result = string.Format(Lannoto.Resources.Strings.UiStrings.str_DashboardHistoryControl_h_Hour_m_Minute, timeSpan.Hours, timeSpan.Minutes);
            }
            else if (timeSpan.Minutes > 0)
            {
                // The singular word is chosen only for exactly 1 minute; a count of 0 cannot reach
                // this branch.
                result = string.Format("{0} {1}", timeSpan.Minutes, timeSpan.Minutes == 1 ? Lannoto.Resources.Strings.UiStrings.str_minute : Lannoto.Resources.Strings.UiStrings.str_minutes);
            }
            else
            {
                // A zero span lands here and prints 0 with the plural seconds string. Only the
                // seconds component is read, since any whole minutes, hours or days were handled
                // above.
                result = string.Format("{0} {1}", timeSpan.Seconds, timeSpan.Seconds == 1 ? Lannoto.Resources.Strings.UiStrings.str_second : Lannoto.Resources.Strings.UiStrings.str_seconds);
            }
            return result;
        }

        /// <summary>
        /// Formats the days of week to string.
        /// </summary>
        /// <param name="daysOfWeek">The days of week.</param>
        /// <returns></returns>
        public static string FormatDaysOfWeekToString(List<DayOfWeek> daysOfWeek)
        {
            string result;
            // The first three branches test set membership only, so order and duplicates in the
            // list do not matter there. All seven days give "daily", exactly Monday to Friday
            // gives "weekdays", and exactly Saturday plus Sunday gives "weekends". A null list
            // throws at the first Contains.
            if (daysOfWeek.Contains(DayOfWeek.Monday) && daysOfWeek.Contains(DayOfWeek.Tuesday) &&
                daysOfWeek.Contains(DayOfWeek.Wednesday) && daysOfWeek.Contains(DayOfWeek.Thursday) &&
                daysOfWeek.Contains(DayOfWeek.Friday) && daysOfWeek.Contains(DayOfWeek.Saturday) &&
                daysOfWeek.Contains(DayOfWeek.Sunday))
            {
                // Daily
                result = "daily";
            }
            else if (daysOfWeek.Contains(DayOfWeek.Monday) && daysOfWeek.Contains(DayOfWeek.Tuesday) &&
                     daysOfWeek.Contains(DayOfWeek.Wednesday) && daysOfWeek.Contains(DayOfWeek.Thursday) &&
                     daysOfWeek.Contains(DayOfWeek.Friday) && !daysOfWeek.Contains(DayOfWeek.Saturday) &&
                     !daysOfWeek.Contains(DayOfWeek.Sunday))
            {
                // Weekdays
                result = "weekdays";
            }
            else if (!daysOfWeek.Contains(DayOfWeek.Monday) && !daysOfWeek.Contains(DayOfWeek.Tuesday) &&
                     !daysOfWeek.Contains(DayOfWeek.Wednesday) && !daysOfWeek.Contains(DayOfWeek.Thursday) &&
                     !daysOfWeek.Contains(DayOfWeek.Friday) && daysOfWeek.Contains(DayOfWeek.Saturday) &&
                     daysOfWeek.Contains(DayOfWeek.Sunday))
            {
                // Weekends
                result = "weekends";
            }
            else
            {
                // Any other combination is spelled out in the list's own order. With more than two
                // entries short names are used, so Mon, Wed, Fri gives "Mon, Wed, Fri". With one
                // or two entries plural full names are used, so Tuesday and Thursday give
                // "Tuesdays, Thursdays". An empty list falls through to here and yields an empty
                // string.
                string aggregatedDaysOfWeek = "";
                // index counts the days already written, so the separator follows every day except
                // the last.
                int index = 0;
                foreach (var day in daysOfWeek)
                {
                    switch (day)
                    {
                        case DayOfWeek.Monday:
                            // Count() is taken over the whole list, duplicates included, so every
                            // entry makes the same choice between short and long names.
                            aggregatedDaysOfWeek += (daysOfWeek.Count() > 2 ? "Mon" : "Mondays");
                            break;
                        case DayOfWeek.Tuesday:
                            aggregatedDaysOfWeek += (daysOfWeek.Count() > 2 ? "Tue" : "Tuesdays");
                            break;
                        case DayOfWeek.Wednesday:
                            aggregatedDaysOfWeek += (daysOfWeek.Count() > 2 ? "Wed" : "Wednesdays");
                            break;
                        case DayOfWeek.Thursday:
                            aggregatedDaysOfWeek += (daysOfWeek.Count() > 2 ? "Thu" : "Thursdays");
                            break;
                        case DayOfWeek.Friday:
                            aggregatedDaysOfWeek += (daysOfWeek.Count() > 2 ? "Fri" : "Fridays");
                            break;
                        case DayOfWeek.Saturday:
                            aggregatedDaysOfWeek += (daysOfWeek.Count() > 2 ? "Sat" : "Saturdays");
                            break;
                        case DayOfWeek.Sunday:
                            aggregatedDaysOfWeek += (daysOfWeek.Count() > 2 ? "Sun" : "Sundays");
                            break;
                    }

                    index++;
                    // Comparing with the full count leaves no trailing comma after the final day.
                    if (index != daysOfWeek.Count())
                    {
                        aggregatedDaysOfWeek += ", ";
                    }
                    else
                    {
                        aggregatedDaysOfWeek = aggregatedDaysOfWeek ?? "";
                    }
                }
                result = aggregatedDaysOfWeek;
            }
            return result;
        }

        /// <summary>
        /// Formats the schedule label.
        /// </summary>
        /// <param name="schedule">The schedule.</param>
        /// <param name="primaryLabel">The primary label.</param>
        /// <param name="secondaryLabel">The secondary label.</param>
        /// <returns></returns>
        public static string FormatScheduleLabel(BackupSchedule schedule, out string primaryLabel, out string secondaryLabel)
        {
            // Builds three texts in one pass: the returned long description, and primaryLabel and
            // secondaryLabel, which carry HTML for the page. ScheduleType decides which branch
            // fills them. A type other than the three handled here leaves the description and
            // primaryLabel empty, but still gets the start-time secondaryLabel.
            string longDescription = "";
            primaryLabel = "";
            // secondaryLabel always begins with the start time as two-digit hours and minutes plus
            // a trailing space, e.g. "07:05 " for 7 hours 5 minutes. The offsite marker may be
            // appended to it at the end of the method.
            secondaryLabel = $"{schedule.StartTime.Hours.ToString("00")}:{schedule.StartTime.Minutes.ToString("00")} ";
            if (schedule.ScheduleType == ScheduleType.Weekly) // Weekly
            {
                // A weekly schedule with no primary days is described as manual-only. The day
                // strip below is still built, with no day marked.
                if (!schedule.PrimaryDays.Any())
                {
                    longDescription = "Manual backups only";
                }
                else if (schedule.PrimaryDays.Contains(DayOfWeek.Monday) && schedule.PrimaryDays.Contains(DayOfWeek.Tuesday) &&
                    schedule.PrimaryDays.Contains(DayOfWeek.Wednesday) && schedule.PrimaryDays.Contains(DayOfWeek.Thursday) &&
                    schedule.PrimaryDays.Contains(DayOfWeek.Friday) && schedule.PrimaryDays.Contains(DayOfWeek.Saturday) &&
                    schedule.PrimaryDays.Contains(DayOfWeek.Sunday))
                {
                    // Daily
                    longDescription = string.Format("daily at {0}:{1}", schedule.StartTime.Hours.ToString("00"), schedule.StartTime.Minutes.ToString("00"));
                }
                else if (schedule.PrimaryDays.Contains(DayOfWeek.Monday) && schedule.PrimaryDays.Contains(DayOfWeek.Tuesday) &&
                     schedule.PrimaryDays.Contains(DayOfWeek.Wednesday) && schedule.PrimaryDays.Contains(DayOfWeek.Thursday) &&
                     schedule.PrimaryDays.Contains(DayOfWeek.Friday) && !schedule.PrimaryDays.Contains(DayOfWeek.Saturday) &&
                     !schedule.PrimaryDays.Contains(DayOfWeek.Sunday))
                {
                    // Weekdays
                    longDescription = string.Format("Weekdays at {0}:{1}", schedule.StartTime.Hours.ToString("00"), schedule.StartTime.Minutes.ToString("00"));
                }
                else if (!schedule.PrimaryDays.Contains(DayOfWeek.Monday) && !schedule.PrimaryDays.Contains(DayOfWeek.Tuesday) &&
                     !schedule.PrimaryDays.Contains(DayOfWeek.Wednesday) && !schedule.PrimaryDays.Contains(DayOfWeek.Thursday) &&
                     !schedule.PrimaryDays.Contains(DayOfWeek.Friday) && schedule.PrimaryDays.Contains(DayOfWeek.Saturday) &&
                     schedule.PrimaryDays.Contains(DayOfWeek.Sunday))
                {
                    // Weekends
                    longDescription = string.Format("Weekends at {0}:{1}", schedule.StartTime.Hours.ToString("00"), schedule.StartTime.Minutes.ToString("00"));
                }
                else
                {
                    // This fallback follows the same rules as FormatDaysOfWeekToString: short
                    // names for more than two days, plural full names otherwise, in the order of
                    // PrimaryDays. The time is then added after "at", e.g. "Mon, Wed, Fri at
                    // 22:00".
                    string aggregatedDaysOfWeek = "";
                    int index = 0;
                    foreach (var day in schedule.PrimaryDays)
                    {
                        switch (day)
                        {
                            case DayOfWeek.Monday:
                                aggregatedDaysOfWeek += (schedule.PrimaryDays.Count() > 2 ? "Mon" : "Mondays");
                                break;
                            case DayOfWeek.Tuesday:
                                aggregatedDaysOfWeek += (schedule.PrimaryDays.Count() > 2 ? "Tue" : "Tuesdays");
                                break;
                            case DayOfWeek.Wednesday:
                                aggregatedDaysOfWeek += (schedule.PrimaryDays.Count() > 2 ? "Wed" : "Wednesdays");
                                break;
                            case DayOfWeek.Thursday:
                                aggregatedDaysOfWeek += (schedule.PrimaryDays.Count() > 2 ? "Thu" : "Thursdays");
                                break;
                            case DayOfWeek.Friday:
                                aggregatedDaysOfWeek += (schedule.PrimaryDays.Count() > 2 ? "Fri" : "Fridays");
                                break;
                            case DayOfWeek.Saturday:
                                aggregatedDaysOfWeek += (schedule.PrimaryDays.Count() > 2 ? "Sat" : "Saturdays");
                                break;
                            case DayOfWeek.Sunday:
                                aggregatedDaysOfWeek += (schedule.PrimaryDays.Count() > 2 ? "Sun" : "Sundays");
                                break;
                        }

                        index++;
                        if (index != schedule.PrimaryDays.Count())
                        {
                            aggregatedDaysOfWeek += ", ";
                        }
                        else
                        {
                            aggregatedDaysOfWeek = aggregatedDaysOfWeek ?? "";
                        }
                    }
                    string weekdaysOfMonth = aggregatedDaysOfWeek;
                    longDescription = string.Format("{0} at {1}:{2}", weekdaysOfMonth, schedule.StartTime.Hours.ToString("00"), schedule.StartTime.Minutes.ToString("00"));
                }

                // Formulate primary label
                primaryLabel = "";
                // Emits seven spans in the order Mo, Tu, We, Th, Fr, Sa, Su, because i runs from 1
                // to 7 and only i = 7 maps to DayOfWeek 0, which is Sunday. Each span has the
                // class "day", plus "included" when that day is in PrimaryDays, so the page can
                // highlight the selected days.
                for (int i = 1; i < 8; i++)
                {
                    var dayofWeek = (DayOfWeek)(i == 7 ? 0 : i); // Sunday needs to be first
                    string label;
                    switch (dayofWeek)
                    {
                        case DayOfWeek.Sunday:
                            label = "Su";
                            break;
                        case DayOfWeek.Monday:
                            label = "Mo";
                            break;
                        case DayOfWeek.Tuesday:
                            label = "Tu";
                            break;
                        case DayOfWeek.Wednesday:
                            label = "We";
                            break;
                        case DayOfWeek.Thursday:
                            label = "Th";
                            break;
                        case DayOfWeek.Friday:
                            label = "Fr";
                            break;
                        case DayOfWeek.Saturday:
                            label = "Sa";
                            break;
                        default:
                            throw new ArgumentOutOfRangeException();
                    }
                    // Membership is tested per day, so duplicate entries in PrimaryDays change
                    // nothing in the strip.
                    var isDayIncluded = schedule.PrimaryDays.Any(week => week == dayofWeek);
                    primaryLabel += string.Format("<span class='day {0}'>{1}</span>", (isDayIncluded ? "included" : ""), label);
                }
            }

            // This is a separate if rather than an else-if. ScheduleType holds one value, so at
            // most one of the weekly and monthly branches writes the labels.
            if (schedule.ScheduleType == ScheduleType.Monthly) // Monthly
            {
                // DayOfMonth becomes an ordinal such as "3rd" or "21st"; AsOrdinal throws for a
                // negative value.
                var number = schedule.DayOfMonth.AsOrdinal();
                longDescription = string.Format("The {0} of every month at {1}:{2}", number, schedule.StartTime.Hours.ToString("00"),
                                     schedule.StartTime.Minutes.ToString("00"));
                primaryLabel = string.Format("{0} of every Month", number);
            }
            else if (schedule.ScheduleType == ScheduleType.MonthlySpecificDays) // Monthly Specific Days
            {
                string number;
                // For specific-weekday schedules DayOfMonth holds the occurrence within the month.
                // The value 5 is shown as "Last" and other values as ordinals, so 2 gives "2nd".
                if (schedule.DayOfMonth == 5)
                {
                    number = "Last";
                }
                else
                {
                    number = schedule.DayOfMonth.AsOrdinal();
                }

                string day = "";
                // Falls back to Monday when PrimaryDays is empty, so the label always names a
                // weekday. Only the first entry is used, and any further days in the list are left
                // out of this label.
                var enableMonday = DayOfWeek.Monday;

                if (schedule.PrimaryDays.Any())
                {
                    enableMonday = schedule.PrimaryDays.First();
                }

                switch (enableMonday)
                {
                    case DayOfWeek.Monday:
                        day = "Monday";
                        break;

                    case DayOfWeek.Tuesday:
                        day = "Tuesday";
                        break;

                    case DayOfWeek.Wednesday:
                        day = "Wednesday";
                        break;

                    case DayOfWeek.Thursday:
                        day = "Thursday";
                        break;

                    case DayOfWeek.Friday:
                        day = "Friday";
                        break;

                    case DayOfWeek.Saturday:
                        day = "Saturday";
                        break;

                    case DayOfWeek.Sunday:
                        day = "Sunday";
                        break;
                }

                // Produces text such as "The 2nd Tuesday of every Month at 09:30"; here the
                // two-digit hour and minute are formatted with the shared en-GB culture.
                longDescription = string.Format("The {0} {1} of every Month at {2}:{3}", number, day, schedule.StartTime.Hours.ToString("00", CultureInfoFormatting),
                                     schedule.StartTime.Minutes.ToString("00", CultureInfoFormatting));
                primaryLabel = string.Format("{0} {1} of every Month", number, day);
            }

            // Follow-up offsite copy label
            if (schedule.ScheduleType == ScheduleType.Weekly && schedule.SecondaryDays.Any() ||
                schedule.ScheduleType != ScheduleType.Weekly && schedule.SecondaryMonthly)
            {
                // && binds tighter than ||, so the marker is added for a weekly schedule with any
                // SecondaryDays, or for a monthly or specific-weekday schedule with
                // SecondaryMonthly set. The localized tooltip text is placed inside the
                // data-original-title attribute of the icon element.
                var label = string.Format(" <i class='fa fa-cloud-upload tooltips' data-original-title='{0}'></i>", Lannoto.Resources.Strings.UiStrings.str_Follow_up_with_an_Offsite_copy);
                longDescription += label;
                // The same icon markup is appended to both texts. In secondaryLabel it sits in a
                // span after a plus sign, following the start time.
                secondaryLabel += string.Format(" <span>+ {0}</span>", label);
            }

            return longDescription;
        }

        /// <summary>
        /// Formats the retention label.
        /// </summary>
        /// <param name="days">The days.</param>
        /// <returns></returns>
        public static string FormatRetentionLabel(int days)
        {
            // Zero or negative days mean old versions are never deleted and get their own resource
            // string, so the two lookup tables below are reached only with positive values.
            if (days <= 0)
            {
                return Lannoto.Resources.Strings.UiStrings.RetentionGroupControl_CalculateRetentionGroupLabel_Never_delete_old_versions;
            }
            // Number and unit come from two parallel switches over the same preset values. For
            // example, 14 gives "2" plus the weeks string and 180 gives "6" plus the months
            // string. Any other value, such as 45, prints as the plain count with the days string.
            return string.Format("{0} {1}", CalculateRetentionPeriodNumber(days),
                             CalculateRetentionPeriodType(days));
        }

        /// <summary>
        /// Formats the backup location friendly name.
        /// </summary>
        /// <param name="backupLocation">The backup location.</param>
        /// <returns></returns>
        public static string FormatBackupLocationName(BackupLocation backupLocation)
        {
            // Builds a short name for each location kind. A kind without a case here, or a
            // location whose runtime class does not match its LocationType, gives an empty string.
            // A null location throws when LocationType is read.
            string result = string.Empty;
            switch (backupLocation.LocationType)
            {
                case LocationType.Local:
                    var localBackupLocation = backupLocation as LocalBackupLocation;
                    if (localBackupLocation != null)
                    {
                        // Uses DeviceId, or LastUsedDeviceId when DeviceId is null or empty. The
                        // volume name is then added in parentheses and the host label after "on"
                        // when present, giving the shape "Drive X (volume) on host label".
                        result = string.Format("Drive {0}", string.IsNullOrEmpty(localBackupLocation.DeviceId) ? localBackupLocation.LastUsedDeviceId : localBackupLocation.DeviceId);

                        if (!string.IsNullOrEmpty(localBackupLocation.VolumeName))
                        {
                            result += string.Format(" ({0})", localBackupLocation.VolumeName);
                        }

                        if (localBackupLocation.ConnectedToHost != null)
                        {
                            result += string.Format(" on {0}", localBackupLocation.ConnectedToHost.HostLabel);
                        }
                    }
                    break;

                case LocationType.Network:
                    var networkBackupLocation = backupLocation as NetworkBackupLocation;
                    if (networkBackupLocation != null)
                    {
                        // This finds the position of the fourth backslash. For
                        // "\\server\share\folder" the name becomes "\\server\share". With fewer
                        // backslashes, index is null and the whole path is the name.
                        int? index = networkBackupLocation.UncPath.Select((c, i) => new { c, i })
                                            .Where(x => x.c == '\\')
                                            .Skip(3)
                                            .FirstOrDefault()?.i;
                        // index is an int?, and a lifted comparison with null is false, so a path
                        // with fewer than four backslashes takes the else branch.
                        if (index > -1)
                        {
                            result = networkBackupLocation.UncPath.Substring(0, index.Value);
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
                        // Server locations are named by address alone; the port is added only by
                        // FormatBackupLocationDescription.
                        result = serverBackupLocation.ServerAddress;
                    }
                    break;

                case LocationType.None:
                    {
                        return string.Empty;
                    }
            }
            return result;
        }

        /// <summary>
        /// Formats the backup location description.
        /// </summary>
        /// <param name="backupLocation">The backup location.</param>
        /// <returns></returns>
        public static string FormatBackupLocationDescription(BackupLocation backupLocation)
        {
            // Longer counterpart of FormatBackupLocationName. Local locations use their own
            // ToString, network ones the full UNC path, server ones the address plus port, cloud
            // ones the container name, and S3 ones a localized text per provider. A mismatched
            // runtime type or an unhandled kind gives an empty string.
            string result = string.Empty;
            switch (backupLocation.LocationType)
            {
                case LocationType.Local:
                    var localBackupLocation = backupLocation as LocalBackupLocation;
                    if (localBackupLocation != null)
                    {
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
                        // A port of zero or less counts as unset and is left out. Otherwise it
                        // follows a colon in invariant digits, so port 9000 gives the address
                        // followed by ":9000".
                        if (serverBackupLocation.ControlPort > 0)
                        {
                            result += $":{serverBackupLocation.ControlPort.ToString(CultureInfo.InvariantCulture)}";
                        }
                    }
                    break;

                case LocationType.Cloud:
                    {
                        var cloudBackupLocation = backupLocation as CloudBackupLocation;
                        if (cloudBackupLocation != null)
                        {
                            result = cloudBackupLocation.ContainerName;
                        }
                    }
                    break;

                case LocationType.S3:
                    {
                        var s3BackupLocation = backupLocation as S3BackupLocation;
                        if (s3BackupLocation != null)
                        {
                            // Only the two listed S3 variants get a description, and any other
                            // S3Type leaves the result empty. The text is read by key through
                            // ResourceProvider for the current culture, not through the generated
                            // UiStrings properties.
                            switch (s3BackupLocation.S3Type)
                            {
                                case S3BackupLocation.S3BackupLocationType.AmazonS3:
                                    result = Resources.Strings.Helpers.ResourceProvider.GetValue(typeof(Lannoto.Resources.Strings.UiStrings), "str_Aws_location_description", CultureInfo.CurrentCulture);
                                    break;

                                case S3BackupLocation.S3BackupLocationType.Wasabi:
                                    result = Resources.Strings.Helpers.ResourceProvider.GetValue(typeof(Lannoto.Resources.Strings.UiStrings), "str_Wasabi_location_description", CultureInfo.CurrentCulture);
                                    break;
                            }
                        }
                    }
                    break;

                case LocationType.None:
                    {
                        return string.Empty;
                    }
            }
            return result;
        }

        /// <summary>
        /// Formats the schedule preview.
        /// </summary>
        /// <param name="schedules">The schedules.</param>
        /// <param name="logProvider">The log provider.</param>
        /// <returns></returns>
        public static List<string> FormatSchedulePreview(List<BackupSchedule> schedules, ILogProvider logProvider)
        {
            // Produces up to 100 readable lines for upcoming primary backups. A line is tagged
            // when an offsite copy follows it. Offsite copies never appear as lines of their own;
            // they only affect the tag on a primary entry.
            List<string> result = new List<string>();


            // GetNextBackups and GetNextOffsiteCopies are called with their defaults, so both
            // start from today's date. Entries that are already past are dropped by the
            // DateTime.Now check in the loop below.
            var nextBackups = new List<BackupTimeReviewBrief>();
            var nextBackupsOffsite = GetNextOffsiteCopies(schedules, logProvider);

            // Add nextBackups to list
            foreach (KeyValuePair<DateTime, string> kvp in GetNextBackups(schedules, logProvider).Where(kvp => !BackupListContainsTime(nextBackups, false, kvp.Key)))
            {
                // BackupListContainsTime matches only entries with the same Secondary flag. This
                // loop keeps primaries unique by time, and the next loop does the same for offsite
                // entries, so a primary and an offsite copy at the same moment both stay.
                nextBackups.Add(new BackupTimeReviewBrief(kvp.Key, kvp.Value));
            }

            // Add nextBackupsOffsite where no backup is already planned
            foreach (KeyValuePair<DateTime, string> kvp in nextBackupsOffsite.Where(kvp => !BackupListContainsTime(nextBackups, true, kvp.Key)))
            {
                nextBackups.Add(new BackupTimeReviewBrief(kvp.Key, kvp.Value, true));
            }

            // Sort uses BackupTimeReviewBrief's own comparison. The loop then looks only at the
            // entry directly after each primary, and the primary gets the offsite note only when
            // that neighbour is secondary, so the note depends on how that comparison orders the
            // two kinds.
            nextBackups.Sort();
            // foreach gives no position, so index is advanced by hand on every path, including the
            // continue for secondary entries. This keeps nextBackups[index + 1] pointing at the
            // entry that really comes next.
            int index = 0;
            foreach (BackupTimeReviewBrief backupTime in nextBackups)
            {
                if (backupTime.Secondary)
                {
                    index++;
                    continue;
                }

                int nextIndex = index + 1;

                // Times at or before now are skipped but still counted, so the next-entry lookup
                // stays aligned.
                if (backupTime.Time > DateTime.Now)
                {
                    // The last entry has no neighbour and is listed without the note.
                    if (nextIndex < nextBackups.Count())
                    {
                        if (nextBackups[nextIndex].Secondary)
                        {
                            result.Add(string.Format("{0} ({1})", backupTime.Label, Lannoto.Resources.Strings.UiStrings.str_Copy_Backup_to_Offsite_location));
                        }
                        else
                        {
                            result.Add(backupTime.Label);
                        }
                    }
                    else
                    {
                        result.Add(backupTime.Label);
                    }
                }

                index++;

                // Stops once 100 lines are collected. The weekly expansion covers 40 weeks, so a
                // schedule with several days per week produces more candidates than this.
                if (result.Count >= 100)
                {
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Gets the schedule preview day brief for month.
        /// </summary>
        /// <param name="schedules">The schedules.</param>
        /// <param name="vmFilter">The vm filter.</param>
        /// <param name="logProvider">The log provider.</param>
        /// <param name="startDate">The start date.</param>
        /// <returns></returns>
        public static List<SchedulePreviewDayBrief> GetSchedulePreviewDayBriefsForMonth(List<BackupScheduleItemBrief> schedules,
            List<SummaryVirtualMachineBrief> vmFilter, ILogProvider logProvider, DateTime? startDate = null)
        {
            // Defaults to the current moment; only its year and month are used below.
            if (startDate == null)
            {
                startDate = DateTime.Now;
            }

            // One brief is created per calendar day, so result[d - 1] belongs to day d. Each label
            // is the en-GB weekday, the ordinal day and the month name, e.g. a weekday followed by
            // "1st" and the month.
            int currentDaysInMonth = DateTime.DaysInMonth(startDate.Value.Year, startDate.Value.Month);

            var result = new List<SchedulePreviewDayBrief>();
            for (int i = 1; i <= currentDaysInMonth; i++)
            {
                result.Add(new SchedulePreviewDayBrief
                {
                    Day = i,
                    Month = startDate.Value.Month,
                    Year = startDate.Value.Year,
                    SchedulePreviewDayItemBriefs = new List<SchedulePreviewDayItemBrief>(),
                    Label = $"{new DateTime(startDate.Value.Year, startDate.Value.Month, i).ToString("dddd", CultureInfoFormatting)}, {i.AsOrdinal()} {CultureInfoFormatting.DateTimeFormat.GetMonthName(startDate.Value.Month)}"
                });
            }

            // Disabled schedule items add nothing to any day.
            foreach (var backupScheduleItemBrief in schedules)
            {
                if (!backupScheduleItemBrief.Enabled)
                {
                    continue;
                }

                // Each item is mapped and expanded on its own, starting on the first of the month
                // with allowPastDates true, so weekly and monthly runs earlier in the month are
                // kept. The specific-weekday branch of those methods still drops times before now.
                var schedule = BackupScheduleMapper.Map(backupScheduleItemBrief);
                var primary = GetNextBackups(new List<BackupSchedule> { schedule }, logProvider, new DateTime(startDate.Value.Year, startDate.Value.Month, 1), true);
                var secondary = GetNextOffsiteCopies(new List<BackupSchedule> { schedule }, logProvider, new DateTime(startDate.Value.Year, startDate.Value.Month, 1), true);

                foreach (KeyValuePair<DateTime, string> kvp in primary)
                {
                    // The expansions run past the shown month (40 weeks for weekly schedules), so
                    // any time outside the displayed year and month is discarded before result is
                    // indexed by day.
                    if (kvp.Key.Month != startDate.Value.Month || kvp.Key.Year != startDate.Value.Year)
                    {
                        continue;
                    }

                    foreach (var virtualMachine in backupScheduleItemBrief.VirtualMachines)
                    {
                        // A VM is shown only if it has an assigned entry for this schedule id, is
                        // not marked for unassignment, and appears in vmFilter with the same
                        // system id and host id. Every other VM on the item is skipped for this
                        // time.
                        bool hasScheduleAssigned =
                            virtualMachine.BackupSchedules.Any(item => item.ScheduleId == backupScheduleItemBrief.Id && item.Assigned);
                        if (!hasScheduleAssigned || virtualMachine.MarkedForUnassignment ||
                            !vmFilter.Any(
                                brief =>
                                    brief.VirtualMachineSystemId == virtualMachine.VirtualMachineSystemId &&
                                    brief.HostId == virtualMachine.HostId))
                        {
                            continue;
                        }

                        // Day - 1 converts the calendar day into the zero-based list position
                        // built above.
                        result[kvp.Key.Day - 1].SchedulePreviewDayItemBriefs.Add(new SchedulePreviewDayItemBrief
                        {
                            Hour = kvp.Key.Hour,
                            Minutes = kvp.Key.Minute,
                            IsSecondary = false,
                            VirtualMachineBrief = virtualMachine,
                            Label = virtualMachine.VirtualMachineFullyQualifiedName
                        });
                    }
                }

                // Offsite copies pass the same month and VM filters and are added with IsSecondary
                // set.
                foreach (KeyValuePair<DateTime, string> kvp in secondary)
                {
                    if (kvp.Key.Month != startDate.Value.Month || kvp.Key.Year != startDate.Value.Year)
                    {
                        continue;
                    }

                    foreach (var virtualMachine in backupScheduleItemBrief.VirtualMachines)
                    {
                        bool hasScheduleAssigned = virtualMachine.BackupSchedules.Any(item => item.ScheduleId == backupScheduleItemBrief.Id && item.Assigned);
                        if (!hasScheduleAssigned || virtualMachine.MarkedForUnassignment ||
                            !vmFilter.Any(
                                brief =>
                                    brief.VirtualMachineSystemId == virtualMachine.VirtualMachineSystemId &&
                                    brief.HostId == virtualMachine.HostId))
                        {
                            continue;
                        }

                        result[kvp.Key.Day - 1].SchedulePreviewDayItemBriefs.Add(new SchedulePreviewDayItemBrief
                        {
                            Hour = kvp.Key.Hour,
                            Minutes = kvp.Key.Minute,
                            IsSecondary = true,
                            VirtualMachineBrief = virtualMachine,
                            Label = virtualMachine.VirtualMachineFullyQualifiedName
                        });
                    }
                }
            }

            foreach (var schedulePreviewDayBrief in result)
            {
                // Distinct relies on SchedulePreviewDayItemBrief's own equality, so it removes
                // only items that type counts as equal. The loop below handles the same VM at the
                // same hour and minute.
                schedulePreviewDayBrief.SchedulePreviewDayItemBriefs = schedulePreviewDayBrief.SchedulePreviewDayItemBriefs.Distinct().ToList();

                // Walks backwards so RemoveAt(i) only shifts items already visited; filteredItems
                // includes the current item, hence the test for more than one. Example: [primary
                // VM A 02:00, offsite VM A 02:00]. At i = 1 both match, both become secondary, and
                // index 1 is removed. At i = 0 only one match remains, so a single item flagged
                // secondary is kept. The first item of each group is the one that survives.
                for (int i = schedulePreviewDayBrief.SchedulePreviewDayItemBriefs.Count - 1; i >= 0; i--)
                {
                    var currentItem = schedulePreviewDayBrief.SchedulePreviewDayItemBriefs[i];
                    // Look for duplicates, if any, remove the current one
                    var filteredItems = schedulePreviewDayBrief.SchedulePreviewDayItemBriefs.Where(brief => brief.VirtualMachineBrief.VirtualMachineId == currentItem.VirtualMachineBrief.VirtualMachineId &&
                                                                                                            brief.VirtualMachineBrief.VirtualMachineSystemId == currentItem.VirtualMachineBrief.VirtualMachineSystemId &&
                                                                                                            brief.VirtualMachineBrief.HostId == currentItem.VirtualMachineBrief.HostId &&
                                                                                                            brief.Hour == currentItem.Hour &&
                                                                                                            brief.Minutes == currentItem.Minutes).ToList();
                    if (filteredItems.Count() > 1)
                    {
                        // If any duplicate is secondary, mark them all as secondary
                        if (filteredItems.Any(brief => brief.IsSecondary))
                        {
                            foreach (var brief in filteredItems)
                            {
                                brief.IsSecondary = true;
                            }
                        }
                        schedulePreviewDayBrief.SchedulePreviewDayItemBriefs.RemoveAt(i);
                    }
                }

                // Primary items come before offsite ones. Times are then ordered by hour and then
                // by minutes, so 9:05 comes before 10:00.
                schedulePreviewDayBrief.SchedulePreviewDayItemBriefs = schedulePreviewDayBrief.SchedulePreviewDayItemBriefs.OrderBy(brief => brief.IsSecondary).ThenBy(brief => brief.Hour).ThenBy(brief => brief.Minutes).ThenBy(brief => brief.VirtualMachineBrief.VirtualMachineName).ToList();
            }

            return result;
        }

        /// <summary>
        /// Backups the list contains time.
        /// </summary>
        /// <param name="list">The list.</param>
        /// <param name="secondary">Whether to match secondary entries.</param>
        /// <param name="time">The time.</param>
        /// <returns></returns>
        public static bool BackupListContainsTime(List<BackupTimeReviewBrief> list, bool secondary, DateTime time)
        {
            // Requires exact DateTime equality and the same Secondary flag, so an entry of the
            // other kind at the same time never matches.
            return list.Any(item => item.Secondary == secondary && item.Time == time);
        }

        /// <summary>
        /// Gets the next offsite copies.
        /// </summary>
        /// <param name="schedules">The schedules.</param>
        /// <param name="logProvider">The log provider.</param>
        /// <param name="startDate">The start date.</param>
        /// <returns></returns>
        public static SortedList<DateTime, string> GetNextOffsiteCopies(List<BackupSchedule> schedules, ILogProvider logProvider, DateTime? startDate = null, bool allowPastDates = false)
        {
            // Defaults to today's midnight. The result is keyed by run time, and a time already
            // present is not added again, so overlapping schedules give one entry per moment with
            // the first label written.
            if (startDate == null)
            {
                startDate = DateTime.Today;
            }

            var result = new SortedList<DateTime, string>();

            try
            {
                foreach (BackupSchedule schedule in schedules)
                {
                    switch (schedule.ScheduleType)
                    {
                        case ScheduleType.Weekly:
                            {
                                // Weeks are anchored on the Monday on or before startDate. Each
                                // SecondaryDays entry is offset from that Monday (Monday has no
                                // case and stays at +0) and then moved i weeks ahead. This branch
                                // has no DateTime.Now or allowPastDates check, so days earlier in
                                // the starting week are included.
                                var startOfWeek = StartOfWeek((DateTime)startDate, DayOfWeek.Monday);
                                for (int i = 0; i < 40; i++) // 40 ensures monthly preview
                                {
                                    foreach (var day in schedule.SecondaryDays)
                                    {
                                        // The date is rebuilt from the anchor with the schedule's
                                        // hour and minute, and seconds are always zero.
                                        var date = new DateTime(startOfWeek.Year, startOfWeek.Month, startOfWeek.Day, schedule.StartTime.Hours, schedule.StartTime.Minutes, 0);
                                        switch (day)
                                        {
                                            case DayOfWeek.Tuesday:
                                                date = date.AddDays(1);
                                                break;

                                            case DayOfWeek.Wednesday:
                                                date = date.AddDays(2);
                                                break;

                                            case DayOfWeek.Thursday:
                                                date = date.AddDays(3);
                                                break;

                                            case DayOfWeek.Friday:
                                                date = date.AddDays(4);
                                                break;

                                            case DayOfWeek.Saturday:
                                                date = date.AddDays(5);
                                                break;

                                            case DayOfWeek.Sunday:
                                                date = date.AddDays(6);
                                                break;
                                        }
                                        date = date.AddDays(7 * i);

                                        string label;
                                        // Labels are compared with today's date at the time of the
                                        // call. Today and tomorrow get the relative resource
                                        // prefixes; any other day gets the en-GB weekday, short
                                        // month and day, then the "at" resource and the time.
                                        if (date.Date == DateTime.Today)
                                        {
                                            label = Lannoto.Resources.Strings.UiStrings.str_Status_Today_at + date.ToString("HH:mm");
                                        }
                                        else if (date.Date == DateTime.Today.AddDays(1))
                                        {
                                            label = Lannoto.Resources.Strings.UiStrings.str_Status_Tomorrow_at + date.ToString("HH:mm");
                                        }
                                        else
                                        {
                                            label = date.ToString("dddd, MMM d", CultureInfoFormatting) + " " + Lannoto.Resources.Strings.UiStrings.str_at + " " + date.ToString("HH:mm");
                                        }

                                        // SortedList.Add throws on a duplicate key, so this check
                                        // is what lets several schedules or days produce the same
                                        // time safely.
                                        if (!result.ContainsKey(date))
                                        {
                                            result.Add(date, label);
                                        }
                                    }
                                }
                            }
                            break;

                        case ScheduleType.Monthly:
                            // Monthly offsite copies exist only when SecondaryMonthly is set. They
                            // use the same DayOfMonth and StartTime as the primary monthly run.
                            if (schedule.SecondaryMonthly)
                            {
                                var startOfMonth = new DateTime(((DateTime)startDate).Year, ((DateTime)startDate).Month, 1);
                                // Ten months are generated from the first of startDate's month.
                                // Past times are dropped unless allowPastDates is set, which is
                                // why more months are generated than are normally shown.
                                for (int i = 0; i < 10; i++) // roll ahead ten months to guarantee three proposed schedules per schedule
                                {
                                    try
                                    {
                                        var month = i == 0 ? startOfMonth : startOfMonth.AddMonths(i); // sort out iteration 1
                                        var daysInMonth = DateTime.DaysInMonth(month.Year, month.Month); // fetch days in month
                                        // A day beyond the month's length is clamped to its last
                                        // day, so DayOfMonth 31 gives the 30th in a 30-day month
                                        // and the 28th in a 28-day February. A DayOfMonth of 0 or
                                        // less makes the constructor throw; the inner catch logs
                                        // that month and moves on to the next.
                                        var date = new DateTime(month.Year, month.Month, schedule.DayOfMonth > daysInMonth ? daysInMonth : schedule.DayOfMonth, schedule.StartTime.Hours, schedule.StartTime.Minutes, 0);
                                        string label;

                                        if (date.Date == DateTime.Today)
                                        {
                                            label = Lannoto.Resources.Strings.UiStrings.str_Today_at + " " + date.ToString("HH:mm");
                                        }
                                        else if (date.Date == DateTime.Today.AddDays(1))
                                        {
                                            label = Lannoto.Resources.Strings.UiStrings.str_Tomorrow_at + " " + date.ToString("HH:mm");
                                        }
                                        else
                                        {
                                            label = date.ToString("dddd, MMM d", CultureInfoFormatting) + " " + Lannoto.Resources.Strings.UiStrings.str_at + " " + date.ToString("HH:mm");
                                        }

                                        if (!result.ContainsKey(date) && (date > DateTime.Now || allowPastDates))
                                        {
                                            result.Add(date, label);
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Cannot Get times for UI: {e.Message}");
                                    }
                                }
                            }

                            break;

                        case ScheduleType.MonthlySpecificDays:
                            {
                                // A specific-weekday copy needs SecondaryMonthly and at least one
                                // SecondaryDays entry. Only the first entry is used as the target
                                // weekday.
                                if (schedule.SecondaryMonthly && schedule.SecondaryDays.Any())
                                {
                                    // startOfMonth is a day cursor that begins on the 1st at the
                                    // start time and walks through the month. date and index
                                    // remember the last match for last-occurrence mode and carry
                                    // over between months.
                                    var currentDate = (DateTime)startDate;

                                    var startOfMonth = new DateTime(currentDate.Year, currentDate.Month, 1, schedule.StartTime.Hours, schedule.StartTime.Minutes, 0);
                                    var date = new DateTime(currentDate.Year, currentDate.Month, 1, schedule.StartTime.Hours, schedule.StartTime.Minutes, 0);
                                    int index = 0;
                                    // Each pass looks for one occurrence. DayOfMonth 1 to 4 picks
                                    // that numbered occurrence, and any value above 4 picks the
                                    // last. A month whose occurrence falls before currentDate uses
                                    // up one of the 25 passes.
                                    for (int i = 0; i < 25; i++) // roll ahead 25 months
                                    {
                                        int currentDaysInMonth = DateTime.DaysInMonth(startOfMonth.Year, startOfMonth.Month); // fetch days in month

                                        int matchedDayofWeekIndex = 0;
                                        // Example: target Tuesday, DayOfMonth 2, in a month that
                                        // starts on a Thursday. Tuesdays fall on the 6th and 13th,
                                        // so the count reaches 2 on the 13th and the loop breaks
                                        // with the cursor there at the start time. Every month has
                                        // at least four of each weekday, so for 1 to 4 the break
                                        // always happens.
                                        for (int j = 1; j <= currentDaysInMonth; j++)
                                        {
                                            if (startOfMonth.DayOfWeek == (DayOfWeek)schedule.SecondaryDays.First())
                                            {
                                                matchedDayofWeekIndex++;

                                                if (schedule.DayOfMonth < 5 && matchedDayofWeekIndex == schedule.DayOfMonth)
                                                {
                                                    break;
                                                }

                                                if (schedule.DayOfMonth > 4)
                                                {
                                                    // Last occurence of selected day of week in the month
                                                    index = j;
                                                    date = startOfMonth;
                                                }
                                            }
                                            startOfMonth = startOfMonth.AddDays(1);
                                        }

                                        if (schedule.DayOfMonth > 4)
                                        {
                                            // In last-occurrence mode the day walk runs past the
                                            // month's end, so the cursor is rebuilt from the
                                            // remembered month and day. With the same Tuesday
                                            // target, a month whose Tuesdays are the 6th, 13th,
                                            // 20th and 27th ends with index 27.
                                            startOfMonth = new DateTime(date.Year, date.Month, index, schedule.StartTime.Hours, schedule.StartTime.Minutes, 0);
                                        }

                                        // A candidate earlier than startDate is not shown. The
                                        // cursor jumps to the 1st of the following month and the
                                        // pass ends without a label.
                                        if (currentDate > startOfMonth)
                                        {
                                            // Add current date to current month to get date after...
                                            startOfMonth = startOfMonth.AddMonths(1);
                                            startOfMonth = new DateTime(startOfMonth.Year, startOfMonth.Month, 1, schedule.StartTime.Hours, schedule.StartTime.Minutes, 0);
                                            continue;
                                        }

                                        string label;
                                        if (startOfMonth.Date == DateTime.Today)
                                        {
                                            label = Lannoto.Resources.Strings.UiStrings.str_Today_at + " " + startOfMonth.ToString("HH:mm");
                                        }
                                        else if (startOfMonth.Date == DateTime.Today.AddDays(1))
                                        {
                                            label = Lannoto.Resources.Strings.UiStrings.str_Tomorrow_at + " " + startOfMonth.ToString("HH:mm");
                                        }
                                        else
                                        {
                                            label = startOfMonth.ToString("dddd, MMM d", CultureInfoFormatting) + " " +
                                                    Lannoto.Resources.Strings.UiStrings.str_at + " " + startOfMonth.ToString("HH:mm");
                                        }

                                        // This branch always requires a time after now, whatever
                                        // allowPastDates says.
                                        if (!result.ContainsKey(startOfMonth) && startOfMonth > DateTime.Now)
                                        {
                                            result.Add(startOfMonth, label);
                                        }

                                        // Set to next month to get the next occurrance
                                        startOfMonth = new DateTime(startOfMonth.Year, startOfMonth.Month, 1, schedule.StartTime.Hours, schedule.StartTime.Minutes, 0);
                                        // The cursor was reset to the 1st just above, so adding
                                        // one month lands on the 1st of the next month, where the
                                        // next day walk must begin.
                                        startOfMonth = startOfMonth.AddMonths(1);
                                    }
                                }
                            }
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                // An exception not caught inside the per-month loop ends the whole expansion,
                // including any remaining schedules. What was collected so far is still returned,
                // so callers get a partial list rather than an error.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, $" - cannot calculate. ERROR: {e.Message}");
            }

            return result;
        }

        /// <summary>
        /// Gets the next backups.
        /// </summary>
        /// <param name="schedules">The schedules.</param>
        /// <param name="logProvider">The log provider.</param>
        /// <param name="startDate">The start date.</param>
        /// <returns></returns>
        public static SortedList<DateTime, string> GetNextBackups(List<BackupSchedule> schedules, ILogProvider logProvider, DateTime? startDate = null, bool allowPastDates = false)
        {
            // Follows the same steps as GetNextOffsiteCopies but reads PrimaryDays instead of
            // SecondaryDays, needs no SecondaryMonthly flag for monthly schedules, and formats
            // times with the invariant culture.
            if (startDate == null)
            {
                startDate = DateTime.Today;
            }

            var result = new SortedList<DateTime, string>();

            try
            {
                foreach (BackupSchedule schedule in schedules)
                {
                    switch (schedule.ScheduleType)
                    {
                        case ScheduleType.Weekly:
                            // Uses the same Monday-anchored 40-week expansion as the offsite
                            // copies. A schedule with no PrimaryDays yields no weekly times, and
                            // earlier days of the starting week are kept here too.
                            var startOfWeek = StartOfWeek((DateTime)startDate, DayOfWeek.Monday);
                            // roll ahead 40 weeks
                            for (int i = 0; i < 40; i++)
                            {
                                foreach (var day in schedule.PrimaryDays)
                                {
                                    var date = new DateTime(startOfWeek.Year, startOfWeek.Month, startOfWeek.Day, schedule.StartTime.Hours, schedule.StartTime.Minutes, 0);
                                    switch (day)
                                    {
                                        case DayOfWeek.Tuesday:
                                            date = date.AddDays(1);
                                            break;

                                        case DayOfWeek.Wednesday:
                                            date = date.AddDays(2);
                                            break;

                                        case DayOfWeek.Thursday:
                                            date = date.AddDays(3);
                                            break;

                                        case DayOfWeek.Friday:
                                            date = date.AddDays(4);
                                            break;

                                        case DayOfWeek.Saturday:
                                            date = date.AddDays(5);
                                            break;

                                        case DayOfWeek.Sunday:
                                            date = date.AddDays(6);
                                            break;
                                    }
                                    // Moves the day i whole weeks past the anchor week.
                                    date = date.AddDays(7 * i);

                                    string label;
                                    if (date.Date == DateTime.Today)
                                    {
                                        label = Lannoto.Resources.Strings.UiStrings.str_Status_Today_at + date.ToString("HH:mm", CultureInfo.InvariantCulture);
                                    }
                                    else if (date.Date == DateTime.Today.AddDays(1))
                                    {
                                        label = Lannoto.Resources.Strings.UiStrings.str_Status_Tomorrow_at + date.ToString("HH:mm", CultureInfo.InvariantCulture);
                                    }
                                    else
                                    {
                                        label = date.ToString("dddd, MMM d", CultureInfoFormatting) + " " + Lannoto.Resources.Strings.UiStrings.str_at + " " + date.ToString("HH:mm", CultureInfo.InvariantCulture);
                                    }

                                    // Duplicate times from overlapping days or schedules keep
                                    // their first label, because SortedList.Add would throw on a
                                    // repeated key.
                                    if (!result.ContainsKey(date))
                                    {
                                        result.Add(date, label);
                                    }
                                }
                            }
                            break;

                        case ScheduleType.Monthly:
                            {
                                var startOfMonth = new DateTime(((DateTime)startDate).Year, ((DateTime)startDate).Month, 1);
                                for (int i = 0; i < 10; i++) // roll ahead ten months to guarantee three proposed schedules per schedule
                                {
                                    try
                                    {
                                        var month = i == 0 ? startOfMonth : startOfMonth.AddMonths(i); // sort out iteration 1
                                        var daysInMonth = DateTime.DaysInMonth(month.Year, month.Month); // fetch days in month
                                        // Same clamp to the month's last day. An invalid day makes
                                        // only this month fail, and the catch below logs it.
                                        var date = new DateTime(month.Year, month.Month, schedule.DayOfMonth > daysInMonth ? daysInMonth : schedule.DayOfMonth, schedule.StartTime.Hours, schedule.StartTime.Minutes, 0);
                                        string label;

                                        if (date.Date == DateTime.Today)
                                        {
                                            label = Lannoto.Resources.Strings.UiStrings.str_Today_at + " " + date.ToString("HH:mm", CultureInfo.InvariantCulture);
                                        }
                                        else if (date.Date == DateTime.Today.AddDays(1))
                                        {
                                            label = Lannoto.Resources.Strings.UiStrings.str_Tomorrow_at + " " + date.ToString("HH:mm", CultureInfo.InvariantCulture);
                                        }
                                        else
                                        {
                                            label = date.ToString("dddd, MMM d", CultureInfoFormatting) + " " + Lannoto.Resources.Strings.UiStrings.str_at + " " + date.ToString("HH:mm", CultureInfo.InvariantCulture);
                                        }

                                        if (!result.ContainsKey(date) && (date > DateTime.Now || allowPastDates))
                                        {
                                            result.Add(date, label);
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Cannot Get times for UI: {e.Message}");
                                    }
                                }
                            }

                            break;

                        case ScheduleType.MonthlySpecificDays:
                            {
                                // Only the first PrimaryDays entry is used as the weekday.
                                // DayOfMonth 1 to 4 selects that occurrence and any value above 4
                                // the last one, following the same day walk as in
                                // GetNextOffsiteCopies.
                                if (schedule.PrimaryDays.Any())
                                {
                                    var currentDate = (DateTime)startDate;

                                    var startOfMonth = new DateTime(currentDate.Year, currentDate.Month, 1, schedule.StartTime.Hours, schedule.StartTime.Minutes, 0);
                                    var date = new DateTime(currentDate.Year, currentDate.Month, 1, schedule.StartTime.Hours, schedule.StartTime.Minutes, 0);
                                    int index = 0;
                                    for (int i = 0; i < 25; i++) // roll ahead 25 months
                                    {
                                        int currentDaysInMonth = DateTime.DaysInMonth(startOfMonth.Year, startOfMonth.Month); // fetch days in month

                                        int matchedDayofWeekIndex = 0;
                                        for (int j = 1; j <= currentDaysInMonth; j++)
                                        {
                                            if (startOfMonth.DayOfWeek == (DayOfWeek)schedule.PrimaryDays.First())
                                            {
                                                matchedDayofWeekIndex++;

                                                if (schedule.DayOfMonth < 5 && matchedDayofWeekIndex == schedule.DayOfMonth)
                                                {
                                                    break;
                                                }

                                                if (schedule.DayOfMonth > 4)
                                                {
                                                    // Last occurence of selected day of week in the month
                                                    index = j;
                                                    date = startOfMonth;
                                                }
                                            }
                                            startOfMonth = startOfMonth.AddDays(1);
                                        }

                                        if (schedule.DayOfMonth > 4)
                                        {
                                            // Rebuilds the last occurrence from the remembered
                                            // month and day, since the walk has gone past the
                                            // month's end.
                                            startOfMonth = new DateTime(date.Year, date.Month, index, schedule.StartTime.Hours, schedule.StartTime.Minutes, 0);
                                        }

                                        if (currentDate > startOfMonth)
                                        {
                                            // Add current date to current month to get date after...
                                            startOfMonth = startOfMonth.AddMonths(1);
                                            startOfMonth = new DateTime(startOfMonth.Year, startOfMonth.Month, 1, schedule.StartTime.Hours, schedule.StartTime.Minutes, 0);
                                            continue;
                                        }

                                        string label;
                                        if (startOfMonth.Date == DateTime.Today)
                                        {
                                            label = Lannoto.Resources.Strings.UiStrings.str_Today_at + " " + startOfMonth.ToString("HH:mm", CultureInfo.InvariantCulture);
                                        }
                                        else if (startOfMonth.Date == DateTime.Today.AddDays(1))
                                        {
                                            label = Lannoto.Resources.Strings.UiStrings.str_Tomorrow_at + " " + startOfMonth.ToString("HH:mm", CultureInfo.InvariantCulture);
                                        }
                                        else
                                        {
                                            label = startOfMonth.ToString("dddd, MMM d", CultureInfoFormatting) + " " + Lannoto.Resources.Strings.UiStrings.str_at + " " + startOfMonth.ToString("HH:mm", CultureInfo.InvariantCulture);
                                        }

                                        // Times before now are never kept in this branch, even
                                        // when allowPastDates is true.
                                        if (!result.ContainsKey(startOfMonth) && startOfMonth > DateTime.Now)
                                        {
                                            result.Add(startOfMonth, label);
                                        }

                                        // Set to next month to get the next occurrance
                                        startOfMonth = new DateTime(startOfMonth.Year, startOfMonth.Month, 1, schedule.StartTime.Hours, schedule.StartTime.Minutes, 0);
                                        startOfMonth = startOfMonth.AddMonths(1);
                                    }
                                }
                            }
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                // As in GetNextOffsiteCopies, a failure stops all further schedules but still
                // returns what was already gathered.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, $" - cannot calculate. ERROR: {e.Message}");
            }
            return result;
        }

        /// <summary>
        /// Formats the type of the job operation short.
        /// </summary>
        /// <param name="jobOperationType">Type of the job operation.</param>
        /// <param name="jobSubOperationType">Type of the job sub operation.</param>
        /// <returns></returns>
        public static string FormatJobOperationTypeReadable(JobOperationType jobOperationType, JobSubOperationType jobSubOperationType)
        {
            // The enum name is looked up as a key in the JobTypeOperations resources. When no text
            // is found the name is split at capitals instead, e.g. "RestoreVirtualMachine" becomes
            // "Restore Virtual Machine". A sub-operation other than None is added in parentheses.
            string str = GetSimpleResource(typeof(Lannoto.Resources.Strings.JobTypeOperations), jobOperationType.ToString()) ?? AddSpacesToSentence(jobOperationType.ToString());

            if (jobSubOperationType != JobSubOperationType.None)
            {
                return str + " (" + FormatJobSubOperationTypeReadable(jobSubOperationType) + ")";
            }
            return str;
        }

        /// <summary>
        /// Formats the error job operation type readable.
        /// </summary>
        /// <param name="jobOperationType">Type of the job operation.</param>
        /// <returns></returns>
        public static string FormatErrorJobOperationTypeReadable(ErrorMessageOperationType jobOperationType)
        {
            // Same lookup-then-split rule, against the ErrorJobTypeOperations resources.
            return GetSimpleResource(typeof(Lannoto.Resources.Strings.ErrorJobTypeOperations), jobOperationType.ToString()) ?? AddSpacesToSentence(jobOperationType.ToString());
        }

        /// <summary>
        /// Formats the type of the job sub operation readable.
        /// </summary>
        /// <param name="jobSubOperationType">Type of the job sub operation.</param>
        /// <returns></returns>
        public static string FormatJobSubOperationTypeReadable(JobSubOperationType jobSubOperationType)
        {
            // Three sub-operations have fixed English names and None returns "None". Any other
            // value returns its raw enum name without spacing.
            switch (jobSubOperationType)
            {
                case JobSubOperationType.None:
                    return "None";

                case JobSubOperationType.ReplicationSandboxRestore:
                    return "Sandbox Restore";

                case JobSubOperationType.ReplicationJobAdd:
                    return "Replication Add";

                case JobSubOperationType.ReplicationJobAttach:
                    return "Replication Attach";
            }

            return jobSubOperationType.ToString();
        }

        #region Private Helper Methods

        /// <summary>
        /// Calculates the retention period number.
        /// </summary>
        /// <param name="days">The days.</param>
        /// <returns></returns>
        private static string CalculateRetentionPeriodNumber(int days)
        {
            // Paired with CalculateRetentionPeriodType: each preset day count maps to a count in
            // its unit, and any other value is the day count itself in invariant digits.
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
                    return days.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Calculates the retention period type.
        /// </summary>
        /// <param name="days">The days.</param>
        /// <returns></returns>
        private static string CalculateRetentionPeriodType(int days)
        {
            // Returns the unit for the same presets, singular for a count of 1 and plural
            // otherwise. The default is the plural days string, so an unlisted value reads as, for
            // example, "45 days".
            switch (days)
            {
                case 0:
                    return "";

                case 1:
                    return Lannoto.Resources.Strings.UiStrings.str_day;

                case 7:
                    return Lannoto.Resources.Strings.UiStrings.str_week;

                case 14:
                    return Lannoto.Resources.Strings.UiStrings.str_weeks;

                case 21:
                    return Lannoto.Resources.Strings.UiStrings.str_weeks;

                case 30:
                    return Lannoto.Resources.Strings.UiStrings.str_month;

                case 60:
                    return Lannoto.Resources.Strings.UiStrings.str_months;

                case 180:
                    return Lannoto.Resources.Strings.UiStrings.str_months;

                case 365:
                    return Lannoto.Resources.Strings.UiStrings.str_year;

                case 712:
                    return Lannoto.Resources.Strings.UiStrings.str_years;

                default:
                    return Lannoto.Resources.Strings.UiStrings.str_days;
            }
        }

        /// <summary>
        /// Starts the of week.
        /// </summary>
        /// <param name="dt">The dt.</param>
        /// <param name="startOfWeek">The start of week.</param>
        /// <returns></returns>
        private static DateTime StartOfWeek(DateTime dt, DayOfWeek startOfWeek)
        {
            // DayOfWeek runs from Sunday = 0 to Saturday = 6, so the difference is wrapped into 0
            // to 6. For a Sunday with a Monday start, diff is -1, becomes 6, and the date moves
            // back six days to the preceding Monday. Date drops the time of day.
            int diff = dt.DayOfWeek - startOfWeek;
            if (diff < 0)
            {
                diff += 7;
            }

            return dt.AddDays(-1 * diff).Date;
        }

        /// <summary>
        /// Inserts a space before each uppercase letter, except at the first character and where a
        /// space already comes before it. Consecutive capitals are split one by one, so "VMBackup"
        /// becomes "V M Backup". Null or empty input returns an empty string.
        /// </summary>
        public static string AddSpacesToSentence(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            // A capacity of twice the length covers the largest possible output, a space before
            // every character after the first.
            StringBuilder newText = new StringBuilder(text.Length * 2);
            newText.Append(text[0]);
            for (int i = 1; i < text.Length; i++)
            {
                if (char.IsUpper(text[i]) && text[i - 1] != ' ')
                    newText.Append(' ');
                newText.Append(text[i]);
            }
            return newText.ToString();
        }

        /// <summary>
        /// A new ResourceManager is created on each call for the given resource type. GetString
        /// returns null for a missing key, and any exception, such as resources missing for the
        /// type, is also turned into null. The ?? fallbacks in the callers depend on that null.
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
        /// Returns the resource text with every [%PRODUCTNAME%] placeholder replaced by
        /// ProductName. When no text is found it returns the key itself, so a missing string shows
        /// as its key instead of being blank.
        /// </summary>
        public static string GetResource(Type resourceType, string resourceKey)
        {
            string rawvalue = GetSimpleResource(resourceType, resourceKey);

            if (rawvalue != null)
            {
                return rawvalue.Replace("[%PRODUCTNAME%]", ProductName);
            }

            // Fallback
            return resourceKey;
        }

        public static string FormatResetRequiredReason(Store.Contracts.ResetBackupReason resetRequiredReason, bool isPrimary)
        {
            // The key is a fixed prefix, then "offsite_" when isPrimary is false, then the enum
            // member name. For a value with no member name, GetName returns null and the key ends
            // after the prefix; GetString then returns null if no such key exists.
            var resKey = "str_resetflagreason_" + (!isPrimary ? "offsite_" : string.Empty) + System.Enum.GetName(typeof(Store.Contracts.ResetBackupReason), resetRequiredReason);

            return Resources.Strings.UiStrings.ResourceManager.GetString(resKey);
        }

        #endregion Private Helper Methods

        #region Number Extension Methods

        /// <summary>
        /// Expression that returns the ordinal number of a given number
        /// </summary>
        /// <param name="number"></param>
        /// <returns></returns>
        public static string AsOrdinal(this int number)
        {
            // Negative numbers are rejected; zero is allowed and gives "0th".
            if (number < 0)
                throw new ArgumentOutOfRangeException("number");

            // The n0 format uses the current culture's group separator, so 1001 can come out as
            // "1,001st".
            string str = number.ToString("n0");
            // Remainders 11, 12 and 13 modulo 100 always take "th", so 12 gives "12th" and 112
            // gives "112th", while 21 gives "21st" and 102 gives "102nd".
            int tenRemainder = number % 100;
            if (tenRemainder == 11 || tenRemainder == 12 || tenRemainder == 13)
                return str + "th";

            switch (number % 10)
            {
                case 1:
                    {
                        str = str + "st";

                        break;
                    }
                case 2:
                    {
                        str = str + "nd";

                        break;
                    }
                case 3:
                    {
                        str = str + "rd";

                        break;
                    }
                default:
                    {
                        str = str + "th";

                        break;
                    }
            }
            return str;
        }

        #endregion Number Extension Methods

        /// <summary>
        /// Formats the schedule label, discarding the primary and secondary labels.
        /// </summary>
        /// <param name="backupSchedule">The backup schedule.</param>
        /// <returns></returns>
        public static string FormatScheduleLabel(BackupSchedule backupSchedule)
        {
            // Convenience overload for callers that need only the long description; the two HTML
            // labels are built and then dropped.
            string primaryLabel, secondaryLabel;
            return FormatScheduleLabel(backupSchedule, out primaryLabel, out secondaryLabel);
        }
    }
}
