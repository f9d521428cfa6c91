/*
 * Expands a SlimJob summary into a full Job. ToJob copies the summary's fields one to one and
 * derives a BaseOperationResult from its single result code. ToReplicationJob starts from ToJob,
 * then optionally attaches a BackupRetrospective naming the replication location and stamps
 * OperationTime with the given start time.
 */
using System;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationResults;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationRetrospective;


namespace Lannoto.Contracts.Mappers.Job
{
	public static class SlimJobMapper
	{
		/// <summary>
		/// HasWarnings is derived rather than stored: it is true only when the result is
		/// RanWithExceptionWarnings, so a plain success code gives false. JobType does not set
		/// Remote, and the backup agent the slim job ran on becomes TargetBackupAgent.
		/// </summary>
		public static Vmb.SharedContracts.Data.Jobs.Job ToJob(this SlimJob slimJob)
		{
			return new Vmb.SharedContracts.Data.Jobs.Job
			{
				ID = slimJob.ID,
				HostId = slimJob.HostId,
				HostName = slimJob.HostName,
				HostLabel = slimJob.HostLabel,
				ClusterId = slimJob.ClusterId,
				VirtualMachineDbId = slimJob.VirtualMachineDbId,
				VirtualMachineSystemId = slimJob.VirtualMachineSystemId,
				VmName = slimJob.VmName,
				TargetBackupAgent = slimJob.RunningOnBackupAgentId,
				JobType = new JobType
				{
					OperationType = slimJob.JobOperationType,
					SubOperationType = slimJob.JobSubOperationType,
				},
				HostType = slimJob.HostType,
				OperationResult = new BaseOperationResult
				{
					JobResult = slimJob.OperationResult,
					HasWarnings = slimJob.OperationResult == Vmb.SharedContracts.Data.Controllers.BaseResult.RanWithExceptionWarnings
				},
				Cancelled = slimJob.Cancelled,
				CustomerDisplayName = slimJob.CustomerDisplayName,
				TriggerType = slimJob.TriggerType,
				EnqueueTime = slimJob.EnqueueTime
			};
		}

		public static Vmb.SharedContracts.Data.Jobs.Job ToReplicationJob(this SlimJob slimJob, DateTime startTime, Vmb.SharedContracts.Data.Config.BackupLocation backupLocation = null)
		{
			var replicationJob = ToJob(slimJob);

			// Without a backupLocation, OperationRetrospective stays as ToJob left it. With one,
			// the replication user name is taken from the slim job's CustomerDisplayName.
			if (backupLocation != null)
			{
				var replicationOperation = new BackupRetrospective
				{
					ReplicationLocation = backupLocation,
					ReplicationUserName = replicationJob.CustomerDisplayName,
					ReplicationUserId = backupLocation.ID
				};
				replicationJob.OperationRetrospective = replicationOperation;
			}

			var result = new BackupOperationResult
			{
				JobResult = replicationJob.OperationResult.JobResult,
				TimeStarted = startTime,
				HasWarnings = replicationJob.OperationResult.HasWarnings
			};
			replicationJob.OperationTime = startTime;

			return replicationJob;
		}
	}
}
