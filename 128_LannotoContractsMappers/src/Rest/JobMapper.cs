/*
 * Turns an archived job record into REST summaries for a backup, a restore or the operation
 * history. Each mapper writes times as invariant "yyyy-MM-dd-HH-mm-ss" strings and copies the
 * duration and the result name. Each also takes only the first top-level error brief and
 * translates coded errors into text for the given product name. Backup details pick their location
 * through MapLocalBackup or MapOffsiteBackup according to operation type. The history view derives
 * a savings percentage and a readable transfer summary from the processed sizes.
 */
namespace Lannoto.Contracts.Mappers.Rest
{
    using System;
    using System.Globalization;
    using Lannoto.Contracts.Data.Jobs;
    using Lannoto.Contracts.Data.Messages;
    using Lannoto.Contracts.Dto.Rest;
    using Lannoto.Contracts.Mappers.Helpers;
    using Lannoto.Resources.Strings;
    using Lannoto.Vmb.SharedContracts.Data.Controllers;
    using Lannoto.Vmb.SharedContracts.Data.Jobs;
    using Contracts = Contracts.Dto.Rest;
    using Data = Data.Jobs;
    using JobOperationType = Lannoto.Contracts.Data.Jobs.JobOperationType;


    public static class JobMapper
    {
        public static OperationBackupDetails MapBackup(Data.ArchivedJob archivedJob, string productName)
        {
            // CompressionRatio is treated size over original size as a truncated percentage, so 40
            // of 100 bytes gives 40; a zero original size yields 0 instead of dividing.
            // SizeUsedForHistoryCompressed is the total size minus the latest backup's size.
            var backupDetails = new Contracts.OperationBackupDetails()
            {
                CompressionRatio = archivedJob.OperationResult.OriginalSizeProcessed > 0 ? (int)((archivedJob.OperationResult.TreatedSizeProcessed / (double)archivedJob.OperationResult.OriginalSizeProcessed) * 100) : 0,
                LastTransferSizeCompressed = archivedJob.OperationResult.TreatedSizeProcessed,
                LastTransferSizeUncompressed = archivedJob.OperationResult.OriginalSizeProcessed,
                TotalBackupSizeCompressed = archivedJob.OperationResult.TotalSize,
                OriginalVmSizeUncompressed = archivedJob.OperationResult.TotalVmSourceSize,
                SizeUsedForHistoryCompressed = archivedJob.OperationResult.TotalSize - archivedJob.OperationResult.TotalLatestSize

            };

            // Plain backups report the source location and offsite backups the destination; other
            // operation types leave Location unset.
            switch ((JobOperationType)archivedJob.JobType.OperationType)
            {
                case JobOperationType.Backup:
                    MapLocalBackup(archivedJob, backupDetails);
                    break;

                case JobOperationType.OffsiteBackup:
                    MapOffsiteBackup(archivedJob, backupDetails);
                    break;
            }

            // Invariant culture keeps the digits and separators the same whatever the server's
            // locale.
            backupDetails.DateTime = archivedJob.OperationTime.ToString("yyyy-MM-dd-HH-mm-ss", CultureInfo.InvariantCulture);
            backupDetails.Duration = archivedJob.OperationResult.TotalDuration;
            backupDetails.Result = archivedJob.OperationResult.JobResult.ToString();
            // The loop exits after its first item, so only the first brief becomes Error, and an
            // empty list leaves Error unset. Codes with the "ALTERR_" prefix are resolved to
            // message text; any other code is passed through as is.
            foreach (var errorMessagesBrief in archivedJob.OperationResult.TopLevelErrorMessageBriefs)
            {
                backupDetails.Error = errorMessagesBrief.ErrorCode.StartsWith("ALTERR_") ? Utilities.GetErrorMessageTextByCode(errorMessagesBrief.ErrorCode, errorMessagesBrief.ErrorParameters, productName) : errorMessagesBrief.ErrorCode;

                break;
            }

            return backupDetails;
        }
        public static OperationRestoreDetails MapRestore(Data.ArchivedJob archivedJob, string productName)
        {
            var restoreDetails = new Contracts.OperationRestoreDetails()
            {
                RestoreAsName = archivedJob.DestinationVmName,
                Location = archivedJob.SourceBackupLocationDetails,
                DateTime = archivedJob.OperationTime.ToString("yyyy-MM-dd-HH-mm-ss", CultureInfo.InvariantCulture),
                Duration = archivedJob.OperationResult.TotalDuration,
                Result = archivedJob.OperationResult.JobResult.ToString()
            };

            // Same first-brief error rule as MapBackup.
            foreach (var errorMessagesBrief in archivedJob.OperationResult.TopLevelErrorMessageBriefs)
            {
                restoreDetails.Error = errorMessagesBrief.ErrorCode.StartsWith("ALTERR_") ? Utilities.GetErrorMessageTextByCode(errorMessagesBrief.ErrorCode, errorMessagesBrief.ErrorParameters, productName) : errorMessagesBrief.ErrorCode;

                break;
            }

            return restoreDetails;
        }

