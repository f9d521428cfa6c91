/*
 * Converts agent result records and stored operation history into OperationResultBrief objects for
 * reporting. The ResultEntry overload sends BackupResultEntry instances to ToBackupResultBrief,
 * which also totals per-disk byte counts, and labels every other entry as a restore. Each path
 * converts timestamps to UTC, maps the agent ResultType through ToJobStatus, and turns error text
 * into ErrorDetails through GetErrorDetail. The OperationHistory overloads also add parsed
 * warnings to the error list, scale the duration by 1000, and may swap in a caller-supplied
 * location path for retention jobs.
 */
using Lannoto.Common.Error;
using Lannoto.PhysicalBackup.Contracts.Data;
using Lannoto.PhysicalBackup.Contracts.Data.Api;
using Lannoto.PhysicalBackup.Contracts.Data.Api.Reporting;
using Lannoto.WindowsAgent.Contracts;
using Lannoto.WindowsAgent.Providers.Common.Contracts.Data;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lannoto.PhysicalBackup.Mappers
{
    public static class ReportingMapper
    {
        /// <summary>
        /// Returns null for null input; otherwise the error list holds at most one entry, taken
        /// from DbErrorText.
        /// </summary>
        public static OperationResultBrief ToBackupResultBrief(this BackupResultEntry backupResult)
        {
            if (backupResult == null)
            {
                return null;
            }

            var errorDetail = new List<ErrorDetails>();
            var error = GetErrorDetail(backupResult.DbErrorText);
            if (error != null) errorDetail.Add(error);

            // Byte totals are summed over DiskResults, or 0 when that list is null; two disks
            // transferring 100 and 250 bytes give CompressedBytes 350. ExtendedErrors go into
            // Warnings as they are, without passing through GetErrorDetail.
            return new OperationResultBrief()
            {
                Duration = backupResult.Duration,
                OperationTimeStamp = backupResult.OperationTimeStamp.ToUniversalTime(),
                Result = backupResult.Result.ToJobStatus(),
                HasWarnings = backupResult.Result == WindowsAgent.Providers.Common.Contracts.Data.ResultType.Warning,
                VersionTimeStamp = backupResult.VersionTimestamp.ToUniversalTime(),
                DbErrorText = backupResult.DbErrorText,
                JobOperationType = JobOperationTypes.Backup,
                CompressedBytes = backupResult.DiskResults == null ? 0 : backupResult.DiskResults.Sum(s => s.TransferredBytes),
                OriginalSizeBytes = backupResult.DiskResults == null ? 0 : backupResult.DiskResults.Sum(s => s.OriginalSize),
                ErrorDetails = errorDetail,
                Warnings = backupResult.ExtendedErrors
            };
        }

        public static OperationResultBrief ToOperationResultBrief(this ResultEntry backupResult)
        {
            if (backupResult == null)
            {
                return null;
            }

            // Backup entries take the backup path so that the disk byte totals are filled. Any
            // other ResultEntry is labelled Restore and leaves the byte fields at their defaults.
            if (backupResult is BackupResultEntry)
            {
                return (backupResult as BackupResultEntry).ToBackupResultBrief();
            }
            else
            {
                var errorDetail = new List<ErrorDetails>();
                var error = GetErrorDetail(backupResult.DbErrorText);
                if (error != null)
                {
                    errorDetail.Add(error);
                }

                return new OperationResultBrief()
                {
                    Duration = backupResult.Duration,
                    OperationTimeStamp = backupResult.OperationTimeStamp.ToUniversalTime(),
                    Result = backupResult.Result.ToJobStatus(),
                    HasWarnings = backupResult.Result == WindowsAgent.Providers.Common.Contracts.Data.ResultType.Warning,
                    VersionTimeStamp = backupResult.VersionTimestamp.ToUniversalTime(),
                    DbErrorText = backupResult.DbErrorText,
                    JobOperationType = JobOperationTypes.Restore,
                    ErrorDetails = errorDetail,
                    Warnings = backupResult.ExtendedErrors
                };
            }
        }

        /// <summary>
        /// Null or empty text yields null, so callers add nothing to their error lists.
        /// </summary>
        public static ErrorDetails GetErrorDetail(string dbErrorText)
        {
            if (string.IsNullOrEmpty(dbErrorText))
            {
                return null;
            }

            try
            {
                // The text is parsed and resolved; the parsed Key becomes ErrorCode, and the
                // resolved message, solution and URL fill the remaining fields.
                var errorInfo = dbErrorText.ToErrorInfo();
                var resolved = errorInfo.Resolve();

                // When the resolved error is marked not to show, nothing is returned, so a brief
                // can carry an empty ErrorDetails list even though DbErrorText is set.
                if (!resolved.Show)
                {
                    return null;
                }

                return new ErrorDetails()
                {
                    ErrorCode = errorInfo.Key,
                    Title = resolved.Message,
                    Description = resolved.Solution,
                    Url = resolved.Url
                };
            }
            catch (Exception)
            {
                // Any failure while parsing or resolving falls back to the raw text as the title,
                // so unrecognised text is still reported rather than lost.
                return new ErrorDetails() { Title = dbErrorText };
            }
        }

        /// <summary>
        /// Warning collapses to Success here; callers record the warning separately through
        /// HasWarnings. Any value not listed maps to Unknown.
        /// </summary>
        public static JobStatus ToJobStatus(this ResultType result)
        {
            switch (result)
            {
                case ResultType.Warning:
                case ResultType.Success:
                    {
                        return JobStatus.Success;
                    }
                case ResultType.Failed:
                    {
                        return JobStatus.Failed;
                    }
                case ResultType.Cancelled:
                    {
                        return JobStatus.Cancelled;
                    }
                default:
                    {
                        return JobStatus.Unknown;
                    }
            }
        }

        public static List<OperationResultBrief> ToOperationResultBrief(this List<OperationHistory> operationHistory, string aosBackupLocation)
        {
            // A null history list gives an empty list, never null.
            var results = new List<OperationResultBrief>();
            if (operationHistory == null)
            {
                return results;
            }

            foreach (var op in operationHistory)
            {
                // A null element produces a null entry, keeping the output aligned with the input
                // positions.
                results.Add(ToOperationResultBrief(op, aosBackupLocation));
            }

            return results;
        }

        public static OperationResultBrief ToOperationResultBrief(this OperationHistory operationHistory, string aosBackupLocation)
        {
            if (operationHistory == null)
            {
                return null;
            }
            // The entry from DbErrorText comes first, then one entry for each warning string, in
            // order; empty warnings, and warnings whose resolution hides them, are skipped.
            var errorDetail = new List<ErrorDetails>();
            var error = GetErrorDetail(operationHistory.DbErrorText);
            if (error != null) errorDetail.Add(error);

            if (operationHistory.Warnings != null)
            {
                foreach (var warning in operationHistory.Warnings)
                {
                    var warningDetail = GetErrorDetail(warning);
                    if (warningDetail != null)
                    {
                        errorDetail.Add(warningDetail);
                    }
                }
            }

            // Duration is scaled by 1000, so a stored 12 becomes 12000. BackupLocationType is
            // stored as its integer value. The location path set here is final unless the
            // retention check below replaces it.
            OperationResultBrief operationResult = new OperationResultBrief()
            {
                VersionTimeStamp = operationHistory.BackupVersion.ToUniversalTime(),
                OperationTimeStamp = operationHistory.OperationTimeStamp.ToUniversalTime(),
                Result = operationHistory.ResultType.ToJobStatus(),
                HasWarnings = operationHistory.ResultType == WindowsAgent.Providers.Common.Contracts.Data.ResultType.Warning,
                Duration = operationHistory.Duration * 1000,
                JobOperationType = operationHistory.JobOperationType,
                OriginalSizeBytes = operationHistory.OriginalSize,
                CompressedBytes = operationHistory.CompressedSize,
                ErrorDetails = errorDetail,
                ChangedBytes = operationHistory.ChangedBytes,
                JobId = operationHistory.JobId,
                RealmId = operationHistory.RealmId,
                RestoreType = operationHistory.RestoreType,
                UnavailableReason = operationHistory.UnavailableReason,
                BackupLocationPath = operationHistory.BackupLocationPath,
                BackupLocationType = (int)operationHistory.BackupLocationType,
                EncryptionKeyCheck = operationHistory.EncyptionKeyCheck,
                MachineName = operationHistory.MachineName
            };

            // For items on AOS converting the backup can take a little time so
            // we add this as extra property so we can handle providing user feedback
            if (operationHistory.JobOperationType == JobOperationTypes.Retention)
            {
                // Only retention jobs whose reason is Available or TimedOut get the supplied path;
                // every other reason keeps the path from the history record, even when
                // aosBackupLocation is null.
                if (operationHistory.UnavailableReason == UnavailableReason.Available || operationHistory.UnavailableReason == UnavailableReason.TimedOut)
                {
                    operationResult.BackupLocationPath = aosBackupLocation;
                }
            }

            return operationResult;
        }
    }
}
