/*
 * Turns backup, archived-job and live-progress records from the worker into display-ready briefs
 * for the dashboard: CSS class names, icon names, localized labels and formatted description text.
 * The three public entry points, ToCdpJobBrief, MapArchived and MapProgress, each build one brief
 * object and fill most of its fields through private helpers. The helpers read resource strings
 * (UiStrings, JobTypeOperations, JobProgressCodes) and keep no state, so they can be called in any
 * order. Archived jobs get a full result description with sizes, savings and duration. Live jobs
 * get status text, an icon and a percentage.
 */
using System;
using System.Globalization;
using System.Linq;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Dto;
using Lannoto.Contracts.Mappers.Errors;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Resources.Strings;
using Lannoto.Services.Agent.Worker.Helpers;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using BaseOperationResult = Lannoto.Vmb.SharedContracts.Data.Controllers.BaseOperationResult;
using BaseProgressObject = Lannoto.Vmb.SharedContracts.Data.Controllers.BaseProgressObject;
using BaseResult = Lannoto.Vmb.SharedContracts.Data.Controllers.BaseResult;
using JobOperationType = Lannoto.Vmb.SharedContracts.Data.Jobs.JobOperationType;
using JobSubOperationType = Lannoto.Vmb.SharedContracts.Data.Jobs.JobSubOperationType;
using OperationControllerStatus = Lannoto.Contracts.Data.Controllers.OperationControllerStatus;
using TriggerType = Lannoto.Vmb.SharedContracts.Data.Jobs.TriggerType;
using SnapshotResult = Lannoto.Vmb.SharedContracts.Data.Controllers.SnapshotResult;
using ErrorMessageSeverity = Lannoto.Contracts.Data.Messages.ErrorMessageSeverity;

namespace Lannoto.Services.Agent.Worker.Mappers
{
    /// <summary>
    /// Stateless extension and helper methods. Every result depends only on the arguments and on
    /// the resource strings, apart from MapDescription, which compares against the current day.
    /// </summary>
    public static class JobMapper
    {
        /// <summary>
        /// Copies identity and size fields straight across. Backup times are run through
        /// FormatDateTime, and the attempted duration, stored in seconds, goes through
        /// FormatTimeSpanReadable. The label class and text come from the last backup result plus
        /// its warning flag, so any warnings force "label-warning". For a Backup result with
        /// warnings, the text is "Warnings" unless the result is Aborted or
        /// WarningThresholdExceeded.
        /// </summary>
        public static CdpJobBrief ToCdpJobBrief(this VirtualMachineSummaryBackup virtualMachineSummary)
        {
            // The transfer-size text has three cases. A processed size of 0 gives "No Changes". A
            // processed size smaller than the original, say 400 against 1000, gives the readable
            // 400 followed by "(Compressed from" and the readable 1000. Otherwise only the
            // readable processed size is shown.
            return new CdpJobBrief
            {
                HostId = virtualMachineSummary.HostId,
                ClusterId = virtualMachineSummary.ClusterId,
                VirtualMachineId = virtualMachineSummary.VirtualMachineId,
                VirtualMachineSystemId = virtualMachineSummary.VirtualMachineSystemId,

                LastBackupJobId = virtualMachineSummary.LastBackupJobId,
                LastBackupResult = (int)virtualMachineSummary.LastBackupResult,
                LastBackupTime = virtualMachineSummary.LastBackupTime.FormatDateTime(null, false, false, false),
                TotalBackupSize = virtualMachineSummary.TotalBackupSize,
                LastBackupOriginalTransferSize = virtualMachineSummary.LastBackupOriginalTransferSize,
                LastBackupProcessedTransferSize = virtualMachineSummary.LastBackupProcessedTransferSize,
                LastBackupDuration = virtualMachineSummary.LastBackupDuration,
                LastBackupTotalVmSourceSize = virtualMachineSummary.LastBackupTotalVmSourceSize,
                LastBackupTotalLatestSize = virtualMachineSummary.LastBackupTotalLatestSize,

                LastAttemptedBackupTime = virtualMachineSummary.LastAttemptedBackupTime.FormatDateTime(null, false, false, false),
                LastAttemptedBackupOriginalTransferSize = virtualMachineSummary.LastAttemptedBackupOriginalTransferSize,
                LastAttemptedBackupProcessedTransferSize = virtualMachineSummary.LastAttemptedBackupProcessedTransferSize,
                LastAttemptedBackupDuration = TimeSpan.FromSeconds(virtualMachineSummary.LastAttemptedBackupDuration).FormatTimeSpanReadable(),
                LastAttemptedBackupTotalVmSourceSize = virtualMachineSummary.LastAttemptedBackupTotalVmSourceSize,
                LastAttemptedBackupTotalLatestSize = virtualMachineSummary.LastAttemptedBackupTotalLatestSize,

                LastBackupHasWarnings = virtualMachineSummary.LastBackupHasWarnings,
                LastAttemptedBackupResultClass = MapGridLabel(virtualMachineSummary.LastBackupResult, virtualMachineSummary.LastBackupHasWarnings),
                LastAttemptedBackupResultText = MapGridLabelText(virtualMachineSummary.LastBackupResult, virtualMachineSummary.LastBackupHasWarnings, JobOperationType.Backup),

                LastAttemptedBackupTransferSize =
                    virtualMachineSummary.LastAttemptedBackupProcessedTransferSize == 0
                        ? "No Changes"
                        : virtualMachineSummary.LastAttemptedBackupProcessedTransferSize <
                          virtualMachineSummary.LastAttemptedBackupOriginalTransferSize
                            ? virtualMachineSummary.LastAttemptedBackupProcessedTransferSize.FormatBytesReadable() +
                              " (Compressed from " +
                              virtualMachineSummary.LastAttemptedBackupOriginalTransferSize.FormatBytesReadable() + ")"
                            : virtualMachineSummary.LastAttemptedBackupProcessedTransferSize.FormatBytesReadable()
            };
        }

