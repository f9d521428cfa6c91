/*
 * Finds, for one virtual machine, the nearest future or most recent past start time of its enabled
 * backup schedules. It steps daily through a 60-day window and tests each date against the
 * schedule's rule: listed weekdays, a fixed day of the month, or the nth occurrence of a weekday
 * in its month. Each search picks the subscribed schedules, keeps those whose primary or secondary
 * job type fits, scans days and keeps the best candidate. NextScheduledJob and LastScheduledJob
 * build the subscribed set from a schedule-to-machine-ids map and trace through the log provider.
 * NextVirtualMachineScheduledJob takes a ready list, also reports the winning schedule's ID, and
 * writes no traces.
 */
using Lannoto.Base.Utilities.DateHandling;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Scheduler;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Lannoto.Management.Scheduler.Handler
{
    /// <summary>
    /// Holds no state besides the log provider. Every search reads DateTime.Now many times, so
    /// results depend on the moment of the call.
    /// </summary>
    public class ScheduleSearcher : IScheduleSearcher
    {
        /// <summary>
        /// Never null after construction, because the constructor substitutes a BlankLogProvider
        /// for a null argument; the Trace calls below therefore run without null checks.
        /// </summary>
        private readonly ILogProvider logProvider;

        public ScheduleSearcher(ILogProvider logProvider)
        {
            this.logProvider = logProvider ?? new BlankLogProvider();
        }

        /// <summary>
        /// Returns the earliest start time after now, within today and the next 59 days, of any
        /// enabled schedule that lists virtualMachineId and fits jobType, or null when none
        /// qualifies. A null jobType accepts every enabled schedule. Each schedule is scanned
        /// forward from today. The first hit of the first matching schedule becomes the starting
        /// best, and later schedules replace it only with a strictly earlier time.
        /// </summary>
        public DateTime? NextScheduledJob(JobType jobType, string virtualMachineId, Dictionary<BackupSchedule, List<string>> scheduleSubscriptions)
        {
            try
            {
                // Both start at today's midnight because the first hit builds its result by adding
                // the day offset and StartTime to this base, so lowestDate must not change before
                // that hit. closestDateSoFar is only a scratch candidate; after the first hit it
                // is rebuilt from midnight for each comparison.
                DateTime lowestDate = DateTime.Now.Date;
                DateTime closestDateSoFar = DateTime.Now.Date;
                // Stays true until some schedule yields a date. It decides whether a hit seeds
                // lowestDate without comparison or must beat it, and at the end it signals that
                // there is no result.
                bool isFirstSchedule = true;
                List<BackupSchedule> vmSubscribedSchedules = new List<BackupSchedule>();

                // Collects the schedules whose machine list contains the id. A null map or a null
                // list value throws here, and the catch turns that into null.
                foreach (var schedule in scheduleSubscriptions)
                {
                    if (schedule.Value.Contains(virtualMachineId))
                    {
                        vmSubscribedSchedules.Add(schedule.Key);
                    }
                }

                if (vmSubscribedSchedules.Count == 0)
                {
                    return null;
                }

                foreach (var schedule in vmSubscribedSchedules)
                {
                    // Disabled schedules are passed over entirely; if every subscribed schedule is
                    // disabled, isFirstSchedule stays true and the method returns null.
                    if (schedule.Enabled)
                    {
                        bool typeMatches = false;
                        bool isSecondaryJobType = false;

                        // Primary is tested first, so a job type equal to both the primary and
                        // secondary types counts as primary and uses PrimaryDays. The secondary
                        // type counts only when the schedule has secondary weekdays or
                        // SecondaryMonthly set. A null SecondaryJobType throws when the primary
                        // type does not match, and the whole call then ends in null through the
                        // catch.
                        if (jobType != null && schedule.PrimaryJobType.OperationType == jobType.OperationType)
                        {
                            typeMatches = true;
                        }
                        else if (jobType != null && schedule.SecondaryJobType.OperationType == jobType.OperationType)
                        {
                            if (schedule.SecondaryDays.Any() || schedule.SecondaryMonthly)
                            {
                                typeMatches = true;
                                isSecondaryJobType = true;
                            }
                        }
                        else if (jobType == null)
                        {
                            // With no job type requested, every enabled schedule takes part,
                            // always as primary.
                            typeMatches = true;
                        }

                        if (typeMatches)
                        {
                            // Ends this schedule's day scan and is set when a hit seeds or lowers
                            // lowestDate. A hit that is not earlier than the current best leaves
                            // it false, so the scan runs through the rest of the 60 days without
                            // changing the result, since later days can only give later times.
                            bool dayFound = false;

                            for (int i = 0; i < 60 && !dayFound; i++)    //Searching the next 60 days for a match
                            {
                                // Only the date part and weekday of this value are used by the
                                // rules below; the candidate time itself is rebuilt as today's
                                // midnight plus i days plus StartTime.
                                DateTime dateToCheck = DateTime.Now.AddDays(i);
                                if (schedule.ScheduleType == ScheduleType.ByWeekDay)
                                {
                                    // A secondary match reads SecondaryDays and every other match
                                    // reads PrimaryDays. The loop does not stop after a hit, but
                                    // on the same date only a repeated weekday in the list could
                                    // match again, and that repeat then fails the strictly-earlier
                                    // test.
                                    foreach (var day in isSecondaryJobType ? schedule.SecondaryDays : schedule.PrimaryDays)
                                    {
                                        // On day 0 a weekday counts only if StartTime is still
                                        // ahead of the clock, and an equal time does not count.
                                        // Example: now Wednesday 10:00, with days Monday and
                                        // Wednesday at 09:00. Today fails because 09:00 is not
                                        // after 10:00, and i = 5 lands on Monday, giving next
                                        // Monday 09:00.
                                        if ((i == 0 && day == dateToCheck.DayOfWeek && schedule.StartTime > DateTime.Now.TimeOfDay) || (i > 0 && day == dateToCheck.DayOfWeek))
                                        {
                                            if (isFirstSchedule)
                                            {
                                                // lowestDate is still today's midnight here, so
                                                // adding i and StartTime gives the candidate
                                                // directly. The i == 0 start-time test above keeps
                                                // this seed after now. This branch runs once per
                                                // call, because isFirstSchedule turns false.
                                                lowestDate = lowestDate.AddDays(i);
                                                lowestDate += schedule.StartTime;

                                                closestDateSoFar = closestDateSoFar.AddDays(i);
                                                closestDateSoFar += schedule.StartTime;
                                                isFirstSchedule = false;
                                                dayFound = true;
                                            }
                                            else
                                            {
                                                // Later hits rebuild the candidate from today's
                                                // midnight. They replace lowestDate only if the
                                                // candidate is still in the future and strictly
                                                // earlier; a tie keeps the current value.
                                                closestDateSoFar = DateTime.Now.Date;
                                                closestDateSoFar = closestDateSoFar.AddDays(i);
                                                closestDateSoFar += schedule.StartTime;
                                                if (closestDateSoFar > DateTime.Now && closestDateSoFar < lowestDate)
                                                {
                                                    lowestDate = closestDateSoFar;
                                                    dayFound = true;
                                                }
                                            }
                                        }
                                    }
                                }
                                else if (schedule.ScheduleType == ScheduleType.ByDayOfMonth)
                                {
                                    // Matches only dates whose day number equals DayOfMonth, with
                                    // the same start-time rule for today. A DayOfMonth that a
                                    // month lacks, such as 31 in a 30-day month, gives no hit in
                                    // that month, and the scan goes on to later dates. The same
                                    // DayOfMonth is used whether the match came from the primary
                                    // or the secondary job type.
                                    if ((i == 0 && schedule.DayOfMonth == dateToCheck.Day && schedule.StartTime > DateTime.Now.TimeOfDay) || (i > 0 && schedule.DayOfMonth == dateToCheck.Day))
                                    {
                                        // Days 29 to 31 do not exist in every month;
                                        // FixDayAccordingToMonth gives the day clamped to the
                                        // current month.
                                        if (schedule.DayOfMonth > 28)
                                        {
                                            logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name, null), "Day of month is greater than 28. Calling FixDayAccordingToMonth");
                                            // The clamped day is kept in a local, so the shared
                                            // BackupSchedule keeps its DayOfMonth. The clamp uses
                                            // the current month, not the month of dateToCheck. It
                                            // runs only after the day has already matched, so it
                                            // has no effect on whether this date matches.
                                            int dayOfMonth = DateTime.Now.FixDayAccordingToMonth(schedule.DayOfMonth);
                                            logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name, null), $"FixDayAccordingToMonth returned with day set to {dayOfMonth}");
                                        }

                                        // Same seed-or-beat steps as the weekday branch: the first
                                        // hit seeds the best time, and later hits must be in the
                                        // future and strictly earlier.
                                        if (isFirstSchedule)
                                        {
                                            lowestDate = lowestDate.AddDays(i);
                                            lowestDate += schedule.StartTime;

                                            closestDateSoFar = closestDateSoFar.AddDays(i);
                                            closestDateSoFar += schedule.StartTime;
                                            isFirstSchedule = false;
                                            dayFound = true;
                                        }
                                        else
                                        {
                                            closestDateSoFar = DateTime.Now.Date;
                                            closestDateSoFar = closestDateSoFar.AddDays(i);
                                            closestDateSoFar += schedule.StartTime;
                                            if (closestDateSoFar > DateTime.Now && closestDateSoFar < lowestDate)
                                            {
                                                lowestDate = closestDateSoFar;
                                                dayFound = true;
                                            }
                                        }
                                    }
                                }
                                else if (schedule.ScheduleType == ScheduleType.ByDayOfWeekOccurance)
                                {
                                    // Here DayOfMonth holds an occurrence number, not a day, so
                                    // the rule reads as the nth given weekday of the month. Only
                                    // the first entry of PrimaryDays is used, for primary and
                                    // secondary matches alike, and an empty PrimaryDays makes
                                    // First throw, which the catch turns into null.
                                    int expectedOccurance = schedule.DayOfMonth;

                                    // The value 5 asks for a fifth occurrence, which only some
                                    // months have. The two date arguments are the first and last
                                    // day of dateToCheck's month: a date on the 17th steps back 16
                                    // days to the 1st, then one month on and one day back gives
                                    // the month's last day. The count is for dateToCheck's own
                                    // weekday, which matters only when it equals the scheduled
                                    // weekday, as the test below requires.
                                    if (schedule.DayOfMonth == 5)
                                    {
                                        logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name, null), "BackupSchedule.DayOfMonth is set to 5 - Checking whether there are 5 or 4 occurances");
                                        int actualOccurances = dateToCheck.CountNumberOfTimesDayOccurs(dateToCheck.DayOfWeek, dateToCheck.AddDays(-(dateToCheck.Day) + 1), dateToCheck.AddDays(-(dateToCheck.Day) + 1).AddMonths(1).AddDays(-1));
                                        if (schedule.DayOfMonth == 5 && actualOccurances == 4)
                                        {
                                            logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name, null), "BackupSchedule.DayOfMonth is set to 5 but this day occurs only 4 times - Setting value to 4");
                                            expectedOccurance = actualOccurances;
                                        }
                                    }

                                    // The occurrence of a date is ceil(Day / 7): days 1 to 7 give
                                    // 1, 8 to 14 give 2, 22 to 28 give 4 and 29 to 31 give 5.
                                    // Example: the 23rd gives ceil(3.29) = 4, so it matches a
                                    // schedule asking for the fourth occurrence, or for the fifth
                                    // in a month where that weekday comes only four times.
                                    if ((i == 0 && schedule.PrimaryDays.First() == dateToCheck.DayOfWeek && (int)Math.Ceiling((double)(dateToCheck.Day) / 7) == expectedOccurance && schedule.StartTime > DateTime.Now.TimeOfDay) || (i > 0 && schedule.PrimaryDays.First() == dateToCheck.DayOfWeek && (int)Math.Ceiling((double)(dateToCheck.Day) / 7) == expectedOccurance))
                                    {
                                        if (isFirstSchedule)
                                        {
                                            lowestDate = lowestDate.AddDays(i);
                                            lowestDate += schedule.StartTime;

                                            closestDateSoFar = closestDateSoFar.AddDays(i);
                                            closestDateSoFar += schedule.StartTime;
                                            isFirstSchedule = false;
                                            dayFound = true;
                                        }
                                        else
                                        {
                                            closestDateSoFar = DateTime.Now.Date;
                                            closestDateSoFar = closestDateSoFar.AddDays(i);
                                            closestDateSoFar += schedule.StartTime;
                                            if (closestDateSoFar > DateTime.Now && closestDateSoFar < lowestDate)
                                            {
                                                lowestDate = closestDateSoFar;
                                                dayFound = true;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // Reached for any other ScheduleType. dayFound never gets set,
                                    // so this trace is written once for each of the 60 days
                                    // scanned, and the schedule gives no date.
                                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name, null), $"Invalid ScheduleType: {schedule.ScheduleType}");
                                }
                            }
                        }
                    }
                }

                // No enabled schedule with a fitting job type produced a date inside the window.
                if (isFirstSchedule)
                {
                    return null;
                }

                //Failsafe
                if (lowestDate < DateTime.Now)
                {
                    // The past date is only traced here; it is still returned to the caller.
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name, null), "Something went wrong. Cannot have a next schedule date in the past");
                }

                return lowestDate;
            }
            catch (Exception ex)
            {
                // Any exception in the scan, such as a null collection or an empty PrimaryDays, is
                // traced together with the exception and returned as null, the same value the
                // caller gets when there is no schedule.
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name, null), $"An exception occured while fetching the next scheduled job", ex);
                return null;
            }
        }

        /// <summary>
        /// Backward twin of NextScheduledJob: returns the latest start time before now, within
        /// today and the 59 days before it, of any enabled, subscribed schedule with a fitting job
        /// type, or null. The first hit seeds highestDate, and later schedules replace it only with
        /// a time that is strictly later and still in the past.
        /// </summary>
        public DateTime? LastScheduledJob(JobType jobType, string virtualMachineId, Dictionary<BackupSchedule, List<string>> scheduleSubscriptions)
        {
            try
            {
                // Same midnight base as the forward search; the first hit adds a negative i, so
                // the seed lands i days back at StartTime.
                DateTime highestDate = DateTime.Now.Date;
                DateTime closestDateSoFar = DateTime.Now.Date;
                bool isFirstSchedule = true;
                List<BackupSchedule> vmSubscribedSchedules = new List<BackupSchedule>();

                // Same subscription filter as the forward search; a null map or a null list value
                // throws into the catch.
                foreach (var schedule in scheduleSubscriptions)
                {
                    if (schedule.Value.Contains(virtualMachineId))
                    {
                        vmSubscribedSchedules.Add(schedule.Key);
                    }
                }

                if (vmSubscribedSchedules.Count == 0)
                {
                    return null;
                }

                foreach (var schedule in vmSubscribedSchedules)
                {
                    if (schedule.Enabled)
                    {
                        bool typeMatches = false;
                        bool isSecondaryJobType = false;

                        // Same job-type test as the forward search: primary first, then secondary
                        // only with secondary days or SecondaryMonthly, and every schedule when
                        // jobType is null.
                        if (jobType != null && schedule.PrimaryJobType.OperationType == jobType.OperationType)
                        {
                            typeMatches = true;
                        }
                        else if (jobType != null && schedule.SecondaryJobType.OperationType == jobType.OperationType)
                        {
                            if (schedule.SecondaryDays.Any() || schedule.SecondaryMonthly)
                            {
                                typeMatches = true;
                                isSecondaryJobType = true;
                            }
                        }
                        else if (jobType == null)
                        {
                            typeMatches = true;
                        }

                        if (typeMatches)
                        {
                            bool dayFound = false;

                            // i counts down from 0 to -59, so AddDays(i) steps into the past and
                            // the first hit for a schedule is its most recent one.
                            for (int i = 0; i > -60 && !dayFound; i--)    //Searching the last 60 days for a match
                            {
                                DateTime dateToCheck = DateTime.Now.AddDays(i);
                                if (schedule.ScheduleType == ScheduleType.ByWeekDay)
                                {
                                    foreach (var day in isSecondaryJobType ? schedule.SecondaryDays : schedule.PrimaryDays)
                                    {
                                        // On day 0 a weekday counts only if StartTime has already
                                        // passed, and i < 0 accepts any matching weekday. Example:
                                        // now Wednesday 10:00, with only Monday at 09:00. Today
                                        // fails on the weekday, and i = -2 gives Monday 09:00 two
                                        // days ago.
                                        if ((i == 0 && day == dateToCheck.DayOfWeek && schedule.StartTime < DateTime.Now.TimeOfDay) || (i < 0 && day == dateToCheck.DayOfWeek))
                                        {
                                            if (isFirstSchedule)
                                            {
                                                // highestDate is still today's midnight, so adding
                                                // the negative i and StartTime gives the past
                                                // candidate. The i == 0 test above keeps it before
                                                // now.
                                                highestDate = highestDate.AddDays(i);
                                                highestDate += schedule.StartTime;

                                                closestDateSoFar = closestDateSoFar.AddDays(i);
                                                closestDateSoFar += schedule.StartTime;
                                                isFirstSchedule = false;
                                                dayFound = true;
                                            }
                                            else
                                            {
                                                // Later hits replace the best only if their
                                                // candidate is strictly later and still before now;
                                                // a tie keeps the current value.
                                                closestDateSoFar = DateTime.Now.Date;
                                                closestDateSoFar = closestDateSoFar.AddDays(i);
                                                closestDateSoFar += schedule.StartTime;
                                                if (closestDateSoFar < DateTime.Now && closestDateSoFar > highestDate)
                                                {
                                                    highestDate = closestDateSoFar;
                                                    dayFound = true;
                                                }
                                            }
                                        }
                                    }
                                }
                                else if (schedule.ScheduleType == ScheduleType.ByDayOfMonth)
                                {
                                    // Same day-number rule looking back. A DayOfMonth missing from
                                    // a shorter month gives no hit there, and the scan continues
                                    // into earlier dates.
                                    if ((i == 0 && schedule.DayOfMonth == dateToCheck.Day && schedule.StartTime < DateTime.Now.TimeOfDay) || (i < 0 && schedule.DayOfMonth == dateToCheck.Day))
                                    {
                                        if (schedule.DayOfMonth > 28)
                                        {
                                            logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name, null), "Day of month is greater than 28. Calling FixDayAccordingToMonth");
                                            // Like the forward search, this keeps the clamped day
                                            // in a local and leaves the shared schedule object as it is.
                                            int dayOfMonth = DateTime.Now.FixDayAccordingToMonth(schedule.DayOfMonth);
                                            logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name, null), $"FixDayAccordingToMonth returned with day set to {dayOfMonth}");
                                        }

                                        if (isFirstSchedule)
                                        {
                                            highestDate = highestDate.AddDays(i);
                                            highestDate += schedule.StartTime;

                                            closestDateSoFar = closestDateSoFar.AddDays(i);
                                            closestDateSoFar += schedule.StartTime;
                                            isFirstSchedule = false;
                                            dayFound = true;
                                        }
                                        else
                                        {
                                            closestDateSoFar = DateTime.Now.Date;
                                            closestDateSoFar = closestDateSoFar.AddDays(i);
                                            closestDateSoFar += schedule.StartTime;
                                            if (closestDateSoFar < DateTime.Now && closestDateSoFar > highestDate)
                                            {
                                                highestDate = closestDateSoFar;
                                                dayFound = true;
                                            }
                                        }
                                    }
                                }
                                else if (schedule.ScheduleType == ScheduleType.ByDayOfWeekOccurance)
                                {
                                    // Same occurrence rule as the forward search, recomputed for
                                    // every past date, so the four-or-five check uses the month of
                                    // the date being tested.
                                    int expectedOccurance = schedule.DayOfMonth;

                                    if (schedule.DayOfMonth == 5)
                                    {
                                        logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name, null), "BackupSchedule.DayOfMonth is set to 5 - Checking whether there are 5 or 4 occurances");
                                        int actualOccurances = dateToCheck.CountNumberOfTimesDayOccurs(dateToCheck.DayOfWeek, dateToCheck.AddDays(-(dateToCheck.Day) + 1), dateToCheck.AddDays(-(dateToCheck.Day) + 1).AddMonths(1).AddDays(-1));
                                        if (schedule.DayOfMonth == 5 && actualOccurances == 4)
                                        {
                                            logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name, null), "BackupSchedule.DayOfMonth is set to 5 but this day occurs only 4 times - Setting value to 4");
                                            expectedOccurance = actualOccurances;
                                        }
                                    }

                                    // Today counts only once StartTime has passed; otherwise the
                                    // weekday test and the ceil(Day / 7) test match the forward
                                    // search.
                                    if ((i == 0 && schedule.PrimaryDays.First() == dateToCheck.DayOfWeek && (int)Math.Ceiling((double)(dateToCheck.Day) / 7) == expectedOccurance && schedule.StartTime < DateTime.Now.TimeOfDay) || (i < 0 && schedule.PrimaryDays.First() == dateToCheck.DayOfWeek && (int)Math.Ceiling((double)(dateToCheck.Day) / 7) == expectedOccurance))
                                    {
                                        if (isFirstSchedule)
                                        {
                                            highestDate = highestDate.AddDays(i);
                                            highestDate += schedule.StartTime;

                                            closestDateSoFar = closestDateSoFar.AddDays(i);
                                            closestDateSoFar += schedule.StartTime;
                                            isFirstSchedule = false;
                                            dayFound = true;
                                        }
                                        else
                                        {
                                            closestDateSoFar = DateTime.Now.Date;
                                            closestDateSoFar = closestDateSoFar.AddDays(i);
                                            closestDateSoFar += schedule.StartTime;
                                            if (closestDateSoFar < DateTime.Now && closestDateSoFar > highestDate)
                                            {
                                                highestDate = closestDateSoFar;
                                                dayFound = true;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // Any other ScheduleType gives no date and writes this trace
                                    // once for each of the 60 days scanned.
                                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name, null), $"Invalid ScheduleType: {schedule.ScheduleType}");
                                }
                            }
                        }
                    }
                }

                if (isFirstSchedule)
                {
                    return null;
                }

                //Failsafe
                if (highestDate > DateTime.Now)
                {
                    // As in the forward search, a future result is only traced and is still
                    // returned.
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name, null), "Something went wrong. Cannot have a past schedule date in the future");
                }

                return highestDate;
            }
            catch (Exception ex)
            {
                // Any exception is traced and returned as null, the same value as for no matching
                // schedule.
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name, null), $"An exception occured while fetching the last scheduled job", ex);
                return null;
            }
        }

        /// <summary>
        /// Same forward search as NextScheduledJob, but over a list the caller has already limited
        /// to one machine. It also reports the ID of the schedule behind the returned time through
        /// selectedSchedule. It writes no traces, and a ScheduleType outside the three handled
        /// kinds is skipped without notice.
        /// </summary>
        public DateTime? NextVirtualMachineScheduledJob(JobType jobType, IList<BackupSchedule> vmSubscribedSchedules, out string selectedSchedule)
        {
            // Set before the try so that the out parameter is assigned on every return path, as C#
            // requires, including the catch.
            selectedSchedule = string.Empty;

            try
            {
                DateTime lowestDate = DateTime.Now.Date;
                DateTime closestDateSoFar = DateTime.Now.Date;
                bool isFirstSchedule = true;

                // A null list throws on Count inside the try, so it also ends in null.
                if (vmSubscribedSchedules.Count == 0)
                {
                    //Virtual machine is not subscribed to any schedule
                    return null;
                }

                // The list order decides which schedule is met first, and so which ID is kept on a
                // tie, because later schedules must be strictly earlier to replace it.
                foreach (var schedule in vmSubscribedSchedules)
                {
                    if (schedule.Enabled)
                    {
                        bool typeMatches = false;
                        bool isSecondaryJobType = false;

                        // Job-type test identical to the other two methods.
                        if (jobType != null && schedule.PrimaryJobType.OperationType == jobType.OperationType)
                        {
                            typeMatches = true;
                        }
                        else if (jobType != null && schedule.SecondaryJobType.OperationType == jobType.OperationType)
                        {
                            if (schedule.SecondaryDays.Any() || schedule.SecondaryMonthly)
                            {
                                typeMatches = true;
                                isSecondaryJobType = true;
                            }
                        }
                        else if (jobType == null)
                        {
                            typeMatches = true;
                        }

                        if (typeMatches)
                        {
                            bool dayFound = false;

                            for (int i = 0; i < 60 && !dayFound; i++)    //Searching the next 60 days for a match
                            {
                                DateTime dateToCheck = DateTime.Now.AddDays(i);
                                if (schedule.ScheduleType == ScheduleType.ByWeekDay)
                                {
                                    foreach (var day in isSecondaryJobType ? schedule.SecondaryDays : schedule.PrimaryDays)
                                    {
                                        if ((i == 0 && day == dateToCheck.DayOfWeek && schedule.StartTime > DateTime.Now.TimeOfDay) || (i > 0 && day == dateToCheck.DayOfWeek))
                                        {
                                            if (isFirstSchedule)
                                            {
                                                lowestDate = lowestDate.AddDays(i);
                                                lowestDate += schedule.StartTime;

                                                closestDateSoFar = closestDateSoFar.AddDays(i);
                                                closestDateSoFar += schedule.StartTime;
                                                // selectedSchedule changes together with lowestDate
                                                // in every seed and beat branch, so when a time is
                                                // returned it names the schedule that produced it.
                                                selectedSchedule = schedule.ID;
                                                isFirstSchedule = false;
                                                dayFound = true;
                                            }
                                            else
                                            {
                                                closestDateSoFar = DateTime.Now.Date;
                                                closestDateSoFar = closestDateSoFar.AddDays(i);
                                                closestDateSoFar += schedule.StartTime;
                                                if (closestDateSoFar > DateTime.Now && closestDateSoFar < lowestDate)
                                                {
                                                    selectedSchedule = schedule.ID;
                                                    lowestDate = closestDateSoFar;
                                                    dayFound = true;
                                                }
                                            }
                                        }
                                    }
                                }
                                else if (schedule.ScheduleType == ScheduleType.ByDayOfMonth)
                                {
                                    if ((i == 0 && schedule.DayOfMonth == dateToCheck.Day && schedule.StartTime > DateTime.Now.TimeOfDay) || (i > 0 && schedule.DayOfMonth == dateToCheck.Day))
                                    {
                                        if (schedule.DayOfMonth > 28)
                                        {
                                            // The clamped day is kept in a local; the caller's
                                            // schedule object is left as it is.
                                            int dayOfMonth = DateTime.Now.FixDayAccordingToMonth(schedule.DayOfMonth);
                                        }

                                        if (isFirstSchedule)
                                        {
                                            lowestDate = lowestDate.AddDays(i);
                                            lowestDate += schedule.StartTime;

                                            closestDateSoFar = closestDateSoFar.AddDays(i);
                                            closestDateSoFar += schedule.StartTime;
                                            selectedSchedule = schedule.ID;
                                            isFirstSchedule = false;
                                            dayFound = true;
                                        }
                                        else
                                        {
                                            closestDateSoFar = DateTime.Now.Date;
                                            closestDateSoFar = closestDateSoFar.AddDays(i);
                                            closestDateSoFar += schedule.StartTime;
                                            if (closestDateSoFar > DateTime.Now && closestDateSoFar < lowestDate)
                                            {
                                                selectedSchedule = schedule.ID;
                                                lowestDate = closestDateSoFar;
                                                dayFound = true;
                                            }
                                        }
                                    }
                                }
                                else if (schedule.ScheduleType == ScheduleType.ByDayOfWeekOccurance)
                                {
                                    // Same occurrence rule as NextScheduledJob, including the
                                    // fall-back from a fifth to a fourth occurrence, without its
                                    // traces.
                                    int expectedOccurance = schedule.DayOfMonth;

                                    if (schedule.DayOfMonth == 5)
                                    {
                                        int actualOccurances = dateToCheck.CountNumberOfTimesDayOccurs(dateToCheck.DayOfWeek, dateToCheck.AddDays(-(dateToCheck.Day) + 1), dateToCheck.AddDays(-(dateToCheck.Day) + 1).AddMonths(1).AddDays(-1));
                                        if (schedule.DayOfMonth == 5 && actualOccurances == 4)
                                        {
                                            expectedOccurance = actualOccurances;
                                        }
                                    }

                                    if ((i == 0 && schedule.PrimaryDays.First() == dateToCheck.DayOfWeek && (int)Math.Ceiling((double)(dateToCheck.Day) / 7) == expectedOccurance && schedule.StartTime > DateTime.Now.TimeOfDay) || (i > 0 && schedule.PrimaryDays.First() == dateToCheck.DayOfWeek && (int)Math.Ceiling((double)(dateToCheck.Day) / 7) == expectedOccurance))
                                    {
                                        if (isFirstSchedule)
                                        {
                                            lowestDate = lowestDate.AddDays(i);
                                            lowestDate += schedule.StartTime;

                                            closestDateSoFar = closestDateSoFar.AddDays(i);
                                            closestDateSoFar += schedule.StartTime;
                                            selectedSchedule = schedule.ID;
                                            isFirstSchedule = false;
                                            dayFound = true;
                                        }
                                        else
                                        {
                                            closestDateSoFar = DateTime.Now.Date;
                                            closestDateSoFar = closestDateSoFar.AddDays(i);
                                            closestDateSoFar += schedule.StartTime;
                                            if (closestDateSoFar > DateTime.Now && closestDateSoFar < lowestDate)
                                            {
                                                lowestDate = closestDateSoFar;
                                                dayFound = true;
                                                selectedSchedule = schedule.ID;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // A true isFirstSchedule means no schedule produced a date. This method has no
                // past-date trace like the other two.
                return isFirstSchedule ? null : (DateTime?)lowestDate;
            }
            catch (Exception)
            {
                // Any exception returns null without logging; selectedSchedule keeps whatever
                // value it held when the exception was raised.
                return null;
            }
        }
    }
}
