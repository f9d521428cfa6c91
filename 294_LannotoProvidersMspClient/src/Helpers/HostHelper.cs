/*
 * Reduces a host's virtual machine summaries to one backup status and one offsite copy status.
 * Each public method first keeps the machines that have a target configured and a location
 * recorded, then returns UnprotectedData early when no result is Warning and some result is
 * NotRun. If every kept result is Success, it checks whether any copy is more than 48 hours old
 * against DateTime.Now. Otherwise it runs a series of checks in which each later match overwrites
 * the earlier ones. EvaluateByOffsiteLocationSet lets an offsite slot with no pool id pass any
 * test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Contracts.Data.CentralMonitoringConsole;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Vmb.SharedContracts.Data.Controllers;

namespace Lannoto.Providers.MspClient.Helpers
{
    public static class HostHelper
    {
        /// <summary>
        /// An empty or fully filtered input gives an empty evaluation list, and TrueForAll is true
        /// on it, so the result is Healthy or LongTimeSinceLastBackup. Unknown is returned only
        /// when some result is not Success and no later check matches.
        /// </summary>
        public static BackupStatus GetBackupStatus(IEnumerable<VirtualMachineSummary> hostConfiguredVms)
        {
            var backupStatus = BackupStatus.Unknown;

            // A machine with a primary pool but no LastBackupLocation is left out here, yet the
            // checks below still see it through hostConfiguredVms.
            var evaluationList = hostConfiguredVms
                .Where(x => !string.IsNullOrEmpty(x.BackupLocationsSummary.PrimaryBackupLocationPoolId) && !string.IsNullOrEmpty(x.LastBackupLocation))
                .ToList();

            // Example: results Success and NotRun are not all Success, none is Warning, and one is
            // NotRun, so UnprotectedData is returned. Any Warning skips this branch and falls
            // through to the checks in the else branch.
            if (!evaluationList.TrueForAll(x => x.LastBackupResult == BaseResult.Success))
            {
                if (evaluationList.All(x => x.LastBackupResult != BaseResult.Warning))
                {
                    if (evaluationList.Any(x => x.LastBackupResult == BaseResult.NotRun))
                    {
                        backupStatus = BackupStatus.UnprotectedData;
                        return backupStatus;
                    }
                }
            }

            if (evaluationList.TrueForAll(x => x.LastBackupResult == BaseResult.Success))
            {
                // This scans all input machines with a primary pool, not only the evaluated ones,
                // and a null LastBackupTime never matches. A backup 50 hours old gives 50 > 48 and
                // so LongTimeSinceLastBackup, while one exactly 48 hours old still counts as
                // Healthy.
                if (hostConfiguredVms.Any(x => !string.IsNullOrEmpty(x.BackupLocationsSummary.PrimaryBackupLocationPoolId) &&
                                               (x.LastBackupTime != null &&
                                                DateTime.Now.Subtract(x.LastBackupTime.Value).TotalHours > 48)))
                {
                    backupStatus = BackupStatus.LongTimeSinceLastBackup;
                }
                else
                {
                    backupStatus = BackupStatus.Healthy;
                }
            }
            else
            {
                // These three checks run in order without returning, so LastBackupFailed outranks
                // Warnings, which outranks NeverRun. A machine that has never backed up can only
                // show up here when some evaluated result is not Success.
                if(hostConfiguredVms.Any(x => !string.IsNullOrEmpty(x.BackupLocationsSummary.PrimaryBackupLocationPoolId) &&
                                              string.IsNullOrEmpty(x.LastBackupLocation)))
                {
                    backupStatus = BackupStatus.NeverRun;
                }

                if (hostConfiguredVms.Any(x => !string.IsNullOrEmpty(x.BackupLocationsSummary.PrimaryBackupLocationPoolId) &&
                                               x.LastBackupHasWarnings))
                {
                    backupStatus = BackupStatus.Warnings;
                }

                // A last result of Warning sets LastBackupFailed, and it outranks the
                // LastBackupHasWarnings flag checked just above.
                if (hostConfiguredVms.Any(x => !string.IsNullOrEmpty(x.BackupLocationsSummary.PrimaryBackupLocationPoolId) &&
                                               x.LastBackupResult == BaseResult.Warning))
                {
                    backupStatus = BackupStatus.LastBackupFailed;
                }
            }

            return backupStatus;
        }
        
        /// <summary>
        /// Returns true without calling eval when the slot's pool id is null or empty, so an unset
        /// slot passes every test. Otherwise eval runs at that point, once per call.
        /// </summary>
        private static bool EvaluateByOffsiteLocationSet(string offsiteBackupLocationId, Func<bool> eval)
        {
            if (string.IsNullOrEmpty(offsiteBackupLocationId)) return true;
            
            return eval();
        }

        public static OffsiteCopyStatus GetOffsiteCopyStatus(IEnumerable<VirtualMachineSummary> hostConfiguredVms)
        {
            var offsiteStatus = OffsiteCopyStatus.Unknown;

            // Keeps machines that have at least one secondary pool id and at least one recorded
            // offsite copy location.
            var evaluationList = hostConfiguredVms
                .Where(x => x.BackupLocationsSummary.SecondaryBackupLocationPoolIds != null && 
                            x.BackupLocationsSummary.SecondaryBackupLocationPoolIds.Any() && 
                            (!string.IsNullOrEmpty(x.LastOffsiteCopyLocation) || !string.IsNullOrEmpty(x.LastSecondOffsiteCopyLocation)))
                .ToList();

            // Joined with &&, a machine passes only if each slot that is set succeeded. A machine
            // whose only slot set is the first, with Success, passes.
            if (!evaluationList.All(x => EvaluateByOffsiteLocationSet(x.FirstOffsiteBackupLocationPoolId, () => x.LastOffsiteCopyResult == BaseResult.Success) && EvaluateByOffsiteLocationSet(x.SecondOffsiteBackupLocationPoolId, () => x.LastSecondOffsiteCopyResult == BaseResult.Success)))
            {
                // Joined with ||, one unset slot makes the machine pass this no-Warning test
                // whatever the other slot holds. Example: first slot set with Warning and second
                // slot unset gives false || true, which is true.
                if (evaluationList.All(x => EvaluateByOffsiteLocationSet(x.FirstOffsiteBackupLocationPoolId, () => x.LastOffsiteCopyResult != BaseResult.Warning) || EvaluateByOffsiteLocationSet(x.SecondOffsiteBackupLocationPoolId, () => x.LastSecondOffsiteCopyResult != BaseResult.Warning)))
                {
                    // NotRun is tested on both results without checking whether their slots are
                    // set.
                    if (evaluationList.Any(x => x.LastOffsiteCopyResult == BaseResult.NotRun || x.LastSecondOffsiteCopyResult == BaseResult.NotRun))
                    {
                        offsiteStatus = OffsiteCopyStatus.UnprotectedData;
                        return offsiteStatus;
                    }
                }
            }
            
            if (evaluationList.All(x => EvaluateByOffsiteLocationSet(x.FirstOffsiteBackupLocationPoolId, () => x.LastOffsiteCopyResult == BaseResult.Success) && EvaluateByOffsiteLocationSet(x.SecondOffsiteBackupLocationPoolId, () => x.LastSecondOffsiteCopyResult == BaseResult.Success)))
            {
                // Both copies' 48-hour tests apply only to VMs with secondary pool ids.
                if (hostConfiguredVms.Any(x =>
                    x.BackupLocationsSummary.SecondaryBackupLocationPoolIds != null && x.BackupLocationsSummary.SecondaryBackupLocationPoolIds.Any() &&
                    ((x.LastOffsiteCopyTime != null && DateTime.Now.Subtract(x.LastOffsiteCopyTime.Value).TotalHours > 48) ||
                    (x.LastSecondOffsiteCopyTime != null && DateTime.Now.Subtract(x.LastSecondOffsiteCopyTime.Value).TotalHours > 48))))
                {
                    offsiteStatus = OffsiteCopyStatus.LongTimeSinceLastOffsiteCopy;
                }
                else
                {
                    offsiteStatus = OffsiteCopyStatus.Healthy;
                }
            }
            else
            {
                // Only a slot whose id is set and that has no recorded copy location matches
                // NeverRun. Later matches overwrite this one, as in GetBackupStatus.
                if (hostConfiguredVms.Any(x =>
                    x.BackupLocationsSummary.SecondaryBackupLocationPoolIds != null && x.BackupLocationsSummary.SecondaryBackupLocationPoolIds.Any() &&
                    ((!string.IsNullOrEmpty(x.FirstOffsiteBackupLocationPoolId) && string.IsNullOrEmpty(x.LastOffsiteCopyLocation)) ||
                     (!string.IsNullOrEmpty(x.SecondOffsiteBackupLocationPoolId) && string.IsNullOrEmpty(x.LastSecondOffsiteCopyLocation)))))
                {
                    offsiteStatus = OffsiteCopyStatus.NeverRun;
                }

                if (hostConfiguredVms.Any(x =>
                    x.BackupLocationsSummary.SecondaryBackupLocationPoolIds != null && x.BackupLocationsSummary.SecondaryBackupLocationPoolIds.Any() &&
                    ((!string.IsNullOrEmpty(x.FirstOffsiteBackupLocationPoolId) && x.LastOffsiteHasWarnings) || (!string.IsNullOrEmpty(x.SecondOffsiteBackupLocationPoolId) && x.LastSecondOffsiteHasWarnings))))
                {
                    // The Warnings match overwrites NeverRun, and LastOffsiteCopyFailed below
                    // overwrites both.
                    offsiteStatus = OffsiteCopyStatus.Warnings;
                }

                if (hostConfiguredVms.Any(x =>
                    x.BackupLocationsSummary.SecondaryBackupLocationPoolIds != null && x.BackupLocationsSummary.SecondaryBackupLocationPoolIds.Any() &&
                    ((!string.IsNullOrEmpty(x.FirstOffsiteBackupLocationPoolId) && x.LastOffsiteCopyResult == BaseResult.Warning) || (!string.IsNullOrEmpty(x.SecondOffsiteBackupLocationPoolId) && x.LastSecondOffsiteCopyResult == BaseResult.Warning))))
                {
                    offsiteStatus = OffsiteCopyStatus.LastOffsiteCopyFailed;
                }
            }

            return offsiteStatus;
        }
    }
}
