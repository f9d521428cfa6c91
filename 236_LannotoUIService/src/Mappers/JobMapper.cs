/*
 * Converts job records into JobBrief objects for the UI, and into the CSS class, icon file and
 * label strings shown beside them. MapArchived handles finished jobs from an ArchivedJob: its
 * colour classes come from the result and warnings, and it builds a dated description. MapProgress
 * handles queued or running jobs from a ProgressContainer and checks the optional Progress object
 * for null before reading from it. Both paths name the operation through MapOperationLabel, which
 * looks up a resource string keyed by enum names. The public grid helpers map a BaseResult,
 * optionally with a warnings flag, to icon, label and text strings, and no state is kept between
 * calls.
 */
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Resources.Strings;
using Lannoto.UI.Service.Helpers;
using Lannoto.UI.Service.Interface.Dto;
using System;
using System.Globalization;
using System.Linq;

namespace Lannoto.UI.Service.Mappers
{
    /// <summary>
    /// Static mapping helpers with no fields; each result depends only on the arguments, the
    /// resource classes and, for descriptions, the local date at the time of the call.
    /// </summary>
    public static class JobMapper
    {
        /// <summary>
        /// Builds the brief for a finished job. Status is fixed to completed and pause and abort
        /// are disabled, while the colour classes, grid icon, operation label and description are
        /// derived from the archived result. The host label falls back to the host name when the
        /// label is null or empty.
        /// </summary>
        public static JobBrief MapArchived(ArchivedJob archivedJob, ILogProvider logProvider)
        {
            // SubOperation stays empty for archived jobs; the VM name, when present, is folded
            // into Operation by MapOperationLabel instead.
            var jobBrief = new JobBrief
            {
                Id = archivedJob.JobId,
                ClusterId = archivedJob.ClusterId,
                HostId = archivedJob.SourceHostId,
                HostLabel = string.IsNullOrEmpty(archivedJob.SourceHostLabel) ? archivedJob.SourceHostName : archivedJob.SourceHostLabel,
                VirtualMachineSystemId = archivedJob.SourceVirtualMachineSystemId,
                TextClass = MapTextClass(archivedJob),
                IconClass = MapIconClass(archivedJob),
                Status = "completed",
                //HACK: Converting to int as WinJS does not support enum deserialization to complex object
                Result = (int) archivedJob.OperationResult.JobResult,
                ResultHasWarnings = archivedJob.OperationResult.HasWarnings,
                Icon = MapGridIcon(archivedJob.OperationResult),
                IsPaused = false,
                AllowPause = false,
                AllowAbort = false,
                Operation = MapOperationLabel(archivedJob.JobType.OperationType, archivedJob.JobType.SubOperationType, archivedJob.SourceVmName),
                SubOperation = string.Empty,
                Description = MapDescription(archivedJob, logProvider),
                Type = (int)archivedJob.JobType.OperationType,
                SubType = (int)archivedJob.JobType.SubOperationType
            };

            return jobBrief;
        }

        /// <summary>
        /// Builds the brief for a queued, running or paused job. Progress may be null, so each
        /// field read from it falls back to 0 or false, while ShowProgress is set to true
        /// regardless. IsPaused is true only for Paused, not for Pausing.
        /// </summary>
        public static JobBrief MapProgress(ProgressContainer progress)
        {
            // TextClass and IconClass stay empty here because those classes are only computed for
            // archived jobs. Action, SubOperation, ActualOperation and ActualSubOperation describe
            // the current step at different levels of detail, each built by a helper below.
            var jobBrief = new JobBrief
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
                Operation = MapOperationLabel(progress.Job.JobOperationType, progress.Job.JobSubOperationType, progress.Job.VmName),
                SubOperation = MapProgressSubOperation(progress),
                ProgressValueNow = progress.Progress != null ? MapProgressValue(progress.Progress) : 0,
                ShowMarquee = progress.Progress != null && progress.Progress.ShowMarquee,
                FileCurrent = progress.Progress != null ? progress.Progress.FileCurrent : 0,
                FileTotal = progress.Progress != null ? progress.Progress.FileTotal : 0,
                ShowProgress = true,
                Icon = MapIcon(progress),
                GroupProgress = progress.Progress != null && progress.Progress.GroupProgress,
                AllowPause = progress.Progress != null && progress.Progress.AllowPause,
                AllowAbort = progress.Progress != null && progress.Progress.AllowAbort,
                IsHidden = progress.HideFromUi,
                CurrentStep = progress.Progress != null ? progress.Progress.CurrentStep : 0,
                TotalSteps = progress.Progress != null ? progress.Progress.TotalSteps : 0,
                ActualOperation = MapActualOperation(progress),
                ActualSubOperation = MapActualSubOperation(progress),
                //HACK: Converting to int as WinJS does not support enum deserialization to complex object
                Type = (int)progress.Job.JobOperationType,
                SubType = (int)progress.Job.JobSubOperationType,
            };

