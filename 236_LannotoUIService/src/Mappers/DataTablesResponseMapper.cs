/*
 * Turns archived job records and error history records into the row format a DataTables grid
 * expects. The result is a DataTableResponse carrying the caller's totals and echo token, plus one
 * string array per row in aaData. Each cell is either plain text or an HTML fragment built from
 * the three format templates, and user-supplied names go through WebUtility.HtmlEncode before they
 * are inserted. MapArchivedOperationsList drives the archived-job path, calling MapCbtStatus for
 * the duration cell, GetHostHtml for the host cell and GetArchivedJobDetailsText for the popover
 * body. MapErrorHistoryList first runs each record through ErrorMessageMapper.Map and then builds
 * its cells. Both public methods are stateless and share only the constant templates.
 */
#region

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.UI.Service.Helpers;
using Lannoto.UI.Service.Interface.Dto;

#endregion

namespace Lannoto.UI.Service.Mappers
{
    public static class DataTablesResponseMapper
    {
        /// <summary>
        /// Placeholder {0} receives the CSS classes to add, which is an icon class and sometimes an
        /// extra marker class. Placeholder {1} receives the tooltip title; passing string.Empty
        /// gives an icon with an empty tooltip.
        /// </summary>
        public const string GridIconTemplate =
            "<div class='grid-notification-icon fa {0} tooltips' data-original-title='{1}'></div>";

        /// <summary>
        /// {0} becomes the data-id, {1} is details markup rendered as-is, {2} is the popover title
        /// and {3} the popover content. Callers pass an HtmlEncoded copy of {1} as {3} so the
        /// markup fits inside the single-quoted data-content attribute; the popover then renders it
        /// as HTML because data-html is true.
        /// </summary>
        public const string JobDetailsTemplate =
            "<a class='popovers'  title='{2}' href='javascript:;' data-trigger='focus'  data-html='true' data-placement='bottom' data-content='{3}'>Details </a></div><div class='job-details' data-id='{0}'>{1}</div>";

        /// <summary>
        /// {0} becomes the data-id, which is the error's Guid, and {1} is the severity icon class
        /// from ErrorMessageMapper.MapGridIcon; fa-warning always follows it.
        /// </summary>
        public const string ErrorGuidGridIconTemplate =
            "<div class='grid-notification-icon fa {1} fa-warning' data-id='{0}'></div>";

