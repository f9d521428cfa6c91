using System;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using Job = Lannoto.Vmb.SharedContracts.Data.Jobs.Job;
using JobType = Lannoto.Vmb.SharedContracts.Data.Jobs.JobType;
using JobOperationType = Lannoto.Vmb.SharedContracts.Data.Jobs.JobOperationType;
using JobSubOperationType = Lannoto.Vmb.SharedContracts.Data.Jobs.JobSubOperationType;
using TriggerType = Lannoto.Vmb.SharedContracts.Data.Jobs.TriggerType;

namespace Lannoto.Services.Agent.Worker
{
    /// <summary>
    /// Builds the catch-up offsite copy job of a machine to one offsite pool, as CheckBackup builds
    /// the backup job. Tagged 1: the catch-up list is ordered by tag, so a machine's backup (0)
    /// is queued before its offsite copies.
    /// </summary>
    public static class OffsiteCloudCopyFactory
    {
        public static TaggedJob<int> CreateTaggedJob(Lannoto.Vmb.SharedContracts.Data.Config.BackupLocationPool pool,
            Lannoto.Contracts.Data.HostManagement.VirtualMachineSummary vm)
        {
            return new TaggedJob<int>(new Job()
            {
                ID = Guid.NewGuid().ToString(),
                HostId = vm.HostId,
                HostName = vm.HostName,
                HostLabel = vm.HostLabel,
                ClusterId = vm.ClusterId,
                VirtualMachineSystemId = vm.VirtualMachineSystemId,
                VirtualMachineDbId = vm.VirtualMachineId,
                JobType = new JobType() { OperationType = JobOperationType.OffsiteBackup, SubOperationType = JobSubOperationType.None },
                HostType = vm.HostType,
                TriggerType = TriggerType.ScheduledCatchUp,
                ScheduledTime = vm.NextOffsiteCopyTime,
                OperationTime = DateTime.Now,
                OperationParameters = new OffsiteCopyParameters() { OffsiteBackupLocationPoolId = pool.ID }
            }, 1);
        }
    }
}