            return jobBrief;
        }

        /// <summary>
        /// Chooses an image file name in priority order. A shadow-copy step comes first, then
        /// queued state, then the job type. A job in Pausing status skips the type lookup and gets
        /// the waiting icon, as does any operation type or sub-operation combination not listed
        /// below.
        /// </summary>
        private static string MapIcon(ProgressContainer progress)
        {
            if (progress.Progress != null)
            {
                // The codes are compared upper-cased, so a lower-case code also matches. The
                // operation code is checked before the sub-operation code, though both give the
                // same icon.
                if (!string.IsNullOrEmpty(progress.Progress.CurrentOperationCode) && progress.Progress.CurrentOperationCode.ToUpper() == "SHADOW_COPY")
                {
                    return "shadow-copy.png";
                }
                if (!string.IsNullOrEmpty(progress.Progress.CurrentSubOperationCode) && progress.Progress.CurrentSubOperationCode.ToUpper() == "SHADOW_COPY")
                {
                    return "shadow-copy.png";
                }
            }

            // Queued status is tested after the shadow-copy check, so a queued job already
            // reporting a shadow-copy code still shows the shadow-copy icon; a hidden queued job
            // gets the skip icon instead of the waiting one.
            if (progress.Status == OperationControllerStatus.Queued && !progress.HideFromUi)
            {
                return "waiting-popup-black-24-static.png";
            }
            if (progress.Status == OperationControllerStatus.Queued && progress.HideFromUi)
            {
                return "job-skip.png";
            }
            if (progress.Status != OperationControllerStatus.Pausing)
            {
                // Without a sub-operation the icon follows the operation type: BackupSync,
                // ReplicaSync and ReplicaCopy share the redo arrow, both restore types share the
                // undo arrow, and CleanupJunk and None share the waiting icon.
                if (progress.Job.JobSubOperationType == JobSubOperationType.None)
                {
                    switch (progress.Job.JobOperationType)
                    {
                        case JobOperationType.BackupSync:
                            return "command-redo-black-24.png";
                        case JobOperationType.ReplicaSync:
                            return "command-redo-black-24.png";
                        case JobOperationType.Restore:
                            return "command-undo-black-24.png";
                        case JobOperationType.DatacenterRestore:
                            return "command-undo-black-24.png";
                        case JobOperationType.BackupVerification:
                            return "verification.png";
                        case JobOperationType.Copy:
                            return "data-export-black-24.png";
                        case JobOperationType.Purge:
                            return "date-black-24.png";
                        case JobOperationType.CleanupJunk:
                            return "waiting-popup-black-24-static.png";
                        case JobOperationType.ReplicaCopy:
                            return "command-redo-black-24.png";
                        case JobOperationType.None:
                            return "waiting-popup-black-24-static.png";
                    }
                }
                else
                {
                    // With a sub-operation, only the two restore types get a distinct icon. For
                    // example, Restore with any sub-operation other than None gives
                    // sandbox-restore.png.
                    if (progress.Job.JobOperationType == JobOperationType.Restore)
                    {
                        return "sandbox-restore.png";
                    }
                    if (progress.Job.JobOperationType == JobOperationType.DatacenterRestore)
                    {
                        return "sandbox-offsite-restore.png";
                    }
                }
            }

            // Fallback for Pausing, for operation types missing from the switch and for
            // sub-operations on jobs other than the two restore types.
            return "waiting-popup-black-24-static.png";
        }

