/*
 * Turns lists of archived jobs and of error messages into rows for a server-side DataTables grid.
 * Each row is an array of strings that mixes plain values with HTML fragments built from the three
 * format templates. MapArchivedOperationsList drops superseded jobs and succeeded retention jobs.
 * For each remaining job it works out the duration, savings percentage, size text, result icon and
 * a details popover, and calls MapCbtStatus, GetHostHtml and GetArchivedJobDetailsText for single
 * cells. MapErrorHistoryList first maps each ErrorMessage to a brief and then builds one row per
 * brief. Both copy the paging counts and the echo token into the response unchanged, and the
 * client reads each row's cells by position.
 */
using Lannoto.Contracts.Data.DataVerification;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Services.UserInterface.Interface.Dto;
using Lannoto.Services.UserInterface.Worker.Helpers;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.CBT;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using ErrorMessageSeverity = Lannoto.Services.UserInterface.Worker.Helpers.ErrorMessageSeverity;
using JobOperationType = Lannoto.Vmb.SharedContracts.Data.Jobs.JobOperationType;
using TriggerType = Lannoto.Vmb.SharedContracts.Data.Jobs.TriggerType;

namespace Lannoto.Services.UserInterface.Worker.Mappers
{
    /// <summary>
    /// Holds only constants and static methods, so it keeps no state and its methods can be called
    /// in any order.
    /// </summary>
    public static class DataTablesResponseMapper
    {
        /// <summary>
        /// {0} takes one or more icon CSS classes and {1} the tooltip text; it is used for the
        /// trigger, result and host icons.
        /// </summary>
        public const string GridIconTemplate = "<div class='grid-notification-icon fa {0} tooltips' data-original-title='{1}'></div>";
        /// <summary>
        /// {0} is the row id for the hidden div's data-id, {1} the details HTML and {2} the popover
        /// title. The archived list rewrites data-content to a fourth argument, so the attribute
        /// gets an HTML-encoded copy while the div keeps the raw HTML.
        /// </summary>
        public const string JobDetailsTemplate = "<a class='popovers'  title='{2}' href='javascript:;' data-trigger='focus'  data-html='true' data-placement='bottom' data-content='{1}'>Details </a></div><div class='job-details' data-id='{0}'>{1}</div>";
        /// <summary>
        /// {0} is the error Guid and {1} the severity icon class, which is always followed by
        /// fa-warning.
        /// </summary>
        public const string ErrorGuidGridIconTemplate = "<div class='grid-notification-icon fa {1} fa-warning' data-id='{0}'></div>";

