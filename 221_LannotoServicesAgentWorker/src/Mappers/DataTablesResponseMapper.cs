/*
 * Turns archived job records and error-message records into DataTables server-side responses,
 * where each row is a string array of pre-rendered HTML cells. MapArchivedOperationsList filters
 * out some jobs. For each job that remains, it works out the duration, the savings percentage, the
 * outcome text, the icons and a details popover, and it calls the private helpers for the CBT
 * note, the host cell and the per-operation details sentence. MapErrorHistoryList maps each error
 * through ErrorMessageMapper and renders a smaller row with a severity icon and an error-details
 * popover. Both methods copy the paging counts and echo token from the caller into the response as
 * given, however many rows are skipped.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Dto;
using Lannoto.Contracts.Mappers.Errors;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Services.Agent.Worker.Helpers;
using ErrorMessageSeverity = Lannoto.Services.Agent.Worker.Helpers.ErrorMessageSeverity;

namespace Lannoto.Services.Agent.Worker.Mappers
{
    public static class DataTablesResponseMapper
    {
        /// <summary>
        /// {0} is the icon CSS class, placed after "fa", and {1} is the tooltip text; callers pass
        /// string.Empty for {1} when no tooltip is wanted.
        /// </summary>
        public const string GridIconTemplate = "<div class='grid-notification-icon fa {0} tooltips' data-original-title='{1}'></div>";
        /// <summary>
        /// {0} is the data-id of the hidden details div, {1} is both the popover content and the
        /// div body, and {2} is the popover title; MapArchivedOperationsList rewrites the
        /// data-content slot to {3} so that attribute can take a separately encoded copy.
        /// </summary>
        public const string JobDetailsTemplate = "<a class='popovers'  title='{2}' href='javascript:;' data-trigger='focus'  data-html='true' data-placement='bottom' data-content='{1}'>Details </a></div><div class='job-details' data-id='{0}'>{1}</div>";
        /// <summary>
        /// {0} becomes the data-id and {1} the severity icon class, which is followed by fa-warning
        /// in the class list.
        /// </summary>
        public const string ErrorGuidGridIconTemplate = "<div class='grid-notification-icon fa {1} fa-warning' data-id='{0}'></div>";

        /// <summary>
        /// Builds one row per archived job that passes the filters below. Each job's
        /// OperationResult, JobType and TopLevelErrorMessageBriefs are dereferenced without null
        /// checks.
        /// </summary>
        public static DataTableResponse MapArchivedOperationsList(List<ArchivedJob> listData, int totalRecords, int totalRecordsDisplay, string sEcho)
        {
            var dataTable = new DataTableResponse { iTotalDisplayRecords = totalRecordsDisplay, iTotalRecords = totalRecords, sEcho = sEcho };

            // Jobs whose result is NotRun never produce a row.
            foreach (var archivedJob in listData.Where(x => x.OperationResult.JobResult != Vmb.SharedContracts.Data.Controllers.BaseResult.NotRun))
            {
                // Successful validation and retention jobs are also left out, so those two
                // operation types appear in the grid only when they did not succeed.
                if (archivedJob.OperationResult.JobResult == Vmb.SharedContracts.Data.Controllers.BaseResult.Success &&
                    (archivedJob.JobType.OperationType == Vmb.SharedContracts.Data.Jobs.JobOperationType.SourceSideGenericValidation ||
                     archivedJob.JobType.OperationType == Vmb.SharedContracts.Data.Jobs.JobOperationType.Retention))
                {
                    continue;
                }

                // TotalDuration is in seconds; a zero duration is shown as an empty cell rather
                // than as a formatted zero span.
                var duration = Utilities.FormatTimeSpanReadable(TimeSpan.FromSeconds(archivedJob.OperationResult.TotalDuration));
                if (archivedJob.OperationResult.TotalDuration == 0)
                {
                    duration = string.Empty;
                }
                var operationType = Lannoto.Contracts.Mappers.Helpers.Utilities.FormatJobOperationTypeReadable(archivedJob.JobType.OperationType, archivedJob.JobType.SubOperationType);

                // Manual runs get a trigger-type icon with no tooltip, appended to the operation
                // type cell.
                if (archivedJob.TriggerType == Vmb.SharedContracts.Data.Jobs.TriggerType.Manual)
                {
                    operationType += "&nbsp" + string.Format(GridIconTemplate, JobMapper.MapTriggerTypeIcon(archivedJob.TriggerType), string.Empty);
                }

                // Savings are the share of original bytes that were not transferred: an original
                // size of 1000 and a treated size of 250 give (1000 - 250) / 1000 * 100 = 75. Both
                // sizes must be positive, which also keeps the division away from zero.
                decimal healthyPercentage = 0;

                if (archivedJob.OperationResult.OriginalSizeProcessed > 0 && archivedJob.OperationResult.TreatedSizeProcessed > 0)
                {
                    healthyPercentage = ((decimal)(archivedJob.OperationResult.OriginalSizeProcessed - archivedJob.OperationResult.TreatedSizeProcessed)) / Convert.ToDecimal(archivedJob.OperationResult.OriginalSizeProcessed) * 100;
                }

                // Below 1 the cell text is empty. Above 99 it is capped at 99%, so it never reads
                // 100%. Otherwise the value goes through Math.Round's default to-even midpoint
                // rule, so 75.5 becomes 76% and 74.5 becomes 74%.
                var healthyPercenageData = healthyPercentage >= 1 ? ((healthyPercentage > 99 ? 99 : Math.Round(healthyPercentage)) + "%") : string.Empty;

                var outcomeText = string.Empty;
                // Outcome text appears only for successful jobs that transferred less than they
                // processed; equal sizes or any other result leave it empty. A treated size of 0
                // keeps the percentage at 0, so only the short "Backed Up" form is used.
                if (archivedJob.OperationResult.JobResult == Vmb.SharedContracts.Data.Controllers.BaseResult.Success && archivedJob.OperationResult.TreatedSizeProcessed < archivedJob.OperationResult.OriginalSizeProcessed)
                {
                    if (healthyPercentage >= 1)
                    {
                        outcomeText = string.Format("Backed Up {0} (Data transferred: {1} {2} Total Savings)",
                                             Utilities.FormatBytesReadable(archivedJob.OperationResult.OriginalSizeProcessed),
                                             Utilities.FormatBytesReadable(archivedJob.OperationResult.TreatedSizeProcessed), healthyPercenageData);
                    }
                    else
                    {
                        outcomeText = string.Format("Backed Up {0}",
                                 Utilities.FormatBytesReadable(archivedJob.OperationResult.OriginalSizeProcessed)
                        );
                    }
                }

                // Only the first top-level error brief is shown; it is null when the list is
                // empty.
                var errorMessage = archivedJob.OperationResult.TopLevelErrorMessageBriefs.FirstOrDefault();

                var resultText = Enum.GetName(typeof(Vmb.SharedContracts.Data.Controllers.BaseResult), archivedJob.OperationResult.JobResult);
                // The tooltip is the enum name of the result, and the toggle-job-error class is
                // added only when there is an error brief.
                var resultIcon = string.Format(GridIconTemplate, JobMapper.MapGridIcon(archivedJob.OperationResult) + (errorMessage != null ? " toggle-job-error" : ""), resultText);

                // This call must come before the row is built. For VMware jobs,
                // GetArchivedJobDetailsText rewrites SourceVmName on the job object, so the VM
                // name column below also shows the prefixed name. Calling it twice on the same job
                // would add the prefix twice.
                var detailsText = GetArchivedJobDetailsText(archivedJob);
                var translatedErrorText = errorMessage != null ? ErrorMessageMapper.TranslateErrorCode(errorMessage, Utilities.ProductName) : string.Empty;

                // A line break separates the details sentence from the error block only when both
                // are present.
                if (!string.IsNullOrEmpty(detailsText) && !string.IsNullOrEmpty(translatedErrorText))
                {
                    detailsText += "<br/>";
                }

                detailsText += string.IsNullOrEmpty(translatedErrorText) ? string.Empty : string.Format("<strong>Error:</strong> <br/>{0}", translatedErrorText);

                // The Replace moves the popover's data-content to {3}, so the attribute gets the
                // HTML-encoded details while the hidden job-details div ({1}) gets the raw HTML.
                // With no details and no error, the cell is empty.
                var statusInfoWithDetails = string.IsNullOrEmpty(detailsText) ? string.Empty : string.Format(JobDetailsTemplate.Replace("data-content='{1}'", "data-content='{3}'"), archivedJob.ID, detailsText, "Operation Details", HttpUtility.HtmlEncode(detailsText));

                // The order of these cells defines the grid columns, and the first four are raw
                // identifiers. Retention rows show "(Not Applicable)" for the host and blank VM,
                // duration and outcome cells. With no error, translatedErrorText is string.Empty
                // rather than null, so the error cell is an empty clip div.
                var data = new List<string>()
                    {
                        archivedJob.ID,
                        archivedJob.JobId,
                        archivedJob.SourceHostId,
                        archivedJob.SourceVirtualMachineSystemId,
                        resultIcon,
                        Utilities.FormatDateTime(archivedJob.OperationTime, isUtc: false, showFullDateTime: false),
                        operationType,
                        archivedJob.JobType.OperationType == Vmb.SharedContracts.Data.Jobs.JobOperationType.Retention ? "(Not Applicable)" : GetHostHtml(archivedJob.SourceHostType, archivedJob.SourceHostLabel),
                        archivedJob.JobType.OperationType == Vmb.SharedContracts.Data.Jobs.JobOperationType.Retention ? "" : string.Format("<div class='clip text-bold'><i class='fa fa-desktop text-primary'></i> {0}</div>",HttpUtility.HtmlEncode(archivedJob.SourceVmName)),
                        archivedJob.JobType.OperationType == Vmb.SharedContracts.Data.Jobs.JobOperationType.Retention ? "" : MapCbtStatus(duration, archivedJob.CbtBackupStatus, archivedJob.CbtValidationStatus, archivedJob.SourceHostType == Vmb.SharedContracts.Data.Config.HostType.HyperVHostCluster && archivedJob.OperationResult.JobResult == Vmb.SharedContracts.Data.Controllers.BaseResult.Success),
                        archivedJob.JobType.OperationType == Vmb.SharedContracts.Data.Jobs.JobOperationType.Retention ? "" : outcomeText ,
                        archivedJob.Deleted ? @"<span class='label text-xxs label-outline'>Retention Purged</span>" : string.Empty,
                        translatedErrorText == null ? string.Empty : string.Format("<div class='clip'>{0}</div>", translatedErrorText),
                statusInfoWithDetails,
                    };

                dataTable.aaData.Add(data.ToArray());
            }

            return dataTable;
        }

        /// <summary>
        /// Returns the duration unchanged unless isValid is true and the status is
        /// FullScanRequiredValidationFailed. That status leaves isCbtUsed false and adds a "CBT
        /// Skipped" note whose tooltip holds skipReason. Every other status, listed or falling to
        /// default, sets isCbtUsed to true.
        /// </summary>
        private static string MapCbtStatus(string duration, Vmb.SharedContracts.Data.BackupData.BackupCbtStatus cbtBackupStatus, Vmb.SharedContracts.Data.CBT.ValidationStatus cbtValidationStatus, bool isValid)
        {

            if (!isValid)
            {
                return duration;
            }
            var isCbtUsed = false;
            var skipReason = string.Empty;

            switch(cbtBackupStatus)
            {
                case (Vmb.SharedContracts.Data.BackupData.BackupCbtStatus.FullScanRequiredValidationFailed):
                    skipReason = "CBT was unavailable for this backup and a full scan for changes was taken\u00A0resulting in a longer Backup Duration.";
                    break;                
                case (Vmb.SharedContracts.Data.BackupData.BackupCbtStatus.UseCbt):
                case (Vmb.SharedContracts.Data.BackupData.BackupCbtStatus.ResetSnapshotFullScanAllocationChanged):
                case (Vmb.SharedContracts.Data.BackupData.BackupCbtStatus.ResetSnapshotFullScanChangelistChanged):
                case (Vmb.SharedContracts.Data.BackupData.BackupCbtStatus.ResetSnapshotFullScanHostReboot):
                case (Vmb.SharedContracts.Data.BackupData.BackupCbtStatus.ResetSnapshotFullScanChangelistTrimmed):
                case (Vmb.SharedContracts.Data.BackupData.BackupCbtStatus.ResetSnapshotFullScanFileCheckFailed):
                case (Vmb.SharedContracts.Data.BackupData.BackupCbtStatus.ResetSnapshotFullScanDeltafileNotEmpty):
                case (Vmb.SharedContracts.Data.BackupData.BackupCbtStatus.ResetSnapshotFullScanDeltasizeCheckFailed):
                case (Vmb.SharedContracts.Data.BackupData.BackupCbtStatus.ResetSnapshotFullScanCorruptedHeader):
                case (Vmb.SharedContracts.Data.BackupData.BackupCbtStatus.ResetSnapshotFullScanWindowsAbortedDueToTimeout):
                case (Vmb.SharedContracts.Data.BackupData.BackupCbtStatus.ResetSnapshotFullScanFileCheckFailedLannotoModule):
                    isCbtUsed = true;
                    break;                         
                default:
                    isCbtUsed = true;
                    break;
            }
                       
            if (isCbtUsed)
            {
                return duration;
            }

            // This line is reached only for FullScanRequiredValidationFailed, so skipReason is
            // always set here. It goes into the single-quoted data-original-title attribute as is.
            return "<span>" + duration + "&nbsp;&nbsp;<span class='text-primary'>(CBT Skipped <i class='fa fa-info-circle cursor-pointer tooltips' data-original-title='" + skipReason + "'></i>)</span></span>";
        }

        /// <summary>
        /// Renders the host cell: a type icon whose tooltip reads "Microsoft Hyper-V" for
        /// HyperVHostCluster and "VmWare" for every other host type, followed by the HTML-encoded
        /// label.
        /// </summary>
        private static string GetHostHtml(Vmb.SharedContracts.Data.Config.HostType hostType, string hostLabel)
        {
            return string.Format(GridIconTemplate, HostMapper.MapGridIconForType(hostType), 
                hostType == Vmb.SharedContracts.Data.Config.HostType.HyperVHostCluster ? "Microsoft Hyper-V" : "VmWare") +
                "&nbsp;" + HttpUtility.HtmlEncode(hostLabel);
        }

        /// <summary>
        /// Produces the HTML sentence for the details popover. It returns string.Empty when the
        /// operation type is not handled or when any field that type needs is null or empty. Field
        /// values are HTML-encoded; the surrounding markup is not.
        /// </summary>
        private static string GetArchivedJobDetailsText(ArchivedJob archivedJob)
        {
            // This changes the caller's object: for VMware jobs with a name, system id X and name
            // Web01 turn SourceVmName into "X - Web01".
            if (archivedJob.SourceHostType == Vmb.SharedContracts.Data.Config.HostType.VMware && !string.IsNullOrEmpty(archivedJob.SourceVmName))
            {
                archivedJob.SourceVmName = archivedJob.SourceVirtualMachineSystemId +" - "+archivedJob.SourceVmName;
            }

            switch (archivedJob.JobType.OperationType)
            {                       
                case Vmb.SharedContracts.Data.Jobs.JobOperationType.Backup:
                    if (string.IsNullOrEmpty(archivedJob.SourceVmName) ||
                        string.IsNullOrEmpty(archivedJob.SourceHostLabel) ||
                        string.IsNullOrEmpty(archivedJob.SourceBackupLocationDetails))
                    {
                        return string.Empty;
                    }
                    return string.Format("Backed up VM <strong>{0}</strong> On Host <strong>{1}</strong> <br/>To Location <strong>{2}</strong>", HttpUtility.HtmlEncode(archivedJob.SourceVmName), HttpUtility.HtmlEncode(archivedJob.SourceHostLabel), HttpUtility.HtmlEncode(archivedJob.SourceBackupLocationDetails));
                case Vmb.SharedContracts.Data.Jobs.JobOperationType.Seeding:
                    if (string.IsNullOrEmpty(archivedJob.SourceVmName) ||
                        string.IsNullOrEmpty(archivedJob.SourceHostLabel) ||
                        string.IsNullOrEmpty(archivedJob.SourceBackupLocationName) ||
                        string.IsNullOrEmpty(archivedJob.DestinationBackupLocationDetails))
                    {
                        return string.Empty;
                    }
                    return string.Format("Seeded the backup of VM <strong>{0}</strong> On Host <strong>{1}</strong> <br/>On Location: <strong>{2}</strong> <br/>To Location: <strong>{3}</strong>",
                        HttpUtility.HtmlEncode(archivedJob.SourceVmName), HttpUtility.HtmlEncode(archivedJob.SourceHostLabel), HttpUtility.HtmlEncode(archivedJob.SourceBackupLocationName), HttpUtility.HtmlEncode(archivedJob.DestinationBackupLocationDetails));
                case Vmb.SharedContracts.Data.Jobs.JobOperationType.OffsiteServerSideSubJob:
                    if (string.IsNullOrEmpty(archivedJob.SourceVmName) ||
                        string.IsNullOrEmpty(archivedJob.SourceHostLabel) ||
                        string.IsNullOrEmpty(archivedJob.SourceBackupLocationName) ||
                        string.IsNullOrEmpty(archivedJob.DestinationBackupLocationDetails))
                    {
                        return string.Empty;
                    }
                    return string.Format("Took an Offsite Copy of the backup of <br/>VM <strong>{0}</strong> On Host <strong>{1}</strong> <br/>On Location: <strong>{2}</strong> <br/>To Location: <strong>{3}</strong>",
                        HttpUtility.HtmlEncode(archivedJob.SourceVmName), HttpUtility.HtmlEncode(archivedJob.SourceHostLabel), HttpUtility.HtmlEncode(archivedJob.SourceBackupLocationName), HttpUtility.HtmlEncode(archivedJob.DestinationBackupLocationDetails));
                case Vmb.SharedContracts.Data.Jobs.JobOperationType.RestoreDestinationSide:
                case Vmb.SharedContracts.Data.Jobs.JobOperationType.RestorePreviousBackup:
                    if (string.IsNullOrEmpty(archivedJob.SourceVmName) ||
                        string.IsNullOrEmpty(archivedJob.DestinationVmName) ||
                        string.IsNullOrEmpty(archivedJob.DestinationHostLabel) ||
                        string.IsNullOrEmpty(archivedJob.SourceBackupLocationDetails))
                    {
                        return string.Empty;
                    }
                    return string.Format("Restored VM <strong>{0}</strong> <br/>As VM <strong>{1}</strong> On Host <strong>{2}</strong>.  <br/>(Source Backup Location: <strong>{3}</strong>)",
                        HttpUtility.HtmlEncode(archivedJob.SourceVmName), HttpUtility.HtmlEncode(archivedJob.DestinationVmName), HttpUtility.HtmlEncode(archivedJob.DestinationHostLabel), HttpUtility.HtmlEncode(archivedJob.SourceBackupLocationDetails));
                case Vmb.SharedContracts.Data.Jobs.JobOperationType.Retention:
                case Vmb.SharedContracts.Data.Jobs.JobOperationType.SourceSideGenericValidation:

                    // Retention and SourceSideGenericValidation share the "Performed retention"
                    // sentence. SourceBackupLocationDetails must be present even though it is not
                    // printed.
                    if (string.IsNullOrEmpty(archivedJob.SourceVmName) ||
                        string.IsNullOrEmpty(archivedJob.SourceHostLabel) ||
                        string.IsNullOrEmpty(archivedJob.SourceBackupLocationDetails))
                    {
                        return string.Empty;
                    }
                    return string.Format("Performed retention on VM <strong>{0}</strong> On Host <strong>{1}</strong>",
                        HttpUtility.HtmlEncode(archivedJob.SourceVmName), HttpUtility.HtmlEncode(archivedJob.SourceHostLabel));
                case Vmb.SharedContracts.Data.Jobs.JobOperationType.SingleSolutionDiskRestore:
                    if (string.IsNullOrEmpty(archivedJob.SourceVmName) ||
                        string.IsNullOrEmpty(archivedJob.DestinationHostLabel) ||
                        string.IsNullOrEmpty(archivedJob.SourceBackupLocationName))
                    {
                        return string.Empty;
                    }
                    // The disk count decides the last line: 3 gives "Restored 3 Virtual Disks", 1
                    // gives the singular form, and 0 or less drops the line.
                    if (archivedJob.OperationResult.FilesProcessedCount > 1)
                        return string.Format("Virtual Disk Restored on VM <strong>{0}</strong> On Host <strong>{1}</strong>.  <br/>(Source Backup Location: <strong>{2}</strong>) <br/>Restored {3} Virtual Disks",
                            HttpUtility.HtmlEncode(archivedJob.SourceVmName), HttpUtility.HtmlEncode(archivedJob.DestinationHostLabel), HttpUtility.HtmlEncode(archivedJob.SourceBackupLocationName), archivedJob.OperationResult.FilesProcessedCount);
                    else if (archivedJob.OperationResult.FilesProcessedCount == 1)
                        return string.Format("Virtual Disk Restored on VM <strong>{0}</strong> On Host <strong>{1}</strong>.  <br/>(Source Backup Location: <strong>{2}</strong>) <br/>Restored 1 Virtual Disk",
                            HttpUtility.HtmlEncode(archivedJob.SourceVmName), HttpUtility.HtmlEncode(archivedJob.DestinationHostLabel), HttpUtility.HtmlEncode(archivedJob.SourceBackupLocationName));
                    else return string.Format("Virtual Disk Restored on VM <strong>{0}</strong> On Host <strong>{1}</strong>.  <br/>(Source Backup Location: <strong>{2}</strong>)",
                            HttpUtility.HtmlEncode(archivedJob.SourceVmName), HttpUtility.HtmlEncode(archivedJob.DestinationHostLabel), HttpUtility.HtmlEncode(archivedJob.SourceBackupLocationName));
                default:
                    return string.Empty;

            }
        }

        /// <summary>
        /// Renders one row per error message after mapping it with ErrorMessageMapper.Map. The
        /// Select is deferred, so each item is mapped as the loop reaches it, once per item.
        /// </summary>
        public static DataTableResponse MapErrorHistoryList(List<ErrorMessage> listData, int totalRecords, int totalRecordsDisplay, string sEcho)
        {
            var data = listData.Select(x => ErrorMessageMapper.Map(x));
            var dataTable = new DataTableResponse { iTotalDisplayRecords = totalRecordsDisplay, iTotalRecords = totalRecords, sEcho = sEcho };

            foreach (var errorMessage in data)
            {
                // Only the first item's text is used; no items or an empty text leave the details
                // cell empty.
                var errorText = errorMessage.ErrorMessageItems.Any() ? errorMessage.ErrorMessageItems.First().ErrorText : string.Empty;
                // JobDetailsTemplate is used here without the rewrite from
                // MapArchivedOperationsList, so errorText goes unchanged into both data-content
                // and the hidden div, which is keyed by the error Guid.
                var detailsText = string.IsNullOrEmpty(errorText)
                    ? string.Empty
                    : string.Format(JobDetailsTemplate, errorMessage.Guid,
                        errorText, "Error Details");

                // The first cell pairs the Guid with a severity icon; Severity is cast to the
                // Contracts.Data.Messages severity enum, not the aliased Helpers one. The VM cell
                // is blank for host connectivity and licensing errors, or when the VM name is
                // whitespace.
                var dataArray = new List<string>()
                    {
                        string.Format(ErrorGuidGridIconTemplate, errorMessage.Guid, ErrorMessageMapper.MapGridIcon((Lannoto.Contracts.Data.Messages.ErrorMessageSeverity)errorMessage.Severity)),
                        errorMessage.VmGuid,
                        errorMessage.JobId,
                        errorMessage.ErrorGroupGuid,
                        errorMessage.Severity.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        errorMessage.ErrorTime,
                        Lannoto.Contracts.Mappers.Helpers.Utilities.FormatErrorJobOperationTypeReadable((ErrorMessageOperationType)errorMessage.OperationType),
                        errorMessage.OperationType == (int) ErrorMessageOperationType.HostConnectivity || errorMessage.OperationType == (int) ErrorMessageOperationType.Licensing || string.IsNullOrWhiteSpace(errorMessage.VmName) ? "" : "<div class='clip text-bold'><i class='fa fa-desktop text-primary'></i> " + HttpUtility.HtmlEncode(errorMessage.VmName)+"</div>",
                        HttpUtility.HtmlEncode(errorMessage.HostName),
                        detailsText,
                    };

                dataTable.aaData.Add(dataArray.ToArray());
            }

            return dataTable;
        }
    }
}
