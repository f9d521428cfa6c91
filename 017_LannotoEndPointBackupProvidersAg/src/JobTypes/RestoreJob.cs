/*
 * Runs a restore as a job. DoWork builds a RestoreController from the restore details, result
 * store, job log, progress callback, cancel token and license flag, then runs it inside a scoped
 * trace source and returns its result entry. An exception in DoWork is logged as fatal and yields
 * null. Completed writes a restore event log entry and syncs operation history only when the
 * result is not null, then always calls base.Completed. Exceptions in Completed are logged as
 * warnings.
 */
using System;
using Lannoto.EndPointBackup.Contracts.Data;
using Lannoto.EndPointBackup.Controllers;
using Lannoto.EndPointBackup.Providers.JobTypes;
using Lannoto.EndPointBackup.Providers.Notifications;
using Lannoto.EndPointBackup.Providers.ResultStore;
using Lannoto.WindowsAgent.Providers.Common.Contracts.Data;
using Lannoto.EndPointBackup.Contracts.Data.Api;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Common.Tracing.Contexts;

namespace Lannoto.EndPointBackup.Providers.Agent.UIFunctions.JobTypes
{
	public class RestoreJob : BaseJob
	{
		private readonly RestoreDetails restoreDetails;
		/// <summary>
		/// Passed unchanged to the RestoreController.
		/// </summary>
		private readonly bool isLicensed;

		public RestoreJob(RestoreDetails restoreDetails, EventHandler<JobProgress> updateJobProgress, bool isLicensed) : base(true, null, updateJobProgress, JobOperationTypes.Restore)
		{
			this.restoreDetails = restoreDetails;
			this.isLicensed = isLicensed;
		}

		private RestoreController CreateRestoreController()
		{
			var resultStore = ResultStoreProvider.GetInstance();
			return new RestoreController(JobId, restoreDetails, resultStore, log, OnProgressUpdate, CancelToken, this.isLicensed);
		}

		public override object DoWork()
		{
			try
			{
				// base.DoWork runs before the controller is created.
				base.DoWork();
				var restoreController = CreateRestoreController();
				using (new ScopedTraceSource(log))
				{
					resultEntry = restoreController.Run();
					return resultEntry;
				}
			}
			catch (Exception ex)
			{
				Tracer.Fatal($"Restore job failed.", ex, this);
			}
			return null;
		}
		
		//Raised after job has been completed
		public override void Completed(object resultObj)
		{
			try
			{
				// A null result, as returned after a DoWork exception, skips the event log and
				// history sync.
				if (resultObj != null)
				{
					var resultEntry = resultObj as ResultEntry;
					log.Info($"Executed completed method, with result object: {resultEntry.Result}", this);
					HandleEventLogging(resultEntry);
					UiFunctionsProviderAgent.EndpointAgentController.SyncOperationHistory();
				}
				base.Completed(resultObj);
			}
			catch (Exception ex)
			{
				Tracer.Warn("Failed to complete restore job.", ex, this);
			}
		}

		private void HandleEventLogging(ResultEntry resultEntry)
		{
			var eventLogProvider = EventLogProvider.GetInstance();
			var eventLogEntry = new EventLogRestore(resultEntry);
			eventLogProvider.WriteToEventLogRestore(eventLogEntry);
		}

		public override string GetComponentName()
		{
			return "Restore";
		}
	}
}
