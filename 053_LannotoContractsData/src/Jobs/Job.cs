/*
 * Job is a serializable record of one unit of work. It holds the host, virtual machine, customer,
 * scheduling and priority data, plus the parameters, retrospective and result of one operation.
 * The constructor fills in defaults, including a fresh GUID token for each instance.
 * CopyBasicJobDetailsAsNewJobIdForRetryPurposes builds a new job under a new ID from selected
 * fields. ToReplicationJob starts from that copy and re-labels it using the backup result's
 * replication outcome. ToSlim flattens a job into a SlimJob summary.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.Jobs.OperationParameters;
using Lannoto.Contracts.Data.Jobs.OperationRetrospective;
using Lannoto.Contracts.Data.Jobs.OperationResults;
using Lannoto.Contracts.Data.Jobs.PreloadedConfig;
using Lannoto.Contracts.DataBehaviors;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.RecordBased;

namespace Lannoto.Contracts.Data.Jobs
{
	[DataContract]
	public class Job : IIdentifiable, IComparable<Job>
	{
		/// <summary>
		/// Backing field for Entity. It stays null until Entity is read or assigned.
		/// </summary>
		EntityIdentifier entity = null;

		#region Serialized Properties

		[DataMember]
		public string ID { get; set; }

		[DataMember]
		public string HostId { get; set; }
		
		[DataMember]
		public HostType HostType { get; set; }

		[DataMember]
		public string HostName { get; set; }

		[DataMember]
		public string HostLabel { get; set; }

		[DataMember]
		public string ClusterId { get; set; }

		[DataMember]
		public string GroupId { get; set; }

		[DataMember]
		public string VirtualMachineSystemId { get; set; }

		[DataMember]
		public string VirtualMachineDbId { get; set; }

		[DataMember]
		public string VmName { get; set; }

		/// <summary>
		/// The constructor sets a new JobType, but the setter accepts null.
		/// CopyBasicJobDetailsAsNewJobIdForRetryPurposes reads its members without a null check, so
		/// it must be set before copying.
		/// </summary>
		[DataMember]
		public JobType JobType { get; set; }

		/// <summary>
		/// Set by the scheduler after a job is executed and a backup was done.
		/// </summary>
		[DataMember]
		public JobFollowUpBehavior JobFollowUpBehavior { get; set; }

		[DataMember]
		public PostponedReason PostponedReason { get; set; }

		[DataMember]
		public HostOperatingSystemType HostOperatingSystem { get; set; }

		/// <summary>
		/// a value between 0 and 10, the higher the value the higher the priority.
		/// 0 - be used for jobs triggered from Lannoto client, Synthetic jobs, Forever Forward Incremental jobs, Cloud Sync
		/// 1 - Skipped backup retry.
		/// 2 - Improved failed backup retry.
		/// 3 - Improved Backup Job
		/// 4 - block level resetting fail fast for primary backup location
		/// 5 - GZip compaction fail fast for primary backup location.
		/// 6 - GZip compaction fail fast for secondary backup location.
		/// 7 - Normal Backup Jobs
		/// 8 - Scheduled Offsite Jobs
		/// 9 - URGENT - reset for the primary backup location for an instant recovery active session.
		///10 - URGENT - reset for an offsite location for an instant recovery active session.
		/// </summary>
		[DataMember]
		public int JobPriority { get; set; }

		[DataMember]
		public TriggerType TriggerType { get; set; }

		[DataMember]
		public DateTime? ScheduledTime { get; set; }

		[DataMember]
		public DateTime OperationTime { get; set; }

		// helps identify jobs that are dead in queue (Mainly used by Syncro)
		// and need to be retried
		[DataMember]
		public DateTime EnqueueTime { get; set; }

		[DataMember]
		public BaseOperationParameters OperationParameters { get; set; }

		[DataMember]
		public BaseOperationRetrospective OperationRetrospective { get; set; }

		[DataMember]
		public BaseOperationResult OperationResult { get; set; }

		[DataMember]
		public IEnumerable<JobFile> JobFiles { get; set; }

		[DataMember]
		public BasePreloadedConfig PreloadedConfig { get; set; }

		/// <summary>
		/// The constructor assigns a new GUID string, so a retry or replication copy carries its
		/// own token, not the source job's.
		/// </summary>
		[DataMember]
		public string DedupServiceAuthenticationToken { get; set; }

		[DataMember]
		public bool Cancelled { get; set; }

		[DataMember]
		public string CustomerId { get; set; }

		[DataMember]
		public string CustomerUsername { get; set; }

		[DataMember]
		public string CustomerDisplayName { get; set; }

		/// <summary>
		/// Only SetPriorityTimestamp writes this here. Copies made by the retry helper keep the
		/// default DateTime.
		/// </summary>
		[DataMember]
		public DateTime PriorityTimestamp { get; set; }

		[DataMember]
		public int HostMaxConcurrency { get; set; }

		[DataMember]
		public int HostMaxOffsiteConcurrency { get; set; }

		[DataMember]
		public string TargetBackupAgent { get; set; }

		[DataMember]
		public bool ExclusiveJob { get; set; }

		[DataMember]
		public string ReplicationHostId { get; set; }

		/// <summary>
		/// Lazily builds a VirtualMachineIdentifier from CustomerId, ClusterId and
		/// VirtualMachineSystemId on first read and caches it. Later changes to those three
		/// properties do not refresh the cached value unless Entity is set again.
		/// </summary>
		[DataMember]
		public Contracts.Data.DataTransfer.Dedup.Stores.RecordBased.EntityIdentifier Entity
		{
			get
			{
				if (entity == null)
				{
					entity = new Contracts.Data.DataTransfer.Dedup.Stores.RecordBased.VirtualMachineIdentifier(this.CustomerId, this.ClusterId, this.VirtualMachineSystemId);
				}

				return entity;
			}
			set
			{
				entity = value;
			}
		}

		#endregion Serialized Properties

		public Job()
		{
			JobFollowUpBehavior = JobFollowUpBehavior.AlwaysRun;
			JobType = new JobType();
			HostType = HostType.Unknown;
			TriggerType = TriggerType.Unknown;
			JobFiles = new List<JobFile>();
			OperationResult = new BaseOperationResult();
			OperationParameters = new BaseOperationParameters();
			OperationRetrospective = new BaseOperationRetrospective();
			PreloadedConfig = null;
			Cancelled = false;
			DedupServiceAuthenticationToken = Guid.NewGuid().ToString();
			PostponedReason = PostponedReason.None;
		}

		/// <summary>
		/// Orders jobs by ordinal comparison of their IDs; equal IDs give 0.
		/// </summary>
		public int CompareTo(Job other)
		{
			// other is dereferenced directly, so it must not be null. Two null IDs compare equal
			// here; otherwise CompareOrdinal orders by character code, e.g. "A" (65) sorts before
			// "a" (97).
			if (ID == other.ID)
			{
				return 0;
			}

			return string.CompareOrdinal(ID, other.ID);
		}

		public Job CopyBasicJobDetailsAsNewJobIdForRetryPurposes()
		{
			// Copies identity, host, customer, scheduling and priority fields onto a new ID, and
			// gives JobType its own instance. GroupId, HostOperatingSystem, JobFiles,
			// OperationResult, OperationRetrospective, PreloadedConfig, EnqueueTime,
			// PriorityTimestamp, concurrency limits, ExclusiveJob and ReplicationHostId are not
			// copied, so they keep constructor defaults. Entity is rebuilt lazily from the copied
			// ids.
			var result = new Job()
			{
				ID = Guid.NewGuid().ToString(),
				HostId = this.HostId,
				HostName = this.HostName,
				HostLabel = this.HostLabel,
				ClusterId = this.ClusterId,
				VirtualMachineSystemId = this.VirtualMachineSystemId,
				VirtualMachineDbId = this.VirtualMachineDbId,
				VmName = this.VmName,
				Cancelled = this.Cancelled,
				JobType = new JobType() { OperationType = this.JobType.OperationType, SubOperationType = this.JobType.SubOperationType, Remote = this.JobType.Remote },
				JobFollowUpBehavior = this.JobFollowUpBehavior,
				HostType = this.HostType,
				JobPriority = this.JobPriority,
				TriggerType = this.TriggerType,
				ScheduledTime = this.ScheduledTime,
				CustomerId = this.CustomerId,
				CustomerDisplayName = this.CustomerDisplayName,
				CustomerUsername = this.CustomerUsername,
				PostponedReason = this.PostponedReason,
				TargetBackupAgent = this.TargetBackupAgent
			};

			// Only the three parameter types below are rebuilt, and only the properties listed.
			// Any other parameter type leaves the copy with the constructor's plain
			// BaseOperationParameters.
			if (this.OperationParameters != null)
			{
				if (this.OperationParameters is BackupParameters)
				{
					var prms = this.OperationParameters as BackupParameters;
					// Only the location override, corruption-reset detail and CDP trigger type
					// carry over to the retry.
					result.OperationParameters = new BackupParameters()
					{
						BackupLocationOverride = prms.BackupLocationOverride,
						ResetCorruptionDetail = prms.ResetCorruptionDetail,
						CdpBackupTriggerType = prms.CdpBackupTriggerType
					};
				}
				else if (this.OperationParameters is OffsiteCopyParameters)
				{
					var prms = this.OperationParameters as OffsiteCopyParameters;
					result.OperationParameters = new OffsiteCopyParameters()
					{
						OffsiteLocationOverride = prms.OffsiteLocationOverride,
						ResetCorruptionDetail = prms.ResetCorruptionDetail
					};
				}
				else if (this.OperationParameters is InstantBootParameters)
				{
					var prms = this.OperationParameters as InstantBootParameters;
					// Property values are assigned one by one, so reference-typed values such as
					// DecryptionKey are shared with the source parameters, not duplicated.
					result.OperationParameters = new InstantBootParameters()
					{
						CustomerId = prms.CustomerId,
						IsPrimary = prms.IsPrimary,
						BackupVersionFormat = prms.BackupVersionFormat,
						ClusterId = prms.ClusterId,
						SandboxRestore = prms.SandboxRestore,
						RestoreFromLocation = prms.RestoreFromLocation,
						NewRestoreVmName = prms.NewRestoreVmName,
						VersionTime = prms.VersionTime,
						DecryptionKey = prms.DecryptionKey,
						RestoreToHost = prms.RestoreToHost,
						LoadDecryptionKeyFromConfig = prms.LoadDecryptionKeyFromConfig,
						OldRestoreVmName = prms.OldRestoreVmName,
						OldVmSystemGuid = prms.OldVmSystemGuid,
						DisableNicCard = prms.DisableNicCard,
						DataStoreName = prms.DataStoreName,
						FreeSpaceOverride = prms.FreeSpaceOverride,
						ISCSIPort = prms.ISCSIPort,
						ISCSIiqn = prms.ISCSIiqn,
						InstantBootSessionId = prms.InstantBootSessionId,
						InstantBootType = prms.InstantBootType,
						MainRestorePath = prms.MainRestorePath,
						Overwrite = prms.Overwrite,
						RestoreWithChecksumVerifications = prms.RestoreWithChecksumVerifications,
						VhdRestorePath = prms.VhdRestorePath
					};
				}
			}

			return result;
		}

		public SlimJob ToSlim()
		{
			// Null-conditional fallbacks keep the summary usable when JobType or OperationResult
			// is null: they become Unknown/None and BaseResult.Unknown. TargetBackupAgent is
			// exposed as RunningOnBackupAgentId.
			SlimJob retval = new SlimJob()
			{
				ID = this.ID,
				ClusterId = this.ClusterId,
				HostId = this.HostId,
				HostLabel = this.HostLabel,
				HostName = this.HostName,
				HostType = this.HostType,
				JobOperationType = this.JobType?.OperationType ?? JobOperationType.Unknown,
				JobSubOperationType = this.JobType?.SubOperationType ?? JobSubOperationType.None,
				OperationResult = this.OperationResult?.JobResult ?? BaseResult.Unknown,
				VirtualMachineSystemId = this.VirtualMachineSystemId,
				VirtualMachineDbId = this.VirtualMachineDbId,
				VmName = this.VmName,
				Cancelled = this.Cancelled,
				CustomerDisplayName = this.CustomerDisplayName,
				TriggerType = this.TriggerType,
				RunningOnBackupAgentId = this.TargetBackupAgent,
				EnqueueTime = this.EnqueueTime
			};

			return retval;
		}

		public Job ToReplicationJob()
		{
			// Starts from the retry copy, then replaces JobType outright, so SubOperationType
			// falls back to None and Remote to false.
			Job job = this.CopyBasicJobDetailsAsNewJobIdForRetryPurposes();
			job.JobType = new JobType() { OperationType = JobOperationType.Replication };
			BackupOperationResult res = this.OperationResult as BackupOperationResult;
			// Replication jobs can only be derived from a backup result, because the replication
			// outcome is read from BackupOperationResult.
			if (res == null)
			{
				throw new NotSupportedException("ToReplicationJob only supported for BackupOperations");
			}

			BackupRetrospective ret = this.OperationRetrospective as BackupRetrospective;
			// A BackupRetrospective is cloned. Any other retrospective, including null, is
			// assigned by reference and is shared with the source job.
			if (ret == null)
			{
				job.OperationRetrospective = this.OperationRetrospective;
			}
			else
			{
				job.OperationRetrospective = ret.Clone();
			}

			// The cloned backup result is relabelled with the replication outcome. For example,
			// ReplicationResult Aborted gives JobResult Aborted and HasWarnings true, while any
			// other value sets HasWarnings false, whatever the clone held.
			job.OperationResult = res.Clone();
			job.OperationResult.JobResult = res.ReplicationResult;
			job.OperationResult.HasWarnings = res.ReplicationResult == BaseResult.Aborted;
			return job;
		}

		public void SetPriorityTimestamp()
		{
			// Uses UTC, so timestamps taken on machines in different time zones compare directly.
			this.PriorityTimestamp = DateTime.UtcNow;
		}

	}
}
