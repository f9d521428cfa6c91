/*
 * Tests how ScheduleSearcher finds the next due run of a Backup job for a machine. Every schedule
 * comes from Weekly: enabled, with Backup as its primary job type and Verification as its
 * secondary one. Its weekday is taken from DateTime.Now plus a few days, so the expected time is
 * worked out from the same clock. NextScheduledJob searches a map from schedule to subscribed
 * machine ids. NextVirtualMachineScheduledJob searches a plain list and reports the chosen
 * schedule's id through its out parameter.
 */
using System;
using System.Collections.Generic;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Management.Scheduler.Handler;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Xunit;

namespace Management.Tests
{
    /// <summary>
    /// When a machine's next scheduled job is due, as the job scheduler finds it.
    /// </summary>
    public class ScheduleSearcherTests
    {
        /// <summary>
        /// The job type passed to the searcher; it is the same instance that Weekly sets as each
        /// schedule's primary type.
        /// </summary>
        private static readonly JobType Backup = new JobType { OperationType = JobOperationType.Backup };

        /// <summary>
        /// Builds an enabled ByWeekDay schedule that runs on one primary day at start, with an
        /// empty secondary-day array.
        /// </summary>
        private static BackupSchedule Weekly(string id, DayOfWeek day, TimeSpan start)
        {
            return new BackupSchedule
            {
                ID = id,
                Enabled = true,
                ScheduleType = ScheduleType.ByWeekDay,
                PrimaryDays = new[] { day },
                SecondaryDays = new DayOfWeek[0],
                StartTime = start,
                PrimaryJobType = Backup,
                SecondaryJobType = new JobType { OperationType = JobOperationType.Verification }
            };
        }

        [Fact]
        public void NextJobIsTheEarliestRunOfTheMachinesWeeklySchedules()
        {
            var searcher = new ScheduleSearcher(new BlankLogProvider());
            // Two days ahead at 22:00 against four days ahead at 01:00: the later time of day
            // still comes first, so whole date-times are compared rather than times of day.
            var inTwoDays = Weekly("a", DateTime.Now.AddDays(2).DayOfWeek, new TimeSpan(22, 0, 0));
            var inFourDays = Weekly("b", DateTime.Now.AddDays(4).DayOfWeek, new TimeSpan(1, 0, 0));
            // The four-day schedule is inserted first, so a correct answer cannot come from
            // dictionary order.
            var subscriptions = new Dictionary<BackupSchedule, List<string>>
            {
                { inFourDays, new List<string> { "vm-1" } },
                { inTwoDays, new List<string> { "vm-1" } }
            };

            var next = searcher.NextScheduledJob(Backup, "vm-1", subscriptions);

            // For example, if today is Monday the expected value is Wednesday's date at 22:00.
            Assert.Equal(DateTime.Now.Date.AddDays(2) + new TimeSpan(22, 0, 0), next);
        }

        [Fact]
        public void SchedulesTheMachineIsNotOnOrThatAreDisabledAreNotSearched()
        {
            var searcher = new ScheduleSearcher(new BlankLogProvider());
            var disabled = Weekly("a", DateTime.Now.AddDays(1).DayOfWeek, new TimeSpan(1, 0, 0));
            disabled.Enabled = false;
            // Due sooner than nothing else for vm-1, but it lists only vm-2.
            var othersOnly = Weekly("b", DateTime.Now.AddDays(2).DayOfWeek, new TimeSpan(1, 0, 0));
            var subscriptions = new Dictionary<BackupSchedule, List<string>>
            {
                { disabled, new List<string> { "vm-1" } },
                { othersOnly, new List<string> { "vm-2" } }
            };

            // vm-1 gets null: its only schedule is disabled and the other one does not list it.
            // The same map still serves vm-2.
            Assert.Null(searcher.NextScheduledJob(Backup, "vm-1", subscriptions));
            Assert.Equal(DateTime.Now.Date.AddDays(2) + new TimeSpan(1, 0, 0), searcher.NextScheduledJob(Backup, "vm-2", subscriptions));
        }

        [Fact]
        public void FifthWeekdayOfTheMonthMeansItsLastOccurrence()
        {
            var searcher = new ScheduleSearcher(new BlankLogProvider());
            var day = DateTime.Now.AddDays(3).DayOfWeek;
            var schedule = Weekly("a", day, TimeSpan.Zero);
            // With ByDayOfWeekOccurance and DayOfMonth 5, the test name reads this as the month's
            // last occurrence of the weekday.
            schedule.ScheduleType = ScheduleType.ByDayOfWeekOccurance;
            schedule.DayOfMonth = 5;

            var next = searcher.NextVirtualMachineScheduledJob(Backup, new List<BackupSchedule> { schedule }, out var selected);

            // Starts from tomorrow, since the weekday is three days ahead. It steps a day at a
            // time until the weekday matches and a week later falls in the next month. For
            // example, a Friday the 19th fails because the 26th is in the same month, while the
            // 26th passes.
            var expected = DateTime.Now.Date.AddDays(1);
            while (expected.DayOfWeek != day || expected.AddDays(7).Month == expected.Month)
            {
                expected = expected.AddDays(1);
            }
            Assert.Equal(expected, next);
            // The out parameter gives the id of the schedule the date came from.
            Assert.Equal("a", selected);
        }
    }
}