        /// <summary>
        /// Builds one grid row per archived job whose result is not Failed, keeping the input
        /// order. totalRecords and totalRecordsDisplay are copied as given and are not reduced for
        /// rows the filter drops. sEcho is returned unchanged so the grid can pair this response
        /// with its request.
        /// </summary>
        public static DataTableResponse MapArchivedOperationsList(
            List<Contracts.Data.Jobs.ArchivedJob> listData,
            int totalRecords,
            int totalRecordsDisplay,
            string sEcho,
            ILogProvider logProvider)
        {
            var response = new DataTableResponse
                           {
                               iTotalDisplayRecords = totalRecordsDisplay,
                               iTotalRecords = totalRecords,
                               sEcho = sEcho
                           };
            foreach (var item in
                     listData.Where(x => x.OperationResult.JobResult != Contracts.Data.Controllers.BaseResult.Failed))
            {
                // Durations are held in seconds. Example: TotalDuration 3600 and ActiveDuration
                // 3000 give the readable form of 3600 s, followed by "( active for ", the readable
                // form of the 600 s difference and ")". When ActiveDuration equals or exceeds
                // TotalDuration, only the total is shown.
                var duration = Utilities.FormatTimeSpanReadable(TimeSpan.FromSeconds(item.OperationResult.TotalDuration));
                if (item.OperationResult.ActiveDuration < item.OperationResult.TotalDuration)
                {
                    duration +=
                        "( active for " + Utilities.FormatTimeSpanReadable(
                            TimeSpan.FromSeconds(
                                item.OperationResult.TotalDuration - item.OperationResult.ActiveDuration)) + ")";
                }
                else
                {
                    duration =
                        Utilities.FormatTimeSpanReadable(TimeSpan.FromSeconds(item.OperationResult.TotalDuration));
                }
                // A zero total overrides both branches above and leaves the duration empty, so
                // MapCbtStatus returns either an empty string or only the CBT note.
                if (item.OperationResult.TotalDuration == 0)
                {
                    duration = string.Empty;
                }
                var operationType = Utilities.FormatJobOperationTypeReadable(
                    item.JobType.OperationType,
                    item.JobType.SubOperationType);
                // Only UI-triggered jobs get a trigger icon after the operation name, and that
                // icon's tooltip is left empty.
                if (item.TriggerType == Contracts.Data.Jobs.TriggerType.Ui)
                {
                    operationType = operationType
                                    + "&nbsp"
                                    + string.Format(
                                        GridIconTemplate,
                                        JobMapper.MapTriggerTypeIcon(item.TriggerType),
                                        string.Empty);
                }
                // The size cell is filled only for Succeeded jobs. Example: treated 40 MB against
                // original 100 MB gives the readable treated size, then "(Compressed from", then
                // the readable original size. An equal or larger treated size shows the treated
                // size alone.
                var source = item.OperationResult.JobResult == Contracts.Data.Controllers.BaseResult.Succeeded
                                 ? item.OperationResult.TreatedSizeProcessed
                                   < item.OperationResult.OriginalSizeProcessed
                                       ? string.Format(
                                           "{0} (Compressed from {1})",
                                           Utilities.FormatBytesReadable(item.OperationResult.TreatedSizeProcessed),
                                           Utilities.FormatBytesReadable(item.OperationResult.OriginalSizeProcessed))
                                       : Utilities.FormatBytesReadable(item.OperationResult.TreatedSizeProcessed)
                                 : string.Empty;
                // Only the first top-level error brief is used. It is null when the list is empty,
                // which leaves out both the error marker class and the error text.
                var lastErrorMessage = item.OperationResult.TopLevelErrorMessageBriefs.FirstOrDefault();
                // The result's enum member name, for example Succeeded, becomes the status icon's
                // tooltip.
                var operationResultText = Enum.GetName(
                    typeof(Contracts.Data.Controllers.BaseResult),
                    item.OperationResult.JobResult);
                // toggle-job-error is added to the icon classes only when an error brief exists.
                var statusText = string.Format(
                    GridIconTemplate,
                    JobMapper.MapGridIcon(item.OperationResult) + (lastErrorMessage != null ? " toggle-job-error" : ""),
                    operationResultText);
                // Info
                var jobDetailsText = GetArchivedJobDetailsText(item);
                // The message comes from the brief's code and parameters through
                // ErrorMessageMapper, so the grid shows the mapped text rather than the stored
                // brief. The final true is passed through unchanged, and its effect is decided in
                // that mapper.
                var errorText = lastErrorMessage != null
                                    ? ErrorMessageMapper.GetErrorMessageTextByCode(
                                        lastErrorMessage.ErrorCode,
                                        lastErrorMessage.ErrorParameters,
                                        logProvider,
                                        true)
                                    : string.Empty;
                // A <br/> separator is inserted only when both parts are present, so a popover
                // with only details or only an error has no stray break.
                if (!string.IsNullOrEmpty(jobDetailsText) && !string.IsNullOrEmpty(errorText))
                {
                    jobDetailsText += "<br/>";
                }
                jobDetailsText += string.IsNullOrEmpty(errorText)
                                      ? string.Empty
                                      : string.Format("<strong>Error:</strong> <br/>{0}", errorText);
                // The whole popover link is omitted when there is neither a job description nor
                // error text.
                var infoText = string.IsNullOrEmpty(jobDetailsText)
                                   ? string.Empty
                                   : string.Format(
                                       JobDetailsTemplate,
                                       item.ID,
                                       jobDetailsText,
                                       "Operation Details",
                                       WebUtility.HtmlEncode(jobDetailsText));

                // The position of each value is its column index in the aaData row, so changing
                // the order or the count shifts every later column. The first four cells are raw
                // identifiers and the rest are display markup or text.
                var t = new List<string>
                        {
                            item.ID,
                            item.JobId,
                            item.SourceHostId,
                            item.SourceVirtualMachineSystemId,
                            statusText,
                            Utilities.FormatDateTime(item.OperationTime, string.Empty, false, false, false),
                            operationType,
                            GetHostHtml(item.SourceHostType, item.SourceHostLabel),
                            string.Format(
                                "<div class='clip text-bold'><i class='fa fa-desktop text-primary'></i> {0}</div>",
                                WebUtility.HtmlEncode(item.SourceVmName)),
                            MapCbtStatus(
                                duration,
                                item.CbtBackupStatus,
                                item.CbtValidationStatus,
                                item.SourceHostType == Contracts.Data.Config.HostType.HyperV
                                && item.OperationResult.JobResult == Contracts.Data.Controllers.BaseResult.Succeeded),
                            source,
                            item.Deleted ? "<span class='label text-xxs label-outline'>Retention Purged</span>" : string.Empty,
                            errorText == null ? string.Empty : string.Format("<div class='clip'>{0}</div>", errorText),
                            infoText
                        };
                response.aaData.Add(t.ToArray());
            }
            return response;
        }

