/*
 * Splits backup versions at a fixed UTC cutoff into versions to delete and versions to keep.
 * ApplyPolicy first calls VerifyCutoff, which throws unless the earliest version at or after the
 * cutoff is a full, milestone or synthetic one. It then sorts each timestamp by comparing it with
 * the cutoff, and ConstructRetentionVersionsResult returns both sets newest first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Cdp;
using Lannoto.Vmb.SharedContracts.Data.DataTransfer.Dedup.Operations;

namespace Lannoto.Providers.Deduplication.Providers
{
    public class FreespaceWizardPolicy : IRetentionPolicy
    {
        /// <summary>
        /// Set once by the constructor and always UTC; versions strictly before it are deleted.
        /// </summary>
        public readonly DateTime Cutoff;

        public FreespaceWizardPolicy(DateTime cutoff)
        {
            // Only UTC values pass; Local or Unspecified kinds throw ArgumentException.
            if (cutoff.Kind != DateTimeKind.Utc)
            {
                throw new ArgumentException(string.Format("Cutoff must be specified in {0}", DateTimeKind.Utc), "cutoff");
            }

            Cutoff = cutoff;
        }

        public RetentionVersions ApplyPolicy(PolicySettings policySettings, IEnumerable<BackupHistory> backupHistories, DateTime? mainHistoryTime = null)
        {
            // Sets drop duplicate timestamps, so each time appears once in the counts and in the
            // result lists.
            HashSet<DateTime> deleteVersionList = new HashSet<DateTime>();
            HashSet<DateTime> keepList = new HashSet<DateTime>();
            // Materialized once because the histories are enumerated twice, by VerifyCutoff and by
            // the loop below.
            List<BackupHistory> backupHistoryList = backupHistories.ToList();

            // Runs before the split, so a cutoff whose oldest kept version is not a milestone
            // throws and nothing is returned.
            VerifyCutoff(backupHistoryList);

            foreach (BackupHistory bh in backupHistoryList)
            {
                // A version exactly at the cutoff is kept. For example, cutoff 10:00 with versions
                // 09:00, 10:00 and 11:00 gives delete [09:00] and keep [11:00, 10:00].
                if (bh.VersionTimestamp < Cutoff)
                {
                    deleteVersionList.Add(bh.VersionTimestamp);
                }
                else
                {
                    keepList.Add(bh.VersionTimestamp);
                }
            }

            Tracer.Info($"Number of versions to delete: {deleteVersionList.Count()}", this);
            Tracer.Info($"Number of versions to keep: {keepList.Count()}", this);

            return ConstructRetentionVersionsResult(deleteVersionList, keepList);
        }
        private void VerifyCutoff(IEnumerable<BackupHistory> backupHistories)
        {
            BackupHistory firstBackupHistory = 
                backupHistories
                .Where(h => h.VersionTimestamp >= Cutoff)
                .OrderBy(h => h.VersionTimestamp)
                .FirstOrDefault();

            // With no version at or after the cutoff, no type check happens and every version
            // lands in the delete list.
            if (firstBackupHistory != null)
            {
                Tracer.Info($"Next version after cutoff {Cutoff} is: {firstBackupHistory.CdpBackupHistoryType}", this);

                if (!IsMilesone(firstBackupHistory.CdpBackupHistoryType))
                {
                    throw new System.InvalidOperationException($"Next version after cutoff {Cutoff} is not a milestone: {firstBackupHistory.CdpBackupHistoryType}");
                }
            }
            else
            {
                Tracer.Info($"There are no versions to keep after cutoff {Cutoff}", this);
            }
        }

        private RetentionVersions ConstructRetentionVersionsResult(IEnumerable<DateTime> deleteVersionList, IEnumerable<DateTime> keepList)
        {
            // Both lists are ordered newest first.
            List<DateTime> deleteList = deleteVersionList.OrderByDescending(v => v).ToList();
            List<DateTime> keeyList = keepList.OrderByDescending(v => v).ToList();

            return new RetentionVersions()
            {
                DeleteVersionList = deleteList,
                KeepVersionList = keeyList
            };
        }

        /// <summary>
        /// Only HistFull, HistMilestone and HistSynth count; every other type returns false.
        /// </summary>
        private static bool IsMilesone(CdpBackupHistoryType backupType)
        {
            switch (backupType)
            {
                case CdpBackupHistoryType.HistFull:
                case CdpBackupHistoryType.HistMilestone:
                case CdpBackupHistoryType.HistSynth:
                    return true;
            }
            return false;
        }
    }
}
