/*
 * Converts an archived job record into REST detail objects for backup, restore and history views.
 * Each public Map method formats the operation time with an invariant yyyy-MM-dd-HH-mm-ss pattern
 * and copies the duration and the result text. Each also takes only the first top-level error
 * brief: codes starting with ALTERR_ are turned into message text by the shared utilities, and
 * other codes pass through unchanged. MapBackup also picks the backup location by operation type
 * through MapLocalBackup or MapOffsiteBackup. MapHistory builds a savings percentage and a
 * readable transfer summary. The methods share no state.
 */
using System;
using System.Globalization;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Services.Rest.Library.Helpers;
using Lannoto.Services.Rest.Library.Interface.DTO;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using WorkerUtilities = Lannoto.Contracts.Mappers.Helpers.Utilities;
using OperationBackupDetails = Lannoto.Contracts.Dto.Rest.OperationBackupDetails;
using OperationHistoryDetails = Lannoto.Contracts.Dto.Rest.OperationHistoryDetails;
using OperationRestoreDetails = Lannoto.Contracts.Dto.Rest.OperationRestoreDetails;
using Utilities = Lannoto.Contracts.Mappers.Helpers.Utilities;
using JobOperationType = Lannoto.Vmb.SharedContracts.Data.Jobs.JobOperationType;

namespace Lannoto.Services.Rest.Library.Mappers
{
    public static class JobMapper
    {

        /// <summary>
        /// Builds backup details from the size figures, then sets Location by operation type, then
        /// adds the time, result and first error.
        /// </summary>
        public static OperationBackupDetails MapBackup(ArchivedJob archivedJob, string productName, ILogProvider logProvider)
        {
            // CompressionRatio is the treated size as a percent of the original size, e.g. 300
            // treated of 1000 original gives 300*100/1000 = 30, cast to int. A zero original size
            // yields 0 rather than dividing by zero. History usage is total size minus latest
            // size.
            OperationBackupDetails details = new OperationBackupDetails
            {
                CompressionRatio = archivedJob.OperationResult.OriginalSizeProcessed > 0 ? (int)(archivedJob.OperationResult.TreatedSizeProcessed * 100 / archivedJob.OperationResult.OriginalSizeProcessed) : 0,
                LastTransferSizeCompressed = archivedJob.OperationResult.TreatedSizeProcessed,
                LastTransferSizeUncompressed = archivedJob.OperationResult.OriginalSizeProcessed,
                TotalBackupSizeCompressed = archivedJob.OperationResult.TotalSize,
                OriginalVmSizeUncompressed = archivedJob.OperationResult.TotalVmSourceSize,
                SizeUsedForHistoryCompressed = archivedJob.OperationResult.TotalSize - archivedJob.OperationResult.TotalLatestSize,
            };

            // Operation types other than Backup and OffsiteBackup leave Location unset.
            switch (archivedJob.JobType.OperationType)
            {
                case JobOperationType.Backup:
                    MapLocalBackup(archivedJob, details);
                    break;
                case JobOperationType.OffsiteBackup:
                    MapOffsiteBackup(archivedJob, details);
                    break;
            }

            details.DateTime = archivedJob.OperationTime.ToString("yyyy-MM-dd-HH-mm-ss", CultureInfo.InvariantCulture);
            details.Duration = archivedJob.OperationResult.TotalDuration;
            details.Result = archivedJob.OperationResult.JobResult.ToString();

            // The break means only the first brief is used. An empty collection leaves Error
            // unset.
            foreach (ErrorMessageBrief ebm in archivedJob.OperationResult.TopLevelErrorMessageBriefs)
            {
                details.Error = ebm.ErrorCode.StartsWith("ALTERR_") ? Utilities.GetErrorMessageTextByCode(ebm.ErrorCode, ebm.ErrorParameters, productName, logProvider, true) : ebm.ErrorCode;
                break;
            }

            return details;
        }

        /// <summary>
        /// Restore details carry the restore target name and the source backup location, with no
        /// size figures.
        /// </summary>
        public static OperationRestoreDetails MapRestore(ArchivedJob archivedJob, string productName, ILogProvider logProvider)
        {
            OperationRestoreDetails details = new OperationRestoreDetails
            {
                RestoreAsName = archivedJob.DestinationVmName,
                Location = archivedJob.SourceBackupLocationDetails,
                DateTime = archivedJob.OperationTime.ToString("yyyy-MM-dd-HH-mm-ss", CultureInfo.InvariantCulture),
                Duration = archivedJob.OperationResult.TotalDuration,
                Result = archivedJob.OperationResult.JobResult.ToString()
            };

            foreach (ErrorMessageBrief ebm in archivedJob.OperationResult.TopLevelErrorMessageBriefs)
            {
                details.Error = ebm.ErrorCode.StartsWith("ALTERR_") ? Utilities.GetErrorMessageTextByCode(ebm.ErrorCode, ebm.ErrorParameters, productName, logProvider, true) : ebm.ErrorCode;
                break;
            }

            return details;
        }

