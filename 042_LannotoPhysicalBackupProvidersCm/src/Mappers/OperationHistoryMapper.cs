/*
 * Turns the agent's stored OperationHistory records into the WelleRix DTOs for error history,
 * operation history and the agent's per-operation view. Each list method checks for a null list,
 * then maps element by element through its single-record counterpart, and the result wrappers
 * carry a caller-supplied total instead of the list length. Timestamps pass through unchanged and
 * are labelled with the machine's current local time zone id and base UTC offset in minutes, read
 * again on every call.
 */
using System;
using System.Collections.Generic;
using Lannoto.PhysicalBackup.Contracts.Data;
using Lannoto.WindowsAgent.Providers.Common.Contracts.Data;
using WelleRix.Contracts.Dto.AgentApi.OperationHistory;
using WelleRix.Contracts.Dto.Enums.Common;
using WelleRix.Contracts.Dto.History;
using OperationHistory = WelleRix.Contracts.Dto.History.OperationHistory;
using ResultType = Lannoto.WindowsAgent.Providers.Common.Contracts.Data.ResultType;
using Lannoto.PhysicalBackup.Resources.Strings;
using static Lannoto.PhysicalBackup.Providers.CmcClient.CmcClientProvider;

namespace Lannoto.PhysicalBackup.Providers.CmcClient.Mappers
{
    public static class OperationHistoryMapper
    {
        /// <summary>
        /// Unlike the other single-record mappers, this one has no null check, so it expects a
        /// non-null record.
        /// </summary>
        public static ErrorHistory ToErrorHistory(
            this Contracts.Data.OperationHistory operationHistory)
        {
            // Only ResultType.Warning is reported as a warning. Every other result type,
            // InternalWarning included, becomes Error.
            ErrorMessageSeverity errorMessageSeverity =
                operationHistory.ResultType == ResultType.Warning
                    ? ErrorMessageSeverity.Warning
                    : ErrorMessageSeverity.Error;
            // HostName comes from Environment.MachineName while VmName comes from
            // UIFunctions.GetMachineName, so the two can differ. ErrorTimeOffset uses
            // BaseUtcOffset, which ignores daylight saving, so on a UTC+01:00 zone it is 60 even
            // in summer.
            return new ErrorHistory
            {
                Severity = errorMessageSeverity,
                HostName = Environment.MachineName,
                ErrorTime = operationHistory.OperationTimeStamp,
                VmName = UIFunctions.GetMachineName(),
                OperationType = operationHistory.JobOperationType.ToErrorMessageOperationType(),
                ErrorTimeOffset = Convert.ToInt16(TimeZoneInfo.Local.BaseUtcOffset.TotalMinutes),
                ErrorTimeTz = TimeZoneInfo.Local.Id,
                JobId = operationHistory.JobId.ToString()
            };
        }

        /// <summary>
        /// TotalResults comes from the parameter, not from the list, so it may differ from
        /// Result.Count. Each record passes through ToErrorHistory, so the list must not contain
        /// nulls.
        /// </summary>
        public static ErrorHistoryResult ToErrorHistoryResult(
            this List<Contracts.Data.OperationHistory> operationHistoryList, int totalResults)
        {
            if (operationHistoryList == null)
            {
                return null;
            }
            ErrorHistoryResult errorHistoryResult = new ErrorHistoryResult
            {
                Result = new List<ErrorHistory>(),
                TotalResults = totalResults,
            };
            foreach (var operationHistory in operationHistoryList)
            {
                ErrorHistory errorHistory = operationHistory.ToErrorHistory();
                errorHistoryResult.Result.Add(errorHistory);
            }
            return errorHistoryResult;
        }

        public static OperationHistory ToOprerationHistory(
            this Contracts.Data.OperationHistory operationHistory)
        {
            if (operationHistory == null)
            {
                return null;
            }

            // OriginalSizeProcessed starts as ChangedBytes and is replaced by CompressedSize for
            // an offsite copy only. For example, ChangedBytes 500 and CompressedSize 200 report
            // 200 for an offsite copy and 500 for a backup.
            long originalSizeProccessed = operationHistory.ChangedBytes;
            if (operationHistory.JobOperationType == global::Lannoto.PhysicalBackup.Contracts.Data.JobOperationTypes.OffsiteCopy)
            {
                originalSizeProccessed = operationHistory.CompressedSize;
            }
            // HasWarnings here is true only for ResultType.Warning, whereas
            // ToAgentOprerationHistory also counts InternalWarning. JobOperationType goes through
            // JobOperationTypeMapper, so a combined flag value becomes Unknown.
            return new OperationHistory
            {
                OriginalSizeProcessed = originalSizeProccessed,
                OperationTime = operationHistory.OperationTimeStamp,
                TreatedSizeProcessed = operationHistory.CompressedSize,
                JobResult = operationHistory.ResultType.ToOperationResult(),
                SourceVmName = UIFunctions.GetMachineName(),
                TotalDuration = operationHistory.Duration,
                JobOperationType = operationHistory.JobOperationType.ToJobOperationType(),
                HasWarnings = operationHistory.ResultType == ResultType.Warning,
                TimeStartedOffset = Convert.ToInt16(TimeZoneInfo.Local.BaseUtcOffset.TotalMinutes),
                TimeStartedTz = TimeZoneInfo.Local.Id,
                JobId = operationHistory.JobId.ToString(),
            };
        }