        /// <summary>
        /// Builds a brief for a job that has already finished. The status is fixed to "completed",
        /// and pause and abort are disabled. Colours, icon and description all come from the stored
        /// OperationResult.
        /// </summary>
        public static JobBrief MapArchived(ArchivedJob archivedJob)
        {
            // When the source host has no label, the host label falls back to the host name.
            // ReplicationInProgress is true only when both the operation and sub-operation types
            // are Backup.
            return new JobBrief
            {
                Id = archivedJob.JobId,
                ClusterId = archivedJob.ClusterId,
                HostId = archivedJob.SourceHostId,
                HostLabel = string.IsNullOrEmpty(archivedJob.SourceHostLabel) ? archivedJob.SourceHostName : archivedJob.SourceHostLabel,
                VirtualMachineSystemId = archivedJob.SourceVirtualMachineSystemId,

                TextClass = MapTextClass(archivedJob),
                IconClass = MapIconClass(archivedJob),
                Status = "completed",
                Result = (int)archivedJob.OperationResult.JobResult,
                ResultHasWarnings = archivedJob.OperationResult.HasWarnings,
                Icon = MapGridIcon(archivedJob.OperationResult),

                IsPaused = false,
                AllowPause = false,
                AllowAbort = false,

                Operation = MapOperationLabel(archivedJob.JobType.OperationType, archivedJob.JobType.SubOperationType, archivedJob.SourceVmName, archivedJob.SourceHostName),
                SubOperation = string.Empty,
                Description = MapDescription(archivedJob),
                Type = (int)archivedJob.JobType.OperationType,
                SubType = (int)archivedJob.JobType.SubOperationType,
                ReplicationInProgress = (archivedJob.JobType.OperationType == JobOperationType.Backup) && (archivedJob.JobType.SubOperationType == JobSubOperationType.Backup)
            };
        }

        /// <summary>
        /// Builds a brief for a queued or running job. Progress can be null, for example while the
        /// job is still pending. Every field read from it is therefore guarded: numbers default to
        /// 0, flags default to false, and Visible defaults to true.
        /// </summary>
        public static JobBrief MapProgress(ProgressContainer progress)
        {
            // IsPaused is true only for the Paused status, while MapStatus reports Paused as
            // "active". For Hyper-V hosts the VM name in the operation label is prefixed with the
            // VM system id, giving "<systemId> - <vmName>".
            return new JobBrief
            {
                Id = progress.Job.ID,
                ClusterId = progress.Job.ClusterId,
                HostId = progress.Job.HostId,
                HostName = progress.Job.HostName,
                HostLabel = progress.Job.HostLabel,
                VirtualMachineSystemId = progress.Job.VirtualMachineSystemId,
                VirtualMachineDbId = progress.Job.VirtualMachineDbId,

                Action = MapProgressAction(progress),
                Status = MapStatus(progress.Status),

                IsPaused = progress.Status == OperationControllerStatus.Paused,

                TextClass = string.Empty,
                IconClass = string.Empty,
                Operation = MapOperationLabel(progress.Job.JobOperationType, progress.Job.JobSubOperationType, (progress.Job.HostType == HostType.HyperV ? progress.Job.VirtualMachineSystemId + " - " : "") + progress.Job.VmName, progress.Job.HostName),
                SubOperation = MapProgressSubOperation(progress),
                ProgressValueNow = progress.Progress != null ? MapProgressValue(progress.Progress) : 0,
                ShowMarquee = progress.Progress != null && progress.Progress.ShowMarquee,
                FileCurrent = progress.Progress != null ? progress.Progress.FileCurrent : 0,
                FileTotal = progress.Progress != null ? progress.Progress.FileTotal : 0,
                ShowProgress = true,
                IconFont = MapIconFont(progress),
                GroupProgress = progress.Progress != null && progress.Progress.GroupProgress,
                AllowPause = progress.Progress != null && progress.Progress.AllowPause,
                AllowAbort = progress.Progress != null && progress.Progress.AllowAbort,
                IsHidden = progress.HideFromUi,
                CurrentStep = progress.Progress != null ? progress.Progress.CurrentStep : 0,
                TotalSteps = progress.Progress != null ? progress.Progress.TotalSteps : 0,
                ActualOperation = MapActualOperation(progress),
                ActualSubOperation = MapActualSubOperation(progress),
                Type = (int)progress.Job.JobOperationType,
                SubType = (int)progress.Job.JobSubOperationType,
                Current = progress.Progress?.Current ?? 0,
                ShowingCurrentInBytes = progress.Progress?.ShowingCurrentInBytes ?? false,
                IsCdpBackup = progress.Job.TriggerType == TriggerType.Cdp,
                Visible = progress.Progress?.Visible ?? true,
                ReplicationInProgress = progress.Progress?.ReplicationInProgress ?? false
            };
        }