        /// <summary>
        /// Returns the duration, optionally followed by a "CBT Skipped" label whose info icon
        /// carries an explanatory tooltip. It returns the duration alone when isValid is false or
        /// when the backup status sets hideStatus.
        /// </summary>
        private static string MapCbtStatus(
            string duration,
            Contracts.Data.BackupData.BackupCbtStatus cbtBackupStatus,
            Contracts.Data.CBT.ValidationStatus cbtValidationStatus,
            bool isValid)
        {
            if (!isValid)
            {
                return duration;
            }
            var hideStatus = false;
            var statusText = string.Empty;
            // Statuses with a specific explanation set statusText. The full-copy statuses listed
            // below, and any status not listed, set hideStatus so no note is shown.
            switch (cbtBackupStatus)
            {
                case Contracts.Data.BackupData.BackupCbtStatus.CbtAgentLowLevelDeviceError:
                    statusText =
                        "CBT has encountered an issue and has been disabled to ensure that backup integrity is not affected. Restarting the Lannoto Hyper-V Host Agent on the Host will renable CBT. If this issue reoccurs you should contact support@vendor.example for further assistance.";
                    break;
                case Contracts.Data.BackupData.BackupCbtStatus.CbteLowLevelDeviceError:
                    statusText =
                        "CBT has encountered an issue and has been disabled for this backup only, to ensure that backup integrity is not affected. Future backups for this Virtual machine will once again attempt to use CBT. If this issue reoccurs you should contact support@vendor.example for further assistance.";
                    break;
                case Contracts.Data.BackupData.BackupCbtStatus.CbtSkippedAsNothingChanged:
                    statusText =
                        "CBT has been skipped for this backup since it was not tracking changes since the previous backup. CBT should be available for the next backup.";
                    break;
                case Contracts.Data.BackupData.BackupCbtStatus.CbtDriverMissingOrOutOfDate:
                    statusText =
                        "The driver required for Hyper-V CBT to be enabled is not installed, or cannot be installed on this Host. Please reinstall Lannoto VM Backup or contact support@vendor.example for further assistance. (Windows Server 2008 R2 hosts are not supported).";
                    break;
                case Contracts.Data.BackupData.BackupCbtStatus.CbtTemporarilyNotAvailable:
                    // The trailing colon marks this text as a prefix that still waits for a reason
                    // from the validation status handled below.
                    statusText = "CBT is temporarily unavailable for the current backup due to the following reason:";
                    break;
                // Full copy, no specific reason to show:
                case Contracts.Data.BackupData.BackupCbtStatus.CbtSkippedAsNotEnabled:
                case Contracts.Data.BackupData.BackupCbtStatus.CbtSkippedAsFirstTime:
                case Contracts.Data.BackupData.BackupCbtStatus.CbtDisabledForLegacyProfile:
                case Contracts.Data.BackupData.BackupCbtStatus.SkippedAsReplicaTarget:
                case Contracts.Data.BackupData.BackupCbtStatus.CbtSkippedForWin8HostVersion:
                case Contracts.Data.BackupData.BackupCbtStatus.CbtSkippedAsVmNoLongerEnabled:
                    hideStatus = true;
                    break;
                default:
                    hideStatus = true;
                    break;
            }
            // Reasons are appended only for CbtTemporarilyNotAvailable. Each reason begins with a
            // space so it reads on from the colon-ended prefix.
            if (cbtBackupStatus == Contracts.Data.BackupData.BackupCbtStatus.CbtTemporarilyNotAvailable)
            {
                switch (cbtValidationStatus)
                {
                    // None and any unlisted validation value append nothing, so the prefix still
                    // ends in ':'.
                    case Contracts.Data.CBT.ValidationStatus.None:
                        break;
                    case Contracts.Data.CBT.ValidationStatus.BackupWasCancelled:
                        statusText +=
                            " The previous backup has been aborted by the user or has failed. CBT is only available for backups where the previous backup was successful.";
                        break;
                    case Contracts.Data.CBT.ValidationStatus.BackupWasTooLongAgo:
                        statusText +=
                            " The current Virtual Machine has not been backed up in more than a week, causing Lannoto VM Backup to perform a full scan for changes.";
                        break;
                    case Contracts.Data.CBT.ValidationStatus.DeviceNoLongerEnabled:
                        statusText +=
                            " CBT has been disabled for the current backup due to the Virtual Machine being in a redirected I/O state since the last backup.";
                        break;
                    case Contracts.Data.CBT.ValidationStatus.HyperVHostMigrationDetected:
                        statusText +=
                            " CBT has been disabled for the current backup due to migration of the Virtual Machine across Hyper-V cluster nodes.";
                        break;
                    case Contracts.Data.CBT.ValidationStatus.ReplicaRelationshipEndedOrBroken:
                        statusText +=
                            " CBT is currently disabled for the Virtual Machine since it is a replica target. This type of backup source is not supported.";
                        break;
                    case Contracts.Data.CBT.ValidationStatus.ServiceRestartedSinceLastBackup:
                        statusText +=
                            " The Lannoto Hyper-V Host Agent Service has been restarted since the last successful backup. A service restart will require that CBT tracking data is reset.";
                        break;
                    case Contracts.Data.CBT.ValidationStatus.TimezoneChangeDetected:
                        statusText +=
                            " It has been detected that the system clock of the Hyper-V host has changed time since the last backup. CBT has been temporarily disabled and will be available for the next backup.";
                        break;
                    case Contracts.Data.CBT.ValidationStatus.DevicePathChangeDetected:
                        statusText +=
                            " CBT has been skipped for this backup due to an issue with the Lannoto Hyper-V CBT driver.";
                        break;
                    case Contracts.Data.CBT.ValidationStatus.VirtualMachinePowerStateChanged:
                        statusText +=
                            " The Virtual Machine has been restarted or powered off since the last successful backup. This requires that CBT tracking data is reset. If the Virtual Machine remains powered off for a number of hours then CBT will start tracking again with the Virtual Machine in a powered off state.";
                        break;
                    default:
                        break;
                }
            }
            // Example: CbtTemporarilyNotAvailable with ValidationStatus.None keeps the colon-ended
            // prefix, so it is replaced here by a complete sentence instead of showing a dangling
            // colon. With BackupWasCancelled the text ends in a period and is kept.
            if (cbtBackupStatus == Contracts.Data.BackupData.BackupCbtStatus.CbtTemporarilyNotAvailable
                && statusText.EndsWith(":"))
            {
                statusText = "CBT is temporarily unavailable for the current backup.";
            }
            // This is checked after the text is built, so hidden statuses still pass through the
            // switches above, but their text is discarded.
            if (hideStatus)
            {
                return duration;
            }
            // statusText becomes the tooltip in the single-quoted data-original-title attribute,
            // and the two &nbsp; entities separate the note from the duration.
            return "<span>" + duration + "&nbsp;&nbsp;<span class='text-primary'>(CBT Skipped <i class='fa fa-info-circle cursor-pointer tooltips' data-original-title='"
                   + statusText + "'></i>)</span></span>";
        }