        /// <summary>
        /// totalRecords and totalRecordsDisplay are passed through as given, so they still count
        /// the rows this method drops, and aaData can hold fewer rows than the page size.
        /// </summary>
        public static DataTableResponse MapArchivedOperationsList(List<ArchivedJob> listData, int totalRecords, int totalRecordsDisplay, string sEcho, ILogProvider logProvider)
        {
            var response = new DataTableResponse()
            {
                iTotalDisplayRecords = totalRecordsDisplay,
                iTotalRecords = totalRecords,
                sEcho = sEcho,
            };
            //Skip superseded jobs
            //Skip retention jobs that succeeded. No longer shown on UI.
            foreach (var archivedJob in listData.Where(x => x.OperationResult.JobResult != BaseResult.Superseded))
            {
                // The Where clause has already removed superseded jobs. This check drops Retention
                // and RetentionHistory jobs only when they succeeded, so failed retention runs
                // still appear.
                if (archivedJob.OperationResult.JobResult == BaseResult.Succeeded && (archivedJob.JobType.OperationType == JobOperationType.RetentionHistory || archivedJob.JobType.OperationType == JobOperationType.Retention))
                {
                    continue;
                }

                var duration = Utilities.FormatTimeSpanReadable(TimeSpan.FromSeconds(archivedJob.OperationResult.TotalDuration));
                // A TotalDuration of exactly zero seconds blanks the cell instead of showing a
                // formatted zero span.
                if (archivedJob.OperationResult.TotalDuration == 0)
                {
                    duration = string.Empty;
                }

                var jobType = Utilities.FormatJobOperationTypeReadable(archivedJob.JobType.OperationType, archivedJob.JobType.SubOperationType);

                // Only immediately triggered jobs get a trigger icon after the type text, and that
                // icon has an empty tooltip.
                if (archivedJob.TriggerType == TriggerType.Immediate)
                {
                    jobType = jobType + "&nbsp" + string.Format(GridIconTemplate,
                        JobMapper.MapTriggerTypeIcon(archivedJob.TriggerType), "");
                }

                decimal transferPercentageSaved;
                transferPercentageSaved = (decimal)0.0;
                // The savings are (original − treated) / original × 100, worked in decimal. For
                // example, original 1000 and treated 250 give 75. Both sizes must be positive, so
                // a zero original never divides, and a zero treated size leaves 0 instead of 100.
                if (archivedJob.OperationResult.OriginalSizeProcessed > 0 && archivedJob.OperationResult.TreatedSizeProcessed > 0)
                {
                    transferPercentageSaved = (Convert.ToDecimal(
                        (archivedJob.OperationResult.OriginalSizeProcessed -
                         archivedJob.OperationResult.TreatedSizeProcessed)) /
                        Convert.ToDecimal(archivedJob.OperationResult.OriginalSizeProcessed)) * 100;
                }
                // Below 1, which includes negative values when the treated size is larger, the
                // text is empty. Above 99 it is capped at 99, so it never reads 100%. Otherwise
                // Math.Round on decimal rounds half to even, so 75 gives "75%" and 2.5 gives "2%".
                var percentageSavedString = transferPercentageSaved < 1 ? string.Empty : (transferPercentageSaved > 99 ? 99 : Math.Round(transferPercentageSaved)) + "%";


                var backupSize = string.Empty;
                // Size text appears only for succeeded jobs whose treated size is below the
                // original size. The transferred size and savings are added only when the savings
                // reach at least 1%; otherwise only the original size is shown.
                if (archivedJob.OperationResult.JobResult == BaseResult.Succeeded &&
                    archivedJob.OperationResult.TreatedSizeProcessed < archivedJob.OperationResult.OriginalSizeProcessed)
                {
                    if (transferPercentageSaved >= 1)
                    {
                        backupSize = string.Format("Backed Up {0} (Data transferred: {1} {2} Total Savings)",
                            Utilities.FormatBytesReadable(archivedJob.OperationResult.OriginalSizeProcessed),
                            Utilities.FormatBytesReadable(archivedJob.OperationResult.TreatedSizeProcessed), percentageSavedString);
                    }
                    else
                    {
                        backupSize = string.Format("Backed Up {0}",
                            Utilities.FormatBytesReadable(archivedJob.OperationResult.OriginalSizeProcessed));
                    }
                }

                // Only the first top-level error brief is used, and it feeds the icon toggle
                // class, the details popover and the error column.
                var firstError = archivedJob.OperationResult.TopLevelErrorMessageBriefs.FirstOrDefault();

                // Enum.GetName gives the member name as the tooltip. For a value with no named
                // member it returns null, which string.Format renders as empty.
                var jobResultString = Enum.GetName(typeof(BaseResult), archivedJob.OperationResult.JobResult);
                // When an error exists, " toggle-job-error" is appended to the icon classes.
                var resultHtml = string.Format(GridIconTemplate,
                    JobMapper.MapGridIcon(archivedJob.OperationResult) +
                    (firstError != null ? " toggle-job-error" : string.Empty), jobResultString);

                var jobDetailsText = GetArchivedJobDetailsText(archivedJob);

                //Add the first error text if exists
                var firstErrorText = firstError != null ? ErrorMessageMapper.TranslateErrorCode(firstError, null, true) : string.Empty;

                // The break goes in only when both parts are non-empty, so the text never starts
                // or ends with a stray <br/>.
                if (!string.IsNullOrEmpty(jobDetailsText) && !string.IsNullOrEmpty(firstErrorText))
                {
                    jobDetailsText += "<br/>";
                }

                // The error section follows the job description. If both are empty, no popover
                // markup is produced below.
                jobDetailsText += string.IsNullOrEmpty(firstErrorText) ? string.Empty : string.Format("<strong>Error:</strong> <br/>{0}", firstErrorText);

                //Job Details Popover
                string jobDetailsHtml = string.IsNullOrEmpty(jobDetailsText) ? 
                    string.Empty : 
                    string.Format(JobDetailsTemplate.Replace("data-content='{1}'", "data-content='{3}'"), archivedJob.ID, jobDetailsText, @"Operation Details", WebUtility.HtmlEncode(jobDetailsText));

                // The trailing numbers on the cells count columns from 1. Cells 8 to 11 are
                // replaced for Retention jobs only, not for RetentionHistory. The CBT label in
                // cell 10 can appear only for succeeded Hyper-V jobs. With no error,
                // firstErrorText is empty rather than null, so cell 13 still holds an empty clip
                // div.
                var rowData = new List<string>
                {
                    archivedJob.ID,
                    archivedJob.JobId,
                    archivedJob.SourceHostId,
                    archivedJob.SourceVirtualMachineSystemId,   //4
                    resultHtml,
                    Utilities.FormatDateTime(archivedJob.OperationTime, string.Empty, false, false), //6
                    jobType, //7
                    archivedJob.JobType.OperationType == JobOperationType.Retention ? "(Not Applicable)" : GetHostHtml(archivedJob.SourceHostType, archivedJob.SourceHostLabel), //8
                    archivedJob.JobType.OperationType == JobOperationType.Retention ? "" : string.Format("<div class='clip text-bold'><i class='fa fa-desktop text-primary'></i> {0}</div>", WebUtility.HtmlEncode(archivedJob.SourceVmName)), //9
                    archivedJob.JobType.OperationType == JobOperationType.Retention ? "" : MapCbtStatus(duration, archivedJob.CbtBackupStatus, archivedJob.CbtValidationStatus, archivedJob.SourceHostType == HostType.HyperV && archivedJob.OperationResult.JobResult == BaseResult.Succeeded), //10
                    archivedJob.JobType.OperationType == JobOperationType.Retention ? "" : backupSize, //11
                    archivedJob.Deleted ? "<span class='label text-xxs label-outline'>Retention Purged</span>" : string.Empty, //12
                    firstErrorText == null ? string.Empty : string.Format("<div class='clip'>{0}</div>", firstErrorText), //13
                    jobDetailsHtml //14
                    
                };
                // aaData is the row collection the DataTables client reads, and each row is stored
                // as a string array.
                response.aaData.Add(rowData.ToArray());
            }

            return response;
        }