        /// <summary>
        /// Picks the icon class for a live job. The checks run in a fixed order, and the first
        /// match wins. A shadow-copy progress code comes first, then a pending job, then the
        /// operation and sub-operation types. Anything unmatched falls back to the hourglass.
        /// </summary>
        private static string MapIconFont(ProgressContainer progress)
        {
            // The shadow-copy check applies only when progress data exists. It wins over every
            // status check, even for a pending job.
            if (null != progress.Progress)
            {
                if (false == string.IsNullOrEmpty(progress.Progress.CurrentOperationCode))
                {
                    // The code is upper-cased before comparing, so "shadow_copy" and "SHADOW_COPY"
                    // both match.
                    if (progress.Progress.CurrentOperationCode.ToUpper() == "SHADOW_COPY" || progress.Progress.CurrentOperationCode.ToUpper() == "SHADOW_COPY_QUEUED")
                    {
                        return "fa-files-o";
                    }
                }

                // The sub-operation code gets the same shadow-copy check, so a shadow copy running
                // as a sub-step also gets the files icon.
                if (false == string.IsNullOrEmpty(progress.Progress.CurrentSubOperationCode))
                {
                    if (progress.Progress.CurrentSubOperationCode.ToUpper() == "SHADOW_COPY" || progress.Progress.CurrentSubOperationCode.ToUpper() == "SHADOW_COPY_QUEUED")
                    {
                        return "fa-files-o";
                    }
                }
            }

            // A pending job that is shown in the UI gets the hourglass. A pending job hidden from
            // the UI gets "fa-ban" in the next check.
            if (OperationControllerStatus.Pending == progress.Status && false == progress.HideFromUi)
            {
                return "fa-hourglass-end";
            }

            if (OperationControllerStatus.Pending == progress.Status && progress.HideFromUi)
            {
                return "fa-ban";
            }

            // Cancelled jobs skip all type-based icons and reach the final hourglass.
            if (OperationControllerStatus.Cancelled != progress.Status)
            {
                // With no sub-operation, the icon depends only on the operation type. Types not
                // listed in the switch fall out of it to the final hourglass.
                if (JobSubOperationType.Undefined == progress.Job.JobSubOperationType)
                {
                    switch (progress.Job.JobOperationType)
                    {
                        case JobOperationType.Backup:
                        case JobOperationType.BackupFromCdpToDataStore:
                            return "fa-repeat fa-spin";
                        case JobOperationType.Restore:
                        case JobOperationType.RestoreFromCdpToHost:
                            return "fa-undo";
                        case JobOperationType.CopyBackupsToArchive:
                            return "fa-check-square-o";
                        case JobOperationType.ReplicateVMsToAP:
                            return "fa-share-square-o";
                        case JobOperationType.Test:
                        case JobOperationType.VirtualLab:
                            return "fa-calendar";
                        case JobOperationType.DatastoreMaintenance:
                            return "fa-hourglass-end";
                        case JobOperationType.BackfillFromCdpToDataStore:
                            return "fa-repeat fa-spin";
                        case JobOperationType.BackfillFromCdpToHost:
                            return "fa-undo";
                        case JobOperationType.Undefined:
                            return "fa-hourglass-end";
                    }
                }
                else if (JobOperationType.Restore == progress.Job.JobOperationType)
                {
                    // With a sub-operation set, only Restore, RestoreFromCdpToHost and
                    // Backup/Backup get their own icon. Every other pairing drops to the
                    // hourglass.
                    return "fa-circle-o";
                }
                else if (JobOperationType.RestoreFromCdpToHost == progress.Job.JobOperationType)
                {
                    return "fa-cloud-download";
                }
                else if (JobOperationType.Backup == progress.Job.JobOperationType &&
                         JobSubOperationType.Backup == progress.Job.JobSubOperationType)
                {
                    return "fa-repeat fa-spin";
                }
            }

            // Default icon for cancelled jobs, unlisted types and unmatched sub-operation
            // pairings.
            return "fa-hourglass-end";
        }

        /// <summary>
        /// Collapses controller states into two UI states. Processing and Paused both show as
        /// "active". Pending and every other state, including Cancelled, show as "pending".
        /// </summary>
        private static string MapStatus(OperationControllerStatus status)
        {
            switch (status)
            {
                case OperationControllerStatus.Pending:
                    return "pending";
                case OperationControllerStatus.Processing:
                    return "active";
                case OperationControllerStatus.Paused:
                    return "active";
                default:
                    return "pending";
            }
        }

        /// <summary>
        /// Chooses the text colour class for an archived job. The order of checks matters: a clean
        /// success is caught first, so the later success-with-warnings branch only sees results
        /// that do have warnings.
        /// </summary>
        private static string MapTextClass(ArchivedJob job)
        {
            if (job.OperationResult.JobResult == BaseResult.Success && job.OperationResult.HasWarnings == false)
            {
                return "text-success";
            }

            // Failed gives danger. WarningThresholdExceeded and Aborted give warning.
            if (job.OperationResult.JobResult == BaseResult.Failed)
            {
                return "text-danger";
            }

            if (job.OperationResult.JobResult == BaseResult.WarningThresholdExceeded)
            {
                return "text-warning";
            }

            if (job.OperationResult.JobResult == BaseResult.Aborted)
            {
                return "text-warning";
            }

            // For a success with warnings, the most severe top-level message decides the colour.
            // Critical beats Warning, and Warning beats Info. For example, one Info and one
            // Warning message together give "text-warning". With no matching severity the result
            // stays "text-warning".
            if (job.OperationResult.JobResult == BaseResult.Success && job.OperationResult.HasWarnings)
            {
                if (job.OperationResult.TopLevelErrorMessageBriefs.Any(x => x.Severity == ErrorMessageSeverity.Critical))
                {
                    return "text-danger";
                }

                if (job.OperationResult.TopLevelErrorMessageBriefs.Any(x => x.Severity == ErrorMessageSeverity.Warning))
                {
                    return "text-warning";
                }

                if (job.OperationResult.TopLevelErrorMessageBriefs.Any(x => x.Severity == ErrorMessageSeverity.Info))
                {
                    return "text-primary";
                }

                return "text-warning";
            }

            // Reached for results not tested above, such as BackupsLimited or Unknown.
            return "text-dark-gray";
        }

