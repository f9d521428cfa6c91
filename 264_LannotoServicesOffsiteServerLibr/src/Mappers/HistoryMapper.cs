/*
 * Turns archived job records, error messages and column sort settings into the DTO shapes of the
 * offsite server service contracts. Each list overload passes every element through its
 * single-item overload. MapWidget builds one display row per archived job from three pieces: a
 * result enum, an info sentence and a label, with the text looked up from AosUiStrings in the
 * caller's culture. The object initializer builds OperationInfo before OperationLabel, and
 * MapOperationLabel can clear HasWarnings on a cancelled record, so the info text and the row's
 * HasWarnings still see the original flag. Error codes on failed or warned jobs become localized
 * messages, and the raw code is used if that lookup throws.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Lannoto.Common.Error;
using Lannoto.Common.Tracing;
using static Lannoto.Contracts.Data.History.OperationHistoryFilter;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.OffsiteServer.Service.Data.Dto;
using static Lannoto.Contracts.OffsiteServer.Service.Data.Dto.Enums;
using Lannoto.Resources.Strings;
using Lannoto.Services.OffsiteServer.Library.Helpers;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using MapperUtilities = Lannoto.Contracts.Mappers.Helpers.Utilities;
using JobOperationType = Lannoto.Vmb.SharedContracts.Data.Jobs.JobOperationType;
using JobSubOperationType = Lannoto.Vmb.SharedContracts.Data.Jobs.JobSubOperationType;

namespace Lannoto.Services.OffsiteServer.Library.Mappers {
    public static class HistoryMapper {
        /// <summary>
        /// A null list makes Select throw. A null element fails in the single-item overload,
        /// because that overload reads its members without a check.
        /// </summary>
        public static List<OperationHistoryBrief> MapOperationHistory(List<ArchivedJob> items) {
            return items.Select(MapOperationHistory).ToList();
        }

        /// <summary>
        /// Flattens the nested JobType and OperationResult into one flat brief, so both must be
        /// non-null on every record.
        /// </summary>
        public static OperationHistoryBrief MapOperationHistory(ArchivedJob item) {
            return new OperationHistoryBrief {
                Id = item.ID,
                JobOperationType = item.JobType.OperationType,
                Deleted = item.Deleted,
                DestinationBackupLocationDetails = item.DestinationBackupLocationDetails,
                DestinationHostLabel = item.DestinationHostLabel,
                DestinationVmName = item.DestinationVmName,
                HasWarnings = item.OperationResult.HasWarnings,
                JobId = item.JobId,
                JobResult = item.OperationResult.JobResult,
                JobSubOperationType = item.JobType.SubOperationType,
                OperationTime = item.OperationTime,
                OriginalSizeProcessed = item.OperationResult.OriginalSizeProcessed,
                SourceBackupLocationDetails = item.SourceBackupLocationDetails,
                SourceBackupLocationName = item.SourceBackupLocationName,
                SourceHostLabel = item.SourceHostLabel,
                SourceHostName = item.SourceHostName,
                SourceHostType = item.SourceHostType,
                SourceVmName = item.SourceVmName,
                TotalDuration = item.OperationResult.TotalDuration,
                TreatedSizeProcessed = item.OperationResult.TreatedSizeProcessed,
                TriggerType = item.TriggerType,
                EntityType = item.EntityType
            };
        }

        /// <summary>
        /// Unlike the operation overload, null elements are allowed here: each one becomes a null
        /// entry at the same position in the result.
        /// </summary>
        public static List<ErrorHistoryResultBrief> MapErrorHistory(List<ErrorMessage> items) {
            return items.Select(MapErrorHistory).ToList();
        }

        public static ErrorHistoryResultBrief MapErrorHistory(ErrorMessage item) {
            if (item == null) {
                return null;
            }

            return new ErrorHistoryResultBrief {
                Guid = item.Guid,
                JobId = item.JobId,
                ErrorTime = item.ErrorTime,
                ErrorTimeOffset = item.ErrorTimeOffset,
                ErrorTimeTz = item.ErrorTimeTz,
                HidePopup = item.HidePopup,
                HostName = item.HostName,
                OperationType = item.OperationType,
                Severity = item.Severity,
                VmName = item.VmName
            };
        }

        public static List<ColumnSorting> MapColumnSorting(List<ColumnSortingBrief> sortingBriefs) {
            return sortingBriefs.Select(MapColumnSorting).ToList();
        }

        /// <summary>
        /// Copies only the column name and the sort direction; the two types carry nothing else
        /// here.
        /// </summary>
        public static ColumnSorting MapColumnSorting(ColumnSortingBrief sortingBrief) {
            return new ColumnSorting {
                ColumnName = sortingBrief.ColumnName,
                SortAsc = sortingBrief.SortAsc
            };
        }

        /// <summary>
        /// Rows keep the input order. Host label and VM name come from the source side, and fall
        /// back to the destination side only when the source value is null or empty.
        /// </summary>
        public static List<OperationRowBrief> MapWidget(List<ArchivedJob> operationHistory, CultureInfo culture, string productName) {
            var list = new List<OperationRowBrief>();
            foreach (var archivedJob in operationHistory) {
                list.Add(new OperationRowBrief {
                    Timestamp = archivedJob.OperationTime,
                    HostId = archivedJob.SourceHostId,
                    ClusterId = archivedJob.ClusterId,
                    VirtualMachineSystemId = archivedJob.SourceVirtualMachineSystemId,
                    HostLabel = string.IsNullOrEmpty(archivedJob.SourceHostLabel) ? archivedJob.DestinationHostLabel : archivedJob.SourceHostLabel,
                    OperationResult = MapOperationResult(archivedJob.OperationResult.JobResult),
                    HasWarnings = archivedJob.OperationResult.HasWarnings,
                    VirtualMachineName = string.IsNullOrEmpty(archivedJob.SourceVmName) ? archivedJob.DestinationVmName : archivedJob.SourceVmName,
                    OperationInfo = MapOperationInfoFirst(archivedJob, culture, productName),
                    OperationLabel = MapOperationLabel(archivedJob, culture),
                    JobId = archivedJob.JobId,
                    JobOperationType = (int)archivedJob.JobType.OperationType,
                    EntityType = archivedJob.EntityType
                });
            }

            return list;
        }

        /// <summary>
        /// Success maps to Successful. Unknown, and any value not listed here, maps to Unknown.
        /// </summary>
        private static OperationResult MapOperationResult(BaseResult result) {
            switch (result) {
            case BaseResult.Cancelled:
                return OperationResult.Cancelled;
            case BaseResult.Failed:
                return OperationResult.Failed;
            case BaseResult.InProgress:
                return OperationResult.InProgress;
            case BaseResult.Postponed:
                return OperationResult.Postponed;
            case BaseResult.Success:
                return OperationResult.Successful;
            default:
                return OperationResult.Unknown;
            }
        }

        /// <summary>
        /// Builds the free-text detail shown next to a history row. The result is null for
        /// combinations that no branch sets, such as successful sync jobs, in-progress or postponed
        /// jobs, or failures that have no error code.
        /// </summary>
        private static string MapOperationInfoFirst(ArchivedJob record, CultureInfo culture, string productName) {
            var operationInfo = (string)null;
            var strTo = AosUiStrings.ResourceManager.GetString("str_to", culture);
            var strForDuration = string.Empty;

            // TotalDuration is in seconds. Zero or a negative value leaves strForDuration empty,
            // so no parenthesised duration is added anywhere below.
            if (record.OperationResult.TotalDuration > 0) {
                strForDuration = " (" + Utilities.FormatTimeSpanReadable(TimeSpan.FromSeconds(record.OperationResult.TotalDuration), culture) + ")";
            }
            // Only clean successes get the per-type summary. A success with warnings drops to the
            // branch that shows an error message.
            if (record.OperationResult.JobResult == BaseResult.Success && !record.OperationResult.HasWarnings) {
                switch (record.JobType.OperationType) {
                case JobOperationType.OffsiteCopySync:
                case JobOperationType.OffsiteCopyReplicationSync:
                    break;
                case JobOperationType.Backup:
                case JobOperationType.OffsiteCopyMaintenance:
                    // A zero original size gives the "no changes" text. It also keeps the
                    // percentage division below from dividing by zero.
                    if (record.OperationResult.OriginalSizeProcessed == 0) {
                        operationInfo = AosUiStrings.ResourceManager.GetString("str_No_Changes", culture) + strForDuration;
                    } else {
                        var strShould = AosUiStrings.ResourceManager.GetString("str_Backed_Up", culture);
                        // Strips the leading space and the outer parentheses, giving "5 min" from
                        // " (5 min)".
                        var strForDurationInConjunction = strForDuration.TrimStart(' ', '(').TrimEnd(')');
                        var savings = Utilities.FormatBytesReadable(record.OperationResult.OriginalSizeProcessed, culture);
                        var treatedSize = Utilities.FormatBytesReadable(record.OperationResult.TreatedSizeProcessed, culture);
                        // The cast to decimal keeps the fraction. For example, original 1000 and
                        // treated 250 give (750 / 1000) * 100 = 75. A treated size larger than the
                        // original gives a negative value, which shows no savings.
                        var diffInPercent = ((decimal)(record.OperationResult.OriginalSizeProcessed - record.OperationResult.TreatedSizeProcessed) / record.OperationResult.OriginalSizeProcessed) * 100;
                        var totalSavings = string.Empty;
                        
                        // Savings under 1% are left out. The cap at 99 stops Math.Round from
                        // showing 100%: for example, 99.6 is capped to 99, not rounded to 100.
                        // Math.Round on a decimal rounds midpoints to even, so 2.5 shows as 2.
                        if (diffInPercent >= 1) {
                            if (diffInPercent > 99) {
                                diffInPercent = 99;
                            }
                            totalSavings = string.Format("({0} {1} {2}% {3})", AosUiStrings.ResourceManager.GetString("str_Data_Transferred", culture), treatedSize, Math.Round(diffInPercent),
                                AosUiStrings.ResourceManager.GetString("str_Total_Savings", culture));
                        }
                        
                        // Empty duration or savings parts still leave their separating spaces in
                        // the string.
                        operationInfo = strShould + " " + savings + " " + strForDurationInConjunction + " " + totalSavings;
                    }
                    break;
                case JobOperationType.MigrationRestore:
                    operationInfo = AosUiStrings.ResourceManager.GetString("str_Migrated", culture) + " " + strForDuration;
                    break;
                case JobOperationType.Restore:
                case JobOperationType.OffsiteRestore:
                    var msgForm = string.Empty;
                    // The sandbox text is joined to the "restored as" text with no space in
                    // between, so any spacing must come from the resource strings.
                    if (record.JobType.SubOperationType == JobSubOperationType.Sandbox) {
                        msgForm += AosUiStrings.ResourceManager.GetString("str_Sandbox", culture);
                    }

                    msgForm += AosUiStrings.ResourceManager.GetString("str_Restored_as", culture);
                    // Gives "<restored as> <dest VM> <to> <dest host> (<duration>)". A null
                    // destination name or label shows as an empty gap.
                    operationInfo = msgForm + " " + record.DestinationVmName + " " + strTo + " " + record.DestinationHostLabel + " " + strForDuration;
                    break;
                case JobOperationType.BackupToSeed:
                    operationInfo = AosUiStrings.ResourceManager.GetString("str_Seeded_to_Disk", culture) + " " + strForDuration;
                    break;
                case JobOperationType.VerificationByBackup:
                    operationInfo = AosUiStrings.ResourceManager.GetString("str_Verified", culture) + " " + strForDuration;
                    break;
                }
            } else if (record.OperationResult.JobResult == BaseResult.Cancelled) {
                operationInfo = AosUiStrings.ResourceManager.GetString("str_Operation_Aborted_by_User", culture);
            } else if (record.OperationResult.JobResult == BaseResult.Failed || record.OperationResult.HasWarnings) {
                // Only the first top-level error brief is used. Concatenating onto a null string
                // in C# yields just the translated text.
                if (record.OperationResult.TopLevelErrorMessageBriefs != null && record.OperationResult.TopLevelErrorMessageBriefs.Any()) {
                    var firstErrorMsg = record.OperationResult.TopLevelErrorMessageBriefs.First();
                    if (!string.IsNullOrEmpty(firstErrorMsg.ErrorCode)) {
                        operationInfo += TranslateErrorCode(firstErrorMsg, culture, productName);
                    }
                }
            }

            return operationInfo;
        }

        /// <summary>
        /// Builds the label as "&lt;status&gt; &lt;operation&gt;", or as "&lt;operation&gt;
        /// &lt;with warnings&gt;" when no status word was chosen.
        /// </summary>
        private static string MapOperationLabel(ArchivedJob record, CultureInfo culture) {
            var operationLabel = string.Empty;

            // The status word is chosen only when there are no warnings or the job was cancelled.
            // A warned, non-cancelled job keeps operationLabel empty and gets the warnings form.
            if (!record.OperationResult.HasWarnings || record.OperationResult.JobResult == BaseResult.Cancelled) {
                switch (record.OperationResult.JobResult) {
                case BaseResult.Cancelled:
                    // This clears the flag on the caller's record. The Backup case below then
                    // picks "Backup" rather than "Backed Up", so the label reads as aborted with
                    // no warnings.
                    record.OperationResult.HasWarnings = false;
                    operationLabel = AosUiStrings.ResourceManager.GetString("str_Aborted", culture);
                    break;
                case BaseResult.Failed:
                    operationLabel = AosUiStrings.ResourceManager.GetString("str_Failed", culture);
                    break;
                case BaseResult.InProgress:
                    operationLabel = AosUiStrings.ResourceManager.GetString("str_In_Progress", culture);
                    break;
                case BaseResult.Postponed:
                    operationLabel = AosUiStrings.ResourceManager.GetString("str_Postponed", culture);
                    break;
                case BaseResult.Success:
                    operationLabel = AosUiStrings.ResourceManager.GetString("str_Successful", culture);
                    break;
                case BaseResult.Unknown:
                    operationLabel = AosUiStrings.ResourceManager.GetString("str_Unknown", culture);
                    break;
                }
            }

            string operationLabelText;
            // The operation noun is chosen separately from the status, so every result value can
            // be paired with every operation type.
            switch (record.JobType.OperationType) {
            case JobOperationType.Backup:
                // A warned backup uses the "Backed Up" text, giving "<Backed Up> <with Warnings>".
                if (!record.OperationResult.HasWarnings) {
                    operationLabelText = AosUiStrings.ResourceManager.GetString("str_Backup", culture);
                } else {
                    operationLabelText = AosUiStrings.ResourceManager.GetString("str_Backed_Up", culture);
                }

                break;
            case JobOperationType.MigrationRestore:
                operationLabelText = AosUiStrings.ResourceManager.GetString("str_Migration", culture);
                break;
            case JobOperationType.OffsiteCopyMaintenance:
                operationLabelText = AosUiStrings.ResourceManager.GetString("str_Offsite_Copy", culture);
                break;
            case JobOperationType.OffsiteRestore:
                if (record.JobType.SubOperationType == JobSubOperationType.Sandbox) {
                    operationLabelText = AosUiStrings.ResourceManager.GetString("str_Offsite_Sandbox_Restore", culture);
                } else {
                    operationLabelText = AosUiStrings.ResourceManager.GetString("str_Offsite_Restore", culture);
                }

                break;
            case JobOperationType.Restore:
                if (record.JobType.SubOperationType == JobSubOperationType.Sandbox) {
                    operationLabelText = AosUiStrings.ResourceManager.GetString("str_Sandbox_Restore", culture);
                } else {
                    operationLabelText = AosUiStrings.ResourceManager.GetString("str_Restore", culture);
                }

                break;
            case JobOperationType.OffsiteCopyReplicationSync:
            case JobOperationType.OffsiteCopySync:
                operationLabelText = AosUiStrings.ResourceManager.GetString("str_Retention", culture);
                break;
            case JobOperationType.BackupToSeed:
                // The SeedCopy sub-type picks the export text. Every other BackupToSeed sub-type
                // shows the seed-to-disk text.
                operationLabelText = AosUiStrings.ResourceManager.GetString(record.JobType.SubOperationType == JobSubOperationType.SeedCopy
                    ? "str_Seed_Export"
                    : "str_Seed_to_Disk", culture);
                break;
            case JobOperationType.VerificationByBackup:
                operationLabelText = AosUiStrings.ResourceManager.GetString("str_Verification", culture);
                break;
            case JobOperationType.SeedImport:
                operationLabelText = AosUiStrings.ResourceManager.GetString("str_Seed_Import", culture);
                break;
            case JobOperationType.Replication:
                operationLabelText = AosUiStrings.ResourceManager.GetString("str_Replication", culture);
                break;
            case JobOperationType.ReplicationImport:
                operationLabelText = AosUiStrings.ResourceManager.GetString("str_ReplicationImport", culture);
                break;
            // Operation types not listed above fall back to a generic "operation" word.
            default:
                operationLabelText = AosUiStrings.ResourceManager.GetString("str_Operation", culture);
                break;
            }

            // If the status switch matched nothing, or the resource lookup returned null or empty,
            // the warnings form is returned even for a job with no warnings.
            if (!string.IsNullOrEmpty(operationLabel)) {
                return operationLabel + " " + operationLabelText;
            }

            var strWarns = AosUiStrings.ResourceManager.GetString("str_with_Warnings", culture);
            return operationLabelText + " " + strWarns;
        }

        /// <summary>
        /// Resolves an error brief into a localized message, swaps in the given product name, and
        /// appends the raw code in parentheses.
        /// </summary>
        private static string TranslateErrorCode(ErrorMessageBrief errorMessageBrief, CultureInfo culture, string productName) {
            try {
                ErrorInfo errorInfo;
                // When a type name is given it picks the resource source for the code. When it is
                // blank, the Exceptions resources are used.
                if (!string.IsNullOrWhiteSpace(errorMessageBrief.ErrorInfoType)) {
                    errorInfo = new ErrorInfo(errorMessageBrief.ErrorCode, errorMessageBrief.ErrorInfoType, errorMessageBrief.ErrorParameters.ToArray());
                } else {
                    errorInfo = new ErrorInfo(errorMessageBrief.ErrorCode, typeof(Resources.Strings.Exceptions), errorMessageBrief.ErrorParameters.ToArray());
                }

                // The code is appended after the resolved message, so the raw code stays visible
                // even when the message is found.
                return MapperUtilities.SanitizeProductName(errorInfo.Resolve(culture).Message, productName) + " (" + errorMessageBrief.ErrorCode + ")";
            } catch (Exception ex) {
                // Any failure is only traced, never rethrown: a bad code, a missing resource, or a
                // null ErrorParameters that makes ToArray throw.
                Tracer.Warn("Failed to translate error code", errorMessageBrief, ex, typeof(HistoryMapper), nameof(TranslateErrorCode));
            }

            // This is reached only after a caught exception, and it returns the raw code without
            // parentheses.
            return errorMessageBrief.ErrorCode;
        }
    }
}