        /// <summary>
        /// Builds the host cell: the type-specific icon from HostMapper.MapGridIconForType with a
        /// fixed tooltip, then a non-breaking space and the HTML-encoded host label. The tooltip is
        /// one title for HostType.HyperV and another for every other host type.
        /// </summary>
        private static string GetHostHtml(Contracts.Data.Config.HostType hostType, string hostLabel)
        {
            return string.Format(
                GridIconTemplate,
                HostMapper.MapGridIconForType(hostType),
                hostType == Contracts.Data.Config.HostType.HyperV ? "Microsoft Hyper-V" : "VmWare") + "&nbsp;"
                   + WebUtility.HtmlEncode(hostLabel);
        }

        /// <summary>
        /// Returns the popover body for an archived job, chosen by its operation type. Each branch
        /// requires its own set of name and location fields to be non-empty and returns
        /// string.Empty if any is missing. Field values are HTML-encoded, while the surrounding
        /// &lt;strong&gt; and &lt;br/&gt; markup is kept.
        /// </summary>
        private static string GetArchivedJobDetailsText(Lannoto.Contracts.Data.Jobs.ArchivedJob archivedJob)
        {
            switch (archivedJob.JobType.OperationType)
            {
                case Contracts.Data.Jobs.JobOperationType.Backup:
                    if (string.IsNullOrEmpty(archivedJob.SourceVmName)
                        || string.IsNullOrEmpty(archivedJob.SourceHostLabel)
                        || string.IsNullOrEmpty(archivedJob.SourceBackupLocationDetails))
                    {
                        return string.Empty;
                    }
                    return string.Format(
                        "Backed up VM <strong>{0}</strong> On Host <strong>{1}</strong> <br/>" +
                        "To Location <strong>{2}</strong>",
                        WebUtility.HtmlEncode(archivedJob.SourceVmName),
                        WebUtility.HtmlEncode(archivedJob.SourceHostLabel),
                        WebUtility.HtmlEncode(archivedJob.SourceBackupLocationDetails));
                // Clone and Offsite check the same four fields and differ only in wording. They
                // use SourceBackupLocationName for the source, where Backup uses
                // SourceBackupLocationDetails.
                case Contracts.Data.Jobs.JobOperationType.Clone:
                    if (string.IsNullOrEmpty(archivedJob.SourceVmName) || string.IsNullOrEmpty(
                                                                              archivedJob.SourceHostLabel)
                        || string.IsNullOrEmpty(archivedJob.SourceBackupLocationName)
                        || string.IsNullOrEmpty(archivedJob.DestinationBackupLocationDetails))
                    {
                        return string.Empty;
                    }
                    return string.Format(
                        "Seeded the backup of VM <strong>{0}</strong> On Host <strong>{1}</strong> <br/>" +
                        "On Location: <strong>{2}</strong> <br/>To Location: <strong>{3}</strong>",
                        WebUtility.HtmlEncode(archivedJob.SourceVmName),
                        WebUtility.HtmlEncode(archivedJob.SourceHostLabel),
                        WebUtility.HtmlEncode(archivedJob.SourceBackupLocationName),
                        WebUtility.HtmlEncode(archivedJob.DestinationBackupLocationDetails));
                case Contracts.Data.Jobs.JobOperationType.Offsite:
                    if (string.IsNullOrEmpty(archivedJob.SourceVmName) || string.IsNullOrEmpty(
                                                                              archivedJob.SourceHostLabel)
                        || string.IsNullOrEmpty(archivedJob.SourceBackupLocationName)
                        || string.IsNullOrEmpty(archivedJob.DestinationBackupLocationDetails))
                    {
                        return string.Empty;
                    }
                    return string.Format(
                        "Took an Offsite Copy of the backup of <br/>VM <strong>{0}</strong> On Host <strong>{1}</strong> <br/>" +
                        "On Location: <strong>{2}</strong> <br/>To Location: <strong>{3}</strong>",
                        WebUtility.HtmlEncode(archivedJob.SourceVmName),
                        WebUtility.HtmlEncode(archivedJob.SourceHostLabel),
                        WebUtility.HtmlEncode(archivedJob.SourceBackupLocationName),
                        WebUtility.HtmlEncode(archivedJob.DestinationBackupLocationDetails));
                // Restore and Recover share one text, which names the destination VM and
                // destination host, with the source location shown last.
                case Contracts.Data.Jobs.JobOperationType.Restore:
                case Contracts.Data.Jobs.JobOperationType.Recover:
                    if (string.IsNullOrEmpty(archivedJob.SourceVmName)
                        || string.IsNullOrEmpty(archivedJob.DestinationVmName)
                        || string.IsNullOrEmpty(archivedJob.DestinationHostLabel)
                        || string.IsNullOrEmpty(archivedJob.SourceBackupLocationDetails))
                    {
                        return string.Empty;
                    }
                    return string.Format(
                        "Restored VM <strong>{0}</strong> <br/>As VM <strong>{1}</strong> On Host <strong>{2}</strong>.  " +
                        "<br/>(Source Backup Location: <strong>{3}</strong>)",
                        WebUtility.HtmlEncode(archivedJob.SourceVmName),
                        WebUtility.HtmlEncode(archivedJob.DestinationVmName),
                        WebUtility.HtmlEncode(archivedJob.DestinationHostLabel),
                        WebUtility.HtmlEncode(archivedJob.SourceBackupLocationDetails));
            }

            // Any operation type without a case above yields no details, so its row has no popover
            // link unless it has error text.
            return string.Empty;
        }