        /// <summary>
        /// Icon counterpart of MapTextClass, using the same order and severity ranking. Each colour
        /// from MapTextClass maps to a background class here, except that the final fallback is
        /// "bg-primary" instead of dark gray.
        /// </summary>
        private static string MapIconClass(ArchivedJob job)
        {
            if (job.OperationResult.JobResult == BaseResult.Success && job.OperationResult.HasWarnings == false)
            {
                return "fa-check bg-success";
            }

            if (job.OperationResult.JobResult == BaseResult.Failed)
            {
                return "fa-warning bg-danger";
            }

            if (job.OperationResult.JobResult == BaseResult.WarningThresholdExceeded)
            {
                return "fa-warning bg-warning";
            }

            if (job.OperationResult.JobResult == BaseResult.Aborted)
            {
                return "fa-warning bg-warning";
            }

            // Success with warnings: Critical gives danger, then Warning gives warning, then Info
            // gives primary. With none of these, the icon is a warning.
            if (job.OperationResult.JobResult == BaseResult.Success && job.OperationResult.HasWarnings)
            {
                if (job.OperationResult.TopLevelErrorMessageBriefs.Any(x => x.Severity == ErrorMessageSeverity.Critical))
                {
                    return "fa-warning bg-danger";
                }

                if (job.OperationResult.TopLevelErrorMessageBriefs.Any(x => x.Severity == ErrorMessageSeverity.Warning))
                {
                    return "fa-warning bg-warning";
                }

                if (job.OperationResult.TopLevelErrorMessageBriefs.Any(x => x.Severity == ErrorMessageSeverity.Info))
                {
                    return "fa-warning bg-primary";
                }

                return "fa-warning bg-warning";
            }

            // Fallback for results with no branch above, such as BackupsLimited and Unknown.
            return "fa-warning bg-primary";
        }

        /// <summary>
        /// Maps a bare result to an icon class without looking at warnings. BackupsLimited, Unknown
        /// and any unlisted value all share the primary style.
        /// </summary>
        public static string MapGridIcon(BaseResult result)
        {
            switch (result)
            {
                case BaseResult.Success:
                    return "fa-check bg-success";
                case BaseResult.WarningThresholdExceeded:
                    return "fa-warning bg-warning";
                case BaseResult.BackupsLimited:
                    return "fa-warning bg-primary";
                case BaseResult.Failed:
                    return "fa-warning bg-danger";
                case BaseResult.Aborted:
                    return "fa-warning bg-warning";
                case BaseResult.Unknown:
                    return "fa-warning bg-primary";
                default:
                    return "fa-warning bg-primary";
            }
        }

        /// <summary>
        /// Label-class version of MapGridIcon, with the same grouping of results into success,
        /// warning, primary and danger.
        /// </summary>
        public static string MapGridLabel(BaseResult result)
        {
            switch (result)
            {
                case BaseResult.Success:
                    return "label-success";
                case BaseResult.WarningThresholdExceeded:
                    return "label-warning";
                case BaseResult.BackupsLimited:
                    return "label-primary";
                case BaseResult.Failed:
                    return "label-danger";
                case BaseResult.Aborted:
                    return "label-warning";
                case BaseResult.Unknown:
                    return "label-primary";
                default:
                    return "label-primary";
            }
        }

        /// <summary>
        /// The warnings flag overrides the result entirely. Failed with warnings returns
        /// "fa-warning bg-warning", not the danger style.
        /// </summary>
        public static string MapGridIcon(BaseResult result, bool hasWarnings)
        {
            if (hasWarnings)
            {
                return "fa-warning bg-warning";
            }

            return MapGridIcon(result);
        }

        /// <summary>
        /// Same override rule for labels: any warnings give "label-warning" whatever the result.
        /// </summary>
        public static string MapGridLabel(BaseResult result, bool hasWarnings)
        {
            if (hasWarnings)
            {
                return "label-warning";
            }

            return MapGridLabel(result);
        }

