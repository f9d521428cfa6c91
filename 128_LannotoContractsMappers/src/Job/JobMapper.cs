/*
 * Turns stored job records into the job shapes other code consumes. ToInterimJobValues joins a Job
 * with its BackupOperationResult into one InterimJobValues. ToJob rebuilds a full Job from the
 * flat source and destination columns of an ArchivedJob, nesting them into Host, VirtualMachine
 * and BackupLocation objects. Enum values move between the Vmb.SharedContracts and
 * Lannoto.Contracts namespaces by plain casts, which keep the underlying number, so each pair of
 * enums must number its members the same way. Neither method keeps state; each reads only its
 * arguments and returns a new object.
 */
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationRetrospective;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationResults;

namespace Lannoto.Contracts.Mappers.Job
{
	using JobOperationType = Lannoto.Contracts.Data.Jobs.JobOperationType;

	/// <summary>
	/// Both extension methods dereference their receiver without a null check, so calling either on
	/// a null job or archived job throws NullReferenceException.
	/// </summary>
	public static class JobMapper
	{
		/// <summary>
		/// Converts jobBase (database) to InterimJobValues (grain) object.
		/// </summary>
		/// <param name="job">The job.</param>
		/// <param name="backupOperationResult">The backup operation result.</param>
		/// <returns></returns>
		public static InterimJobValues ToInterimJobValues(this Vmb.SharedContracts.Data.Jobs.Job job, BackupOperationResult backupOperationResult)
		{
			// Sizes, timings and replication fields come straight from the operation result, while
			// the identity and type fields come from the job. When job.JobType is null,
			// OperationType falls back to the shared Unknown value before the cast into the
			// contracts enum.
			var interimJobValues = new InterimJobValues
			{
				JobId = job.ID,
				HasWarnings = backupOperationResult.HasWarnings,
				JobResult = backupOperationResult.JobResult,
				OperationType = (JobOperationType)(job.JobType?.OperationType ?? Vmb.SharedContracts.Data.Jobs.JobOperationType.Unknown),
				OriginalSizeProcessed = backupOperationResult.OriginalSizeProcessed,
				TimeStarted = backupOperationResult.TimeStarted,
				TotalDuration = backupOperationResult.TotalDuration,
				TotalLatestSize = backupOperationResult.TotalLatestSize,
				TotalSize = backupOperationResult.TotalSize,
				TotalVmSourceSize = backupOperationResult.TotalVmSourceSize,
				TreatedSizeProcessed = backupOperationResult.TreatedSizeProcessed,
				VirtualMachineDbId = job.VirtualMachineDbId,
				JobSubOperationType = (Data.Jobs.JobSubOperationType)job.JobType.SubOperationType,
				ReplicationResult = backupOperationResult.ReplicationResult,
				ReplicationResponseFlags = backupOperationResult.ReplicationResponseFlags
			};

			// The check runs on the already converted OperationType, so it compares against the
			// contracts enum's OffsiteBackup member.
			if (interimJobValues.OperationType == JobOperationType.OffsiteBackup)
			{
				// For an offsite backup the job's OperationParameters must be
				// OffsiteCopyParameters: the explicit cast throws InvalidCastException for any
				// other type. A null parameters object or a null TargetBackupLocation throws
				// NullReferenceException on the next line instead.
				var offsiteOps = (OffsiteCopyParameters)job.OperationParameters;
				interimJobValues.BackupLocationPoolId = offsiteOps.TargetBackupLocation.BackupLocationPoolId;
			}
			
			// For every other operation type, BackupLocationPoolId keeps whatever value
			// InterimJobValues gives it by default.
			return interimJobValues;
		}

