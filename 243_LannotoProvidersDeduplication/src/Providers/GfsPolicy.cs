/*
 * Works out which backup versions to delete and which to keep, using a continuous-data-protection
 * (CDP) window, a daily window and, for the Gfs archive type, the latest version per week, month
 * and year. ApplyPolicy turns the incoming Unspecified-kind timestamps into local time and sorts
 * them oldest first. It gathers the keep set from each window in turn, each anchored on a
 * last-successful pointer. It then marks every older version outside the keep set for deletion and
 * returns both lists in UTC, newest first. The pointer is passed by ref into the CDP step, which
 * fills it in when the caller gave none, so that step must run before the daily and archive steps.
 * Unexpected DateTime kinds, unsupported archive types or an empty keep set with something to
 * delete stop the call with an exception.
 */
using Lannoto.Contracts.Data.Cdp;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.Logging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using IRetentionPolicy = Lannoto.Contracts.Interfaces.DataTransfer.Dedup.IRetentionPolicy;

namespace Lannoto.Providers.Deduplication.Providers
{
    /// <summary>
    /// Retention policy whose only instance state is the logger captured by the latest ApplyPolicy
    /// call.
    /// </summary>
    public class GfsPolicy : IRetentionPolicy
    {
        /// <summary>
        /// Set at the start of every ApplyPolicy call. The kind checks call Trace on it directly,
        /// while the Logger helper skips tracing when it is null.
        /// </summary>
        private ILogProvider _logger;

        public RetentionVersions ApplyPolicy(PolicySettings policySettings,
            IEnumerable<Lannoto.Contracts.Data.BackupData.BackupHistory> backupHistories, ILogProvider logger,
            DateTime? lastSuccessfulMilestoneVersion = null, DateTime? lastSuccessfulInterimVersion = null)
        {
            // Assigned before any conversion, because ConvertUtcToLocal traces through this field
            // when it rejects a timestamp.
            _logger = logger;
            // A caller-supplied milestone is converted here, before the null check below, so a
            // milestone of the wrong kind throws first. Without one, MinValue serves as a sentinel
            // that GetCdpVersions replaces with a real last successful backup.
            var lastSuccessfulPtr = lastSuccessfulMilestoneVersion.HasValue ? ConvertUtcToLocal(lastSuccessfulMilestoneVersion.Value) : DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Local);

            if (backupHistories == null)
            {
                throw new NullReferenceException("backupHistories param cannot be null.");
            }
            
            // The list is materialised and sorted oldest first. GetLastSuccessfulBackup relies on
            // its first element being the oldest version.
            var policyBackupHistories = ConvertVersionsFromUtcToLocal(backupHistories);

            // An empty history returns two empty lists before the settings are checked, so missing
            // settings only fail when there is history to process.
            if (!policyBackupHistories.Any())
            {
                return new RetentionVersions()
                {
                    DeleteVersionList = new List<DateTime>(),
                    KeepVersionList = new List<DateTime>()
                };
            }

            // A null or differently typed settings object fails the as-cast and is rejected just
            // below.
            var retentionSettings = policySettings as RetentionSettings;

            if (retentionSettings == null)
            {
                throw new InvalidOperationException(
                    "PolicySettings of type retention settings are not set properly from caller.");
            }

            var stringBuilder = new StringBuilder();
            
            retentionSettings.LogTo(stringBuilder);
            
            Logger(MethodBase.GetCurrentMethod().Name, stringBuilder.ToString());

            // The windows overlap, so a set merges repeats. DateTime equality compares ticks only,
            // so kind does not split equal times.
            var keepList = new HashSet<DateTime>();

            // Must come first: when lastSuccessfulPtr still holds the MinValue sentinel, this call
            // overwrites it by ref, and the daily and archive steps read the updated value.
            keepList.UnionWith(GetCdpVersions(policyBackupHistories, retentionSettings.CdpDurationToKeep,
                lastSuccessfulInterimVersion, ref lastSuccessfulPtr));
            
            keepList.UnionWith(GetDailyVersions(policyBackupHistories, retentionSettings.RetentionDaysToKeep,
                lastSuccessfulPtr));