        /// <summary>
        /// Reduces the controller status to two UI states: Started and Paused count as active,
        /// while Queued, Pausing and any other value count as pending.
        /// </summary>
        private static string MapStatus(OperationControllerStatus status)
        {
            switch (status)
            {
                case OperationControllerStatus.Queued:
                    return "pending";
                case OperationControllerStatus.Started:
                    return "active";
                case OperationControllerStatus.Paused:
                    return "active";
                default:
                    return "pending";
            }
        }

        /// <summary>
        /// Picks the text colour class for a finished job. The checks run in order and the first
        /// match wins, so a Successful job without warnings is green before any message severity is
        /// examined. Failed with warnings and Aborted without warnings match none of the first four
        /// rules and reach the gray default.
        /// </summary>
        private static string MapTextClass(ArchivedJob job)
        {
            //Success
            if (job.OperationResult.JobResult == BaseResult.Successful && !job.OperationResult.HasWarnings)
            {
                return "text-success";
            }

            //Failed, shows in red: FAILED
            if (job.OperationResult.JobResult == BaseResult.Failed && (!job.OperationResult.HasWarnings))
            {
                return "text-danger";
            }

            // Job skipped, shows in yellow: SKIPPED
            if (job.OperationResult.JobResult == BaseResult.Skipped)
            {
                // Skipped matches whether or not warnings are set, unlike the Failed and Aborted
                // rules on either side of it.
                return "text-warning";
            }

            //Aborted, shows in yellow: ABORTED
            if (job.OperationResult.JobResult == BaseResult.Aborted && job.OperationResult.HasWarnings)
            {
                return "text-warning";
            }

            //Top messages are showed if job did have warnings
            if (job.OperationResult.JobResult == BaseResult.Successful && job.OperationResult.HasWarnings)
            {
                // For a successful job with warnings, the most severe top-level message decides.
                // Any Critical message gives danger even if Warning messages are also present.
                // With no Critical, Warning or Information message, the gray default is returned.
                if (job.OperationResult.TopLevelErrorMessageBriefs.Any(x => x.Severity == ErrorMessageSeverity.Critical))
                {
                    return "text-danger";
                }
                if (job.OperationResult.TopLevelErrorMessageBriefs.Any(x => x.Severity == ErrorMessageSeverity.Warning))
                {
                    return "text-warning";
                }
                if (job.OperationResult.TopLevelErrorMessageBriefs.Any(x => x.Severity == ErrorMessageSeverity.Information))
                {
                    //Message text is shown in blue with an exclamation mark icon.
                    return "text-primary";
                }
            }

            return "text-dark-gray";
        }

        /// <summary>
        /// Mirrors MapTextClass rule for rule, but returns an icon class plus a background class
        /// instead of a text class, so a change to one set of conditions needs a matching change in
        /// the other. Its fallback is the primary background rather than gray.
        /// </summary>
        private static string MapIconClass(ArchivedJob job)
        {
            //Success
            if (job.OperationResult.JobResult == BaseResult.Successful && !job.OperationResult.HasWarnings)
            {
                return "fa-check bg-success";
            }

            //Failed, shows in red: FAILED
            if (job.OperationResult.JobResult == BaseResult.Failed && (!job.OperationResult.HasWarnings))
            {
                return "fa-warning bg-danger";
            }

            // Job skipped, shows in yellow: SKIPPED
            if (job.OperationResult.JobResult == BaseResult.Skipped)
            {
                return "fa-warning bg-warning";
            }

            //Aborted, shows in yellow: ABORTED
            if (job.OperationResult.JobResult == BaseResult.Aborted && job.OperationResult.HasWarnings)
            {
                return "fa-warning bg-warning";
            }

            //Top messages are showed if job did have warnings
            if (job.OperationResult.JobResult == BaseResult.Successful && job.OperationResult.HasWarnings)
            {
                if (job.OperationResult.TopLevelErrorMessageBriefs.Any(x => x.Severity == ErrorMessageSeverity.Critical))
                {
                    return "fa-warning bg-danger";
                }
                if (job.OperationResult.TopLevelErrorMessageBriefs.Any(x => x.Severity == ErrorMessageSeverity.Warning))
                {
                    return "fa-warning bg-warning";
                }
                if (job.OperationResult.TopLevelErrorMessageBriefs.Any(x => x.Severity == ErrorMessageSeverity.Information))
                {
                    //Message text is shown in blue with an exclamation mark icon.
                    return "fa-warning bg-primary";
                }
            }

            return "fa-warning bg-primary";
        }