		/// <summary>
		/// Converts archivedJob to job.
		/// </summary>
		/// <param name="archivedJob">The archived job.</param>
		/// <returns></returns>
		public static Vmb.SharedContracts.Data.Jobs.Job ToJob(this ArchivedJob archivedJob)
		{
			// Fields common to every operation type are filled first, with the archive's Source*
			// columns supplying the job's own host and VM fields. JobType is rebuilt field by
			// field through enum casts. JobFiles is a lazy Select, so each enumeration builds
			// fresh JobFile objects from archivedJob.JobFiles. A null JobFiles collection makes
			// Select throw ArgumentNullException here.
			var job = new Vmb.SharedContracts.Data.Jobs.Job
			{
				ID = archivedJob.JobId,
				HostId = archivedJob.SourceHostId,
				VirtualMachineDbId = archivedJob.SourceVirtualMachineDbId,
				VirtualMachineSystemId = archivedJob.SourceVirtualMachineSystemId,
				VmName = archivedJob.SourceVmName,
				JobType = new Vmb.SharedContracts.Data.Jobs.JobType { OperationType = (Vmb.SharedContracts.Data.Jobs.JobOperationType)archivedJob.JobType.OperationType, SubOperationType = (Vmb.SharedContracts.Data.Jobs.JobSubOperationType)archivedJob.JobType.SubOperationType, Remote = archivedJob.JobType.Remote },
				TriggerType = (Vmb.SharedContracts.Data.Jobs.TriggerType)archivedJob.TriggerType,
				ScheduledTime = archivedJob.ScheduledTime,
				OperationParameters = archivedJob.OperationParameters,
				OperationResult = archivedJob.OperationResult,
				JobFiles = System.Linq.Enumerable.Select(archivedJob.JobFiles, f => new Vmb.SharedContracts.Data.Jobs.JobFile { ID = f.ID, SourceFilePath = f.SourceFilePath, DestinationFilePath = f.DestinationFilePath, ActionCode = (Vmb.SharedContracts.Data.Jobs.ActionCode)f.ActionCode }),
				ClusterId = archivedJob.ClusterId,
				HostType = archivedJob.SourceHostType
			};

			//Set up retrospective value.
			switch ((JobOperationType)archivedJob.JobType.OperationType)
			{
				// For a backup, the source backup location becomes BackedUpToLocation and the
				// destination location becomes ReplicationLocation, and the archived user is
				// recorded as the replication user. Each nested object carries only the ID and
				// name fields that the archive stores.
				case JobOperationType.Backup:
					job.OperationRetrospective =
						new BackupRetrospective
						{
							BackedUpToLocation = new Vmb.SharedContracts.Data.Config.BackupLocation
							{
								ID = archivedJob.SourceBackupLocationId,
								Description = archivedJob.SourceBackupLocationName
							},
							RealmId = archivedJob.RealmId,
							VirtualMachine = new Vmb.SharedContracts.Data.Config.VirtualMachine
							{
								VirtualMachineSystemId = archivedJob.SourceVirtualMachineSystemId,
								ID = archivedJob.SourceVirtualMachineDbId,
								VirtualMachineName = archivedJob.SourceVmName
							},
							Host = new Vmb.SharedContracts.Data.Config.Host
							{
								ID = archivedJob.SourceHostId,
								HostAddress = archivedJob.SourceHostAddress,
								HostType = archivedJob.SourceHostType,
								HostName = archivedJob.SourceHostName,
								HostLabel = archivedJob.SourceHostLabel
							},
							ReplicationLocation = new Vmb.SharedContracts.Data.Config.BackupLocation
							{
								ID = archivedJob.DestinationBackupLocationId,
								Description = archivedJob.DestinationBackupLocationName
							},
							ReplicationUserId = archivedJob.UserId,
							ReplicationUserName = archivedJob.UserName
						};
					break;

				case JobOperationType.Restore:
					// Archived parameters are kept when present, but they must then be
					// RestoreParameters or the cast throws InvalidCastException. Only when they
					// are null are new parameters built from the destination host columns and the
					// destination VM name.
					job.OperationParameters = job.OperationParameters != null
						? (RestoreParameters)job.OperationParameters
						: new RestoreParameters
						{
							RestoreToHost = new Vmb.SharedContracts.Data.Config.Host
							{
								ID = archivedJob.DestinationHostId,
								HostAddress = archivedJob.DestinationHostAddress,
								HostType = archivedJob.DestinationHostType,
								HostName = archivedJob.DestinationHostName,
								HostLabel = archivedJob.DestinationHostLabel,
							},
							NewRestoreVmName = archivedJob.DestinationVmName
						};

					// Source columns describe what was restored: the original host and VM, and the
					// location read from. Destination columns describe where it went.
					// RestoredVirtualMachineSystemId repeats the destination system id that
					// RestoredAsVirtualMachine also holds.
					job.OperationRetrospective =
						new RestoreRetrospective
						{
							OriginalHost = new Vmb.SharedContracts.Data.Config.Host
							{
								ID = archivedJob.SourceHostId,
								HostAddress = archivedJob.SourceHostAddress,
								HostType = archivedJob.SourceHostType,
								HostName = archivedJob.SourceHostName,
								HostLabel = archivedJob.SourceHostLabel
							},
							RestoreToHost = new Vmb.SharedContracts.Data.Config.Host
							{
								ID = archivedJob.DestinationHostId,
								HostAddress = archivedJob.DestinationHostAddress,
								HostType = archivedJob.DestinationHostType,
								HostName = archivedJob.DestinationHostName,
								HostLabel = archivedJob.DestinationHostLabel
							},
							OriginalVirtualMachine = new Vmb.SharedContracts.Data.Config.VirtualMachine
							{
								VirtualMachineSystemId = archivedJob.SourceVirtualMachineSystemId,
								ID = archivedJob.SourceVirtualMachineDbId,
								VirtualMachineName = archivedJob.SourceVmName
							},
							RestoredAsVirtualMachine = new Vmb.SharedContracts.Data.Config.VirtualMachine
							{
								VirtualMachineSystemId = archivedJob.DestinationVirtualMachineSystemId,
								ID = archivedJob.DestinationVirtualMachineDbId,
								VirtualMachineName = archivedJob.DestinationVmName
							},
							RestoredFromLocation = new Vmb.SharedContracts.Data.Config.BackupLocation
							{
								ID = archivedJob.SourceBackupLocationId,
								Description = archivedJob.SourceBackupLocationName
							},
							RestoredVirtualMachineSystemId = archivedJob.DestinationVirtualMachineSystemId
						};
					break;

				// InstantBoot records the same source and destination pairs as Restore, but
				// without RestoredVirtualMachineSystemId. Its OperationParameters are left exactly
				// as archived, with no fallback.
				case JobOperationType.InstantBoot:
					job.OperationRetrospective =
						new InstantBootRetrospective
						{
							OriginalHost = new Vmb.SharedContracts.Data.Config.Host
							{
								ID = archivedJob.SourceHostId,
								HostAddress = archivedJob.SourceHostAddress,
								HostType = archivedJob.SourceHostType,
								HostName = archivedJob.SourceHostName,
								HostLabel = archivedJob.SourceHostLabel
							},
							RestoreToHost = new Vmb.SharedContracts.Data.Config.Host
							{
								ID = archivedJob.DestinationHostId,
								HostAddress = archivedJob.DestinationHostAddress,
								HostType = archivedJob.DestinationHostType,
								HostName = archivedJob.DestinationHostName,
								HostLabel = archivedJob.DestinationHostLabel
							},
							OriginalVirtualMachine = new Vmb.SharedContracts.Data.Config.VirtualMachine
							{
								VirtualMachineSystemId = archivedJob.SourceVirtualMachineSystemId,
								ID = archivedJob.SourceVirtualMachineDbId,
								VirtualMachineName = archivedJob.SourceVmName
							},
							RestoredAsVirtualMachine = new Vmb.SharedContracts.Data.Config.VirtualMachine
							{
								VirtualMachineSystemId = archivedJob.DestinationVirtualMachineSystemId,
								ID = archivedJob.DestinationVirtualMachineDbId,
								VirtualMachineName = archivedJob.DestinationVmName
							},
							RestoredFromLocation = new Vmb.SharedContracts.Data.Config.BackupLocation
							{
								ID = archivedJob.SourceBackupLocationId,
								Description = archivedJob.SourceBackupLocationName
							}
						};
					break;

				// An offsite backup copies between two locations: the source backup location is
				// CopiedFromLocation and the destination location is CopiedToLocation. The source
				// host, VM, realm and user are recorded alongside them.
				case JobOperationType.OffsiteBackup:
					job.OperationRetrospective =
						new OffsiteCopyRetrospective
						{
							Host = new Vmb.SharedContracts.Data.Config.Host
							{
								ID = archivedJob.SourceHostId,
								HostAddress = archivedJob.SourceHostAddress,
								HostType = archivedJob.SourceHostType,
								HostName = archivedJob.SourceHostName,
								HostLabel = archivedJob.SourceHostLabel
							},
							VirtualMachine = new Vmb.SharedContracts.Data.Config.VirtualMachine
							{
								VirtualMachineSystemId = archivedJob.SourceVirtualMachineSystemId,
								ID = archivedJob.SourceVirtualMachineDbId,
								VirtualMachineName = archivedJob.SourceVmName
							},
							RealmId = archivedJob.RealmId,
							UserId = archivedJob.UserId,
							UserName = archivedJob.UserName,
							CopiedFromLocation = new Vmb.SharedContracts.Data.Config.BackupLocation
							{
								ID = archivedJob.SourceBackupLocationId,
								Description = archivedJob.SourceBackupLocationName
							},
							CopiedToLocation = new Vmb.SharedContracts.Data.Config.BackupLocation
							{
								ID = archivedJob.DestinationBackupLocationId,
								Description = archivedJob.DestinationBackupLocationName
							}
						};
					break;

				// OffsiteRestore has the Restore retrospective shape plus the user fields, but
				// with no RestoredVirtualMachineSystemId and no parameter fallback.
				case JobOperationType.OffsiteRestore:
					job.OperationRetrospective =
						new OffsiteRestoreRetrospective
						{
							UserId = archivedJob.UserId,
							UserName = archivedJob.UserName,
							OriginalHost = new Vmb.SharedContracts.Data.Config.Host
							{
								ID = archivedJob.SourceHostId,
								HostAddress = archivedJob.SourceHostAddress,
								HostType = archivedJob.SourceHostType,
								HostName = archivedJob.SourceHostName,
								HostLabel = archivedJob.SourceHostLabel

							},
							RestoreToHost = new Vmb.SharedContracts.Data.Config.Host
							{
								ID = archivedJob.DestinationHostId,
								HostAddress = archivedJob.DestinationHostAddress,
								HostType = archivedJob.DestinationHostType,
								HostName = archivedJob.DestinationHostName,
								HostLabel = archivedJob.DestinationHostLabel
							},
							OriginalVirtualMachine = new Vmb.SharedContracts.Data.Config.VirtualMachine
							{
								VirtualMachineSystemId = archivedJob.SourceVirtualMachineSystemId,
								ID = archivedJob.SourceVirtualMachineDbId,
								VirtualMachineName = archivedJob.SourceVmName
							},
							RestoredAsVirtualMachine = new Vmb.SharedContracts.Data.Config.VirtualMachine
							{
								VirtualMachineSystemId = archivedJob.DestinationVirtualMachineSystemId,
								ID = archivedJob.DestinationVirtualMachineDbId,
								VirtualMachineName = archivedJob.DestinationVmName
							},
							RestoredFromLocation = new Vmb.SharedContracts.Data.Config.BackupLocation
							{
								ID = archivedJob.SourceBackupLocationId,
								Description = archivedJob.SourceBackupLocationName
							}
						};
					break;

				// Verification has no destination, so only the source VM and the source backup
				// location, as VerificationLocation, are recorded.
				case JobOperationType.Verification:
					var verifyRetrospective = new VerificationRetrospective()
					{
						VirtualMachine = new Vmb.SharedContracts.Data.Config.VirtualMachine
						{
							VirtualMachineSystemId = archivedJob.SourceVirtualMachineSystemId,
							ID = archivedJob.SourceVirtualMachineDbId,
							VirtualMachineName = archivedJob.SourceVmName
						},
						VerificationLocation = new Vmb.SharedContracts.Data.Config.BackupLocation
						{
							ID = archivedJob.SourceBackupLocationId,
							Description = archivedJob.SourceBackupLocationName
						}
					};
					job.OperationRetrospective = verifyRetrospective;
					break;
			}

			// For any operation type without a case above, this method never assigns
			// OperationRetrospective.
			return job;
		}
	}
}