        public static OperationHistoryDetails MapHistory(Data.ArchivedJob archivedJob, string productName)
        {
            // The savings percentage stays 0 unless both sizes are positive. For example, original
            // 1000 and treated 250 give (1000 − 250) / 1000 × 100 = 75.
            decimal compressionCalculation = 0;
            if (archivedJob.OperationResult.OriginalSizeProcessed > 0 && archivedJob.OperationResult.TreatedSizeProcessed > 0)
            {
                compressionCalculation = (archivedJob.OperationResult.OriginalSizeProcessed - archivedJob.OperationResult.TreatedSizeProcessed) / Convert.ToDecimal(archivedJob.OperationResult.OriginalSizeProcessed) * 100;
            }

            // Below 1 the ratio is empty, and above 99 it is capped at "99%". Otherwise it goes
            // through decimal Math.Round, whose default rounds halves to even, so 42.5 becomes
            // "42%".
            var compressionRatio =
                compressionCalculation >= 1 ?
                    (compressionCalculation > 99 ? 99 : Math.Round(compressionCalculation)) + "%" :
                    string.Empty;

            var transferSize = string.Empty;

            // A summary is only produced for successful jobs that sent less than they read;
            // otherwise TransferSize stays empty. For example, 1000 read and 995 sent gives 0.5,
            // below 1, so the short "Backed Up" form is used. A treated size of 0 also leaves the
            // calculation at 0 and takes the short form.
            if (archivedJob.OperationResult.JobResult == BaseResult.Success && archivedJob.OperationResult.TreatedSizeProcessed < archivedJob.OperationResult.OriginalSizeProcessed)
            {
                if (compressionCalculation >= 1)
                {
                    transferSize = string.Format(
                    format: "Backed Up {0} (Data transferred: {1} {2} Total Savings)",
                    arg0: Utilities.FormatBytesReadable(archivedJob.OperationResult.OriginalSizeProcessed),
                    arg1: Utilities.FormatBytesReadable(archivedJob.OperationResult.TreatedSizeProcessed),
                    arg2: compressionRatio);
                }
                else
                {
                    transferSize = string.Format(
                    format: "Backed Up {0}",
                    arg0: Utilities.FormatBytesReadable(archivedJob.OperationResult.OriginalSizeProcessed));
                }
            }

            var historyDetails = new Contracts.OperationHistoryDetails()
            {
                Location = archivedJob.SourceBackupLocationDetails,
                OperationTime = archivedJob.OperationTime.ToString("yyyy-MM-dd-HH-mm-ss", CultureInfo.InvariantCulture),
                Duration = archivedJob.OperationResult.TotalDuration,
                Result = archivedJob.OperationResult.JobResult.ToString(),
                VirtualMachineName = archivedJob.SourceVmName,
                OperationType = Utilities.FormatJobOperationTypeReadable((Vmb.SharedContracts.Data.Jobs.JobOperationType)archivedJob.JobType.OperationType, (Vmb.SharedContracts.Data.Jobs.JobSubOperationType)archivedJob.JobType.SubOperationType),
                HostName = archivedJob.SourceHostName,
                TransferSize = transferSize,
                JobId = archivedJob.JobId,
                SourceHostId = archivedJob.SourceHostId,
                SourceVirtualMachineDbId = archivedJob.SourceVirtualMachineDbId
            };

            // Same first-brief error rule as MapBackup.
            foreach (var errorMessagesBrief in archivedJob.OperationResult.TopLevelErrorMessageBriefs)
            {
                historyDetails.Error = errorMessagesBrief.ErrorCode.StartsWith("ALTERR_") ? Utilities.GetErrorMessageTextByCode(errorMessagesBrief.ErrorCode, errorMessagesBrief.ErrorParameters, productName) : errorMessagesBrief.ErrorCode;

                break;
            }

            return historyDetails;
        }

        /// <summary>
        /// Used by MapBackup for plain backups; it writes into the given details object instead of
        /// returning a value.
        /// </summary>
        public static void MapLocalBackup(Data.ArchivedJob archivedJob, Contracts.OperationBackupDetails backupDetails)
        {
            backupDetails.Location = archivedJob.SourceBackupLocationDetails;
        }
        /// <summary>
        /// The offsite counterpart, which takes the destination location instead of the source.
        /// </summary>
        public static void MapOffsiteBackup(Data.ArchivedJob archivedJob, Contracts.OperationBackupDetails backupDetails)
        {
            backupDetails.Location = archivedJob.DestinationBackupLocationDetails;
        }
    }
}