            //If ArchiveType is None, nothing to keep. Else apply needed policy.
            if (retentionSettings.Archive.ArchiveType != ArchiveType.None)
            {
                switch (retentionSettings.Archive.ArchiveType)
                {
                    // Each archive step adds at most one version per calendar week, month or year
                    // inside its own window, all anchored on the same pointer.
                    case ArchiveType.Gfs:
                        keepList.UnionWith(GetWeeklyVersions(policyBackupHistories,
                            retentionSettings.Archive.Weekly, lastSuccessfulPtr));

                        keepList.UnionWith(GetMonthlyVersions(policyBackupHistories,
                            retentionSettings.Archive.Monthly, lastSuccessfulPtr));

                        keepList.UnionWith(GetYearlyVersions(policyBackupHistories,
                            retentionSettings.Archive.Yearly, lastSuccessfulPtr));
                        
                        break;
                    // Any archive type other than None and Gfs aborts the call before a delete
                    // list is built.
                    default:
                        throw new NotSupportedException($"{retentionSettings.Archive.ArchiveType} is not supported.");
                }
            }

            // Only versions strictly older than lastSuccessfulPtr can be deleted, so the pointer
            // itself and anything newer are always left alone.
            var deleteList = GetToDeleteVersions(policyBackupHistories, keepList, lastSuccessfulPtr).ToList();

            // we cannot delete everything we should keep at least one
            if (keepList.Count == 0 && deleteList.Count() != 0)
            {
                // An empty keep set is allowed only when there is also nothing to delete, for
                // example when no version is older than the pointer.
                throw new Exception("Versions to keep is empty. GFS is stopped for safety reasons.");
            }

            Logger($"Number of versions to delete Kind={DateTimeKind.Local} : ",
                $"{deleteList.Count()}");

            Logger($"Number of versions to keep Kind={DateTimeKind.Local} : ",
                $"{keepList.Count()}");

            // Converts back to UTC for the caller, with both lists sorted newest first.
            return ConvertVersionsFromLocalToUtc(deleteList, keepList);
        }

        /// <summary>
        ///     Converts from local to UTC kind. The caller expects to get the delete and keep list in UTC
        /// </summary>
        /// <param name="deleteVersionList"></param>
        /// <param name="keepList"></param>
        /// <returns></returns>
        private RetentionVersions ConvertVersionsFromLocalToUtc(IEnumerable<DateTime> deleteVersionList,
            IEnumerable<DateTime> keepList)
        {
            // Sorting happens on the local values before conversion. Each element passes through
            // ConvertLocalToUtc, which throws if a result is not Utc kind.
            var deleteList = deleteVersionList.OrderByDescending(v => v)
                .Select(v => ConvertLocalToUtc(v)).ToList();

            var keep = keepList.OrderByDescending(v => v)
                .Select(v => ConvertLocalToUtc(v)).ToList();

            return new RetentionVersions()
            {
                DeleteVersionList = deleteList,
                KeepVersionList = keep
            };
        }

        //Convert ALL history versions to datetime Kinded as LocalTime (v8 sends the versions as UTC)
        private List<PolicyBackupHistory> ConvertVersionsFromUtcToLocal(
            IEnumerable<Lannoto.Contracts.Data.BackupData.BackupHistory> backupHistories)
        {
            // Builds a new PolicyBackupHistory for each entry. ToList runs every conversion and
            // kind check here, so the first bad timestamp aborts the whole policy before any
            // window is computed.
            return backupHistories.Select(item => new PolicyBackupHistory()
            {
                VersionTimestamp = ConvertUtcToLocal(item.VersionTimestamp),
                BackupResult = item.BackupResult,
                CdpBackupHistoryType = item.CdpBackupHistoryType
            }).OrderBy(t => t.VersionTimestamp).ToList();
        }

        /// <summary>
        /// Accepts only Unspecified kind. ToLocalTime treats Unspecified as UTC, so 12:00
        /// Unspecified on a machine at UTC+2 becomes 14:00 Local.
        /// </summary>
        private DateTime ConvertUtcToLocal(DateTime dateTime)
        {
            if (dateTime.Kind != DateTimeKind.Unspecified)
            {
                var exceptionMessage =
                    $"Backup History Kind {dateTime.Kind} does not match the expected Kind: {DateTimeKind.Unspecified}";

                _logger.Trace(this, MethodBase.GetCurrentMethod(), exceptionMessage);

                throw new NotSupportedException(
                    $"{exceptionMessage} GFS is stopped for safety reasons.");
            }

            var localTime = dateTime.ToLocalTime();

            // Confirms the conversion produced Local kind, so later window checks never mix kinds.
            if (localTime.Kind != DateTimeKind.Local)
            {
                var exceptionMessage =
                    $"Backup History Kind {localTime.Kind} does not match the expected Kind: {DateTimeKind.Local}";

                _logger.Trace(this, MethodBase.GetCurrentMethod(), exceptionMessage);

                throw new NotSupportedException(
                    $"{exceptionMessage} GFS is stopped for safety reasons.");
            }

            return localTime;
        }