        /// <summary>
        /// Builds the result text for a grid label. The "Warnings" shortcut applies only to Backup
        /// and BackupFromCdpToDataStore operations, and only when the result is not Aborted or
        /// WarningThresholdExceeded. Every other case is described by result and operation name.
        /// </summary>
        public static string MapGridLabelText(BaseResult result, bool hasWarnings, JobOperationType jobOperationType)
        {
            if (hasWarnings && result != BaseResult.Aborted && result != BaseResult.WarningThresholdExceeded)
            {
                if (jobOperationType == JobOperationType.Backup || jobOperationType == JobOperationType.BackupFromCdpToDataStore)
                {
                    return "Warnings";
                }
            }

            // The operation name is looked up with an Undefined sub-operation. That means it comes
            // from the plain operation-type resource key, such as the key for Backup.
            var operationName = MapOperationLabel(jobOperationType, JobSubOperationType.Undefined);

            // Most results become "<word> <operation name>". For example, a Failed Restore becomes
            // "Failed" followed by the Restore label. WarningThresholdExceeded uses the postponed
            // resource text instead, and unlisted values return the bare operation name.
            switch (result)
            {
                case BaseResult.Success:
                    return string.Format("{0} {1}", "Successful", operationName);
                case BaseResult.WarningThresholdExceeded:
                    return UiStrings.str_Job_Postponed;
                // BackupsLimited is reported to the user as still in progress.
                case BaseResult.BackupsLimited:
                    return string.Format("{0} {1}", "In Progress", operationName);
                case BaseResult.Failed:
                    return string.Format("{0} {1}", "Failed", operationName);
                case BaseResult.Aborted:
                    return string.Format("{0} {1}", "Aborted", operationName);
                case BaseResult.Unknown:
                    return string.Format("{0} {1}", "Result Unknown", operationName);
                default:
                    return operationName;
            }
        }

        /// <summary>
        /// Convenience overload that unpacks the result and warning flag, so warnings again take
        /// priority over the result.
        /// </summary>
        public static string MapGridIcon(BaseOperationResult baseOperationResult)
        {
            return MapGridIcon(baseOperationResult.JobResult, baseOperationResult.HasWarnings);
        }

        /// <summary>
        /// Returns an icon string for a trigger type, branching on whether the trigger is CDP.
        /// </summary>
        public static string MapTriggerTypeIcon(TriggerType triggerType)
        {
            if (triggerType == TriggerType.Cdp)
            {
                return "";
            }

            return string.Empty;
        }

        /// <summary>
        /// Converts progress into a whole percentage from 0 to 100 for the progress bar. A marquee
        /// (indeterminate) bar is reported as full. Without a positive total the value is 0, which
        /// also avoids dividing by zero.
        /// </summary>
        private static int MapProgressValue(BaseProgressObject progress)
        {
            if (progress.ShowMarquee)
            {
                return 100;
            }

            if (progress.Total > 0)
            {
                // Multiplying by 100d makes the division floating point. Current 37 of Total 150
                // gives 24.67, which rounds to 25. Math.Round's default rounding sends exact
                // halves to the even neighbour, so 12.5 becomes 12.
                return Convert.ToInt32(Math.Round(100d * progress.Current / progress.Total));
            }

            return 0;
        }