        /// <summary>
        /// Maps a result on its own to an icon class. Successful gets the check mark and Failed the
        /// danger background. Skipped and Aborted get the warning background, and Postponed,
        /// Unknown and any other value get the primary background.
        /// </summary>
        public static string MapGridIcon(BaseResult result)
        {
            switch (result)
            {
                case BaseResult.Successful:
                    return "fa-check bg-success";
                case BaseResult.Skipped:
                    return "fa-warning bg-warning";
                case BaseResult.Postponed:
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
        /// Uses the same grouping as the icon mapping above, expressed as label classes, so the
        /// icon and label keep matching colours for each result.
        /// </summary>
        public static string MapGridLabel(BaseResult result)
        {
            switch (result)
            {
                case BaseResult.Successful:
                    return "label-success";
                case BaseResult.Skipped:
                    return "label-warning";
                case BaseResult.Postponed:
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
        /// A true warnings flag overrides the result entirely, so even a Failed result with
        /// warnings gets the warning icon rather than the danger one.
        /// </summary>
        public static string MapGridIcon(BaseResult result, bool hasWarnings)
        {
            if (hasWarnings) return "fa-warning bg-warning";
            return MapGridIcon(result);
        }

        /// <summary>
        /// Uses the same override as the icon overload: warnings force label-warning whatever the
        /// result.
        /// </summary>
        public static string MapGridLabel(BaseResult result, bool hasWarnings)
        {
            if (hasWarnings) return "label-warning";
            return MapGridLabel(result);
        }

        /// <summary>
        /// Builds the grid label text. Warnings replace the text only for BackupSync and
        /// ReplicaSync, and not when the result is Aborted or Skipped. In every other case the
        /// result word is put in front of the operation label; for example, a Failed BackupSync
        /// gives "Failed " followed by the resource text for BackupSync.
        /// </summary>
        public static string MapGridLabelText(BaseResult result, bool hasWarnings, JobOperationType jobOperationType)
        {
            //Additional handling for backups with warnings
            if (hasWarnings && result != BaseResult.Aborted && result != BaseResult.Skipped)
            {
                switch (jobOperationType)
                {
                    case JobOperationType.BackupSync:
                        return "Backed up with warnings";
                    case JobOperationType.ReplicaSync:
                        return "Copied with warnings";
                }
            }

            // The label is looked up without a sub-operation or VM name, so it is the plain
            // operation name.
            var strOperation = MapOperationLabel(jobOperationType, JobSubOperationType.None);

            switch (result)
            {
                case BaseResult.Successful:
                    return string.Format("{0} {1}", "Successful", strOperation);
                case BaseResult.Skipped:
                    // Skipped shows the postponed message instead of a prefixed label, and
                    // Postponed is worded as in progress.
                    return UiStrings.str_Job_Postponed;
                case BaseResult.Postponed:
                    return string.Format("{0} {1}", "In Progress", strOperation);
                case BaseResult.Failed:
                    return string.Format("{0} {1}", "Failed", strOperation);
                case BaseResult.Aborted:
                    return string.Format("{0} {1}", "Aborted", strOperation);
                case BaseResult.Unknown:
                    return string.Format("{0} {1}", "Result Unknown", strOperation);
                default:
                    return strOperation;
            }
        }

        /// <summary>
        /// Called by MapArchived; it applies the warnings override before falling back to the plain
        /// result mapping.
        /// </summary>
        public static string MapGridIcon(BaseOperationResult baseOperationResult)
        {
            return MapGridIcon(baseOperationResult.JobResult, baseOperationResult.HasWarnings);
        }

        /// <summary>
        /// Returns an empty string for every trigger type, Scheduler included.
        /// </summary>
        public static string MapTriggerTypeIcon(TriggerType triggerType)
        {
            switch (triggerType)
            {
                case TriggerType.Scheduler:
                    return String.Empty;
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Turns progress into a whole percentage. Marquee mode reports 100. Otherwise
        /// Current/Total is scaled to 100 and rounded with the default to-even rule of Math.Round:
        /// 37 of 200 gives 18.5, which rounds to 18, while 3 of 8 gives 37.5, which rounds to 38. A
        /// Total of zero or less returns 0 and skips the division.
        /// </summary>
        private static int MapProgressValue(BaseProgressObject progress)
        {
            if (progress.ShowMarquee)
            {
                return 100;
            }

            if (progress.Total > 0)
            {
                var value = (100d * progress.Current) / progress.Total;
                return Convert.ToInt32(Math.Round(value));
            }

            return 0;
        }

        /// <summary>
        /// Builds the description line from a day label, a 24-hour time and a detail text chosen by
        /// result, combined through the localized "at" format string. A purged badge is appended
        /// for deleted jobs.
        /// </summary>
        private static string MapDescription(ArchivedJob job, ILogProvider logProvider)
        {
            var time = job.OperationTime;

            string date;
            string timeStr = time.ToString("HH:mm", CultureInfo.InvariantCulture);

            // Day labels compare against the local date at the time of the call. Today and
            // yesterday get localized words; any other day is written as a two-digit day, full
            // month name and year in the invariant culture.
            if (time.Date == DateTime.Today)
            {
                date = UiStrings.str_Today;
            }
            else if (time.Date == DateTime.Today.AddDays(-1))
            {
                date = UiStrings.str_Yesterday;
            }
            else
            {
                date = time.ToString("dd MMMM yyyy", CultureInfo.InvariantCulture);
            }

            var detailText = string.Empty;

            // Successful jobs describe the data written and the elapsed time, and Skipped jobs
            // show the postponed message. Any other result shows the text for the first top-level
            // error, or stays empty when there is none.
            if (job.OperationResult.JobResult == BaseResult.Successful)
            {
                string bytes = "No Changes";

                // Sizes are compared after formatting, so the compressed note appears only when
                // the two readable strings differ. An original size of zero or less keeps the No
                // Changes text.
                if (job.OperationResult.OriginalSizeProcessed > 0)
                {
                    bytes = Utilities.FormatBytesReadable(job.OperationResult.OriginalSizeProcessed);

                    string bytesTreated = Utilities.FormatBytesReadable(job.OperationResult.TreatedSizeProcessed);

                    if (bytes != bytesTreated)
                    {
                        bytes = String.Format("{0} (Compressed from {1})", bytesTreated, bytes);
                    }
                }

                // The first-backup wrapper is applied before the file-count check, so a run that
                // processed no files replaces it with the no-changes text whatever the size.
                detailText = job.OperationResult.FirstBackup ? 
                    string.Format(UiStrings.str_DashboardHistoryControl_First_Backup_backed_up, bytes) : bytes;
                if (job.OperationResult.FilesProcessedCount == 0)
                {
                    detailText = UiStrings.str_DashboardHistoryControl_No_changes;
                }

                // Strips the localized total-of-bytes phrase and its trailing space from whichever
                // text was chosen above.
                detailText = detailText.Replace(UiStrings.str_DashboardHistoryControl_total_of_bytes_for + " ", "");

                // TotalDuration is in seconds, and only the largest non-zero unit decides the
                // format. 90000 gives 1 day 1 hour 0 minutes, 3725 gives 1 hour 2 minutes, 125
                // gives 2 minutes with the seconds dropped, and 1 gives the singular second.
                TimeSpan duration = TimeSpan.FromSeconds(job.OperationResult.TotalDuration);

                string durationstr;

                if (duration.Days > 0)
                {
                    durationstr = String.Format(UiStrings.d_h_m, duration.Days, duration.Hours, duration.Minutes);
                }
                else if (duration.Hours > 0)
                {
                    durationstr = String.Format(UiStrings.str_DashboardHistoryControl_h_Hour_m_Minute, duration.Hours, duration.Minutes);
                }
                else if (duration.Minutes > 0)
                {
                    durationstr = String.Format("{0} {1}", duration.Minutes,
                        duration.Minutes == 1 ? UiStrings.str_minute : UiStrings.str_minutes);
                }
                else
                {
                    durationstr = String.Format("{0} {1}", duration.Seconds,
                        duration.Seconds == 1 ? UiStrings.str_second : UiStrings.str_seconds);
                }

                // The crash-consistency warning is added before the duration, so in the success
                // branch the duration in parentheses comes last.
                if (job.OperationResult.VssResult == SnapshotResult.Failed)
                {
                    detailText = detailText + " " + UiStrings.str_WARNING_Backed_up_in_crash_consistent;
                }

                detailText += String.Format(" ({0})", durationstr);
            }
            else if (job.OperationResult.JobResult == BaseResult.Skipped)
            {
                //Add job postponed message
                detailText = UiStrings.str_Job_Postponed;
            }
            else if (job.OperationResult.TopLevelErrorMessageBriefs != null)
            {
                // Only the first brief is used; its error code and parameters are turned into
                // display text by the error notification mapper.
                var topErrorMessageBriefs = job.OperationResult.TopLevelErrorMessageBriefs.FirstOrDefault();
                if (topErrorMessageBriefs != null)
                {
                    detailText = ErrorNotificationMapper.GetErrorNotificationTextByCode(topErrorMessageBriefs.ErrorCode,
                        topErrorMessageBriefs.ErrorParameters, logProvider);
                }
            }

            // The localized format receives the day label, the time and the detail text as
            // arguments 0, 1 and 2.
            string detailTextString = string.Format(UiStrings.str_DashboardHistoryControl_at, date, timeStr, detailText);

            // Deleted jobs get an inline HTML badge, so the returned string carries markup
            // whenever Deleted is set.
            if (job.Deleted)
            {
                //This adds classes into span "pull-right label text-xxs label-outline" specifically
                detailTextString = string.Format("{0} {1}", detailTextString, @"<span class='pull-right label text-xxs label-outline'>Retention Purged</span>");
            }

            return detailTextString;
        }

        /// <summary>
        /// Looks up the operation's display name in the JobTypeOperations resources. The key is the
        /// operation's enum name, with the sub-operation's enum name appended when it is not None;
        /// for BackupSync with None, the key is BackupSync. A non-empty VM name is put in front
        /// with a dash separator, giving "name - label"; otherwise the label is returned alone.
        /// </summary>
        private static string MapOperationLabel(JobOperationType jobOperationType, JobSubOperationType jobSubOperationType, string virtualMachineName = null)
        {
            var result = string.Format("{0}",
                                jobSubOperationType != JobSubOperationType.None
                                    ? Utilities.GetResource(typeof(JobTypeOperations), String.Format("{0}{1}",
                                        Enum.GetName(typeof(JobOperationType), jobOperationType),
                                        Enum.GetName(typeof(JobSubOperationType), jobSubOperationType)))
                                    : Utilities.GetResource(typeof(JobTypeOperations),
                                        Enum.GetName(typeof(JobOperationType),
                                            jobOperationType)));

            if (!string.IsNullOrEmpty(virtualMachineName))
            {
                return string.Format("{0} - {1}", virtualMachineName, result);
            }

            return string.Format("{0}",
                                jobSubOperationType != JobSubOperationType.None
                                    ? Utilities.GetResource(typeof(JobTypeOperations), String.Format("{0}{1}",
                                        Enum.GetName(typeof(JobOperationType), jobOperationType),
                                        Enum.GetName(typeof(JobSubOperationType), jobSubOperationType)))
                                    : Utilities.GetResource(typeof(JobTypeOperations),
                                        Enum.GetName(typeof(JobOperationType),
                                            jobOperationType)));
        }

        /// <summary>
        /// Resolves the current operation code through the JobProgressCodes resources. It returns
        /// an empty string when the container, its progress or the code is null or empty.
        /// </summary>
        private static string MapActualOperation(ProgressContainer progress)
        {
            if (progress == null || progress.Progress == null || string.IsNullOrEmpty(progress.Progress.CurrentOperationCode))
            {
                return string.Empty;
            }

            return Utilities.GetResource(typeof(JobProgressCodes), progress.Progress.CurrentOperationCode);
        }

        /// <summary>
        /// Same lookup as MapActualOperation, applied to the current sub-operation code.
        /// </summary>
        private static string MapActualSubOperation(ProgressContainer progress)
        {
            if (progress == null || progress.Progress == null || string.IsNullOrEmpty(progress.Progress.CurrentSubOperationCode))
            {
                return string.Empty;
            }

            return Utilities.GetResource(typeof(JobProgressCodes), progress.Progress.CurrentSubOperationCode);
        }
        /// <summary>
        /// Builds the action line from the operation label. A queued job with no progress yet shows
        /// only the label. A job outside the queue with no progress gets the Processing text
        /// appended with no separator. Otherwise " - " follows the label, then the resolved current
        /// operation code, or Processing when there is no code.
        /// </summary>
        private static string MapProgressAction(ProgressContainer progress)
        {
            if (progress.Status == OperationControllerStatus.Queued && progress.Progress == null)
            {
                return MapOperationLabel(progress.Job.JobOperationType, progress.Job.JobSubOperationType);
            }

            var result = MapOperationLabel(progress.Job.JobOperationType, progress.Job.JobSubOperationType);

            if (progress.Progress == null)
            {
                result += UiStrings.Processing;
            }
            else
            {
                result += string.Format(" - {0}",
                    (!string.IsNullOrEmpty(progress.Progress.CurrentOperationCode) ?
                    Utilities.GetResource(typeof(JobProgressCodes), progress.Progress.CurrentOperationCode) : UiStrings.Processing));
            }

            return result;
        }

        /// <summary>
        /// Builds the secondary status line, and a null container yields the QUEUED text. The
        /// default result pairs the operation label with the QUEUED text; when the operation type
        /// is None the label is empty, so the line reads " - " followed by the queued text.
        /// </summary>
        private static string MapProgressSubOperation(ProgressContainer progress)
        {
            if (progress == null)
            {
                return JobProgressCodes.QUEUED;
            }
                
            var result = string.Format("{0} - {1}",
                                progress.Job.JobOperationType != JobOperationType.None
                                    ? MapOperationLabel(progress.Job.JobOperationType,
                                        progress.Job.JobSubOperationType)
                                    : string.Empty,
                                JobProgressCodes.QUEUED);

            // A queued job whose snapshot is already taken reports the snapshot-queued text, and
            // this is checked before the progress object is considered.
            if (progress.Status == OperationControllerStatus.Queued && progress.SnapShotTaken)
            {
                return JobProgressCodes.SNAPSHOTQUEUED;
            }
            if (progress.Status == OperationControllerStatus.Queued && progress.Progress == null)
            {
                if (progress.SnapShotTaken)
                {
                    return JobProgressCodes.SNAPSHOTQUEUED;
                }

                return result;
            }
            // Without progress data, a job in any status falls back to the queued-style result
            // built above.
            if (progress.Progress == null)
            {
                return result;
            }

            var currentOperation = string.Empty;

            // The four blocks cover each combination of empty and non-empty codes, so exactly one
            // of them assigns currentOperation. When both codes are present, the texts are joined
            // as "operation: sub-operation".
            if (string.IsNullOrEmpty(progress.Progress.CurrentOperationCode)
                && string.IsNullOrEmpty(progress.Progress.CurrentSubOperationCode))
            {
                currentOperation = UiStrings.Processing;
            }
            if (!string.IsNullOrEmpty(progress.Progress.CurrentOperationCode) &&
                string.IsNullOrEmpty(progress.Progress.CurrentSubOperationCode))
            {
                currentOperation = Utilities.GetResource(typeof(JobProgressCodes),
                    progress.Progress.CurrentOperationCode);
            }
            if (string.IsNullOrEmpty(progress.Progress.CurrentOperationCode) &&
                !string.IsNullOrEmpty(progress.Progress.CurrentSubOperationCode))
            {
                currentOperation = Utilities.GetResource(typeof(JobProgressCodes),
                    progress.Progress.CurrentSubOperationCode);
            }
            if (!string.IsNullOrEmpty(progress.Progress.CurrentOperationCode) &&
                !string.IsNullOrEmpty(progress.Progress.CurrentSubOperationCode))
            {
                currentOperation = string.Format("{0}: {1}",
                    Utilities.GetResource(typeof(JobProgressCodes), progress.Progress.CurrentOperationCode),
                    Utilities.GetResource(typeof(JobProgressCodes),
                        progress.Progress.CurrentSubOperationCode));
            }

            // If the resolved text equals the QUEUED text, the fuller result that names the
            // operation is returned instead.
            if (currentOperation == JobProgressCodes.QUEUED && !string.IsNullOrEmpty(result))
            {
                return result;
            }

            return currentOperation;
        }
    }
}