        /// <summary>
        /// Expects Local input. ToUniversalTime yields Utc kind for it, and any other result stops
        /// the call.
        /// </summary>
        private DateTime ConvertLocalToUtc(DateTime dateTime)
        {
            var utcTime = dateTime.ToUniversalTime();

            if (utcTime.Kind != DateTimeKind.Utc)
            {
                var exceptionMessage =
                    $"Backup History Kind {utcTime.Kind} does not match the expected Kind: {DateTimeKind.Utc}";

                _logger.Trace(this, MethodBase.GetCurrentMethod(), exceptionMessage);

                throw new NotSupportedException(
                    $"{exceptionMessage} GFS is stopped for safety reasons.");
            }

            return utcTime;
        }

        /// <summary>
        /// Returns the newest successful version strictly before dateTime. Milestone, upgrade and
        /// downgrade entries always count, and interim Dedup entries count only when includeInterim
        /// is true.
        /// </summary>
        private DateTime GetLastSuccessfulBackup(List<PolicyBackupHistory> policyBackupHistories, DateTime dateTime,
            bool includeInterim = false)
        {
            var dates = policyBackupHistories
                .Where(v => (includeInterim
                                ? v.CdpBackupHistoryType == CdpBackupHistoryType.DedupMilestone ||
                                  v.CdpBackupHistoryType == CdpBackupHistoryType.Dedup ||
                                  v.CdpBackupHistoryType == CdpBackupHistoryType.DedupUpgrade ||
                                  v.CdpBackupHistoryType == CdpBackupHistoryType.DedupDowngrade
                                : v.CdpBackupHistoryType == CdpBackupHistoryType.DedupMilestone ||
                                  v.CdpBackupHistoryType == CdpBackupHistoryType.DedupUpgrade ||
                                  v.CdpBackupHistoryType == CdpBackupHistoryType.DedupDowngrade) &&
                            v.BackupResult == Lannoto.Contracts.Data.Controllers.BaseResult.Success &&
                            v.VersionTimestamp.Ticks < dateTime.Ticks)
                .Select(v => v.VersionTimestamp).ToList();

            if (dates.Count == 0)
            {
                // When nothing qualifies, this falls back to the oldest entry in the list,
                // whatever its type or result. It relies on the ascending sort and on the list
                // being non-empty, which ApplyPolicy guarantees.
                return policyBackupHistories.ToArray().First().VersionTimestamp; // return the lowest value in list
            }
            
            return dates.Max(); //returns the highest value until dateTime
        }

        /// <summary>
        /// Finds where the successful chain covering dateTime starts. With successful milestones on
        /// Jan 1, Jan 5 and Jan 10 and dateTime Jan 7, it returns Jan 5. If dateTime is before Jan
        /// 1, it returns Jan 1.
        /// </summary>
        private DateTime GetCutoffPoint(List<PolicyBackupHistory> policyBackupHistories, DateTime dateTime)
        {
            // When there is no successful milestone, upgrade or downgrade, the default MaxValue is
            // above any earlier dateTime, so MaxValue is returned and the CDP window collects
            // nothing.
            var firstSuccessfulBackup = policyBackupHistories.
                Where(h => (h.CdpBackupHistoryType == CdpBackupHistoryType.DedupMilestone
                            || h.CdpBackupHistoryType == CdpBackupHistoryType.DedupUpgrade
                            || h.CdpBackupHistoryType == CdpBackupHistoryType.DedupDowngrade)
                           && h.BackupResult == Lannoto.Contracts.Data.Controllers.BaseResult.Success)
                .Select(v => v.VersionTimestamp).DefaultIfEmpty(DateTime.MaxValue).Min();

            if (firstSuccessfulBackup > dateTime)
            {
                Logger(MethodBase.GetCurrentMethod().Name,
                    $" firstSuccessfulBackup {firstSuccessfulBackup} > dateTime {dateTime} ");

                return firstSuccessfulBackup;
            }

            // Max cannot run on an empty sequence here: reaching this line means the earliest
            // qualifying version is at or before dateTime, so at least one matches.
            return policyBackupHistories.Where(h =>
                (h.CdpBackupHistoryType == CdpBackupHistoryType.DedupMilestone ||
                 h.CdpBackupHistoryType == CdpBackupHistoryType.DedupUpgrade ||
                 h.CdpBackupHistoryType == CdpBackupHistoryType.DedupDowngrade)
                && h.BackupResult == Lannoto.Contracts.Data.Controllers.BaseResult.Success && h.VersionTimestamp <= dateTime)
                .Select(h => h.VersionTimestamp).Max();
        }
        