        /// <summary>
        /// Builds the one-line history text for an archived job: a day label, a 24-hour time and a
        /// status, joined through the str_DashboardHistoryControl_at format. Extra notes for disk
        /// restores and purged jobs are appended afterwards. The status text depends on the result.
        /// A success reports sizes, savings, duration and a crash-consistency warning. A postponed
        /// job uses the postponed text. Other results use the first top-level error message.
        /// </summary>
        private static string MapDescription(ArchivedJob job)
        {
            var date = job.OperationTime;
            // The time is always a 24-hour "HH:mm" value in the invariant culture, whatever the
            // machine's locale.
            var time = date.ToString("HH:mm", CultureInfo.InvariantCulture);
            var dateString = string.Empty;

            // Only the date parts are compared against the local clock, so any time earlier today
            // counts as Today. Yesterday is the calendar day before.
            if (date.Date == DateTime.Today)
            {
                dateString = UiStrings.str_Today;
            }
            else if (date.Date == DateTime.Today.AddDays(-1))
            {
                dateString = UiStrings.str_Yesterday;
            }
            else
            {
                // Older jobs show a two-digit day, the full month name and a four-digit year,
                // formatted with invariant (English) month names.
                dateString = date.ToString("dd MMMM yyyy", CultureInfo.InvariantCulture);
            }

            // sizeSaved records that the savings sentence, which already includes the duration,
            // was used. Later on it stops the duration from being added a second time.
            var status = string.Empty;
            bool sizeSaved = false;

            // Only successful jobs get a size and duration summary.
            if (job.OperationResult.JobResult == BaseResult.Success)
            {
                // Stays "No Changes" when nothing from the original data was processed.
                var backedUp = "No Changes";

                // Check if there is Original data that was processed
                if (job.OperationResult.OriginalSizeProcessed > 0)
                {
                    backedUp = job.OperationResult.OriginalSizeProcessed.FormatBytesReadable();
                    // The two sizes are compared as readable strings, not as numbers. Sizes that
                    // differ by less than the display precision therefore count as equal, and the
                    // plain original size is kept.
                    var treatedSize = job.OperationResult.TreatedSizeProcessed.FormatBytesReadable();

                    // Check if we are backing up the same amount of bytes. No need to say much unless its bigger then zero bytes and don't want to say 0 MB 
                    if (backedUp != treatedSize)
                    {
                        decimal difference = 0;

                        // The saving is computed only when both sizes are positive, so a treated
                        // size of 0 leaves the difference at 0. For example, original 1000 and
                        // treated 250 gives (750 / 1000) * 100 = 75.
                        if (job.OperationResult.OriginalSizeProcessed > 0 && job.OperationResult.TreatedSizeProcessed > 0)
                            difference = (Convert.ToDecimal(job.OperationResult.OriginalSizeProcessed - job.OperationResult.TreatedSizeProcessed) / Convert.ToDecimal(job.OperationResult.OriginalSizeProcessed)) * 100;

                        // Savings under 1% show nothing. Savings over 99% are capped at "99%", so
                        // 99.6 shows as 99%. Values in between are rounded, so 75 shows as "75%".
                        var percentSaving = difference >= 1 ? (difference > 99 ? 99 : Math.Round(difference)) + "%" : string.Empty;

                        var newWarningText = string.Empty;

                        if (job.OperationResult.JobResult == BaseResult.Success)
                        {
                            // The savings wording is used only when the treated size is actually
                            // smaller than the original. Setting sizeSaved here makes the later
                            // duration block skip its own duration text.
                            if (job.OperationResult.TreatedSizeProcessed < job.OperationResult.OriginalSizeProcessed)
                            {
                                sizeSaved = true;
                                // A saving of at least 1% gets the full sentence with transferred
                                // size and percentage. A smaller one gets only the backed-up size
                                // and duration.
                                if (difference >= 1)
                                {
                                    newWarningText = string.Format("Backed Up {0} in {1} (Data transferred: {2} {3} Total Savings)",
                                    job.OperationResult.OriginalSizeProcessed.FormatBytesReadable(),
                                    TimeSpan.FromSeconds(job.OperationResult.TotalDuration).FormatTimeSpanReadable(),
                                    job.OperationResult.TreatedSizeProcessed.FormatBytesReadable(),
                                    percentSaving);
                                }
                                else
                                {
                                    newWarningText = string.Format("Backed Up {0} in {1}",
                                        job.OperationResult.OriginalSizeProcessed.FormatBytesReadable(),
                                        TimeSpan.FromSeconds(job.OperationResult.TotalDuration).FormatTimeSpanReadable()
                                    );
                                }
                            }
                        }

                        // The size text is replaced by the sentence built above.
                        backedUp = newWarningText;
                    }
                }

                // For a first backup, the size text is wrapped in the first-backup resource
                // format. Otherwise it is used as it stands.
                status = job.OperationResult.FirstBackup ? string.Format(UiStrings.str_DashboardHistoryControl_First_Backup_backed_up, backedUp) : backedUp;

                // Zero processed files overrides everything above with the no-changes text, even
                // when sizes were reported.
                if (job.OperationResult.FilesProcessedCount == 0)
                {
                    status = UiStrings.str_DashboardHistoryControl_No_changes;
                }

                // Removes the "total of bytes for " resource phrase wherever it appears in the
                // status.
                status = status.Replace(UiStrings.str_DashboardHistoryControl_total_of_bytes_for + " ", "");

                // Adds a duration only when the savings sentence did not already include one.
                if (sizeSaved == false)
                {
                    var length = TimeSpan.FromSeconds(job.OperationResult.TotalDuration);
                    string durationText;
                    // Only the largest unit and the one below it are shown. For 3725 seconds, days
                    // is 0 and hours is 1, so the hour/minute format gets 1 and 2. Sixty seconds
                    // gives "1" with the singular minute word, and 59 seconds gives "59" with the
                    // plural seconds word.
                    if (length.Days > 0)
                    {
                        durationText = string.Format(UiStrings.d_h_m, length.Days, length.Hours, length.Minutes);
                    }
                    else if (length.Hours > 0)
                    {
                        durationText = string.Format(UiStrings.str_DashboardHistoryControl_h_Hour_m_Minute, length.Hours, length.Minutes);
                    }
                    else if (length.Minutes > 0)
                    {
                        durationText = string.Format("{0} {1}", length.Minutes, length.Minutes == 1 ? UiStrings.str_minute : UiStrings.str_minutes);
                    }
                    else
                    {
                        durationText = string.Format("{0} {1}", length.Seconds, length.Seconds == 1 ? UiStrings.str_second : UiStrings.str_seconds);
                    }
                    // A successful job whose snapshot result is Failure gets the crash-consistent
                    // warning, placed before the duration in parentheses.
                    if ((job.OperationResult.VssResult == SnapshotResult.Failure) &&
                        (job.OperationResult.JobResult == BaseResult.Success))
                    {
                        status = status + " " + UiStrings.str_WARNING_Backed_up_in_crash_consistent;
                    }
                    status += string.Format(" ({0})", durationText);
                }
            }
            else if (job.OperationResult.JobResult == BaseResult.WarningThresholdExceeded)
            {
                // A postponed job shows only the postponed text, with no sizes or duration.
                status = UiStrings.str_Job_Postponed;
            }
            else
            {
                // Failed, aborted and other results show the text for the first top-level error
                // code, with its parameters and the product name. If there is no such message, the
                // status stays empty.
                if (job.OperationResult.TopLevelErrorMessageBriefs != null && job.OperationResult.TopLevelErrorMessageBriefs.FirstOrDefault() != null)
                {
                    status = CommonMappers.GetErrorNotificationTextByCode(job.OperationResult.TopLevelErrorMessageBriefs.FirstOrDefault().ErrorCode, job.OperationResult.TopLevelErrorMessageBriefs.FirstOrDefault().ErrorParameters, Utilities.ProductName);
                }
            }

            // The date label, time and status are combined through the localized "at" format.
            var description = string.Format(UiStrings.str_DashboardHistoryControl_at, dateString, time, status);

            // Successful disk restores also state how many virtual disks were restored, using the
            // singular form for exactly one.
            if (job.JobType.OperationType == JobOperationType.DiskRestore && job.OperationResult.JobResult == BaseResult.Success && job.OperationResult.FilesProcessedCount > 0)
            {
                if (job.OperationResult.FilesProcessedCount == 1)
                {
                    description = description + string.Format(" - Restored {0} Virtual Disk", job.OperationResult.FilesProcessedCount);
                }
                else
                {
                    description = description + string.Format(" - Restored {0} Virtual Disks", job.OperationResult.FilesProcessedCount);
                }
            }

            if (job.JobType.OperationType == JobOperationType.CopyServerSettingsToLannotoHost)
            {
                // Server-settings copy jobs have ": " characters trimmed from the end of the
                // description.
                description = description.TrimEnd(": ");
            }

            // Jobs marked as deleted get an HTML label span appended, so the consumer must render
            // the description as markup.
            if (job.Deleted)
            {
                description = string.Format("{0} {1}",
                    description,
                    "<span class='pull-right label text-xxs label-outline'>Retention Purged</span>"
                    );
            }

            return description;
        }