        /// <summary>
        /// Has the same shape as ToErrorHistoryResult, but a null record becomes a null entry in
        /// Result because ToOprerationHistory returns null for it.
        /// </summary>
        public static OperationHistoryResults ToOperationHistoryResults(
            this List<Contracts.Data.OperationHistory> operationHistoryList, int totalResults)
        {
            if (operationHistoryList == null)
            {
                return null;
            }
            OperationHistoryResults operationHistoryResult = new OperationHistoryResults
            {
                Result = new List<OperationHistory>(),
                TotalResults = totalResults
            };
            foreach (var operationHistory in operationHistoryList)
            {
                operationHistoryResult.Result.Add(operationHistory.ToOprerationHistory());
            }
            return operationHistoryResult;
        }

        /// <summary>
        /// Most fields copy straight across. The next backup and next offsite copy times are
        /// supplied by the caller and stamped onto the record, and all five Tz/Offset pairs use the
        /// same current local zone.
        /// </summary>
        public static AgentOperationHistory ToAgentOprerationHistory(
            this Contracts.Data.OperationHistory operationHistory, DateTime? nextBackupTime, DateTime? nextOffsiteCopyTime)
        {
            if (operationHistory == null)
            {
                return null;
            }

            // TimeEnded is the start time plus Duration read as seconds, so 10:00:00 with Duration
            // 90 gives 10:01:30. Id and JobId both hold the job id text.
            AgentOperationHistory agentOperationHistory = new AgentOperationHistory
            {
                NextBackupTime = nextBackupTime,
                NextBackupTz = TimeZoneInfo.Local.Id,
                NextBackupOffset = Convert.ToInt16(TimeZoneInfo.Local.BaseUtcOffset.TotalMinutes),

                NextOffsiteCopyTime = nextOffsiteCopyTime,
                NextOffsiteCopyTz = TimeZoneInfo.Local.Id,
                NextOffsiteCopyOffset = Convert.ToInt16(TimeZoneInfo.Local.BaseUtcOffset.TotalMinutes),

                TimeEnded = operationHistory.OperationTimeStamp.AddSeconds(operationHistory.Duration),
                TimeEndedTz = TimeZoneInfo.Local.Id,
                TimeEndedOffset = Convert.ToInt16(TimeZoneInfo.Local.BaseUtcOffset.TotalMinutes),

                TimeStarted = operationHistory.OperationTimeStamp,
                TimeStartedTz = TimeZoneInfo.Local.Id,
                TimeStartedOffset = Convert.ToInt16(TimeZoneInfo.Local.BaseUtcOffset.TotalMinutes),

                VersionTime = operationHistory.BackupVersion,
                VersionTimeTz = TimeZoneInfo.Local.Id,
                VersionTimeOffset = Convert.ToInt16(TimeZoneInfo.Local.BaseUtcOffset.TotalMinutes),

                Id = operationHistory.JobId.ToString(),
                JobId = operationHistory.JobId.ToString(),

                TotalDuration = operationHistory.Duration,
                TotalBackupSize = operationHistory.OriginalSize,
                TotalLatestSize = operationHistory.CompressedSize,
                DestinationHostLabel = operationHistory.RestoreHost,
                OriginalSizeProcessed = operationHistory.ChangedBytes,
                TreatedSizeProcessed = operationHistory.CompressedSize,
                OperationResult = operationHistory.ResultType.ToOperationResult(),
                JobOperationType = operationHistory.JobOperationType.ToJobOperationType(),
                HasWarnings = operationHistory.ResultType == ResultType.Warning || operationHistory.ResultType == ResultType.InternalWarning,
                SourceBackupLocationType = operationHistory.BackupLocationType.ToBackupLocationType()
            };
            // Applied after the initializer: for an offsite copy, OriginalSizeProcessed becomes
            // OriginalSize, whereas ToOprerationHistory uses CompressedSize for the same case.
            if (operationHistory.JobOperationType == global::Lannoto.PhysicalBackup.Contracts.Data.JobOperationTypes.OffsiteCopy)
            {
                agentOperationHistory.OriginalSizeProcessed = operationHistory.OriginalSize;
            }

            // Only file restores name a destination path. Every other record, backups included,
            // gets the MiscStrings.VirtualDisks resource string.
            if (operationHistory.RestoreType == RestoreTypes.FileRestore)
            {
                agentOperationHistory.DestinationVmName = operationHistory.RestorePath;
            }
            else
            {
                agentOperationHistory.DestinationVmName = MiscStrings.VirtualDisks;
            }
            return agentOperationHistory;
        }

        /// <summary>
        /// The same next backup and next offsite copy times are applied to every element, and null
        /// records become null entries.
        /// </summary>
        public static List<AgentOperationHistory> ToAgentOperationHistoryList(
            this List<Contracts.Data.OperationHistory> operationHistoryList, DateTime? nextBackupTime, DateTime? nextOffsiteCopyTime)
        {
            if (operationHistoryList == null)
            {
                return null;
            }
            List<AgentOperationHistory> replicationAgentHistoryList = new List<AgentOperationHistory>();
            foreach (var operationHistory in operationHistoryList)
            {
                replicationAgentHistoryList.Add(operationHistory.ToAgentOprerationHistory(nextBackupTime, nextOffsiteCopyTime));
            }
            return replicationAgentHistoryList;
        }
    }
}