        private DateTime GetTheFirstWeekBeforeDate(DateTime cutoff)
        {
            // Numbers Monday as 1 through Sunday as 7, so subtracting reaches the previous Sunday.
            // Wed 15 July 2020 minus 3 days gives Sun 12 July 23:59:59, and a Sunday steps back a
            // full week.
            var dayOfWeek = (int) (cutoff.DayOfWeek == DayOfWeek.Sunday ? 7 : (int) cutoff.DayOfWeek);

            return SetTimeToMaxValues(cutoff.AddDays(-dayOfWeek));
        }

        /// <summary>
        /// Weeks end on Sunday. Wed 15 July 2020 (day 3) gets 4 days added, giving Sun 19 July
        /// 23:59:59, and a Sunday stays as it is.
        /// </summary>
        private static DateTime GetLastDayOfWeek(DateTime datetime)
        {
            var dayOfWeek = (int) datetime.DayOfWeek;
            DateTime lastDayOfWeek;
            if (dayOfWeek == 0)
            {
                lastDayOfWeek = datetime;
            }
            else
            {
                var daysToAdd = 7 - dayOfWeek;
                lastDayOfWeek = datetime.AddDays(daysToAdd); // get the last day to skip current week
            }

            return SetTimeToMaxValues(lastDayOfWeek);
        }

        private static DateTime GetLastDayOfMonth(DateTime dateTime)
        {
            var daysInMonth = DateTime.DaysInMonth(dateTime.Year, dateTime.Month);
            // The constructor without a kind argument yields Unspecified kind, and
            // SetTimeToMaxValues keeps it. Callers use these values only as comparison bounds, and
            // comparisons use ticks alone.
            return SetTimeToMaxValues(new DateTime(dateTime.Year, dateTime.Month, daysInMonth));
        }

        private static DateTime GetLastDayOfYear(DateTime dateTime)
        {
            return SetTimeToMaxValues(new DateTime(dateTime.Year, 12, 31));
        }
        
        private static DateTime GetFirstDayOfMonth(DateTime cutoff)
        {
            return SetTimeToMinValues(new DateTime(cutoff.Year, cutoff.Month, 1));
        }
        
        private static DateTime GetFirstDayOfYear(DateTime cutoff)
        {
            return SetTimeToMinValues(new DateTime(cutoff.Year, 1, 1));
        }

        /// <summary>
        /// Set Time to Max Values and the latest day of the last month
        /// Ex. Wed July 17 08:57:44 2020 --> Tue June 30 23:59:59 2020
        /// </summary>
        /// <param name="cutoff"></param>
        /// <returns></returns>
        private static DateTime GetTheFirstMonthBeforeDate(DateTime cutoff)
        {
            //Get last days of last month. 
            var daysToSubtruct = cutoff.Day;
            // Subtracting the day number always lands on the last day of the previous month, for
            // example 1 March 2021 minus 1 day gives 28 February 2021 23:59:59.
            return SetTimeToMaxValues(cutoff.AddDays(-daysToSubtruct));
        }

        private static DateTime GetTheFirstYearBeforeDate(DateTime cutoff)
        {
            var daysToSubtruct = cutoff.DayOfYear;
            // Subtracting the day of the year lands on 31 December of the previous year, for
            // example 1 March 2021 (day 60) gives 31 December 2020 23:59:59.
            return SetTimeToMaxValues(cutoff.AddDays(-daysToSubtruct));
        }

        /// <summary>
        /// Set time to the specified DateTime to Max Values Ex. Tue June 30 xx:xx:xx 2020 --> Tue 23:59:59 2020
        /// </summary>
        /// <param name="cutoff"></param>
        /// <returns></returns>
        private static DateTime SetTimeToMaxValues(DateTime cutoff)
        {
            // The result is 23:59:59 with a zero fraction of a second, and the input's kind is
            // kept.
            return new DateTime(cutoff.Year, cutoff.Month, cutoff.Day, DateTime.MaxValue.Hour,
                DateTime.MaxValue.Minute, DateTime.MaxValue.Second, cutoff.Kind);
        }

        private static DateTime SetTimeToMinValues(DateTime cutoff)
        {
            // Sets the time to midnight and keeps the input's kind.
            return new DateTime(cutoff.Year, cutoff.Month, cutoff.Day, DateTime.MinValue.Hour,
                DateTime.MinValue.Minute, DateTime.MinValue.Second, cutoff.Kind);
        }

