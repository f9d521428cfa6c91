/*
 * Decides which successful backup versions to keep and which to delete, using retention settings
 * anchored at the last successful milestone. ApplyPolicy filters the history, orders it newest
 * first and converts the anchor to local time. It unions the versions picked by the hourly and
 * daily windows, and for GFS also the weekly, monthly and yearly picks, into one keep set; every
 * other filtered version goes to the delete list. Each window helper computes a UTC cutoff from a
 * local calendar boundary. It then walks the ordered list through GetVersionsWithinCutoff, which
 * stops at the first version older than that cutoff.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Providers.Deduplication.Providers.Retention;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Cdp;
using Lannoto.Vmb.SharedContracts.Data.DataTransfer.Dedup.Operations;
using MoreLinq;

namespace Lannoto.Providers.Deduplication.Providers
{
  using Lannoto.Vmb.SharedContracts.Data.Controllers;

  public sealed class CutoffAndGfsRetentionPolicy : BasePolicy
    {
        /// <summary>
        /// Validated once in the constructor. Besides the static calendar, this is the only state,
        /// so ApplyPolicy can be called repeatedly.
        /// </summary>
        private readonly RetentionSettings _policySettings;
        /// <summary>
        /// Used only for week-of-year numbering when grouping weekly versions.
        /// </summary>
        private static readonly Calendar _calendar = new GregorianCalendar();

        public CutoffAndGfsRetentionPolicy(RetentionSettings policySettings)
        {
            if (policySettings == null)
            {
                throw new ArgumentNullException("policySettings");
            }

            // Rejects a zero or negative day count, since the daily window is derived from it.
            if (policySettings.RetentionDaysToKeep <= 0)
            {
                throw new ArgumentException("Policy setting day to keep set to less than 1");
            }

            _policySettings = policySettings;
        }

        public override RetentionVersions ApplyPolicy(IEnumerable<BackupHistory> backupHistories,
            DateTime? globalLastSuccessfulVersion)
        {
            if (backupHistories == null || !backupHistories.Any())
            {
                throw new ArgumentException("Incorrect backup history backupHistories");
            }

            // The anchor must be UTC because it is converted with ToLocalTime. All window
            // boundaries are then computed in local time.
            if (!globalLastSuccessfulVersion.HasValue || globalLastSuccessfulVersion.Value.Kind != DateTimeKind.Utc)
            {
                throw new ArgumentException("Global last successful milestone version for vm was not correctly specified", "globalLastSuccessfulVersion");
            }

            // A set, so a version picked by several windows, such as both daily and monthly, is
            // kept once.
            var keepList = new HashSet<DateTime>();

            var orderedPolicyBackupHistories = GeneratePolicyBackupHistoryList(backupHistories);
            // Hour, day, week, month and year boundaries are taken in local time. Each helper
            // converts its cutoff back to UTC to compare it with UtcVersion.
            var localLastSuccessful = globalLastSuccessfulVersion.Value.ToLocalTime();

            // Evaluated lazily against keepList. It must run only after every window has filled
            // the set, which the ToList call after the windows ensures.
            IEnumerable<DateTime> GetToDeleteVersions()
            {
                return
                    orderedPolicyBackupHistories.Select(h => h.UtcVersion).Except(keepList);
            }

            void GfsArchiving()
            {
                Tracer.Info("Performing GFS policy", this, "ApplyPolicy");

                keepList.UnionWith(GetWeeklyVersions(orderedPolicyBackupHistories, localLastSuccessful));
                keepList.UnionWith(GetMonthlyVersions(orderedPolicyBackupHistories, localLastSuccessful));
                keepList.UnionWith(GetYearlyVersions(orderedPolicyBackupHistories, localLastSuccessful));
            }

            // GFS builds on cutoff: the hourly and daily windows are kept in both modes, and GFS
            // adds weekly, monthly and yearly versions on top. No archive (None, as the secondary and
            // stale-entity retention settings carry it) keeps the same windows as cutoff.
            if (_policySettings.Archive.ArchiveType == ArchiveType.None ||
                _policySettings.Archive.ArchiveType == ArchiveType.Cutoff ||
                _policySettings.Archive.ArchiveType == ArchiveType.GFS)
            {
                Tracer.Info($"Performing cutoff policy, archive type: {_policySettings.Archive.ArchiveType}", this, "ApplyPolicy");

                keepList.UnionWith(GetHourlyVersions(orderedPolicyBackupHistories, localLastSuccessful));
                keepList.UnionWith(GetDailyVersions(orderedPolicyBackupHistories, localLastSuccessful));


                if (_policySettings.Archive.ArchiveType == ArchiveType.GFS)
                {
                    GfsArchiving();
                }
            }
            else
            {
                // Any other archive type stops the policy before anything is marked for deletion.
                throw new NotSupportedException($"{_policySettings.Archive.ArchiveType} is not supported.");
            }

            var deleteVersionList = GetToDeleteVersions().ToList();

            // If nothing is kept but something would be deleted, the entire filtered history would
            // be removed, so the call fails instead.
            if (keepList.Count == 0 && deleteVersionList.Count != 0)
            {
                throw new InvalidOperationException("Versions to keep is empty. GFS is stopped for safety reasons.");
            }

            Tracer.Info($"Number of versions to delete : {deleteVersionList.Count}", this, "ApplyPolicy");
            Tracer.Info($"Number of versions to keep : {keepList.Count}", this, "ApplyPolicy");

            return ConstructRetentionVersionsResult(deleteVersionList, keepList);
        }

        /// <summary>
        /// Keeps every milestone and interim from the start of the anchor's hour minus
        /// CdpDurationToKeep. It also keeps older interims back to their milestone. Example: an
        /// anchor at 14:37 local with a 6-hour duration gives a cutoff of 08:00 local, converted to
        /// UTC.
        /// </summary>
        internal IEnumerable<DateTime> GetHourlyVersions(List<PolicyBackupHistory> orderedPolicyBackupHistories, DateTime localLastSuccessful)
        {
            var cutoffTimeBack = _policySettings.CdpDurationToKeep;
            var cutoff = localLastSuccessful.GetDateTimeToBeginningOfHour().Subtract(cutoffTimeBack).ToUniversalTime();

            Tracer.Info(
                "Keep all versions between: [" + cutoff.LogDateTime() + " , " +
                localLastSuccessful.LogDateTime() + ")", this,
                "GetHourlyVersions");

            return
                GetVersionsWithinCutoff(orderedPolicyBackupHistories, cutoff, true)
                    .Select(h => h.UtcVersion);
        }

        /// <summary>
        /// Keeps milestones only, from midnight of the anchor's day back RetentionDaysToKeep days.
        /// Example: an anchor on a Wednesday at 09:15 with 7 days gives a cutoff at midnight of the
        /// previous Wednesday.
        /// </summary>
        internal IEnumerable<DateTime> GetDailyVersions(List<PolicyBackupHistory> orderedPolicyBackupHistories, DateTime localLastSuccessful)
        {
            var retentionDaysToKeep = _policySettings.RetentionDaysToKeep;
            var cutoff = localLastSuccessful
                .GetDateTimeToBeginningOfDay()
                .AddDays(-retentionDaysToKeep)
                .ToUniversalTime();

            Tracer.Info("Keep all versions between: [" + cutoff.LogDateTime() +
                        " , " + localLastSuccessful.LogDateTime() + ")", this,
                "GetDailyVersions");

            return
                GetVersionsWithinCutoff(orderedPolicyBackupHistories, cutoff)
                    .Select(h => h.UtcVersion);
        }

        /// <summary>
        /// The cutoff is Monday 00:00 of the anchor's week minus Weekly*7 days. Example: Weekly = 2
        /// with a Thursday anchor gives a cutoff two Mondays before that week's Monday. Only the
        /// latest milestone of each week in range is kept.
        /// </summary>
        internal IEnumerable<DateTime> GetWeeklyVersions(List<PolicyBackupHistory> orderedPolicyBackupHistories, DateTime localLastSuccessful)
        {
            var weeklyRetentionInDays = _policySettings.Archive.Weekly * 7;
            var cutoff = localLastSuccessful
                .GetDateTimeToBeginningOfWeek()
                .AddDays(-weeklyRetentionInDays)
                .ToUniversalTime();

            Tracer.Info("Keep all versions between: [" + cutoff.LogDateTime() +
                        " , " + localLastSuccessful.LogDateTime() + ")", this,
                "GetWeeklyVersions");

            return
                GetVersionsWithinCutoff(orderedPolicyBackupHistories, cutoff)
                    .GroupBy(
                        t => t.LocalVersion.Year * 100 + _calendar.GetWeekOfYear(t.LocalVersion, CalendarWeekRule.FirstDay, DayOfWeek.Monday),
                        (key, group) => group.Max(h => h.UtcVersion));
        }

        /// <summary>
        /// The cutoff is the first day of the anchor's month minus Monthly months. Example: Monthly
        /// = 3 with an anchor in June gives a cutoff of 1 March. The latest milestone of each
        /// calendar month, keyed year*100+month, is kept.
        /// </summary>
        internal IEnumerable<DateTime> GetMonthlyVersions(List<PolicyBackupHistory> orderedPolicyBackupHistories, DateTime localLastSuccessful)
        {
            var monthlyRetentionInMonths = _policySettings.Archive.Monthly;
            var cutoff = localLastSuccessful
                .GetDateTimeToBeginningOfMonth()
                .AddMonths(-monthlyRetentionInMonths)
                .ToUniversalTime();

            Tracer.Info("Keep all versions between: [" + cutoff.LogDateTime() +
                        " , " + localLastSuccessful.LogDateTime() + ")", this,
                "GetMonthlyVersions");

            return
                GetVersionsWithinCutoff(orderedPolicyBackupHistories, cutoff)
                    .GroupBy(
                        t => t.LocalVersion.Year * 100 + t.LocalVersion.Month,
                        (key, group) => group.Max(h => h.UtcVersion));
        }

        /// <summary>
        /// The cutoff is 1 January of the anchor's year minus Yearly years. The latest milestone of
        /// each calendar year in range is kept.
        /// </summary>
        internal IEnumerable<DateTime> GetYearlyVersions(List<PolicyBackupHistory> orderedPolicyBackupHistories, DateTime localLastSuccessful)
        {
            var yearlyRetentionInYears = _policySettings.Archive.Yearly;
            var cutoff = localLastSuccessful
                .GetDateTimeToBeginningOfYear()
                .AddYears(-yearlyRetentionInYears)
                .ToUniversalTime();

            Tracer.Info(
                "Keep all versions between: [" + cutoff.LogDateTime() + " , " + localLastSuccessful.LogDateTime() + ")", this,
                "GetYearlyVersions");

            return
                GetVersionsWithinCutoff(orderedPolicyBackupHistories, cutoff)
                    .GroupBy(
                        t => t.LocalVersion.Year,
                        (key, group) => group.Max(h => h.UtcVersion));
        }

        /// <summary>
        /// Keeps only successful histories of the four listed types, wraps each one and orders them
        /// newest first. GetVersionsWithinCutoff relies on that order to stop early. Histories
        /// filtered out here appear in neither result list.
        /// </summary>
        private static List<PolicyBackupHistory> GeneratePolicyBackupHistoryList(IEnumerable<BackupHistory> backupHistories)
        {
            return backupHistories.Where(x => x.BackupResult == BaseResult.Success &&
                                              (x.CdpBackupHistoryType == CdpBackupHistoryType.BackupCycleEnded ||
                                               x.CdpBackupHistoryType == CdpBackupHistoryType.UserInterim ||
                                               x.CdpBackupHistoryType == CdpBackupHistoryType.UserContinuousInterim ||
                                           x.CdpBackupHistoryType == CdpBackupHistoryType.UserContinuousManual))
                                  .Select(item => new PolicyBackupHistory(item))
                                  .OrderByDescending(t => t.UtcVersion).ToList();
        }

        //The list only contains versions that are within the cutoff
        private static IEnumerable<PolicyBackupHistory> GetVersionsWithinCutoff(List<PolicyBackupHistory> orderedPolicyBackupHistories, DateTime cutoff, bool includeInterim = false)
        {
            //Take all milestones from the cutoff, if includeInterim is true - take all interim up to the next milestone

            //Will select milestones (default) or milestones and interim (if includeInterim = true)
            CdpBackupType mask = includeInterim ? CdpBackupType.Milestone | CdpBackupType.Interim : CdpBackupType.Milestone;

            // Shared by both loops, so the interim extension continues right after the last
            // in-window entry.
            int i = 0;

            // Because the list is newest first, the loop ends at the first version older than the
            // cutoff. A version exactly at the cutoff is included.
            while (i < orderedPolicyBackupHistories.Count && orderedPolicyBackupHistories[i].UtcVersion >= cutoff)
            {
                // Flag test against the mask; interims pass only when includeInterim is set, as in
                // the hourly window.
                if ((orderedPolicyBackupHistories[i].CdpBackupType & mask) != 0)
                {
                    yield return orderedPolicyBackupHistories[i];
                }

                i++;
            }


            // When the oldest in-window entry is an interim, the walk continues past the cutoff.
            // It goes through the consecutive interims to the first milestone, which is also
            // returned.
            if (includeInterim && i > 0 && orderedPolicyBackupHistories[i - 1].CdpBackupType == CdpBackupType.Interim)
            {
                //Extend the cutoff to the next milestone, gather interims back up to that milestone

                while (i < orderedPolicyBackupHistories.Count && orderedPolicyBackupHistories[i].CdpBackupType == CdpBackupType.Interim)
                {
                    yield return orderedPolicyBackupHistories[i];

                    i++;
                }

                // If the interim run reaches the end of the list or an entry of another type,
                // enumeration throws. Because this iterator is lazy, the exception surfaces in
                // ApplyPolicy while the keep set is being filled.
                if (i < orderedPolicyBackupHistories.Count && orderedPolicyBackupHistories[i].CdpBackupType == CdpBackupType.Milestone)
                {
                    yield return orderedPolicyBackupHistories[i];
                }
                else
                {
                    throw new InvalidOperationException("A milestone could not be found before interims");
                }

                // Runs only after the milestone has been yielded, so it logs only when the caller
                // enumerates to the end.
                Tracer.Info($"Interims found. Extending starting range of cutoff to {orderedPolicyBackupHistories[i].UtcVersion.LogDateTime()}.", typeof(CutoffAndGfsRetentionPolicy), nameof(GetVersionsWithinCutoff));
            }

        }

    }
}
