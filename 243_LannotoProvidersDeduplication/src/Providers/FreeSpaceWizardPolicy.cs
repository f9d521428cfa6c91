/*
 * Splits backup versions by a single optional UTC cutoff: versions older than it are deleted and
 * the rest are kept. First it checks that the earliest kept version is a milestone. It takes no
 * last-successful anchor and does not filter histories by result or type.
 */
using MoreLinq;
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Providers.Deduplication.Providers.Retention;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Cdp;

namespace Lannoto.Providers.Deduplication.Providers
{
    public class FreeSpaceWizardPolicy : BasePolicy
    {
        private readonly DateTime? _cutoff;

        public FreeSpaceWizardPolicy(DateTime? cutoff)
        {
            // Only UTC is accepted because the cutoff is compared directly with version
            // timestamps. A null cutoff is allowed.
            if (cutoff.HasValue && cutoff.Value.Kind != DateTimeKind.Utc)
            {
                throw new ArgumentException($"Cutoff must be specified in {DateTimeKind.Utc}", nameof(cutoff));
            }

            _cutoff = cutoff;
        }

        public override RetentionVersions ApplyPolicy(IEnumerable<BackupHistory> backupHistories,
            DateTime? lastSuccessfulMilestoneVersion)
        {
            if (lastSuccessfulMilestoneVersion.HasValue)
            {
                throw new InvalidOperationException("Free space wizard policy does not take a last successful version");
            }

            var keepList = new HashSet<DateTime>();
            // Sets collapse duplicate timestamps in the input.
            var deleteVersionList = new HashSet<DateTime>();

            // Materialised once, so verification and splitting enumerate the same items.
            var backupHistoriesCopy = backupHistories.ToList();

            VerifyCutoff(backupHistoriesCopy);

            foreach (var h in backupHistoriesCopy)
            {
                // With a null cutoff this lifted comparison is false, so every version is kept.
                if (h.VersionTimestamp < _cutoff)
                {
                    deleteVersionList.Add(h.VersionTimestamp);
                }
                else
                {
                    keepList.Add(h.VersionTimestamp);
                }
            }

            Tracer.Info($"Number of versions to delete: {deleteVersionList.Count()}", this, "ApplyPolicy");
            Tracer.Info($"Number of versions to keep: {keepList.Count()}", this, "ApplyPolicy");

            return ConstructRetentionVersionsResult(deleteVersionList, keepList);
        }

        private void VerifyCutoff(IEnumerable<BackupHistory> backupHistories)
        {
            // Finds the earliest version at or after the cutoff. With no cutoff the filter passes
            // nothing, so the milestone check is skipped.
            var firstVersionAfterCutoff =
                    backupHistories
                        .Where(h => _cutoff != null && h.VersionTimestamp >= _cutoff)
                        .MinBy(h => h.VersionTimestamp)
                        .FirstOrDefault();

            if (firstVersionAfterCutoff == null)
            {
                Tracer.Info($"There are no versions to keep after cutoff {_cutoff}", this, "VerifyCutoff");
                return;
            }

            Tracer.Info($"Next version after cutoff {_cutoff} is: {firstVersionAfterCutoff.CdpBackupHistoryType}", this, "VerifyCutoff");

            // An interim must not become the oldest kept version. A non-milestone there aborts the
            // policy before any lists are returned.
            if (PolicyBackupHistory.GetCdpBackupType(firstVersionAfterCutoff.CdpBackupHistoryType) != CdpBackupType.Milestone)
            {
                throw new InvalidOperationException(
                    $"Next version after cutoff {_cutoff} is not a milestone: {firstVersionAfterCutoff.CdpBackupHistoryType}");
            }
        }
    }
}