        /// <summary>
        /// Builds a sub-operation label from the JobSubOperationType resources, keyed by the enum
        /// member name. The VM name takes priority as a "&lt;vm&gt; - " prefix. The host name is
        /// used as a prefix only for server-settings copy jobs, and in every other case the label
        /// is returned alone.
        /// </summary>
        private static string MapSubOperationLabel(JobOperationType jobOperationType,
            JobSubOperationType jobSubOperationType,
            string virtualMachineName = null,
            string hostName = null)
        {
            if (false == string.IsNullOrEmpty(virtualMachineName))
            {
                return string.Format("{0} - {1}", virtualMachineName, Utilities.GetResource(typeof(JobSubOperationType), Enum.GetName(typeof(JobSubOperationType), jobSubOperationType)));
            }

            if (false == string.IsNullOrEmpty(hostName))
            {
                if (jobOperationType == JobOperationType.CopyServerSettingsToLannotoHost)
                {
                    return string.Format("{0} - {1}", hostName, Utilities.GetResource(typeof(JobSubOperationType), Enum.GetName(typeof(JobSubOperationType), jobSubOperationType)));
                }
            }
            return string.Format("{0}", Utilities.GetResource(typeof(JobSubOperationType), Enum.GetName(typeof(JobSubOperationType), jobSubOperationType)));
        }

        /// <summary>
        /// Builds an operation label from the JobTypeOperations resources. If a sub-operation is
        /// set and the operation is not Backup, the key is the operation name followed directly by
        /// the sub-operation name. Otherwise the key is the operation name alone, so a Backup key
        /// never includes its sub-operation. The prefix rules match MapSubOperationLabel: the VM
        /// name first, then the host name for server-settings copy jobs only.
        /// </summary>
        private static string MapOperationLabel(JobOperationType jobOperationType,
                    JobSubOperationType jobSubOperationType,
                    string virtualMachineName = null,
                    string hostName = null)
        {
            if (false == string.IsNullOrEmpty(virtualMachineName))
            {
                return string.Format(
                    "{0} - {1}",
                    virtualMachineName,
                    jobSubOperationType != JobSubOperationType.Undefined && jobOperationType != JobOperationType.Backup ? Utilities.GetResource(JobTypeOperations.ResourceManager, string.Format("{0}{1}", Enum.GetName(typeof(JobOperationType), jobOperationType), Enum.GetName(typeof(JobSubOperationType), jobSubOperationType))) : Utilities.GetResource(JobTypeOperations.ResourceManager, Enum.GetName(typeof(JobOperationType), jobOperationType)));
            }

            // When a host name is given for any other operation type, it is ignored and the label
            // is returned without a prefix.
            if (false == string.IsNullOrEmpty(hostName))
            {
                if (jobOperationType == JobOperationType.CopyServerSettingsToLannotoHost)
                {
                    return string.Format(
                        "{0} - {1}",
                        hostName,
                        jobSubOperationType != JobSubOperationType.Undefined && jobOperationType != JobOperationType.Backup ? Utilities.GetResource(JobTypeOperations.ResourceManager, string.Format("{0}{1}", Enum.GetName(typeof(JobOperationType), jobOperationType), Enum.GetName(typeof(JobSubOperationType), jobSubOperationType))) : Utilities.GetResource(JobTypeOperations.ResourceManager, Enum.GetName(typeof(JobOperationType), jobOperationType)));
                }
            }

            return string.Format(
                "{0}",
                jobSubOperationType != JobSubOperationType.Undefined && jobOperationType != JobOperationType.Backup ? Utilities.GetResource(JobTypeOperations.ResourceManager, string.Format("{0}{1}", Enum.GetName(typeof(JobOperationType), jobOperationType), Enum.GetName(typeof(JobSubOperationType), jobSubOperationType))) : Utilities.GetResource(JobTypeOperations.ResourceManager, Enum.GetName(typeof(JobOperationType), jobOperationType)));
        }

        /// <summary>
        /// Returns the localized text for the current progress code. It returns an empty string
        /// when there is no container, no progress or no code, so the brief field is never null
        /// from here.
        /// </summary>
        private static string MapActualOperation(ProgressContainer progress)
        {
            // The null checks cover both the container and its progress, unlike the callers that
            // read progress.Job directly.
            if (progress == null || progress.Progress == null || string.IsNullOrEmpty(progress.Progress.CurrentOperationCode))
            {
                return string.Empty;
            }

            return Utilities.GetResource(JobProgressCodes.ResourceManager, progress.Progress.CurrentOperationCode);
        }

