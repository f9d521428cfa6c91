/*
 * Abstract base for retention policies. Each subclass implements ApplyPolicy to split backup
 * versions into those to keep and those to delete. It then calls the shared helper to package both
 * lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;

namespace Lannoto.Providers.Deduplication.Providers
{
    public abstract class BasePolicy : IRetentionPolicy
    {
        public abstract RetentionVersions ApplyPolicy(IEnumerable<BackupHistory> backupHistories,
                                                      DateTime? lastSuccessfulMilestoneVersion);

        protected RetentionVersions ConstructRetentionVersionsResult(IEnumerable<DateTime> deleteVersionList, IEnumerable<DateTime> keepList)
        {
            // sort by latest versions first
            var deleteVersions = deleteVersionList.OrderByDescending(v => v).ToList();

            // Both lists come back sorted newest first. Duplicate timestamps in the inputs are not
            // removed here.
            var keepVersions = keepList.OrderByDescending(v => v).ToList();

            return new RetentionVersions()
            {
                DeleteVersionList = deleteVersions,
                KeepVersionList = keepVersions
            };
        }
    }
}