        /// <summary>
        /// Adds up the lengths of the monthsToKeep months before the month of currentDatetime,
        /// leaving that month out. From 30 June 2020 with 2 months, it adds May (31) and April
        /// (30), giving 61.
        /// </summary>
        private static int GetNumberOfDaysFromMonths(int monthsToKeep, DateTime currentDatetime)
        {
            var daysInM = 0;
            for (var i = 1; i <= monthsToKeep; i++)
            {
                currentDatetime = currentDatetime.AddMonths(-1);
                daysInM += DateTime.DaysInMonth(currentDatetime.Year, currentDatetime.Month);
            }

            return daysInM;
        }

        /// <summary>
        /// Counts the year of currentDatetime and the ones before it, checking each year for a leap
        /// year before stepping back. From 31 December 2020 with 2 years it adds 366 for 2020 and
        /// 365 for 2019, giving 731.
        /// </summary>
        private static int GetNumberOfDaysFromYears(int yearsToKeep, DateTime currentDatetime)
        {
            var daysInY = 0;
            for (var i = 1; i <= yearsToKeep; i++)
            {
                var leap = DateTime.IsLeapYear(currentDatetime.Year);
                currentDatetime = currentDatetime.AddYears(-1);
                daysInY += leap ? 366 : 365;
            }

            return daysInY;
        }

        /// <summary>
        ///     Find versions to delete from all versions list and keep list.
        ///     All versions that are less then last successful backup and not in keep list are candidates
        ///     for deletion.
        /// </summary>
        /// <param name="policyBackupHistories"></param>
        /// <param name="keepList"></param>
        /// <param name="lastSuccessfulBackup"></param>
        /// <returns></returns>
        private IEnumerable<DateTime> GetToDeleteVersions(IEnumerable<PolicyBackupHistory> policyBackupHistories,
            IEnumerable<DateTime> keepList, DateTime lastSuccessfulBackup)
        {
            // Except also drops repeated timestamps, so each deletable version appears once.
            return policyBackupHistories.Where(v => v.VersionTimestamp < lastSuccessfulBackup)
                .Select(h => h.VersionTimestamp)
                .Except(keepList).ToList();
        }

        /// <summary>
        ///     Get the dates of all versions that are inside CDP period
        /// </summary>
        /// <param name="policyBackupHistories"></param>
        /// <param name="cdpDurationToKeep"></param>
        /// <param name="lastSuccessInterimBackup"></param>
        /// <param name="lastSuccessBackupDateTime"></param>
        /// <returns></returns>
        private IEnumerable<DateTime> GetCdpVersions(List<PolicyBackupHistory> policyBackupHistories,
            TimeSpan cdpDurationToKeep, DateTime? lastSuccessInterimBackup, ref DateTime lastSuccessBackupDateTime)
        {
            //"To" is the last successful backup, and "from" is the "cutoff" meaning the datetime where the succesfull backup chain starts.
            var to = lastSuccessInterimBackup.HasValue ? ConvertUtcToLocal(lastSuccessInterimBackup.Value) : GetLastSuccessfulBackup(policyBackupHistories, DateTime.Now, true);

            Logger(MethodBase.GetCurrentMethod().Name,
                "Get Last Successful backup 'To' date: " + to.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK"));
            
            // Stops to.Subtract below from throwing when the duration reaches past
            // DateTime.MinValue.
            if ((cdpDurationToKeep.TotalHours > to.Subtract(DateTime.MinValue).TotalHours))
            {
                throw new ArgumentOutOfRangeException(nameof(cdpDurationToKeep),
                    $"Number of hours to keep (see {nameof(cdpDurationToKeep)}) goes beyond Datetime.MinValue!");
            }

            // Pulls the window start back to the start of the chain. With to at Jan 10 18:00 and
            // 48 hours, the target is Jan 8 18:00, and with a milestone on Jan 5 the window runs
            // from Jan 5.
            var from = GetCutoffPoint(policyBackupHistories, to.Subtract(cdpDurationToKeep));

            Logger(MethodBase.GetCurrentMethod().Name,
                $"From date: {from.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK")} ");

            // Unlike the other windows, this one keeps every successful interim Dedup version too,
            // not one per period. The query is deferred and runs when the caller merges it into
            // the keep set.
            var allVersionsList = policyBackupHistories.Where(t =>
                    ((t.CdpBackupHistoryType == CdpBackupHistoryType.Dedup ||
                      t.CdpBackupHistoryType == CdpBackupHistoryType.DedupMilestone ||
                      t.CdpBackupHistoryType == CdpBackupHistoryType.DedupUpgrade ||
                      t.CdpBackupHistoryType == CdpBackupHistoryType.DedupDowngrade) &&
                     t.BackupResult == Lannoto.Contracts.Data.Controllers.BaseResult.Success) && t.VersionTimestamp >= from &&
                    t.VersionTimestamp <= to)
                .Select(t => t.VersionTimestamp);

            // DateTime equality ignores kind, so the Local-kind MinValue sentinel matches here.
            // The replacement excludes interim versions and is strictly before now.
            if (lastSuccessBackupDateTime == DateTime.MinValue)
            {
                lastSuccessBackupDateTime = GetLastSuccessfulBackup(policyBackupHistories, DateTime.Now);
            }

            Logger(MethodBase.GetCurrentMethod().Name,
                $"Last success backup date is: {lastSuccessBackupDateTime.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK")}");