        /// <summary>
        /// isValid comes from the caller and is true only for succeeded Hyper-V jobs. Any other job
        /// returns the duration unchanged.
        /// </summary>
        private static string MapCbtStatus(string duration, BackupCbtStatus cbtBackupStatus, ValidationStatus cbtValidationStatus, bool isValid)
        {
            //If the operation was not successful just return the duration with no warning label
            if (!isValid)
            {
                return duration;
            }
            var warning = false;
            //Based on the table provided in the spec for backup status and validation status
            var cbtMessage = string.Empty;
            //Validation is not relevant for this step, so it's not included here
            switch (cbtBackupStatus)
            {
                // This is the only status that fills cbtMessage and leaves warning false.
                case BackupCbtStatus.FullScanCbtUnavailable:
                    cbtMessage =
                        "CBT was unavailable for this backup and a full scan for changes was taken\u00A0resulting in a longer Backup Duration.";
                    break;
                case BackupCbtStatus.NotSupportedByFilesystem:
                case BackupCbtStatus.FullScanCbtValidationDisabled:
                case BackupCbtStatus.FullScanCbtValidationDiffDisabled:
                case BackupCbtStatus.BackupFullGenerationOnly:
                case BackupCbtStatus.UserDisabledCbtData:
                case BackupCbtStatus.UserDisabledCbtDataAndValidationDisabled:
                case BackupCbtStatus.UserDisabledCbtDataAndValidationDiffDisabled:
                case BackupCbtStatus.UserDisabledCbtDataDiffOnly:
                    // These listed statuses, Unknown and any unlisted value all set warning, which
                    // leads to the plain duration being returned.
                    warning = true;
                    break;
                case BackupCbtStatus.Unknown:
                default:
                    warning = true;
                    break;
            }

            // When warning is true, no label is added. The labelled HTML below is reached only for
            // FullScanCbtUnavailable, with cbtMessage as its tooltip.
            if (warning)
            {
                return duration;
            }

            //return a duration with a warning label
            return string.Format("<span>{0}&nbsp;&nbsp;<span class='text-primary'>(CBT Skipped <i class='fa fa-info-circle cursor-pointer tooltips' data-original-title='{1}'></i>)</span></span>", duration, cbtMessage);
        }

