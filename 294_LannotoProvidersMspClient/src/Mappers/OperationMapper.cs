/*
 * Converts job, history and filter data between the Vmb shared contracts and the WelleRix DTOs, in
 * both directions. Most methods are switch-based enum translators that map every listed member by
 * name and send anything else to a fallback value; the exception is ToCmcTriggerType, which throws
 * instead. The composite mappers (MapOperationHistory, MapSlimJob, ToOperationHistory,
 * ToOperationHistoryFilter) call these translators field by field, together with HostMapper and
 * BackupLocationMapper. Nothing is cached or shared between calls; the only outside input read is
 * the machine's local time zone, in MapOperationHistory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Contracts.Data.History;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Vmb.SharedContracts.Data.Config;
using WelleRix.Contracts.Dto.Activity;
using WelleRix.Contracts.Dto.AgentApi.OperationHistory;
using WelleRix.Contracts.Dto.Enums.Common;
using HostType = Lannoto.Vmb.SharedContracts.Data.Config.HostType;
using JobAndSubOperationType = WelleRix.Contracts.Dto.History.JobAndSubOperationType;
using JobAndSubOperationTypeExclude = WelleRix.Contracts.Dto.History.JobAndSubOperationTypeExclude;
using SlimJob = Lannoto.Vmb.SharedContracts.Data.Jobs.SlimJob;
using TriggerType = WelleRix.Contracts.Dto.Enums.Common.TriggerType;
using JobOperationType = WelleRix.Contracts.Dto.Enums.Common.JobOperationType;
using JobSubOperationType = WelleRix.Contracts.Dto.Enums.Common.JobSubOperationType;

namespace Lannoto.Providers.MspClient.Mappers
{

    /// <summary>
    /// Static container for the mappers; many are extension methods, so they appear as methods on
    /// the enum, list and DTO types themselves wherever this namespace is imported.
    /// </summary>
    public static class OperationMapper
    {
        /// <summary>
        /// Translates the four listed Vmb trigger types to the WelleRix TriggerType of the same
        /// name. Unlike ToTriggerType further down, it has no fallback value, so any other input
        /// fails the whole call.
        /// </summary>
        public static TriggerType ToCmcTriggerType(this Lannoto.Vmb.SharedContracts.Data.Jobs.TriggerType triggerType)
        {
            switch (triggerType)
            {
                case Vmb.SharedContracts.Data.Jobs.TriggerType.Scheduled:
                    return TriggerType.Scheduled;
                case Vmb.SharedContracts.Data.Jobs.TriggerType.Manual:
                    return TriggerType.Manual;
                case Vmb.SharedContracts.Data.Jobs.TriggerType.NewVmInBackedUpGroup:
                    return TriggerType.NewVmInBackedUpGroup;
                case Vmb.SharedContracts.Data.Jobs.TriggerType.VmAssociation:
                    return TriggerType.VmAssociation;
                default:
                    // MapSlimJob calls this with no guard, so a slim job carrying any other
                    // trigger value makes MapSlimJob throw rather than return a partial
                    // ActivityJob.
                    throw new NotSupportedException($"Trigger type {triggerType} is not supported");
            }
        }

        /// <summary>
        /// Builds the agent-facing history record for one archived job. The Id comes from the
        /// caller's operationHistoryId, not from archivedJob. archivedJob, its OperationResult and
        /// its JobType are dereferenced without null checks, so all three must be set before
        /// calling.
        /// </summary>
        public static AgentOperationHistory MapOperationHistory(ArchivedJob archivedJob,
            string operationHistoryId)
        {
            // Empty strings in SourceHostId and both VM system ids become null; the other ids and
            // labels are copied as they are. TimeEnded stays null when missing and is otherwise
            // converted to UTC. VersionTime uses the result's TimeStarted when present and falls
            // back to OperationTime, both in UTC. TimeStartedOffset is the local zone's base
            // offset in minutes and ignores daylight saving; for a zone at UTC+01:00 it is 60,
            // even in summer.
            var res = new AgentOperationHistory
            {
                Id = operationHistoryId,
                JobId = archivedJob.JobId,
                ClusterId = archivedJob.ClusterId,
                DestinationBackupLocationType =
                    BackupLocationMapper.MapLocationType(archivedJob.DestinationBackupLocationType),
                DestinationHostId = archivedJob.DestinationHostId,
                DestinationHostLabel = archivedJob.DestinationHostLabel,
                DestinationHostType = HostMapper.MapHostType(archivedJob.DestinationHostType),
                DestinationVmName = archivedJob.DestinationVmName,
                DestinationVmSystemId = !string.IsNullOrEmpty(archivedJob.DestinationVirtualMachineSystemId)
                    ? archivedJob.DestinationVirtualMachineSystemId
                    : null,
                HasWarnings = archivedJob.OperationResult.HasWarnings,
                JobOperationType = MapJobOperationType(archivedJob.JobType.OperationType),
                JobSubOperationType = MapJobSubOperationType(archivedJob.JobType.SubOperationType),
                OperationResult = MapOperationResult(archivedJob.OperationResult.JobResult),
                OriginalSizeProcessed = archivedJob.OperationResult.OriginalSizeProcessed,
                SnapshotResult = MapSnapshotResult(archivedJob.OperationResult.VssResult),
                SourceBackupLocationType = BackupLocationMapper.MapLocationType(archivedJob.SourceBackupLocationType),
                SourceHostId = !string.IsNullOrEmpty(archivedJob.SourceHostId) ? archivedJob.SourceHostId : null,
                SourceHostLabel = archivedJob.SourceHostLabel,
                SourceHostType = HostMapper.MapHostType(archivedJob.SourceHostType),
                SourceVmName = archivedJob.SourceVmName,
                SourceVmSystemId = !string.IsNullOrEmpty(archivedJob.SourceVirtualMachineSystemId)
                    ? archivedJob.SourceVirtualMachineSystemId
                    : null,
                TimeEnded = archivedJob.OperationResult.TimeEnded == null
                    ? archivedJob.OperationResult.TimeEnded
                    : archivedJob.OperationResult.TimeEnded.Value.ToUniversalTime(),
                TimeStarted = archivedJob.OperationTime.ToUniversalTime(),
                TimeStartedTz = TimeZoneInfo.Local.Id,
                TimeStartedOffset =
                    Convert.ToInt16(TimeZoneInfo.Local.BaseUtcOffset.TotalMinutes),
                TotalBackupSize = archivedJob.OperationResult.TotalSize,
                TotalLatestSize = archivedJob.OperationResult.TotalLatestSize,

                FilesProcessedCount = archivedJob.OperationResult.FilesProcessedCount,


                TotalVmSourceSize = archivedJob.OperationResult.TotalVmSourceSize,

                TreatedSizeProcessed = archivedJob.OperationResult.TreatedSizeProcessed,
                VersionTime = archivedJob.OperationResult.TimeStarted == null
                    ? archivedJob.OperationTime.ToUniversalTime()
                    : archivedJob.OperationResult.TimeStarted.Value.ToUniversalTime(),
                TotalDuration = archivedJob.OperationResult.TotalDuration
            };
            // ErrorMessageCodes is assigned only when at least one top-level error brief exists.
            // With a null or empty list it keeps whatever default AgentOperationHistory gives it.
            if (archivedJob.OperationResult.TopLevelErrorMessageBriefs != null &&
                archivedJob.OperationResult.TopLevelErrorMessageBriefs.Any())
            {
                res.ErrorMessageCodes = new List<string>();
                foreach (ErrorMessageBrief error in archivedJob.OperationResult.TopLevelErrorMessageBriefs)
                {
                    // Each entry begins with the bare error code, and parameters may then be
                    // appended to it.
                    var errorParams = error.ErrorCode;
                    // Parameters are joined only when ErrorInfoType is null, empty or whitespace;
                    // otherwise the entry is the code alone. Example: code "E1" with parameters
                    // "a" and "b" becomes "E1|^|a|^|b".
                    if (error.ErrorParameters != null && error.ErrorParameters.Any() &&
                        string.IsNullOrWhiteSpace(error.ErrorInfoType))
                    {
                        foreach (string parameter in error.ErrorParameters)
                        {
                            errorParams += "|^|" + parameter;
                        }
                    }

                    // Each brief adds exactly one string, in the order of the source list, so
                    // entries line up with the briefs one to one.
                    res.ErrorMessageCodes.Add(errorParams);
                }
            }

            return res;
        }

        /// <summary>
        /// Translates a Vmb job operation type to the WelleRix enum member of the same name.
        /// Members not listed here, including any added to the Vmb enum later, come out as NA
        /// instead of throwing.
        /// </summary>
        public static JobOperationType MapJobOperationType(Lannoto.Vmb.SharedContracts.Data.Jobs.JobOperationType type)
        {
            switch (type)
            {
                case Vmb.SharedContracts.Data.Jobs.JobOperationType.BackupHyperV:
                    return JobOperationType.BackupHyperV;
                case Vmb.SharedContracts.Data.Jobs.JobOperationType.BackupVmware:
                    return JobOperationType.BackupVmware;
                case Vmb.SharedContracts.Data.Jobs.JobOperationType.ReplicationHyperV:
                    return JobOperationType.ReplicationHyperV;
                case Vmb.SharedContracts.Data.Jobs.JobOperationType.ReplicationVmware:
                    return JobOperationType.ReplicationVmware;
                case Vmb.SharedContracts.Data.Jobs.JobOperationType.ActiveSync:
                    return JobOperationType.ActiveSync;
                case Vmb.SharedContracts.Data.Jobs.JobOperationType.ReplicationPlannedFailover:
                    return JobOperationType.ReplicationPlannedFailover;
                case Vmb.SharedContracts.Data.Jobs.JobOperationType.BackupAgentVhdOnLocalDrive:
                    return JobOperationType.BackupAgentVhdOnLocalDrive;
                case Vmb.SharedContracts.Data.Jobs.JobOperationType.BackupCloud:
                    return JobOperationType.BackupCloud;
                case Vmb.SharedContracts.Data.Jobs.JobOperationType.ReplicationCloud:
                    return JobOperationType.ReplicationCloud;
                case Vmb.SharedContracts.Data.Jobs.JobOperationType.ActiveSyncCloud:
                    return JobOperationType.ActiveSyncCloud;
                case Vmb.SharedContracts.Data.Jobs.JobOperationType.BackupAgentFile:
                    return JobOperationType.BackupAgentFile;
                case Vmb.SharedContracts.Data.Jobs.JobOperationType.BackupAgentFolder:
                    return JobOperationType.BackupAgentFolder;
                case Vmb.SharedContracts.Data.Jobs.JobOperationType.BackupAgentPhysical:
                    return JobOperationType.BackupAgentPhysical;
                case Vmb.SharedContracts.Data.Jobs.JobOperationType.SbsCohoAddition:
                    return JobOperationType.SbsCohoAddition;
                case Vmb.SharedContracts.Data.Jobs.JobOperationType.SbsCohoDeletion:
                    return JobOperationType.SbsCohoDeletion;
                case Vmb.SharedContracts.Data.Jobs.JobOperationType.RecoveryRealVm:
                    return JobOperationType.RecoveryRealVm;
                case Vmb.SharedContracts.Data.Jobs.JobOperationType.RecoveryNutanix:
                    return JobOperationType.RecoveryNutanix;
                case Vmb.SharedContracts.Data.Jobs.JobOperationType.RecoveryAzure:
                    return JobOperationType.RecoveryAzure;
                default:
                    return JobOperationType.NA;
            }
        }

        /// <summary>
        /// Reverse of the previous overload, with the same member list. A listed value therefore
        /// makes the round trip unchanged, while an unlisted WelleRix value becomes Undefined.
        /// </summary>
        public static Vmb.SharedContracts.Data.Jobs.JobOperationType MapJobOperationType(JobOperationType type)
        {
            switch (type)
            {
                case JobOperationType.BackupHyperV:
                    return Vmb.SharedContracts.Data.Jobs.JobOperationType.BackupHyperV;
                case JobOperationType.BackupVmware:
                    return Vmb.SharedContracts.Data.Jobs.JobOperationType.BackupVmware;
                case JobOperationType.ReplicationHyperV:
                    return Vmb.SharedContracts.Data.Jobs.JobOperationType.ReplicationHyperV;
                case JobOperationType.ReplicationVmware:
                    return Vmb.SharedContracts.Data.Jobs.JobOperationType.ReplicationVmware;
                case JobOperationType.ActiveSync:
                    return Vmb.SharedContracts.Data.Jobs.JobOperationType.ActiveSync;
                case JobOperationType.ReplicationPlannedFailover:
                    return Vmb.SharedContracts.Data.Jobs.JobOperationType.ReplicationPlannedFailover;
                case JobOperationType.BackupAgentVhdOnLocalDrive:
                    return Vmb.SharedContracts.Data.Jobs.JobOperationType.BackupAgentVhdOnLocalDrive;
                case JobOperationType.BackupCloud:
                    return Vmb.SharedContracts.Data.Jobs.JobOperationType.BackupCloud;
                case JobOperationType.ReplicationCloud:
                    return Vmb.SharedContracts.Data.Jobs.JobOperationType.ReplicationCloud;
                case JobOperationType.ActiveSyncCloud:
                    return Vmb.SharedContracts.Data.Jobs.JobOperationType.ActiveSyncCloud;
                case JobOperationType.BackupAgentFile:
                    return Vmb.SharedContracts.Data.Jobs.JobOperationType.BackupAgentFile;
                case JobOperationType.BackupAgentFolder:
                    return Vmb.SharedContracts.Data.Jobs.JobOperationType.BackupAgentFolder;
                case JobOperationType.BackupAgentPhysical:
                    return Vmb.SharedContracts.Data.Jobs.JobOperationType.BackupAgentPhysical;
                case JobOperationType.SbsCohoAddition:
                    return Vmb.SharedContracts.Data.Jobs.JobOperationType.SbsCohoAddition;
                case JobOperationType.SbsCohoDeletion:
                    return Vmb.SharedContracts.Data.Jobs.JobOperationType.SbsCohoDeletion;
                case JobOperationType.RecoveryRealVm:
                    return Vmb.SharedContracts.Data.Jobs.JobOperationType.RecoveryRealVm;
                case JobOperationType.RecoveryNutanix:
                    return Vmb.SharedContracts.Data.Jobs.JobOperationType.RecoveryNutanix;
                case JobOperationType.RecoveryAzure:
                    return Vmb.SharedContracts.Data.Jobs.JobOperationType.RecoveryAzure;
                default:
                    return Vmb.SharedContracts.Data.Jobs.JobOperationType.Undefined;
            }
        }
        /// <summary>
        /// Translates the five named Vmb sub-operation types. Everything else, Undefined included,
        /// maps to WelleRix Undefined.
        /// </summary>
        public static JobSubOperationType MapJobSubOperationType(Vmb.SharedContracts.Data.Jobs.JobSubOperationType type)
        {
            switch (type)
            {
                case Vmb.SharedContracts.Data.Jobs.JobSubOperationType.Backup:
                    return JobSubOperationType.Backup;
                case Vmb.SharedContracts.Data.Jobs.JobSubOperationType.InitialCopy:
                    return JobSubOperationType.InitialCopy;
                case Vmb.SharedContracts.Data.Jobs.JobSubOperationType.IncrementalSync:
                    return JobSubOperationType.IncrementalSync;
                case Vmb.SharedContracts.Data.Jobs.JobSubOperationType.ReverseReplication:
                    return JobSubOperationType.ReverseReplication;
                case Vmb.SharedContracts.Data.Jobs.JobSubOperationType.Continuous:
                    return JobSubOperationType.Continuous;
                default:
                    return JobSubOperationType.Undefined;
            }
        }
        /// <summary>
        /// Reverse of the previous overload. The two lists match, so a listed value converts back
        /// to the same member.
        /// </summary>
        public static Vmb.SharedContracts.Data.Jobs.JobSubOperationType MapJobSubOperationType(JobSubOperationType type)
        {
            switch (type)
            {
                case JobSubOperationType.Backup:
                    return Vmb.SharedContracts.Data.Jobs.JobSubOperationType.Backup;
                case JobSubOperationType.InitialCopy:
                    return Vmb.SharedContracts.Data.Jobs.JobSubOperationType.InitialCopy;
                case JobSubOperationType.IncrementalSync:
                    return Vmb.SharedContracts.Data.Jobs.JobSubOperationType.IncrementalSync;
                case JobSubOperationType.ReverseReplication:
                    return Vmb.SharedContracts.Data.Jobs.JobSubOperationType.ReverseReplication;
                case JobSubOperationType.Continuous:
                    return Vmb.SharedContracts.Data.Jobs.JobSubOperationType.Continuous;
                default:
                    return Vmb.SharedContracts.Data.Jobs.JobSubOperationType.Undefined;
            }
        }

        /// <summary>
        /// Translates a Vmb job result to a WelleRix OperationResult. Unlisted values, such as
        /// Undefined, become None. MapOperationHistory, MapSlimJob and ToOperationHistory all use
        /// this.
        /// </summary>
        public static OperationResult MapOperationResult(Vmb.SharedContracts.Data.Controllers.BaseResult result)
        {
            switch (result)
            {
                case Vmb.SharedContracts.Data.Controllers.BaseResult.CompletedWithErrors:
                    return OperationResult.CompletedWithErrors;
                case Vmb.SharedContracts.Data.Controllers.BaseResult.Warnings:
                    return OperationResult.Warnings;
                case Vmb.SharedContracts.Data.Controllers.BaseResult.Cancelled:
                    return OperationResult.Cancelled;
                case Vmb.SharedContracts.Data.Controllers.BaseResult.Failed:
                    return OperationResult.Failed;
                case Vmb.SharedContracts.Data.Controllers.BaseResult.Success:
                    return OperationResult.Success;
                default:
                    return OperationResult.None;
            }
        }
        /// <summary>
        /// Reverse direction, used by ToJobOperationTypeExclude for its optional result filter.
        /// Unlisted values become Vmb Undefined.
        /// </summary>
        public static Vmb.SharedContracts.Data.Controllers.BaseResult MapOperationResult(OperationResult result)
        {
            switch (result)
            {
                case OperationResult.CompletedWithErrors:
                    return Vmb.SharedContracts.Data.Controllers.BaseResult.CompletedWithErrors;
                case OperationResult.Warnings:
                    return Vmb.SharedContracts.Data.Controllers.BaseResult.Warnings;
                case OperationResult.Cancelled:
                    return Vmb.SharedContracts.Data.Controllers.BaseResult.Cancelled;
                case OperationResult.Failed:
                    return Vmb.SharedContracts.Data.Controllers.BaseResult.Failed;
                case OperationResult.Success:
                    return Vmb.SharedContracts.Data.Controllers.BaseResult.Success;
                default:
                    return Vmb.SharedContracts.Data.Controllers.BaseResult.Undefined;
            }
        }

        /// <summary>
        /// Translates the Vmb snapshot result, which MapOperationHistory reads from VssResult. Any
        /// unlisted value becomes Undefined.
        /// </summary>
        public static SnapshotResult MapSnapshotResult(Vmb.SharedContracts.Data.Controllers.SnapshotResult result)
        {
            switch (result)
            {
                case Vmb.SharedContracts.Data.Controllers.SnapshotResult.NotNecessary:
                    return SnapshotResult.NotNecessary;
                case Vmb.SharedContracts.Data.Controllers.SnapshotResult.Failed:
                    return SnapshotResult.Failed;
                case Vmb.SharedContracts.Data.Controllers.SnapshotResult.Success:
                    return SnapshotResult.Success;
                case Vmb.SharedContracts.Data.Controllers.SnapshotResult.Partial:
                    return SnapshotResult.Partial;
                default:
                    return SnapshotResult.Undefined;
            }
        }
        /// <summary>
        /// Reverse of the previous overload, with the same four named members and an Undefined
        /// fallback.
        /// </summary>
        public static Vmb.SharedContracts.Data.Controllers.SnapshotResult MapSnapshotResult(SnapshotResult result)
        {
            switch (result)
            {
                case SnapshotResult.NotNecessary:
                    return Vmb.SharedContracts.Data.Controllers.SnapshotResult.NotNecessary;
                case SnapshotResult.Failed:
                    return Vmb.SharedContracts.Data.Controllers.SnapshotResult.Failed;
                case SnapshotResult.Success:
                    return Vmb.SharedContracts.Data.Controllers.SnapshotResult.Success;
                case SnapshotResult.Partial:
                    return Vmb.SharedContracts.Data.Controllers.SnapshotResult.Partial;
                default:
                    return Vmb.SharedContracts.Data.Controllers.SnapshotResult.Undefined;
            }
        }

        /// <summary>
        /// Collapses the controller states into the smaller WelleRix set. CancellationRequested
        /// becomes Cancelling, PausedWaitingMoreDataBlocks is reported as Running, and any unlisted
        /// status is treated as Initialising.
        /// </summary>
        public static OperationControllerStatus MapOperationControllerStatus(
            Vmb.SharedContracts.Data.Controllers.OperationControllerStatus status)
        {
            switch (status)
            {
                case Vmb.SharedContracts.Data.Controllers.OperationControllerStatus.CancellationRequested:
                    return OperationControllerStatus.Cancelling;
                case Vmb.SharedContracts.Data.Controllers.OperationControllerStatus.Running:
                    return OperationControllerStatus.Running;
                case Vmb.SharedContracts.Data.Controllers.OperationControllerStatus.PausedWaitingMoreDataBlocks:
                    return OperationControllerStatus.Running;
                case Vmb.SharedContracts.Data.Controllers.OperationControllerStatus.Initialising:
                    return OperationControllerStatus.Initialising;
                default:
                    return OperationControllerStatus.Initialising;
            }
        }

        /// <summary>
        /// Converts a live slim job into an ActivityJob. Null input returns null, but a non-null
        /// job whose trigger type is outside the four handled by ToCmcTriggerType causes a
        /// NotSupportedException.
        /// </summary>
        public static ActivityJob MapSlimJob(SlimJob job)
        {
            if (job == null) { return null; }

            return new ActivityJob
            {
                OperationResult = MapOperationResult(job.OperationResult),
                ID = job.ID,
                HostId = job.HostId,
                HostType = HostMapper.MapHostType(job.HostType),
                JobOperationType = MapJobOperationType(job.JobOperationType),
                JobSubOperationType = MapJobSubOperationType(job.JobSubOperationType),
                HostLabel = job.HostLabel,
                VirtualMachineSystemId = job.VirtualMachineSystemId,
                ClusterId = job.ClusterId,
                Cancelled = job.Cancelled,
                HostName = job.HostName,
                VirtualMachineDbId = job.VirtualMachineDbId,
                VmName = job.VmName,
                TriggerType = ToCmcTriggerType(job.TriggerType)
            };
        }


        /// <summary>
        /// Turns one WelleRix exclusion entry into the filter's exclude record. The operation and
        /// sub-operation types are stored as ints holding the Vmb enum values, and a null
        /// sub-operation or result stays null.
        /// </summary>
        public static JobOperationTypeExclude ToJobOperationTypeExclude(this
           JobAndSubOperationTypeExclude operationType)
        {
            // The int cast is taken after mapping, so it is the Vmb numeric value and not the
            // WelleRix one. An unlisted WelleRix type is stored as the value of Vmb Undefined.
            var s = new JobOperationTypeExclude() { JobOperationType = (int)MapJobOperationType(operationType.Key) };
            if (operationType.Value != null)
            {
                s.SubOperationType = (int)MapJobSubOperationType(operationType.Value.Value);
            }
            else
            {
                s.SubOperationType = null;
            }

            if (operationType.Result != null)
            {
                s.Result = MapOperationResult(operationType.Result.Value);
            } else
            {
                s.Result = null;
            }

            return s;
        }
        /// <summary>
        /// A null input list gives an empty list rather than null, so ToOperationHistoryFilter
        /// always receives a list of excludes.
        /// </summary>
        public static List<JobOperationTypeExclude> ToJobOperationTypesExclude(this
            List<JobAndSubOperationTypeExclude> operationTypes)
        {
            if (operationTypes == null)
            {
                return new List<JobOperationTypeExclude>();
            }

            return operationTypes.Select(s => s.ToJobOperationTypeExclude()).ToList();
        }

        /// <summary>
        /// Builds a map from Vmb operation type to an optional Vmb sub-operation type. A null list
        /// gives an empty dictionary. Keys are compared after mapping, so when two entries map to
        /// the same Vmb type, only the first one is kept. Example: two unlisted WelleRix types both
        /// map to Undefined, and only the first one's sub-type is recorded.
        /// </summary>
        public static Dictionary<Vmb.SharedContracts.Data.Jobs.JobOperationType, Vmb.SharedContracts.Data.Jobs.JobSubOperationType?> ToJobOperationDictionary(this
            List<JobAndSubOperationType> jobAndSubOperationTypes)
        {
            var result = new Dictionary<Vmb.SharedContracts.Data.Jobs.JobOperationType, Vmb.SharedContracts.Data.Jobs.JobSubOperationType?>();
            if (jobAndSubOperationTypes == null)
            {
                return result;

            }
            foreach (var jobAndSubOperationType in jobAndSubOperationTypes)
            {
                // Without this check, Dictionary.Add would throw ArgumentException on a repeated
                // key; with it, later duplicates are skipped and never overwrite an earlier entry.
                if (!result.ContainsKey(MapJobOperationType(jobAndSubOperationType.Key)))
                {
                    // A missing sub-operation is stored as a null value, which is different from
                    // leaving the key out of the dictionary.
                    if (jobAndSubOperationType.Value.HasValue)
                    {
                        result.Add(MapJobOperationType(jobAndSubOperationType.Key), MapJobSubOperationType(jobAndSubOperationType.Value.Value));
                    }
                    else
                    {
                        result.Add(MapJobOperationType(jobAndSubOperationType.Key), null);
                    }

                }

            }

            return result;
        }

        /// <summary>
        /// Translates the WelleRix host type to the Vmb one; note the name differs in case, VMware
        /// versus Vmware. Any unlisted value is reported as HyperV rather than failing, so unknown
        /// hosts cannot be told apart from HyperV in the result.
        /// </summary>
        public static HostType ToHostType(this WelleRix.Contracts.Dto.Enums.Common.HostType hostType)
        {
            switch (hostType) {
                case WelleRix.Contracts.Dto.Enums.Common.HostType.HyperV:
                    return HostType.HyperV;
                case WelleRix.Contracts.Dto.Enums.Common.HostType.VMware:
                    return HostType.Vmware;
                case WelleRix.Contracts.Dto.Enums.Common.HostType.AgentLocal:
                    return HostType.AgentLocal;
                case WelleRix.Contracts.Dto.Enums.Common.HostType.M365:
                    return HostType.M365;

                default:
                    return HostType.HyperV;
            }
        }

        /// <summary>
        /// Reverse of the previous overload, with the same four members and the same HyperV
        /// fallback for anything else. ToOperationHistory uses it for SourceHostType.
        /// </summary>
        public static WelleRix.Contracts.Dto.Enums.Common.HostType ToHostType(this HostType hostType)
        {
            switch (hostType)
            {
                case HostType.HyperV:
                    return WelleRix.Contracts.Dto.Enums.Common.HostType.HyperV;
                case HostType.Vmware:
                    return WelleRix.Contracts.Dto.Enums.Common.HostType.VMware;
                case HostType.AgentLocal:
                    return WelleRix.Contracts.Dto.Enums.Common.HostType.AgentLocal;
                case HostType.M365:
                    return WelleRix.Contracts.Dto.Enums.Common.HostType.M365;

                default:
                    return WelleRix.Contracts.Dto.Enums.Common.HostType.HyperV;
            }
        }

        /// <summary>
        /// Uses null propagation, so a null list gives null and not an empty list, unlike the
        /// exclude and dictionary conversions nearby.
        /// </summary>
        public static List<HostType> ToHostTypes(this List<WelleRix.Contracts.Dto.Enums.Common.HostType> hostTypes) {
            return hostTypes?.Select(s => s.ToHostType()).ToList();
        }

        /// <summary>
        /// Copies the column name and sort direction into the filter's nested sorting type; no
        /// mapping or validation of the column name is done.
        /// </summary>
        public static OperationHistoryFilter.ColumnSorting ToColumnSorting(this
            WelleRix.Contracts.Dto.History.ColumnSorting columnSorting)
        {
            return new OperationHistoryFilter.ColumnSorting()
            {
                ColumnName = columnSorting.ColumnName,
                SortAsc = columnSorting.SortAsc,
            };
        }

        /// <summary>
        /// Has no null guard, so a null list makes Select throw ArgumentNullException.
        /// ToOperationHistoryFilter therefore needs a non-null Sorting.
        /// </summary>
        public static List<OperationHistoryFilter.ColumnSorting> ToColumnSortings(this List<WelleRix.Contracts.Dto.History.ColumnSorting> columnSortings)
        {
            return columnSortings.Select(s => s.ToColumnSorting()).ToList();
        }

        /// <summary>
        /// Converts the WelleRix history filter into the Vmb filter. Dates, host ids, paging and
        /// search are copied as they are, and OperationTypes is always null. For a null input, the
        /// sub-lists behave differently: null HostTypes stays null, null JobOperationTypes gives an
        /// empty dictionary, null excludes give an empty list, and null Sorting throws.
        /// </summary>
        public static OperationHistoryFilter ToOperationHistoryFilter(this WelleRix.Contracts.Dto.History.OperationHistoryFilter filter)
        {
            return new OperationHistoryFilter
            {
                FromDate = filter.FromDate,
                ToDate = filter.ToDate,
                HostIds = filter.HostIds,
                HostTypes = filter.HostTypes.ToHostTypes(),
                OperationTypes = null,
                JobOperationTypes = filter.JobOperationTypes.ToJobOperationDictionary(),
                JobOperationExcludes = filter.JobOperationExcludes.ToJobOperationTypesExclude(),
                Sorting = filter.Sorting.ToColumnSortings(),
                PageIndex = filter.PageIndex,
                Search = filter.Search,
                PageSize = filter.PageSize
            };
        }

        /// <summary>
        /// Unlisted trigger types are reported as Undefined here, unlike
        /// ToCmcTriggerType.
        /// </summary>
        public static WelleRix.Contracts.Dto.Enums.Common.TriggerType ToTriggerType(this Lannoto.Vmb.SharedContracts.Data.Jobs.TriggerType triggerType)
        {
            // The four listed triggers match those of ToCmcTriggerType, so the two methods differ
            // only in how they treat other values.
            switch (triggerType) {
                case Vmb.SharedContracts.Data.Jobs.TriggerType.Scheduled:
                    return WelleRix.Contracts.Dto.Enums.Common.TriggerType.Scheduled;
                case Vmb.SharedContracts.Data.Jobs.TriggerType.VmAssociation:
                    return WelleRix.Contracts.Dto.Enums.Common.TriggerType.VmAssociation;
                case Vmb.SharedContracts.Data.Jobs.TriggerType.Manual:
                    return WelleRix.Contracts.Dto.Enums.Common.TriggerType.Manual;
                case Vmb.SharedContracts.Data.Jobs.TriggerType.NewVmInBackedUpGroup:
                    return WelleRix.Contracts.Dto.Enums.Common.TriggerType.NewVmInBackedUpGroup;
                default:
                    return WelleRix.Contracts.Dto.Enums.Common.TriggerType.Undefined;
            }
        }

        /// <summary>
        /// Builds one row of the WelleRix history list. Unlike MapOperationHistory, it keeps the
        /// job's own ID and passes OperationTime through without a UTC conversion. It maps the
        /// source host through ToHostType, so an unknown host type appears as HyperV.
        /// OperationResult and JobType must be non-null.
        /// </summary>
        public static WelleRix.Contracts.Dto.History.OperationHistory ToOperationHistory(this ArchivedJob job)
        {
            return new WelleRix.Contracts.Dto.History.OperationHistory()
            {
                ID = job.ID,
                JobId = job.JobId,
                JobResult = OperationMapper.MapOperationResult(job.OperationResult.JobResult),
                HasWarnings = job.OperationResult.HasWarnings,
                SourceHostType = job.SourceHostType.ToHostType(),
                SourceHostLabel = job.SourceHostLabel,
                SourceVmName = job.SourceVmName,
                JobOperationType = OperationMapper.MapJobOperationType(job.JobType.OperationType),
                JobSubOperationType = OperationMapper.MapJobSubOperationType(job.JobType.SubOperationType),
                Deleted = job.Deleted,
                SourceBackupLocationName = job.SourceBackupLocationName,
                SourceBackupLocationDetails = job.SourceBackupLocationDetails,
                DestinationBackupLocationDetails = job.DestinationBackupLocationDetails,
                DestinationVmName = job.DestinationVmName,
                DestinationHostLabel = job.DestinationHostLabel,
                TriggerType = job.TriggerType.ToTriggerType(),
                OperationTime = job.OperationTime,
                TotalDuration = job.OperationResult.TotalDuration,
                TreatedSizeProcessed = job.OperationResult.TreatedSizeProcessed,
                OriginalSizeProcessed = job.OperationResult.OriginalSizeProcessed
                
            };
        }

        /// <summary>
        /// totalRecords is passed through and not derived from the list, so a page of 20 rows can
        /// report 345 total results. Each job is converted with ToOperationHistory, keeping the
        /// list order.
        /// </summary>
        public static WelleRix.Contracts.Dto.History.OperationHistoryResults ToOperationHistoryResult(
            this List<ArchivedJob> jobs,
            int totalRecords)
        {
            return new WelleRix.Contracts.Dto.History.OperationHistoryResults()
            {
                TotalResults = totalRecords,
                Result = jobs.Select(s => s.ToOperationHistory()).ToList(),
            };
        }
    }
}