        public static OperationHistoryDetails MapHistory(ArchivedJob archivedJob, string productName, ILogProvider logProvider)
        {
            // Savings is the percent of original data that was not transferred, e.g. 1000 original
            // and 250 treated gives (750/1000)*100 = 75. It stays 0 unless both sizes are
            // positive.
            decimal savingsRatio = default(decimal);
            if (archivedJob.OperationResult.OriginalSizeProcessed > 0 && archivedJob.OperationResult.TreatedSizeProcessed > 0)
            {
                savingsRatio = ((decimal)(archivedJob.OperationResult.OriginalSizeProcessed - archivedJob.OperationResult.TreatedSizeProcessed) / Convert.ToDecimal(archivedJob.OperationResult.OriginalSizeProcessed)) * 100;
            }
            // Text appears only at 1% or more and is capped at 99, so it never reads 100%. For
            // example, 75 gives "75%", 99.6 gives "99%", and 0.5 gives an empty string.
            string savingsRatioText = savingsRatio >= 1 ? ((savingsRatio > 99 ? 99 : Math.Round(savingsRatio)).ToString() + "%") : string.Empty;

            string transfertSize = string.Empty;
            // The transfer summary is filled only for successful jobs that sent less than the
            // original size. Otherwise it stays empty.
            if (archivedJob.OperationResult.JobResult == Vmb.SharedContracts.Data.Controllers.BaseResult.Success && archivedJob.OperationResult.TreatedSizeProcessed < archivedJob.OperationResult.OriginalSizeProcessed)
            {
                // Below 1% savings the summary shows only the backed-up size and drops the
                // transferred amount and percentage.
                if (savingsRatio >= 1)
                {
                    transfertSize = string.Format("Backed Up {0} (Data transferred: {1} {2} Total Savings)", WorkerUtilities.FormatBytesReadable(archivedJob.OperationResult.OriginalSizeProcessed), WorkerUtilities.FormatBytesReadable(archivedJob.OperationResult.TreatedSizeProcessed), savingsRatioText);
                }
                else
                {
                    transfertSize = string.Format("Backed Up {0}", WorkerUtilities.FormatBytesReadable(archivedJob.OperationResult.OriginalSizeProcessed));
                }
            }

            // The operation type text is built from both the operation type and the sub-operation
            // type.
            OperationHistoryDetails details = new OperationHistoryDetails()
            {
                Location = archivedJob.SourceBackupLocationDetails,
                OperationTime = archivedJob.OperationTime.ToString("yyyy-MM-dd-HH-mm-ss", CultureInfo.InvariantCulture),
                Duration = archivedJob.OperationResult.TotalDuration,
                Result = archivedJob.OperationResult.JobResult.ToString(),
                VirtualMachineName = archivedJob.SourceVmName,
                OperationType = WorkerUtilities.FormatJobOperationTypeReadable(archivedJob.JobType.OperationType, archivedJob.JobType.SubOperationType),
                HostName = archivedJob.SourceHostName,
                TransfertSize = transfertSize,
                JobId = archivedJob.JobId,
                SourceHostId = archivedJob.SourceHostId,
                SourceVirtualMachineDbId = archivedJob.SourceVirtualMachineDbId
            };

            // Same first-error-only rule as MapBackup and MapRestore. No briefs leaves Error
            // unset.
            foreach (ErrorMessageBrief ebm in archivedJob.OperationResult.TopLevelErrorMessageBriefs)
            {
                details.Error = ebm.ErrorCode.StartsWith("ALTERR_") ? Utilities.GetErrorMessageTextByCode(ebm.ErrorCode, ebm.ErrorParameters, productName, logProvider, true) : ebm.ErrorCode;
                break;
            }

            return details;
        }

        /// <summary>
        /// A local backup reports the source backup location.
        /// </summary>
        public static void MapLocalBackup(ArchivedJob archivedJob, OperationBackupDetails backupDetails)
        {
            backupDetails.Location = archivedJob.SourceBackupLocationDetails;
        }
        /// <summary>
        /// An offsite backup reports the destination backup location instead of the source.
        /// </summary>
        public static void MapOffsiteBackup(ArchivedJob archivedJob, OperationBackupDetails backupDetails)
        {
            backupDetails.Location = archivedJob.DestinationBackupLocationDetails;
        }
    }
}
