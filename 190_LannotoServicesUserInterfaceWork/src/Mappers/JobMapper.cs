/*
 * Turns backend job records into the UI's data objects: finished (archived) jobs and live progress
 * containers become JobBrief, and virtual machine backup summaries become CdpJobBrief. Archived
 * jobs get their CSS classes from the result and from the severities of their top-level error
 * briefs. Their description text is built from a day prefix, a time, the size and savings, and the
 * duration. Live jobs get a status, a percentage, an icon font and localized action and
 * sub-operation labels; these labels come from operation codes that are looked up through
 * Utilities.GetResource. MapOperationLabel and MapSubOperationLabel serve both paths, and the
 * members hold no state between calls.
 */
namespace Lannoto.Services.UserInterface.Worker.Mappers
{
  using System;
  using System.Globalization;
  using System.Linq;
  using Lannoto.Contracts.Data.Controllers;
  using Lannoto.Contracts.Data.Jobs;
  using Lannoto.Contracts.Data.Messages;
  using Lannoto.Contracts.Interfaces.Logging;
  using Lannoto.Contracts.Mappers.Errors;
  using Lannoto.Resources.Strings;
  using Lannoto.Services.UserInterface.Interface.Dto;
  using Lannoto.Services.UserInterface.Worker.Helpers;
  using Lannoto.Vmb.SharedContracts.Data.Controllers;
  using Lannoto.Vmb.SharedContracts.Data.Jobs;
  using BaseOperationResult = Lannoto.Vmb.SharedContracts.Data.Controllers.BaseOperationResult;
  using BaseProgressObject = Lannoto.Vmb.SharedContracts.Data.Controllers.BaseProgressObject;
  using BaseResult = Lannoto.Vmb.SharedContracts.Data.Controllers.BaseResult;
  using JobOperationType = Lannoto.Vmb.SharedContracts.Data.Jobs.JobOperationType;
  using JobSubOperationType = Lannoto.Vmb.SharedContracts.Data.Jobs.JobSubOperationType;
  using OperationControllerStatus = Lannoto.Vmb.SharedContracts.Data.Controllers.OperationControllerStatus;
  using TriggerType = Lannoto.Vmb.SharedContracts.Data.Jobs.TriggerType;
  using ErrorMessageSeverity = Lannoto.Services.UserInterface.Worker.Helpers.ErrorMessageSeverity;
  using SnapshotResult = Lannoto.Vmb.SharedContracts.Data.Controllers.SnapshotResult;

  /// <summary>
  /// Static mapping helpers. Every string they return is either a CSS class name, a resource text
  /// or display text assembled from these, so a changed literal changes what the dashboard shows.
  /// </summary>
  public static class JobMapper
  {
    /// <summary>
    /// Extension method that copies the summary's identifiers and sizes one to one. Both times go
    /// through Utilities.FormatDateTime. LastAttemptedBackupDuration is read as seconds and turned
    /// into readable text, while LastBackupDuration is copied unchanged. The result class and
    /// result text are both derived from LastBackupResult together with LastBackupHasWarnings.
    /// </summary>
    public static CdpJobBrief ToCdpJobBrief(this Lannoto.Contracts.Data.HostManagement.VirtualMachineSummaryBackup virtualMachineSummary)
    {
      // LastAttemptedBackupTransferSize has three cases. A processed size of 0 gives "No Changes".
      // A processed size below the original size gives, for example with 400 MB processed and 1 GB
      // original, the readable 400 MB followed by "(Compressed from" and the readable 1 GB. In
      // every other case the processed size is shown alone.
      return new CdpJobBrief
      {
        HostId = virtualMachineSummary.HostId,
        ClusterId = virtualMachineSummary.ClusterId,
        VirtualMachineId = virtualMachineSummary.VirtualMachineId,
        VirtualMachineSystemId = virtualMachineSummary.VirtualMachineSystemId,

        LastBackupJobId = virtualMachineSummary.LastBackupJobId,
        LastBackupResult = (int)virtualMachineSummary.LastBackupResult,
        LastBackupTime = Utilities.FormatDateTime(virtualMachineSummary.LastBackupTime),
        TotalBackupSize = virtualMachineSummary.TotalBackupSize,
        LastBackupOriginalTransferSize = virtualMachineSummary.LastBackupOriginalTransferSize,
        LastBackupProcessedTransferSize = virtualMachineSummary.LastBackupProcessedTransferSize,
        LastBackupDuration = virtualMachineSummary.LastBackupDuration,
        LastBackupTotalVmSourceSize = virtualMachineSummary.LastBackupTotalVmSourceSize,
        LastBackupTotalLatestSize = virtualMachineSummary.LastBackupTotalLatestSize,
        LastAttemptedBackupTime = Utilities.FormatDateTime(virtualMachineSummary.LastAttemptedBackupTime),
        LastAttemptedBackupOriginalTransferSize = virtualMachineSummary.LastAttemptedBackupOriginalTransferSize,
        LastAttemptedBackupProcessedTransferSize = virtualMachineSummary.LastAttemptedBackupProcessedTransferSize,
        LastAttemptedBackupDuration = Utilities.FormatTimeSpanReadable(TimeSpan.FromSeconds(virtualMachineSummary.LastAttemptedBackupDuration)),
        LastAttemptedBackupTotalVmSourceSize = virtualMachineSummary.LastAttemptedBackupTotalVmSourceSize,
        LastAttemptedBackupTotalLatestSize = virtualMachineSummary.LastAttemptedBackupTotalLatestSize,

        // Attempted data
        LastBackupHasWarnings = virtualMachineSummary.LastBackupHasWarnings,
        LastAttemptedBackupResultClass = MapGridLabel(virtualMachineSummary.LastBackupResult, virtualMachineSummary.LastBackupHasWarnings),
        LastAttemptedBackupResultText = MapGridLabelText(virtualMachineSummary.LastBackupResult, virtualMachineSummary.LastBackupHasWarnings, JobOperationType.BACKUP),
        LastAttemptedBackupTransferSize = virtualMachineSummary.LastAttemptedBackupProcessedTransferSize == 0 ? "No Changes" : virtualMachineSummary.LastAttemptedBackupProcessedTransferSize < virtualMachineSummary.LastAttemptedBackupOriginalTransferSize ? Utilities.FormatBytesReadable(virtualMachineSummary.LastAttemptedBackupProcessedTransferSize) + " (Compressed from " + Utilities.FormatBytesReadable(virtualMachineSummary.LastAttemptedBackupOriginalTransferSize) + ")" : Utilities.FormatBytesReadable(virtualMachineSummary.LastAttemptedBackupProcessedTransferSize)
      };
    }