        /// <summary>
        /// Builds one grid row per error message in input order. The totals and sEcho are passed
        /// through just as for archived jobs.
        /// </summary>
        public static DataTableResponse MapErrorHistoryList(
            List<Contracts.Data.Messages.ErrorMessage> listData,
            int totalRecords,
            int totalRecordsDisplay,
            string sEcho,
            ILogProvider logProvider)
        {
            // Select is lazy, so ErrorMessageMapper.Map runs for each record only as the foreach
            // below reaches it, and logProvider is used at that point.
            var mappedList = listData.Select(x => ErrorMessageMapper.Map(x, logProvider));
            var response = new DataTableResponse
                           {
                               iTotalDisplayRecords = totalRecordsDisplay,
                               iTotalRecords = totalRecords,
                               sEcho = sEcho
                           };
            foreach (var listItem in mappedList)
            {
                // Only the first error item's text is shown. An empty item list gives an empty
                // brief and therefore no details link.
                var errorMessageBrief = listItem.ErrorMessageItems.Any()
                                            ? listItem.ErrorMessageItems.First().ErrorText
                                            : string.Empty;
                var errorText = string.IsNullOrEmpty(errorMessageBrief)
                                    ? string.Empty
                                    : string.Format(
                                        JobDetailsTemplate,
                                        listItem.Guid,
                                        errorMessageBrief,
                                        "Error Details",
                                        WebUtility.HtmlEncode(errorMessageBrief));
                // The first cell is the severity icon tagged with the error Guid, with Severity
                // cast to ErrorMessageSeverity to choose it. Severity is also written as an
                // invariant-culture number so the text does not depend on the server's culture.
                // The operation type's member name is spaced out by AddSpacesToSentence for
                // display.
                var t = new List<string>
                        {
                            string.Format(
                                ErrorGuidGridIconTemplate,
                                listItem.Guid,
                                ErrorMessageMapper.MapGridIcon((ErrorMessageSeverity)listItem.Severity)),
                            listItem.VmGuid,
                            listItem.JobId,
                            listItem.ErrorGroupGuid,
                            listItem.Severity.ToString(CultureInfo.InvariantCulture),
                            listItem.ErrorTime,
                            Utilities.AddSpacesToSentence(Enum.GetName(typeof(Contracts.Data.Messages.ErrorMessageOperationType), listItem.OperationType)),
                            string.Format(
                                "<div class='clip text-bold'><i class='fa fa-desktop text-primary'></i> {0}</div>",
                                WebUtility.HtmlEncode(listItem.VmName)),
                            WebUtility.HtmlEncode(listItem.HostName),
                            errorText
                        };
                response.aaData.Add(t.ToArray());
            }

            return response;
        }
    }

}