        /// <summary>
        /// Same lookup as MapActualOperation, but for the current sub-operation code.
        /// </summary>
        private static string MapActualSubOperation(ProgressContainer progress)
        {
            if (progress == null || progress.Progress == null || string.IsNullOrEmpty(progress.Progress.CurrentSubOperationCode))
            {
                return string.Empty;
            }

            return Utilities.GetResource(JobProgressCodes.ResourceManager, progress.Progress.CurrentSubOperationCode);
        }

        /// <summary>
        /// Builds the action text. A pending job with no progress shows only its operation label.
        /// Otherwise the text is the operation label, then the sub-operation label, then the
        /// current progress step or the Processing text.
        /// </summary>
        private static string MapProgressAction(ProgressContainer progress)
        {
            if (progress.Status == OperationControllerStatus.Pending && null == progress.Progress)
            {
                return MapOperationLabel(progress.Job.JobOperationType, progress.Job.JobSubOperationType);
            }

            // The operation and sub-operation labels are concatenated with no separator between
            // them.
            var operation = MapOperationLabel(progress.Job.JobOperationType, progress.Job.JobSubOperationType);
            operation += MapSubOperationLabel(progress.Job.JobOperationType, progress.Job.JobSubOperationType);

            // Without progress data, the Processing resource text is appended directly. With
            // progress, " - " is put before the resolved code, or before Processing when the code
            // is empty.
            if (null == progress.Progress)
            {
                operation += UiStrings.Processing;
            }
            else
            {
                operation += string.Format(" - {0}", !string.IsNullOrEmpty(progress.Progress.CurrentOperationCode) ? Utilities.GetResource(JobProgressCodes.ResourceManager, progress.Progress.CurrentOperationCode) : UiStrings.Processing);
            }

            return operation;
        }

        /// <summary>
        /// Chooses the secondary status line for a live job. The queued and snapshot-queued states
        /// are checked first. After that, the current operation and sub-operation codes are
        /// combined.
        /// </summary>
        private static string MapProgressSubOperation(ProgressContainer progress)
        {
            // A missing container yields the plain QUEUED resource text.
            if (progress == null)
            {
                return JobProgressCodes.QUEUED;
            }

            // The queued text is "<operation label> - <QUEUED text>". When the operation type is
            // Undefined, the label part is empty and the text starts with " - ".
            var queued = progress.Job.JobOperationType != JobOperationType.Undefined ? MapOperationLabel(progress.Job.JobOperationType, progress.Job.JobSubOperationType) : string.Empty;
            queued = string.Format("{0} - {1}", queued, JobProgressCodes.QUEUED);

            // A pending job whose snapshot is already taken is shown as snapshot-queued, whether
            // or not progress exists.
            if (progress.Status == OperationControllerStatus.Pending && progress.SnapShotTaken)
            {
                return JobProgressCodes.SNAPSHOTQUEUED;
            }

            // A pending job with no progress that reaches this point is reported with the labelled
            // queued text.
            if (progress.Status == OperationControllerStatus.Pending && null == progress.Progress)
            {
                if (!progress.SnapShotTaken)
                {
                    return queued;
                }
                return JobProgressCodes.SNAPSHOTQUEUED;
            }

            // A job that is no longer pending but has no progress data yet is also shown as
            // queued.
            if (null == progress.Progress)
            {
                return queued;
            }

            // Exactly one of the four branches below sets the result, depending on which of the
            // two codes are present.
            var returnString = string.Empty;

            // With neither code present, the Processing text is shown.
            if (string.IsNullOrEmpty(progress.Progress.CurrentOperationCode) && string.IsNullOrEmpty(progress.Progress.CurrentSubOperationCode))
            {
                returnString = UiStrings.Processing;
            }

            if (false == string.IsNullOrEmpty(progress.Progress.CurrentOperationCode)
                && string.IsNullOrEmpty(progress.Progress.CurrentSubOperationCode))
            {
                returnString = Utilities.GetResource(JobProgressCodes.ResourceManager, progress.Progress.CurrentOperationCode);
            }

            if (string.IsNullOrEmpty(progress.Progress.CurrentOperationCode)
                && false == string.IsNullOrEmpty(progress.Progress.CurrentSubOperationCode))
            {
                returnString = Utilities.GetResource(JobProgressCodes.ResourceManager, progress.Progress.CurrentSubOperationCode);
            }

            // With both codes present, the result is "<operation text>: <sub-operation text>",
            // each resolved from JobProgressCodes.
            if (false == string.IsNullOrEmpty(progress.Progress.CurrentOperationCode)
                && false == string.IsNullOrEmpty(progress.Progress.CurrentSubOperationCode))
            {
                returnString = string.Format("{0}: {1}", Utilities.GetResource(JobProgressCodes.ResourceManager, progress.Progress.CurrentOperationCode), Utilities.GetResource(JobProgressCodes.ResourceManager, progress.Progress.CurrentSubOperationCode));
            }

            // If the resolved code text is exactly the plain QUEUED text, it is replaced by the
            // labelled queued text, so the user still sees which operation is waiting.
            if (returnString == JobProgressCodes.QUEUED && false == string.IsNullOrEmpty(queued))
            {
                return queued;
            }

            // Otherwise the resolved code text is returned, or Processing when no code was
            // present.
            return returnString;
        }
    }


}