    /// <summary>
    /// Maps a finished job. Status is always "completed" and pause and abort are always disabled.
    /// HostLabel falls back to SourceHostName when the label is null or empty.
    /// ReplicationInProgress is true only for a BACKUP operation with the REPLICA sub-operation.
    /// </summary>
    public static JobBrief MapArchived(ArchivedJob archivedJob, ILogProvider logProvider)
    {
      // IconClass and Icon can differ for the same job. Take a SUCCESSFUL job with warnings whose
      // briefs include an ERROR severity: MapIconClass gives "fa-warning bg-danger", while
      // MapGridIcon gives "fa-warning bg-warning" because any warning flag overrides the result
      // there.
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
        Description = MapDescription(archivedJob, logProvider),
        Type = (int)archivedJob.JobType.OperationType,
        SubType = (int)archivedJob.JobType.SubOperationType,
        ReplicationInProgress = archivedJob.JobType.OperationType == JobOperationType.BACKUP && archivedJob.JobType.SubOperationType == JobSubOperationType.REPLICA
      };
    }

    /// <summary>
    /// Same as MapArchived, with two differences. Operation is labelled by the sub-operation
    /// resource through MapSubOperationLabel, and ReplicationInProgress is not set here.
    /// </summary>
    public static JobBrief MapArchivedSubJob(ArchivedJob archivedJob, ILogProvider logProvider)
    {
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
        Operation = MapSubOperationLabel(archivedJob.JobType.OperationType, archivedJob.JobType.SubOperationType, archivedJob.SourceVmName, archivedJob.SourceHostName),
        SubOperation = string.Empty,
        Description = MapDescription(archivedJob, logProvider),
        Type = (int)archivedJob.JobType.OperationType,
        SubType = (int)archivedJob.JobType.SubOperationType
      };
    }

    /// <summary>
    /// Maps a running or queued job. progress and progress.Job are dereferenced directly and must
    /// not be null, while each field read from progress.Progress falls back when it is null. The
    /// fallback is 0 or false, except Visible, which defaults to true. ShowProgress is always true,
    /// IsPaused is true only for PAUSED, and IsCdpBackup is true only for the CDP trigger.
    /// </summary>
    public static JobBrief MapProgress(ProgressContainer progress)
    {
      // ProgressValueNow goes through MapProgressValue. For example, Current 45 of Total 60 gives
      // 75, and a marquee progress gives 100 whatever the counts are.
      return new JobBrief()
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
        IsPaused = progress.Status == OperationControllerStatus.PAUSED,
        TextClass = string.Empty,
        IconClass = string.Empty,
        Operation = MapOperationLabel(progress.Job.JobOperationType, progress.Job.JobSubOperationType, progress.Job.VmName, progress.Job.HostName),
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
        IsCdpBackup = progress.Job.TriggerType == TriggerType.CDP,
        Visible = progress.Progress?.Visible ?? true,
        ReplicationInProgress = progress.Progress?.ReplicationInProgress ?? false
      };
    }

    /// <summary>
    /// Picks an image file name for a live job. Shadow-copy codes are checked first, operation code
    /// before sub-operation code. Queued jobs come next: a visible one gets the waiting image and a
    /// hidden one gets the skip image. Only after these does the operation type decide.
    /// </summary>
    private static string MapIcon(ProgressContainer progress)
    {
      if (progress.Progress != null)
      {
        if (!string.IsNullOrEmpty(progress.Progress.CurrentOperationCode))
        {
          // The incoming code is upper-cased before it is compared with the enum member names, so
          // a code sent in lower case still matches.
          if (progress.Progress.CurrentOperationCode.ToUpper() == nameof(ProgressCode.SHADOW_COPY) ||
            progress.Progress.CurrentOperationCode.ToUpper() == nameof(ProgressCode.SHADOW_COPY_QUEUED))
          {
            return "shadow-copy.png";
          }
        }

        if (!string.IsNullOrEmpty(progress.Progress.CurrentSubOperationCode))
        {
          if (progress.Progress.CurrentSubOperationCode.ToUpper() == nameof(ProgressCode.SHADOW_COPY) ||
            progress.Progress.CurrentSubOperationCode.ToUpper() == nameof(ProgressCode.SHADOW_COPY_QUEUED))
          {
            return "shadow-copy.png";
          }
        }
      }

      // This queued check runs before the operation-type switch, so a queued backup shows the
      // waiting image and not the backup arrow.
      if (progress.Status == OperationControllerStatus.QUEUED &&
          progress.HideFromUi == false)
      {
        return "waiting-popup-black-24-static.png";
      }

      if (progress.Status == OperationControllerStatus.QUEUED &&
          progress.HideFromUi)
      {
        return "job-skip.png";
      }

      // Cancelled jobs skip every type-specific image and reach the waiting image at the end.
      if (progress.Status != OperationControllerStatus.CANCELLED)
      {
        if (progress.Job.JobSubOperationType == JobSubOperationType.NONE)
        {
          // Only jobs without a sub-operation are mapped by type. Operation types that have no
          // case here fall out of the switch to the default image.
          switch (progress.Job.JobOperationType)
          {
            case JobOperationType.BACKUP:
              return "command-redo-black-24.png";
            case JobOperationType.REPLICATION:
              return "command-redo-black-24.png";
            case JobOperationType.RESTORE:
              return "command-undo-black-24.png";
            case JobOperationType.RESTORE_WITH_MAPPING:
              return "command-undo-black-24.png";
            case JobOperationType.MIGRATION:
              return "verification.png";
            case JobOperationType.VHD_EXPORT:
              return "data-export-black-24.png";
            case JobOperationType.LOG_BACKUP:
            case JobOperationType.LOG_BACKUP_PURGE:
              return "date-black-24.png";
            case JobOperationType.RETENTIONPURGE:
              return "waiting-popup-black-24-static.png";
            case JobOperationType.STORAGE_REPLICATION:
              return "command-redo-black-24.png";
            case JobOperationType.STORAGE_RESTORE:
              return "command-undo-black-24.png";
            case JobOperationType.NONE:
              return "waiting-popup-black-24-static.png";
          }
        }
        else
        {
          // With a sub-operation set, only the two restore types get images of their own, and any
          // other type gets the default.
          if (progress.Job.JobOperationType == JobOperationType.RESTORE)
          {
            return "sandbox-restore.png";
          }

          if (progress.Job.JobOperationType == JobOperationType.RESTORE_WITH_MAPPING)
          {
            return "sandbox-offsite-restore.png";
          }
        }
      }
      
      return "waiting-popup-black-24-static.png";
    }

    /// <summary>
    /// Same decision order as MapIcon, but it returns icon-font class names; MapProgress uses this
    /// method. For example, a queued hidden job gives "fa-ban", and a queued visible job gives
    /// "fa-hourglass-end".
    /// </summary>
    private static string MapIconFont(ProgressContainer progress)
    {
      if (progress.Progress != null)
      {
        if (!string.IsNullOrEmpty(progress.Progress.CurrentOperationCode))
        {
          if (progress.Progress.CurrentOperationCode.ToUpper() == nameof(ProgressCode.SHADOW_COPY) || 
            progress.Progress.CurrentOperationCode.ToUpper() == nameof(ProgressCode.SHADOW_COPY_QUEUED))
          {
            return "fa-files-o";
          }
        }

        if (!string.IsNullOrEmpty(progress.Progress.CurrentSubOperationCode))
        {
          if (progress.Progress.CurrentSubOperationCode.ToUpper() == nameof(ProgressCode.SHADOW_COPY) ||
            progress.Progress.CurrentSubOperationCode.ToUpper() == nameof(ProgressCode.SHADOW_COPY_QUEUED))
          {
            return "fa-files-o";
          }
        }
      }

      // Checked before the operation type, so a queued job never gets the spinning backup icon
      // even when it is a backup.
      if (progress.Status == OperationControllerStatus.QUEUED && progress.HideFromUi == false)
      {
        return "fa-hourglass-end";
      }

      if (progress.Status == OperationControllerStatus.QUEUED && progress.HideFromUi)
      {
        return "fa-ban";
      }

      // A cancelled status falls straight through to the hourglass default.
      if (progress.Status != OperationControllerStatus.CANCELLED)
      {
        if (progress.Job.JobSubOperationType == JobSubOperationType.NONE)
        {
          switch (progress.Job.JobOperationType)
          {
            case JobOperationType.BACKUP:
              return "fa-repeat fa-spin";
            case JobOperationType.REPLICATION:
              return "fa-repeat fa-spin";
            case JobOperationType.RESTORE:
              return "fa-undo";
            case JobOperationType.RESTORE_WITH_MAPPING:
              return "fa-undo";
            case JobOperationType.MIGRATION:
              return "fa-check-square-o";
            case JobOperationType.VHD_EXPORT:
              return "fa-share-square-o";
            case JobOperationType.LOG_BACKUP:
            case JobOperationType.LOG_BACKUP_PURGE:
              return "fa-calendar";
            case JobOperationType.RETENTIONPURGE:
              return "fa-hourglass-end";
            case JobOperationType.STORAGE_REPLICATION:
              return "fa-repeat fa-spin";
            case JobOperationType.STORAGE_RESTORE:
              return "fa-undo";
            case JobOperationType.NONE:
              return "fa-hourglass-end";
          }
        }
        else if (progress.Job.JobOperationType == JobOperationType.RESTORE)
        {
          return "fa-circle-o";
        }
        else if (progress.Job.JobOperationType == JobOperationType.RESTORE_WITH_MAPPING)
        {
          return "fa-cloud-download";
        }
        else if (progress.Job.JobOperationType == JobOperationType.BACKUP && progress.Job.JobSubOperationType == JobSubOperationType.REPLICA)
        {
          return "fa-repeat fa-spin";
        }
      }

      return "fa-hourglass-end";
    }

    /// <summary>
    /// Only three statuses are mapped explicitly. PAUSED counts as "active", because the pause
    /// itself is carried separately in JobBrief.IsPaused. Every other status, CANCELLED included,
    /// gives "pending".
    /// </summary>
    private static string MapStatus(OperationControllerStatus status)
    {
      switch (status)
      {
        case OperationControllerStatus.QUEUED:
          return "pending";
        case OperationControllerStatus.RUNNING:
          return "active";
        case OperationControllerStatus.PAUSED:
          return "active";
        default:
          return "pending";
      }
    }

    /// <summary>
    /// Precedence: a clean success first, then ERROR, TIMEOUT and ABORT, and then a success with
    /// warnings, resolved by the most severe top-level brief. SKIPPED, UNKNOWN and a warning
    /// success with no matching brief all give "text-dark-gray". TopLevelErrorMessageBriefs must be
    /// non-null for a warning success, because Any is called on it directly.
    /// </summary>
    private static string MapTextClass(ArchivedJob job)
    {
      if (job.OperationResult.JobResult == BaseResult.SUCCESSFUL && job.OperationResult.HasWarnings == false)
      {
        return "text-success";
      }

      if (job.OperationResult.JobResult == BaseResult.ERROR)
      {
        return "text-danger";
      }

      if (job.OperationResult.JobResult == BaseResult.TIMEOUT)
      {
        return "text-warning";
      }

      if (job.OperationResult.JobResult == BaseResult.ABORT)
      {
        return "text-warning";
      }

      if (job.OperationResult.JobResult == BaseResult.SUCCESSFUL && job.OperationResult.HasWarnings)
      {
        // Severity is tested from ERROR down to INFORMATION, so a list holding one WARNING and one
        // ERROR brief gives "text-danger".
        if (job.OperationResult.TopLevelErrorMessageBriefs.Any(x => x.Severity == ErrorMessageSeverity.ERROR))
        {
          return "text-danger";
        }

        if (job.OperationResult.TopLevelErrorMessageBriefs.Any(x => x.Severity == ErrorMessageSeverity.WARNING))
        {
          return "text-warning";
        }

        if (job.OperationResult.TopLevelErrorMessageBriefs.Any(x => x.Severity == ErrorMessageSeverity.INFORMATION))
        {
          return "text-primary";
        }
      }

      return "text-dark-gray";
    }

    /// <summary>
    /// Mirrors MapTextClass branch for branch, with the same precedence. The one difference is the
    /// fallback, which is "fa-warning bg-primary" here instead of a gray class.
    /// </summary>
    private static string MapIconClass(ArchivedJob job)
    {
      if (job.OperationResult.JobResult == BaseResult.SUCCESSFUL && job.OperationResult.HasWarnings == false)
      {
        return "fa-check bg-success";
      }

      if (job.OperationResult.JobResult == BaseResult.ERROR)
      {
        return "fa-warning bg-danger";
      }

      if (job.OperationResult.JobResult == BaseResult.TIMEOUT)
      {
        return "fa-warning bg-warning";
      }

      if (job.OperationResult.JobResult == BaseResult.ABORT)
      {
        return "fa-warning bg-warning";
      }

      if (job.OperationResult.JobResult == BaseResult.SUCCESSFUL && job.OperationResult.HasWarnings)
      {
        if (job.OperationResult.TopLevelErrorMessageBriefs.Any(x => x.Severity == ErrorMessageSeverity.ERROR))
        {
          return "fa-warning bg-danger";
        }

        if (job.OperationResult.TopLevelErrorMessageBriefs.Any(x => x.Severity == ErrorMessageSeverity.WARNING))
        {
          return "fa-warning bg-warning";
        }

        if (job.OperationResult.TopLevelErrorMessageBriefs.Any(x => x.Severity == ErrorMessageSeverity.INFORMATION))
        {
          return "fa-warning bg-primary";
        }
      }

      return "fa-warning bg-primary";
    }

    /// <summary>
    /// TIMEOUT and ABORT share the warning colour. SKIPPED, UNKNOWN and any unlisted value share
    /// the primary colour.
    /// </summary>
    public static string MapGridIcon(BaseResult result)
    {
      switch (result)
      {
        case BaseResult.SUCCESSFUL:
          return "fa-check bg-success";
        case BaseResult.TIMEOUT:
          return "fa-warning bg-warning";
        case BaseResult.SKIPPED:
          return "fa-warning bg-primary";
        case BaseResult.ERROR:
          return "fa-warning bg-danger";
        case BaseResult.ABORT:
          return "fa-warning bg-warning";
        case BaseResult.UNKNOWN:
          return "fa-warning bg-primary";
        default:
          return "fa-warning bg-primary";
      }
    }

    /// <summary>
    /// Label counterpart of MapGridIcon(BaseResult), with the same grouping of results into
    /// success, warning, danger and primary.
    /// </summary>
    public static string MapGridLabel(BaseResult result)
    {
      switch (result)
      {
        case BaseResult.SUCCESSFUL:
          return "label-success";
        case BaseResult.TIMEOUT:
          return "label-warning";
        case BaseResult.SKIPPED:
          return "label-primary";
        case BaseResult.ERROR:
          return "label-danger";
        case BaseResult.ABORT:
          return "label-warning";
        case BaseResult.UNKNOWN:
          return "label-primary";
        default:
          return "label-primary";
      }
    }

    /// <summary>
    /// A true warning flag overrides the result entirely. For example, ERROR with warnings gives
    /// "fa-warning bg-warning", not the danger icon.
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
    /// Same override as the icon overload. For example, ERROR with warnings gives "label-warning".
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
    /// "Warnings" is returned only when all three conditions hold: warnings are flagged, the result
    /// is neither ABORT nor TIMEOUT, and the job is BACKUP or REPLICATION. For example, ERROR with
    /// warnings on a BACKUP gives "Warnings". The same on a RESTORE gives "Failed" followed by the
    /// restore label.
    /// </summary>
    public static string MapGridLabelText(BaseResult result, bool hasWarnings, JobOperationType jobOperationType)
    {
      if (hasWarnings && result != BaseResult.ABORT && result != BaseResult.TIMEOUT)
      {
        if (jobOperationType == JobOperationType.BACKUP || jobOperationType == JobOperationType.REPLICATION)
        {
          return "Warnings";
        }
      }

      // With sub-operation NONE and no VM or host name, MapOperationLabel returns only the
      // resource text for the operation type.
      var operationText = MapOperationLabel(jobOperationType, JobSubOperationType.NONE);
      switch (result)
      {
        case BaseResult.SUCCESSFUL:
          return string.Format("{0} {1}", "Successful", operationText);
        case BaseResult.TIMEOUT:
          // TIMEOUT shows the postponed resource text with no operation name, unlike every other
          // result.
          return UiStrings.str_Job_Postponed;
        case BaseResult.SKIPPED:
          // SKIPPED is shown as "In Progress" before the operation label.
          return string.Format("{0} {1}", "In Progress", operationText);
        case BaseResult.ERROR:
          return string.Format("{0} {1}", "Failed", operationText);
        case BaseResult.ABORT:
          return string.Format("{0} {1}", "Aborted", operationText);
        case BaseResult.UNKNOWN:
          return string.Format("{0} {1}", "Result Unknown", operationText);
        default:
          return operationText;
      }
    }

    /// <summary>
    /// Forwards JobResult and HasWarnings, so the warning flag takes priority over the result.
    /// </summary>
    public static string MapGridIcon(BaseOperationResult baseOperationResult)
    {
      return MapGridIcon(baseOperationResult.JobResult, baseOperationResult.HasWarnings);
    }

    /// <summary>
    /// Returns an empty string for every trigger type, CDP included.
    /// </summary>
    public static string MapTriggerTypeIcon(TriggerType triggerType)
    {
      if (triggerType == TriggerType.CDP)
      {
        return "";
      }

      return string.Empty;
    }

    /// <summary>
    /// Returns a whole-number percentage. A marquee (indeterminate) progress reports 100, and a
    /// Total of zero or less gives 0, so there is no division by zero.
    /// </summary>
    private static int MapProgressValue(BaseProgressObject progress)
    {
      if (progress.ShowMarquee)
      {
        return 100;
      }

      // Multiplying by 100d first makes the division floating-point. Math.Round rounds halves to
      // even, so 1 of 8 gives 12.5, which becomes 12, and 3 of 8 gives 37.5, which becomes 38.
      return progress.Total > 0 ? Convert.ToInt32(Math.Round(100d * progress.Current / progress.Total)) : 0;
    }

    /// <summary>
    /// Builds the history line: the day prefix and HH:mm time from OperationTime, plus a result
    /// description, put together through the str_DashboardHistoryControl_at format. Extra text
    /// follows for VHD restores and deleted jobs, and host retention purges get their ending
    /// trimmed.
    /// </summary>
    private static string MapDescription(ArchivedJob job, ILogProvider logProvider)
    {
      var operationDate = job.OperationTime;
      var operationTime = operationDate.ToString("HH:mm", CultureInfo.InvariantCulture);
      string prefixDay;
      // Dates are compared with the local DateTime.Today. A job from yesterday at 14:05 gives the
      // Yesterday resource and "14:05". Older dates give, for example, "03 March 2021" in
      // invariant culture.
      if (operationDate.Date == DateTime.Today)
      {
        prefixDay = UiStrings.str_Today;
      }
      else if (operationDate.Date == DateTime.Today.AddDays(-1))
      {
        prefixDay = UiStrings.str_Yesterday;
      }
      else
      {
        prefixDay = operationDate.ToString("dd MMMM yyyy", CultureInfo.InvariantCulture);
      }

      var resultDescription = string.Empty;
      // For a result other than success, TIMEOUT gives the postponed text. Any other result gives
      // the notification text for the first top-level error, or an empty description when there
      // are no briefs.
      if (job.OperationResult.JobResult != BaseResult.SUCCESSFUL)
      {
        if (job.OperationResult.JobResult == BaseResult.TIMEOUT)
        {
          resultDescription = UiStrings.str_Job_Postponed;
        }
        else if (job.OperationResult.TopLevelErrorMessageBriefs != null)
        {
          // Only the first brief is turned into text, even when there are several.
          var firstTopError = job.OperationResult.TopLevelErrorMessageBriefs.FirstOrDefault();

          if (firstTopError != null)
          {
            resultDescription = CommonMappers.GetErrorNotificationTextByCode(firstTopError.ErrorCode, firstTopError.ErrorParameters, Utilities.ProductName);
          }
        }
      }
      else
      {
        // Success path. When OriginalSizeProcessed is 0 the size text stays "No Changes", and
        // transfersDifferent stays false, so the duration is appended later.
        var totalSizeString = "No Changes";
        bool transfersDifferent = false;
        if (job.OperationResult.OriginalSizeProcessed > 0)
        {
          totalSizeString = Utilities.FormatBytesReadable(job.OperationResult.OriginalSizeProcessed);
          var totalSizeProcessed = Utilities.FormatBytesReadable(job.OperationResult.TreatedSizeProcessed);
          // The readable strings are compared, not the raw byte counts. Sizes that format to the
          // same text skip the savings sentence and keep the plain size.
          if (totalSizeString != totalSizeProcessed)
          {
            var percentageSaved = 0m;
            if (job.OperationResult.OriginalSizeProcessed > 0 && job.OperationResult.TreatedSizeProcessed > 0)
            {
              // Saved share of the original size, in decimal arithmetic. For example, 1000 bytes
              // original and 250 treated gives 750 / 1000 * 100 = 75.
              percentageSaved = (job.OperationResult.OriginalSizeProcessed - job.OperationResult.TreatedSizeProcessed) / Convert.ToDecimal(job.OperationResult.OriginalSizeProcessed) * 100;
            }

            // Shares below 1 give no text. Larger shares are rounded and capped at 99, so 99.6
            // shows "99%" and 0.4 shows nothing.
            var percentageSavedString = percentageSaved >= 1 ? $"{(percentageSaved > 99 ? 99 : Math.Round(percentageSaved))}%" : string.Empty;

            var result = string.Empty;

            // JobResult is always SUCCESSFUL in this branch, so the test that decides is whether
            // the treated size is smaller. If it is not, result stays empty and replaces the size
            // text.
            if (job.OperationResult.JobResult == BaseResult.SUCCESSFUL && job.OperationResult.TreatedSizeProcessed < job.OperationResult.OriginalSizeProcessed)
            {
              // Marks that the sentence already contains "in {duration}", which suppresses the
              // separate duration suffix added further down.
              transfersDifferent = true;

              if (percentageSaved >= 1)
              {
                result = string.Format("Backed Up {0} in {1} (Data transferred: {2} {3} Total Savings)", Utilities.FormatBytesReadable(job.OperationResult.OriginalSizeProcessed), Utilities.FormatTimeSpanReadable(TimeSpan.FromSeconds((double)job.OperationResult.TotalDuration)), Utilities.FormatBytesReadable(job.OperationResult.TreatedSizeProcessed), percentageSavedString);
              }
              else
              {
                result = string.Format("Backed Up {0} in {1}", Utilities.FormatBytesReadable(job.OperationResult.OriginalSizeProcessed), Utilities.FormatTimeSpanReadable(TimeSpan.FromSeconds((double)job.OperationResult.TotalDuration)));
              }
            }


            totalSizeString = result;
          }
        }

        // A first backup wraps the size text in its own resource format.
        resultDescription = job.OperationResult.FirstBackup ? string.Format(UiStrings.str_DashboardHistoryControl_First_Backup_backed_up, totalSizeString) : totalSizeString;

        // A file count of zero replaces everything built so far, a savings sentence included, with
        // the no-changes resource text.
        if (job.OperationResult.FilesProcessedCount == 0)
        {
          resultDescription = UiStrings.str_DashboardHistoryControl_No_changes;
        }

        // Removes the "total of bytes for" resource phrase, together with its trailing space,
        // wherever it appears in the description.
        resultDescription = resultDescription.Replace(UiStrings.str_DashboardHistoryControl_total_of_bytes_for + " ", "");

        // The duration is shown in its largest non-zero unit. For example, 90061 s gives 1 day 1 h
        // 1 m through d_h_m, and 3725 s gives 1 h 2 m. Exactly 60 s gives the singular minute
        // text, and 59 s gives seconds.
        if (!transfersDifferent)
        {
          var duration = TimeSpan.FromSeconds((double)job.OperationResult.TotalDuration);
          string durationString;
          if (duration.Days > 0)
          {
            durationString = string.Format(UiStrings.d_h_m, duration.Days, duration.Hours, duration.Minutes);
          }
          else if (duration.Hours > 0)
          {
            durationString = string.Format(UiStrings.str_DashboardHistoryControl_h_Hour_m_Minute, duration.Hours, duration.Minutes);
          }
          else if (duration.Minutes > 0)
          {
            durationString = string.Format("{0} {1}", duration.Minutes, duration.Minutes == 1 ? UiStrings.str_minute : UiStrings.str_minutes);
          }
          else
          {
            durationString = string.Format("{0} {1}", duration.Seconds, duration.Seconds == 1 ? UiStrings.str_second : UiStrings.str_seconds);
          }

          // The crash-consistent warning goes before the duration, so the duration stays at the
          // end of the text.
          if (job.OperationResult.VssResult == SnapshotResult.CRASH_CONSISTENT)
          {
            resultDescription = resultDescription + " " + UiStrings.str_WARNING_Backed_up_in_crash_consistent;
          }

          resultDescription += string.Format(" ({0})", durationString);
        }
      }

      var fullDescription = string.Format(UiStrings.str_DashboardHistoryControl_at, prefixDay, operationTime, resultDescription);

      // Successful VHD restores with files processed get the disk count added, singular for
      // exactly 1.
      if (job.JobType.OperationType == JobOperationType.VHD_RESTORE && job.OperationResult.JobResult == BaseResult.SUCCESSFUL && job.OperationResult.FilesProcessedCount > 0)
      {
        if (job.OperationResult.FilesProcessedCount == 1)
        {
          fullDescription += string.Format(" - Restored {0} Virtual Disk", job.OperationResult.FilesProcessedCount);
        }
        else
        {
          fullDescription += string.Format(" - Restored {0} Virtual Disks", job.OperationResult.FilesProcessedCount);
        }
      }

      // For host retention purges, any trailing ": " is trimmed from the assembled text.
      if (job.JobType.OperationType == JobOperationType.HOST_RETENTIONPURGE)
      {
        fullDescription = Utilities.TrimEnd(fullDescription, ": ");
      }

      // Deleted jobs get an HTML badge span added, so Description can carry markup.
      if (job.Deleted)
      {
        fullDescription = $"{fullDescription} {"<span class='pull-right label text-xxs label-outline'>Retention Purged</span>"}";
      }

      return fullDescription;
    }

    /// <summary>
    /// The label text is looked up by the sub-operation's enum name. A VM name, when present, is
    /// put in front of it; for example, VM "web01" with REPLICA gives "web01 - " followed by the
    /// REPLICA resource text. A host name is put in front only for HOST_RETENTIONPURGE.
    /// </summary>
    private static string MapSubOperationLabel(JobOperationType jobOperationType, JobSubOperationType jobSubOperationType, string virtualMachineName = null, string hostName = null)
    {
      if (!string.IsNullOrEmpty(virtualMachineName))
      {
        return string.Format("{0} - {1}", virtualMachineName, Utilities.GetResource(typeof(JobSubOperationType), Enum.GetName(typeof(JobSubOperationType), jobSubOperationType)));
      }

      if (!string.IsNullOrEmpty(hostName) && jobOperationType == JobOperationType.HOST_RETENTIONPURGE)
      {
        return string.Format("{0} - {1}", hostName, Utilities.GetResource(typeof(JobSubOperationType), Enum.GetName(typeof(JobSubOperationType), jobSubOperationType)));
      }
      else
      {
        return string.Format("{0}", Utilities.GetResource(typeof(JobSubOperationType), Enum.GetName(typeof(JobSubOperationType), jobSubOperationType)));
      }
    }

    /// <summary>
    /// The resource key is the operation name alone, or the operation name joined with the
    /// sub-operation name. The joined key is used only when the sub-operation is not NONE and the
    /// operation is not BACKUP. So BACKUP with REPLICA looks up "BACKUP", and RESTORE with a
    /// sub-operation looks up "RESTORE" followed by that sub-operation's name. The prefix rules
    /// match MapSubOperationLabel.
    /// </summary>
    private static string MapOperationLabel(JobOperationType jobOperationType, JobSubOperationType jobSubOperationType, string virtualMachineName = null, string hostName = null)
    {
      if (!string.IsNullOrEmpty(virtualMachineName))
      {
        return string.Format("{0} - {1}", virtualMachineName, (jobSubOperationType != JobSubOperationType.NONE && jobOperationType != JobOperationType.BACKUP) ? Utilities.GetResource(typeof(JobTypeOperations), Enum.GetName(typeof(JobOperationType), jobOperationType) + Enum.GetName(typeof(JobSubOperationType), jobSubOperationType)) : Utilities.GetResource(typeof(JobTypeOperations), Enum.GetName(typeof(JobOperationType), jobOperationType)));
      }

      if (!string.IsNullOrEmpty(hostName) && jobOperationType == JobOperationType.HOST_RETENTIONPURGE)
      {
        return string.Format("{0} - {1}", hostName, (jobSubOperationType != JobSubOperationType.NONE && jobOperationType != JobOperationType.BACKUP) ? Utilities.GetResource(typeof(JobTypeOperations), Enum.GetName(typeof(JobOperationType), jobOperationType) + Enum.GetName(typeof(JobSubOperationType), jobSubOperationType)) : Utilities.GetResource(typeof(JobTypeOperations), Enum.GetName(typeof(JobOperationType), jobOperationType)));
      }
      else
      {
        return string.Format("{0}", (jobSubOperationType != JobSubOperationType.NONE && jobOperationType != JobOperationType.BACKUP) ? Utilities.GetResource(typeof(JobTypeOperations), Enum.GetName(typeof(JobOperationType), jobOperationType) + Enum.GetName(typeof(JobSubOperationType), jobSubOperationType)) : Utilities.GetResource(typeof(JobTypeOperations), Enum.GetName(typeof(JobOperationType), jobOperationType)));
      }
    }

    /// <summary>
    /// Empty when the container, its Progress or the current operation code is missing. Otherwise
    /// the code is used directly as the resource key.
    /// </summary>
    private static string MapActualOperation(ProgressContainer progress)
    {
      if (progress?.Progress == null || string.IsNullOrEmpty(progress.Progress.CurrentOperationCode))
      {
        return string.Empty;
      }

      return Utilities.GetResource(typeof(JobProgressCodes), progress.Progress.CurrentOperationCode);
    }

    /// <summary>
    /// Same as MapActualOperation, but for the current sub-operation code.
    /// </summary>
    private static string MapActualSubOperation(ProgressContainer progress)
    {
      if (progress?.Progress == null || string.IsNullOrEmpty(progress.Progress.CurrentSubOperationCode))
      {
        return string.Empty;
      }

      return Utilities.GetResource(typeof(JobProgressCodes), progress.Progress.CurrentSubOperationCode);
    }

    /// <summary>
    /// A queued job with no progress yet shows only its operation label. Otherwise the label is
    /// followed by the sub-operation label, and then either the Processing text or " - " and the
    /// current operation code's resource text.
    /// </summary>
    private static string MapProgressAction(ProgressContainer progress)
    {
      if (progress.Status == OperationControllerStatus.QUEUED && progress.Progress == null)
      {
        return MapOperationLabel(progress.Job.JobOperationType, progress.Job.JobSubOperationType);
      }

      var action = MapOperationLabel(progress.Job.JobOperationType, progress.Job.JobSubOperationType);
      action += MapSubOperationLabel(progress.Job.JobOperationType, progress.Job.JobSubOperationType);

      if (progress.Progress == null)
      {
        action += UiStrings.Processing;
      }
      else
      {
        // An empty operation code falls back to Processing, so the " - " separator is always
        // followed by some text.
        action += string.Format(" - {0}", !string.IsNullOrEmpty(progress.Progress.CurrentOperationCode) ? Utilities.GetResource(typeof(JobProgressCodes), progress.Progress.CurrentOperationCode) : UiStrings.Processing);
      }

      return action;
    }

    /// <summary>
    /// Returns the status line under the operation. A null container gives the QUEUED code text.
    /// </summary>
    private static string MapProgressSubOperation(ProgressContainer progress)
    {
      if (progress == null)
      {
        return JobProgressCodes.QUEUED;
      }

      // The queued text is "label - QUEUED text". When the operation is NONE the label part is
      // empty, so the text starts with " - ".
      var queued = string.Format(
        "{0} - {1}",
        progress.Job.JobOperationType != JobOperationType.NONE
          ? MapOperationLabel(progress.Job.JobOperationType, progress.Job.JobSubOperationType)
          : string.Empty,
        JobProgressCodes.QUEUED);

      // A queued job whose snapshot has been taken shows the snapshot-queued text, whatever its
      // progress holds.
      if (progress.Status == OperationControllerStatus.QUEUED && progress.SnapShotTaken)
      {
        return JobProgressCodes.SNAPSHOTQUEUED;
      }

      if (progress.Status == OperationControllerStatus.QUEUED && progress.Progress == null)
      {
        return progress.SnapShotTaken ? JobProgressCodes.SNAPSHOTQUEUED : queued;
      }

      // A job that is not queued but has no progress yet still shows the queued text.
      if (progress.Progress == null)
      {
        return queued;
      }

      var subOp = string.Empty;
      // The four checks below cover every combination of empty and present codes. No code gives
      // Processing; one code gives its resource text; both codes give "operation: sub-operation".
      if (string.IsNullOrEmpty(progress.Progress.CurrentOperationCode) && string.IsNullOrEmpty(progress.Progress.CurrentSubOperationCode))
      {
        subOp = UiStrings.Processing;
      }

      if (!string.IsNullOrEmpty(progress.Progress.CurrentOperationCode) && string.IsNullOrEmpty(progress.Progress.CurrentSubOperationCode))
      {
        subOp = Utilities.GetResource(typeof(JobProgressCodes), progress.Progress.CurrentOperationCode);
      }

      if (string.IsNullOrEmpty(progress.Progress.CurrentOperationCode) && !string.IsNullOrEmpty(progress.Progress.CurrentSubOperationCode))
      {
        subOp = Utilities.GetResource(typeof(JobProgressCodes), progress.Progress.CurrentSubOperationCode);
      }

      if (!string.IsNullOrEmpty(progress.Progress.CurrentOperationCode) && !string.IsNullOrEmpty(progress.Progress.CurrentSubOperationCode))
      {
        subOp = string.Format(
          "{0}: {1}",
          Utilities.GetResource(
            typeof(JobProgressCodes),
            progress.Progress.CurrentOperationCode),
          Utilities.GetResource(
            typeof(JobProgressCodes),
            progress.Progress.CurrentSubOperationCode));
      }

      // When the resolved text equals the QUEUED text, the fuller queued text with the operation
      // label is returned in its place.
      return subOp == JobProgressCodes.QUEUED && !string.IsNullOrEmpty(queued) ? queued : subOp;
    }
  }
}