            return allVersionsList;
        }

        /// <summary>
        /// Keeps every successful milestone, upgrade or downgrade version from midnight
        /// daysToKeep-1 days before lastSuccessfulBackup up to lastSuccessfulBackup itself.
        /// </summary>
        private IEnumerable<DateTime> GetDailyVersions(List<PolicyBackupHistory> policyBackupHistories, int daysToKeep,
            DateTime lastSuccessfulBackup)
        {
            if (lastSuccessfulBackup.Kind != DateTimeKind.Local)
            {
                var exceptionMessage =
                    $"Last successful kind {lastSuccessfulBackup.Kind} does not match {DateTimeKind.Local}";

                _logger.Trace(this, MethodBase.GetCurrentMethod(), exceptionMessage);

                throw new NotSupportedException(
                    $"{exceptionMessage} GFS is stopped for safety reasons.");
            }

            // Rejects a day count that would reach past DateTime.MinValue when subtracted.
            if ((daysToKeep > lastSuccessfulBackup.Subtract(DateTime.MinValue).TotalDays))
            {
                throw new ArgumentOutOfRangeException(nameof(daysToKeep),
                    "Number of days to keep are beyond Datetime.MinValue.");
            }

            Logger(MethodBase.GetCurrentMethod().Name,
                "Get Last Successful backup 'To' date: " +
                lastSuccessfulBackup.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK"));
            
            // With lastSuccessfulBackup at 10 July 14:00 and 3 days, the window starts 8 July
            // 00:00. With 0 days it starts 11 July 00:00, after the upper bound, so nothing is
            // returned.
            daysToKeep = daysToKeep - 1; //To include the days with last backup
            
            var from = SetTimeToMinValues(lastSuccessfulBackup.AddDays(-daysToKeep));

            Logger(MethodBase.GetCurrentMethod().Name,
                "From date: " + from.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK"));

            // Returns all matching versions in the window, not one per day. Interim Dedup versions
            // are not included.
            return policyBackupHistories.Where(t =>
                    ((t.CdpBackupHistoryType == CdpBackupHistoryType.DedupMilestone ||
                      t.CdpBackupHistoryType == CdpBackupHistoryType.DedupUpgrade ||
                      t.CdpBackupHistoryType == CdpBackupHistoryType.DedupDowngrade) &&
                     t.BackupResult == Lannoto.Contracts.Data.Controllers.BaseResult.Success) && t.VersionTimestamp >= from &&
                    t.VersionTimestamp <= lastSuccessfulBackup)
                .Select(t => t.VersionTimestamp);
        }

        /// <summary>
        /// Keeps the latest successful milestone, upgrade or downgrade version of each of the
        /// weeksToKeep full Monday-to-Sunday weeks ending at or before the week of the last backup
        /// prior to lastSuccessfulBackup's week.
        /// </summary>
        private IEnumerable<DateTime> GetWeeklyVersions(List<PolicyBackupHistory> policyBackupHistories, int weeksToKeep,
            DateTime lastSuccessfulBackup)
        {
            // Get last day of last week
            var to = GetTheFirstWeekBeforeDate(lastSuccessfulBackup);
            
            Logger(MethodBase.GetCurrentMethod().Name, $"Get first week before lastSuccessfulBackup date: {lastSuccessfulBackup} <-- is {to}");
            
            // Finds the newest qualifying backup strictly before that Sunday boundary. If none
            // exists, it falls back to the oldest history entry, which may lie after the boundary.
            to = GetLastSuccessfulBackup(policyBackupHistories, to); //get the last successful backup, happened before the latest week it s safer.

            Logger(MethodBase.GetCurrentMethod().Name,
                $"Get Last successful backup {to.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK")}");
            
            // Moves the upper bound to the Sunday 23:59:59 that ends the found backup's week, so
            // that whole week is inside the window.
            to = GetLastDayOfWeek(to);
            
            Logger(MethodBase.GetCurrentMethod().Name,
                $"Get last day of week 'to' --> {to.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK")}");

            //remove the last week to keep
            var daysToKeep = weeksToKeep * 7;
            // With 2 weeks and to at Sunday 12 July 2020 23:59:59, 13 days back gives Monday 29
            // June, so the window covers exactly two weeks.
            daysToKeep = daysToKeep - 1; //Include the last week to keep
            
            // Rejects a week count that would reach past DateTime.MinValue.
            if ((daysToKeep > to.Subtract(DateTime.MinValue).TotalDays))
            {
                throw new ArgumentOutOfRangeException(nameof(daysToKeep),
                    "Number of weeks to keep are beyond Datetime.MinValue");
            }

            // Midnight of the computed day, which is a Monday when to is a Sunday.
            var from = SetTimeToMinValues(to.AddDays(-daysToKeep));

            Logger(MethodBase.GetCurrentMethod().Name,
                $"From date: {from.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK")}");

            // Groups by year times 100 plus the current culture's week number, with weeks starting
            // Monday, and keeps the newest timestamp per group. With FirstDay rule a week spanning
            // New Year gets two keys and can give two versions.
            return policyBackupHistories.Where(t =>
                        ((t.CdpBackupHistoryType == CdpBackupHistoryType.DedupUpgrade ||
                          t.CdpBackupHistoryType == CdpBackupHistoryType.DedupMilestone ||
                          t.CdpBackupHistoryType == CdpBackupHistoryType.DedupDowngrade) &&
                         t.BackupResult == Lannoto.Contracts.Data.Controllers.BaseResult.Success) && t.VersionTimestamp >= from &&
                        t.VersionTimestamp <= to)
                    .GroupBy(t => t.VersionTimestamp.Year * 100 +
                                  CultureInfo.CurrentCulture.Calendar.GetWeekOfYear(t.VersionTimestamp.Date,
                                      CalendarWeekRule.FirstDay, DayOfWeek.Monday))
                    .Select(x => x.Max(h => h.VersionTimestamp));
        }

        /// <summary>
        /// Keeps the latest successful milestone, upgrade or downgrade version of each of
        /// monthsToKeep whole calendar months, ending with the month of the last backup before
        /// lastSuccessfulBackup's month.
        /// </summary>
        private IEnumerable<DateTime> GetMonthlyVersions(List<PolicyBackupHistory> policyBackupHistories,
            int monthsToKeep, DateTime lastSuccessfulBackup)
        {
            if (lastSuccessfulBackup.Kind != DateTimeKind.Local)
            {
                var exceptionMessage =
                    $"Last successful kind {lastSuccessfulBackup.Kind} does not match {DateTimeKind.Local}";

                _logger.Trace(this, MethodBase.GetCurrentMethod(), exceptionMessage);

                throw new NotSupportedException(
                    $"{exceptionMessage} GFS is stopped for safety reasons.");
            }

            // Get last day of last month before date of lastSuccessful backup. (eg if lastSuccessfulBackup is Fri 10 July 2020 then to is the 30 June)
            var to = GetTheFirstMonthBeforeDate(lastSuccessfulBackup);
            
            Logger(MethodBase.GetCurrentMethod().Name, $"Get first month before lastSuccessfulBackup date: {lastSuccessfulBackup} <-- is {to}");

            //find the last successful backup including the deletion of backups that have not been fully deleted (!this is based on the basic backup history)
            to = GetLastSuccessfulBackup(policyBackupHistories, to);
            
            // From here on, to is replaced by the last day of that backup's month, so the whole
            // month is inside the window.
            Logger(MethodBase.GetCurrentMethod().Name,
                $"Get Last successful backup {to.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK")}");

            //now "to" is a "ceiling" datetime
            //"to" is the last day of the last month of the last successful backup
            //we don't need to include the versions of the last successful backups month
            to = GetLastDayOfMonth(to);

            Logger(MethodBase.GetCurrentMethod().Name,
                $"Get last day of month 'to' --> {to.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK")}");
            
            //"to" conatins new lastsuccessfulbackup as of above
            //the GetNumberOfDaysFromMonths adds the days of n months back 
            //eg if from 31 July 2020 we want to keep 2 months this is 30 June and 31 May which means 61 day
            if (monthsToKeep > to.Subtract(DateTime.MinValue).TotalDays)
            {
                // Thrown when monthsToKeep is larger than the number of days between
                // DateTime.MinValue and to.
                throw new ArgumentOutOfRangeException(nameof(monthsToKeep),
                    "Number of months to keep are beyond Datetime.MinValue.");
            }
            
            // With to at 30 June 2020 and 2 months, 61 minus 1 is 60 days, giving 1 May. The
            // window then covers May and June.
            var daysToDeduct = GetNumberOfDaysFromMonths(monthsToKeep, to);
            daysToDeduct = daysToDeduct - 1; //Include the last month to keep

            // Snapping to the first day of the month keeps the window on whole months even if the
            // day count lands mid-month.
            var from = GetFirstDayOfMonth(to.AddDays(-daysToDeduct));

            Logger(MethodBase.GetCurrentMethod().Name,
                $"From date: {from.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK")}");

            // Groups by year times 100 plus month and keeps the newest timestamp in each month.
            return policyBackupHistories.Where(t =>
                        ((t.CdpBackupHistoryType == CdpBackupHistoryType.DedupUpgrade ||
                          t.CdpBackupHistoryType == CdpBackupHistoryType.DedupMilestone ||
                          t.CdpBackupHistoryType == CdpBackupHistoryType.DedupDowngrade) &&
                         t.BackupResult == Lannoto.Contracts.Data.Controllers.BaseResult.Success) && t.VersionTimestamp >= from &&
                        t.VersionTimestamp <= to)
                    .GroupBy(t => t.VersionTimestamp.Year * 100 + t.VersionTimestamp.Month)
                    .Select(x => x.Max(h => h.VersionTimestamp));
        }

        /// <summary>
        /// Keeps the latest successful milestone, upgrade or downgrade version of each of
        /// yearsToKeep calendar years, ending with the year of the last backup before
        /// lastSuccessfulBackup's year. This method has no Local-kind check on its input.
        /// </summary>
        private IEnumerable<DateTime> GetYearlyVersions(List<PolicyBackupHistory> policyBackupHistories,
            int yearsToKeep, DateTime lastSuccessfulBackup)
        {
            var to = GetTheFirstYearBeforeDate(lastSuccessfulBackup);
            
            Logger(MethodBase.GetCurrentMethod().Name, $"Get first year before lastSuccessfulBackup date: {lastSuccessfulBackup} <-- is {to}");

            // Finds the newest qualifying backup strictly before 31 December 23:59:59 of the
            // previous year, with the same oldest-entry fallback as the other windows.
            to = GetLastSuccessfulBackup(policyBackupHistories, to);
            
            Logger(MethodBase.GetCurrentMethod().Name,
                $"Get Last successful backup {to.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK")}");

            // Moves the upper bound to 31 December 23:59:59 of that backup's year.
            to = GetLastDayOfYear(to);
            
            Logger(MethodBase.GetCurrentMethod().Name,
                $"Get last day of year 'to' --> {to.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK")}");

            // Thrown when yearsToKeep is larger than the number of days between DateTime.MinValue
            // and to.
            if (yearsToKeep > to.Subtract(DateTime.MinValue).TotalDays)
            {
                throw new ArgumentOutOfRangeException(nameof(yearsToKeep),
                    "Number of years to keep are beyond Datetime.MinValue.");
            }

            // From 31 December 2020 with 2 years, 731 minus 1 is 730 days, giving 1 January 2019.
            // The window then covers 2019 and 2020.
            var daysToDeduct = GetNumberOfDaysFromYears(yearsToKeep, to);
            daysToDeduct = daysToDeduct - 1; //Include the last year to keep

            var from = GetFirstDayOfYear(to.AddDays(-daysToDeduct));

            Logger(MethodBase.GetCurrentMethod().Name,
                $"From date: {from.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK")}");

            // Groups by the year from the current culture's calendar and keeps the newest
            // timestamp of each year.
            return policyBackupHistories
                .Where(t =>
                        ((t.CdpBackupHistoryType == CdpBackupHistoryType.DedupUpgrade ||
                          t.CdpBackupHistoryType == CdpBackupHistoryType.DedupMilestone ||
                          t.CdpBackupHistoryType == CdpBackupHistoryType.DedupDowngrade) &&
                         t.BackupResult == Lannoto.Contracts.Data.Controllers.BaseResult.Success) && t.VersionTimestamp >= from &&
                        t.VersionTimestamp <= to)
                .GroupBy(t => CultureInfo.CurrentCulture.Calendar.GetYear(t.VersionTimestamp.Date))
                .Select(x => x.Max(h => h.VersionTimestamp));
        }

        /// <summary>
        /// Traces by name and message, and does nothing when no logger was supplied.
        /// </summary>
        private void Logger(string typename, string message)
        {
            _logger?.Trace(typename, message);
        }
    }
}
