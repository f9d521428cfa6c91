/*
 * Converts live job progress containers into contract brief objects for the offsite server. The
 * list overload drops jobs of the OffsiteCopyReplicationSync type and maps each remaining
 * container. Each container brief is built from a job brief and a progress brief made by the other
 * two overloads, and enum values are stored as plain integers.
 */
using System.Collections.Generic;
using System.Linq;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.OffsiteServer.Service.Data.Dto;
using static Lannoto.Contracts.OffsiteServer.Service.Data.Dto.Enums;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using BaseProgressObject = Lannoto.Vmb.SharedContracts.Data.Controllers.BaseProgressObject;

namespace Lannoto.Services.OffsiteServer.Library.Mappers {
    public static class ProgressMapper {
        /// <summary>
        /// Filtering happens before mapping, so the output can be shorter than the input. A
        /// container with a null Job throws here.
        /// </summary>
        public static List<ProgressContainerBrief> MapProgress(List<ProgressContainer> progressItems) {
            return progressItems.Where(progress => progress.Job.JobOperationType != JobOperationType.OffsiteCopyReplicationSync).Select(MapProgress).ToList();
        }

        /// <summary>
        /// Combines the job and progress mappers. Status is cast to int, and no null check is done
        /// on the container or its parts.
        /// </summary>
        public static ProgressContainerBrief MapProgress(ProgressContainer progress) {
            return new ProgressContainerBrief {
                HideFromUi = progress.HideFromUi,
                SnapShotTaken = progress.SnapShotTaken,
                Status = (int)progress.Status,
                Job = MapSlimJobBrief(progress.Job),
                Progress = MapProgress(progress.Progress)
            };
        }

        /// <summary>
        /// Casts the result, operation, sub-operation and host type enums to int, so the brief
        /// carries numeric codes. Other fields are copied unchanged.
        /// </summary>
        public static SlimJobBrief MapSlimJobBrief(SlimJob job) {
            return new SlimJobBrief {
                ID = job.ID,
                OperationResult = (int)job.OperationResult,
                JobOperationType = (int)job.JobOperationType,
                HostId = job.HostId,
                VmName = job.VmName,
                JobSubOperationType = (int)job.JobSubOperationType,
                ClusterId = job.ClusterId,
                HostName = job.HostName,
                Cancelled = job.Cancelled,
                HostLabel = job.HostLabel,
                HostType = (int)job.HostType,
                VirtualMachineDbId = job.VirtualMachineDbId,
                VirtualMachineSystemId = job.VirtualMachineSystemId,
                CustomerDisplayName = job.CustomerDisplayName
            };
        }

        /// <summary>
        /// Copies each progress field one-to-one, with no scaling or checks.
        /// </summary>
        public static BaseProgressObjectBrief MapProgress(BaseProgressObject progress) {
            return new BaseProgressObjectBrief {
                AllowAbort = progress.AllowAbort,
                AllowPause = progress.AllowPause,
                BytesPerSecond = progress.BytesPerSecond,
                Current = progress.Current,
                CurrentFilePath = progress.CurrentFilePath,
                CurrentOperationCode = progress.CurrentOperationCode,
                CurrentSubOperationCode = progress.CurrentSubOperationCode,
                CurrentStep = progress.CurrentStep,
                CurrentlyPaused = progress.CurrentlyPaused,
                FileCurrent = progress.FileCurrent,
                FileTotal = progress.FileTotal,
                GroupProgress = progress.GroupProgress,
                ShowMarquee = progress.ShowMarquee,
                ShowingCurrentInBytes = progress.ShowingCurrentInBytes,
                Total = progress.Total,
                TotalSteps = progress.TotalSteps,
                Visible = progress.Visible
            };
        }
    }
}
