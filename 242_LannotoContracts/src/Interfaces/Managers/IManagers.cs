/*
 * Declares four job-management contracts: updating worker details, splitting a job group into
 * batches, tracking active job groups under concurrency limits, and adding a job group for VSS
 * snapshots.
 */
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces.Branding;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Controllers;
using Lannoto.Contracts.Interfaces.HostManagement;
using Lannoto.Contracts.Interfaces.History;
using Lannoto.Contracts.Interfaces.PathBuilders;
using System.Collections.Generic;

namespace Lannoto.Contracts.Interfaces.Managers
{
	public interface IExclusiveJobManager
	{
		void UpdateWorkerDetails();
	}

	public interface IJobBatcher
	{
		/// <summary>
		/// Every collaborator is passed in as a parameter. Hyper-V and VMware hosts get separate
		/// environment providers, and jobs that could not be batched come back in failedJobRequest,
		/// each with its error.
		/// </summary>
		List<JobGroup> BatchJobs(JobGroup jobGroup, IConfig configProvider, ISnapshotJobManager snapshotJobManager, IHostEnvironmentProvider hyperVHostEnvironmentProvider
			, IHostEnvironmentProvider vmwareHostEnvironmentProvider, IVirtualMachineLocatorProvider virtualMachineLocatorProvider, IOperationControllerManager operationControllerManager
			, IJobConcurrencyProvider jobConcurrencyProvider, IProfileFolderProvider profileFolderProvider
			, IProductBrandManager productBrandManager, IVirtualMachineSummaryProvider virtualMachineSummaryProvider
			, out SortedList<Job, ErrorMessage> failedJobRequest);
	}

	public interface IJobWorkerSyncManager
	{
		/// <summary>
		/// Checks activity and activates in a single call, keyed by the job group and the checker
		/// type.
		/// </summary>
		bool IsActivatedAndActivateIfNot(JobGroup jobGroup, ActiveJobCheckerType checkerType);
		void Deactivate(Job job);
		void Deactivate(JobGroup jobGroup, ActiveJobCheckerType checkerType);
		bool MaxConcurrentOperationsReached(JobGroup jobGroup);
		/// <summary>
		/// The concurrency limits for Hyper-V and VMware are set separately.
		/// </summary>
		void SetMaxConcurrency(int hyperVMax, int vmwareMax);
	}

	public interface ISnapshotJobManager
	{
		void VssAddJobGroup(JobGroup jobGroup);
	}
}