        /// <summary>
        /// Any host type other than HyperV gets the "VmWare" tooltip. HostMapper supplies the icon
        /// class, and the label is HTML-encoded after a non-breaking space.
        /// </summary>
        private static string GetHostHtml(HostType hostType, string hostLabel)
        {
            return string.Format(GridIconTemplate, HostMapper.MapGridIconForType(hostType),
                hostType == HostType.HyperV ? "Microsoft Hyper-V" : "VmWare") + "&nbsp;" + WebUtility.HtmlEncode(hostLabel);
        }

        /// <summary>
        /// Returns an HTML sentence for the popover that depends on the operation type. It returns
        /// an empty string when any field the sentence needs is null or empty, or when the type is
        /// not listed. The caller then builds a popover only if there is error text. Every inserted
        /// value is HTML-encoded, while the &lt;strong&gt; and &lt;br/&gt; tags stay literal.
        /// </summary>
        private static string GetArchivedJobDetailsText(ArchivedJob archivedJob)
        {
            switch (archivedJob.JobType.OperationType)
            {
                // Each case returns early when a required field is missing, so a partly filled job
                // never yields a sentence with gaps.
                case JobOperationType.DataTransfer:
                    //Format
                    //Backed up VM {0} On Host {1} To {2}
                    if (string.IsNullOrEmpty(archivedJob.SourceVmName) || string.IsNullOrEmpty(archivedJob.SourceHostLabel) || string.IsNullOrEmpty(archivedJob.SourceBackupLocationDetails))
                    {
                        return string.Empty;
                    }
                    return string.Format("Backed up VM <strong>{0}</strong> On Host <strong>{1}</strong> <br/>To Location <strong>{2}</strong>",
                        WebUtility.HtmlEncode(archivedJob.SourceVmName), WebUtility.HtmlEncode(archivedJob.SourceHostLabel), WebUtility.HtmlEncode(archivedJob.SourceBackupLocationDetails));

                // The origin is taken from SourceBackupLocationName and the target from
                // DestinationBackupLocationDetails.
                case JobOperationType.Seeding:
                    //Seeded the backup of the VM {0} On Host {1} On Location {2} to Location {3}
                    if (string.IsNullOrEmpty(archivedJob.SourceVmName) || string.IsNullOrEmpty(archivedJob.SourceHostLabel) || string.IsNullOrEmpty(archivedJob.SourceBackupLocationName)
                        || string.IsNullOrEmpty(archivedJob.DestinationBackupLocationDetails))
                    {
                        return string.Empty;
                    }
                    return string.Format("Seeded the backup of VM <strong>{0}</strong> On Host <strong>{1}</strong> <br/>On Location: <strong>{2}</strong> <br/>To Location: <strong>{3}</strong>",
                        WebUtility.HtmlEncode(archivedJob.SourceVmName), WebUtility.HtmlEncode(archivedJob.SourceHostLabel), WebUtility.HtmlEncode(archivedJob.SourceBackupLocationName), WebUtility.HtmlEncode(archivedJob.DestinationBackupLocationDetails));

                case JobOperationType.OffsiteCopy:
                    //Took an Offsite Copy of the backup of the VM {0} On Host {1} On {2} to {3}
                    if (string.IsNullOrEmpty(archivedJob.SourceVmName) || string.IsNullOrEmpty(archivedJob.SourceHostLabel) || string.IsNullOrEmpty(archivedJob.SourceBackupLocationName)
                        || string.IsNullOrEmpty(archivedJob.DestinationBackupLocationDetails))
                    {
                        return string.Empty;
                    }
                    return string.Format("Took an Offsite Copy of the backup of <br/>VM <strong>{0}</strong> On Host <strong>{1}</strong> <br/>On Location: <strong>{2}</strong> <br/>To Location: <strong>{3}</strong>",
                        WebUtility.HtmlEncode(archivedJob.SourceVmName), WebUtility.HtmlEncode(archivedJob.SourceHostLabel), WebUtility.HtmlEncode(archivedJob.SourceBackupLocationName), WebUtility.HtmlEncode(archivedJob.DestinationBackupLocationDetails));

                // File and VM transfers share the restore sentence, which needs both the source
                // and the destination VM names plus the destination host.
                case JobOperationType.FileTransfer:
                case JobOperationType.VMTransfer:
                    if (string.IsNullOrEmpty(archivedJob.SourceVmName) || string.IsNullOrEmpty(archivedJob.DestinationVmName) || string.IsNullOrEmpty(archivedJob.DestinationHostLabel) ||
                        string.IsNullOrEmpty(archivedJob.SourceBackupLocationDetails))
                    {
                        return string.Empty;
                    }
                    return
                        string.Format(
                            "Restored VM <strong>{0}</strong> <br/>As VM <strong>{1}</strong> On Host <strong>{2}</strong>.  <br/>(Source Backup Location: <strong>{3}</strong>)",
                            WebUtility.HtmlEncode(archivedJob.SourceVmName), WebUtility.HtmlEncode(archivedJob.DestinationVmName), WebUtility.HtmlEncode(archivedJob.DestinationHostLabel), WebUtility.HtmlEncode(archivedJob.SourceBackupLocationDetails));
                // Requires the VM name, host label and source backup location details, but the
                // sentence prints only the first two.
                case JobOperationType.Retention:
                case JobOperationType.RetentionHistory:
                    if (string.IsNullOrEmpty(archivedJob.SourceVmName) || string.IsNullOrEmpty(archivedJob.SourceHostLabel) ||
                         string.IsNullOrEmpty(archivedJob.SourceBackupLocationDetails))
                    {
                        return string.Empty;
                    }
                    return
                        string.Format(
                            "Performed retention on VM <strong>{0}</strong> On Host <strong>{1}</strong>",
                            WebUtility.HtmlEncode(archivedJob.SourceVmName), WebUtility.HtmlEncode(archivedJob.SourceHostLabel));
                // Uses the destination host label and the source location name. The wording
                // follows FilesProcessedCount: zero or less leaves out the count, 1 uses the
                // singular, and 3 gives "Restored 3 Virtual Disks".
                case JobOperationType.RestoreHardDiskFile:
                    if (string.IsNullOrEmpty(archivedJob.SourceVmName) || string.IsNullOrEmpty(archivedJob.DestinationHostLabel) ||
                        string.IsNullOrEmpty(archivedJob.SourceBackupLocationName))
                    {
                        return string.Empty;
                    }
                    if (archivedJob.OperationResult.FilesProcessedCount <= 0)
                    {
                        return string.Format(
                            "Virtual Disk Restored on VM <strong>{0}</strong> On Host <strong>{1}</strong>.  <br/>(Source Backup Location: <strong>{2}</strong>)",
                            WebUtility.HtmlEncode(archivedJob.SourceVmName), WebUtility.HtmlEncode(archivedJob.DestinationHostLabel), WebUtility.HtmlEncode(archivedJob.SourceBackupLocationName)
                            );
                    }
                    if (archivedJob.OperationResult.FilesProcessedCount == 1)
                    {
                        return string.Format(
                            "Virtual Disk Restored on VM <strong>{0}</strong> On Host <strong>{1}</strong>.  <br/>(Source Backup Location: <strong>{2}</strong>) <br/>Restored 1 Virtual Disk",
                            WebUtility.HtmlEncode(archivedJob.SourceVmName), WebUtility.HtmlEncode(archivedJob.DestinationHostLabel), WebUtility.HtmlEncode(archivedJob.SourceBackupLocationName)
                            );
                    }
                    return string.Format(
                        "Virtual Disk Restored on VM <strong>{0}</strong> On Host <strong>{1}</strong>.  <br/>(Source Backup Location: <strong>{2}</strong>) <br/>Restored {3} Virtual Disks",
                        WebUtility.HtmlEncode(archivedJob.SourceVmName), WebUtility.HtmlEncode(archivedJob.DestinationHostLabel), WebUtility.HtmlEncode(archivedJob.SourceBackupLocationName), archivedJob.OperationResult.FilesProcessedCount
                    );
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Every message goes through ErrorMessageMapper.Map and nothing is filtered, so there is
        /// one row per item of listData.
        /// </summary>
        public static DataTableResponse MapErrorHistoryList(List<ErrorMessage> listData, int totalRecords, int totalRecordsDisplay, string sEcho, ILogProvider logProvider)
        {
            var errorMessageBriefs = listData.Select(x => ErrorMessageMapper.Map(x)).ToList();

            var response = new DataTableResponse()
            {
                iTotalDisplayRecords = totalRecordsDisplay,
                iTotalRecords = totalRecords,
                sEcho = sEcho,
            };

            foreach (var errorMessageBrief in errorMessageBriefs)
            {
                //Job Details Popover
                var jobDetailsText = errorMessageBrief.ErrorMessageItems.Any() ? errorMessageBrief.ErrorMessageItems.First().ErrorText : string.Empty;
                // Only the first error item's text feeds the popover. JobDetailsTemplate is used
                // unchanged here, so data-content gets the same unencoded text as the div.
                string jobDetailsHtml = string.IsNullOrEmpty(jobDetailsText) ?
                    string.Empty :
                    string.Format(JobDetailsTemplate, errorMessageBrief.Guid, jobDetailsText, @"Error Details");


                // The column order is: icon carrying the Guid, VM Guid, job id, group Guid,
                // severity number, time, operation type text, VM name cell, encoded host name,
                // then the popover. Severity is formatted with the invariant culture so its digits
                // do not depend on the server locale. The VM cell is blank for configuration or
                // retention errors or when the name is blank.
                var rowData = new List<string>
                {
                    string.Format(ErrorGuidGridIconTemplate, errorMessageBrief.Guid, ErrorMessageMapper.MapGridIcon((ErrorMessageSeverity)errorMessageBrief.Severity)),
                    errorMessageBrief.VmGuid,
                    errorMessageBrief.JobId,
                    errorMessageBrief.ErrorGroupGuid,
                    errorMessageBrief.Severity.ToString(CultureInfo.InvariantCulture),
                    errorMessageBrief.ErrorTime,
                    Utilities.FormatErrorJobOperationTypeReadable((ErrorMessageOperationType)errorMessageBrief.OperationType),
                    (errorMessageBrief.OperationType == (int) ErrorMessageOperationType.Configuration || errorMessageBrief.OperationType == (int) ErrorMessageOperationType.Retention || string.IsNullOrWhiteSpace(errorMessageBrief.VmName)) ? "" : "<div class='clip text-bold'><i class='fa fa-desktop text-primary'></i> " + WebUtility.HtmlEncode(errorMessageBrief.VmName) + "</div>",
                    WebUtility.HtmlEncode(errorMessageBrief.HostName),
                    jobDetailsHtml
            };
                response.aaData.Add(rowData.ToArray());
            }

            return response;
        }
    }
}
