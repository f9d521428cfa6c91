/*
 * Turns stored backup, verify and operation-history records into OperationResultBrief objects for
 * the API. Each record's DbErrorText, and each warning of a history record, goes through
 * GetErrorDetail. That method parses the text into an error with message, solution and link, drops
 * it when marked not to show, and falls back to the raw text when parsing throws. Result types go
 * through ToJobStatus, where SkippedLocked counts as success, and every mapper also sets
 * HasWarnings for it. Every timestamp is converted to UTC.
 */
using Lannoto.Common.Error;
using Lannoto.EndPointBackup.Contracts.Data;
using Lannoto.EndPointBackup.Contracts.Data.Api;
using Lannoto.EndPointBackup.Contracts.Data.Api.Reporting;
using Lannoto.WindowsAgent.Contracts;
using Lannoto.WindowsAgent.Providers.Common.Contracts.Data;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lannoto.EndPointBackup.Plugins.Manager.WebServer.Mappers
{
    public static class ReportingMapper
    {
        /// <summary>
        /// A null entry gives null.
        /// </summary>
        public static OperationResultBrief ToBackupResultBrief(this BackupResultEntry backupResult)
        {
            if (backupResult == null)
            {
                return null;
            }
            // Holds at most one entry, from DbErrorText; an empty list is sent when there is no
            // error or the error is hidden.
            var errorDetails = new List<ErrorDetails>();
            var errorDetail = GetErrorDetail(backupResult.DbErrorText);
            if (errorDetail != null)
            {
                errorDetails.Add(errorDetail);
            }
            // Byte totals add up over all disk results, e.g. disks transferring 100 and 250 bytes
            // give CompressedBytes 350; with no DiskResults both totals are 0. ExtendedErrors pass
            // through unparsed as Warnings.
            return new OperationResultBrief
            {
                Duration = backupResult.Duration,
                OperationTimeStamp = backupResult.OperationTimeStamp.ToUniversalTime(),
                Result = (backupResult.Result).ToJobStatus(),
                HasWarnings = backupResult.Result == ResultType.SkippedLocked,
                VersionTimeStamp = backupResult.VersionTimestamp.ToUniversalTime(),
                DbErrorText = backupResult.DbErrorText,
                JobOperationType = JobOperationTypes.Backup,
                CompressedBytes = backupResult.DiskResults == null ? 0 : backupResult.DiskResults.Sum(s => s.TransferredBytes),
                OriginalSizeBytes = backupResult.DiskResults == null ? 0 : backupResult.DiskResults.Sum(s => s.OriginalSize),
                ErrorDetails = errorDetails,
                Warnings = backupResult.ExtendedErrors
            };
        }

        /// <summary>
        /// Dispatches on the runtime type: a BackupResultEntry goes to ToBackupResultBrief, and any
        /// other ResultEntry is reported below as a Verify operation without byte totals.
        /// </summary>
        public static OperationResultBrief ToOperationResultBrief(this ResultEntry backupResult)
        {
            if (backupResult == null)
            {
                return null;
            }
            if (backupResult is BackupResultEntry)
            {
                return ToBackupResultBrief(backupResult as BackupResultEntry);
            }

            var errorDetails = new List<ErrorDetails>();
            var errorDetail = GetErrorDetail(backupResult.DbErrorText);
            if (errorDetail != null)
            {
                errorDetails.Add(errorDetail);
            }
            return new OperationResultBrief
            {
                Duration = backupResult.Duration,
                OperationTimeStamp = backupResult.OperationTimeStamp.ToUniversalTime(),
                Result = (backupResult.Result).ToJobStatus(),
                HasWarnings = backupResult.Result == ResultType.SkippedLocked,
                VersionTimeStamp = backupResult.VersionTimestamp.ToUniversalTime(),
                DbErrorText = backupResult.DbErrorText,
                JobOperationType = JobOperationTypes.Verify,
                ErrorDetails = errorDetails,
                Warnings = backupResult.ExtendedErrors
            };
        }

        /// <summary>
        /// Null or empty text gives null, so callers add no entry.
        /// </summary>
        public static ErrorDetails GetErrorDetail(string dbErrorText)
        {
            if (string.IsNullOrEmpty(dbErrorText))
            {
                return null;
            }
            try
            {
                // ToErrorInfo parses the stored text and Resolve(null) supplies its message,
                // solution and link; the parsed Key becomes the error code.
                var errorInfo = dbErrorText.ToErrorInfo();
                var resolvedErrorInfo = errorInfo.Resolve(null);
                // Errors resolved as not to be shown are dropped rather than reported.
                if (!resolvedErrorInfo.Show)
                {
                    return null;
                }
                return new ErrorDetails
                {
                    ErrorCode = errorInfo.Key,
                    Title = resolvedErrorInfo.Message,
                    Description = resolvedErrorInfo.Solution,
                    Url = resolvedErrorInfo.Url
                };
            }
            catch (Exception)
            {
                // If parsing or resolving throws, the raw text becomes the title, so the error
                // still reaches the client; code, description and URL stay unset.
                return new ErrorDetails
                {
                    Title = dbErrorText
                };
            }
        }

        /// <summary>
        /// Success and SkippedLocked both give Success; unlisted values give JobStatus.None.
        /// </summary>
        public static JobStatus ToJobStatus(this ResultType result)
        {
            switch (result)
            {
                case ResultType.Success:
                case ResultType.SkippedLocked:
                    return JobStatus.Success;

                case ResultType.Failure:
                    return JobStatus.Failure;

                case ResultType.Canceled:
                    return JobStatus.Cancelled;

                case ResultType.SuccessRestarted:
                    return JobStatus.SuccessRestarted;

                default:
                    return JobStatus.None;
            }
        }

        /// <summary>
        /// Unlike most converters here, a null history list gives an empty list rather than null;
        /// every item is mapped with the same aosBackupLocation.
        /// </summary>
        public static List<OperationResultBrief> ToOperationResultBrief(this List<OperationHistory> operationHistory, string aosBackupLocation)
        {
            var backupResultBriefs = new List<OperationResultBrief>();
            if (operationHistory == null)
            {
                return backupResultBriefs;
            }

            foreach (var operationResult in operationHistory)
            {
                backupResultBriefs.Add(operationResult.ToOperationResultBrief(aosBackupLocation));
            }

            return backupResultBriefs;
        }

        public static OperationResultBrief ToOperationResultBrief(this OperationHistory operationHistory, string aosBackupLocation)
        {
            if (operationHistory == null)
            {
                return null;
            }
            // The main error comes first, followed by each warning that parses and is shown; here
            // warnings end up in ErrorDetails, not in a Warnings field.
            var errorDetails = new List<ErrorDetails>();
            var errorDetail = GetErrorDetail(operationHistory.DbErrorText);
            if (errorDetail != null)
            {
                errorDetails.Add(errorDetail);
            }

            if (operationHistory.Warnings != null)
            {
                foreach (var warning in operationHistory.Warnings)
                {
                    var warningDetail = GetErrorDetail(warning);
                    if (warningDetail != null)
                    {
                        errorDetails.Add(warningDetail);
                    }
                }
            }

            // Duration is multiplied by 1000, e.g. 12 becomes 12000 ms; byte values are copied
            // from the stored sizes rather than summed.
            var operationResultBrief = new OperationResultBrief
            {
                VersionTimeStamp = operationHistory.BackupVersion.ToUniversalTime(),
                OperationTimeStamp = operationHistory.OperationTimeStamp.ToUniversalTime(),
                Result = (operationHistory.ResultType).ToJobStatus(),
                HasWarnings = operationHistory.ResultType == ResultType.SkippedLocked,
                Duration = operationHistory.Duration * 1000, //In milli seconds
                JobOperationType = operationHistory.JobOperationType,
                OriginalSizeBytes = operationHistory.OriginalSize,
                CompressedBytes = operationHistory.CompressedSize,
                ErrorDetails = errorDetails,
                ChangedBytes = operationHistory.ChangedBytes,
                JobId = operationHistory.JobId,
                RealmId = operationHistory.RealmId,
                RestoreType = operationHistory.RestoreType,
                UnavailableReason = operationHistory.UnavailableReason,
                BackupLocationPath = operationHistory.BackupLocation,
                EncryptionKeyCheck = operationHistory.KCV
            };

            // Retention records whose UnavailableReason is NONE or NO_AOS report the given
            // aosBackupLocation instead of the stored BackupLocation; other reasons keep the
            // stored path.
            if (operationHistory.JobOperationType == JobOperationTypes.Retention &&
                (operationHistory.UnavailableReason == UnavailableReason.NONE ||
                 operationHistory.UnavailableReason == UnavailableReason.NO_AOS))
            {
                operationResultBrief.BackupLocationPath = aosBackupLocation;
            }

            return operationResultBrief;
        }
    }
}
