/*
 * Runs a full round trip against an offsite server on localhost: it opens an authenticated
 * session, starts a job built from this controller's Job, uploads one local file, downloads a file
 * to a second path, then ends the job and the session. During both transfers, progress callbacks
 * pass the base controller's abort request on through a shared flag and publish progress. Any
 * exception is recorded as an error message and gives a Failed result; otherwise a Success result
 * with timings is returned. The session id must be applied to the control details before the job
 * starts.
 */
using System;
using Lannoto.Base.Errors;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Jobs.OperationResults;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces.Controllers;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.OffsiteServer.Data.BlockTransfer;
using Lannoto.Contracts.OffsiteServer.Service.Data.Connection;
using Lannoto.Contracts.OffsiteServer.Service.Data.PostArguments;
using Lannoto.Contracts.OffsiteServer.Service.Data.Responses;
using Lannoto.Providers.OffsiteServer.Client.ClientProxies;
using Lannoto.Providers.OffsiteServer.Client.FileTransferClient;

namespace Lannoto.Providers.ControllersV5.Testing
{
	public class TestNewOffsiteServerClientController : BaseOperationController
	{
		/// <summary>
		/// Both transfers receive this same flag, and UpdateFileTransferProgress is the only place
		/// that sets it, so it is how an abort request reaches the file transfer client.
		/// </summary>
		private BlockTransferAbortFlag abortFlag = new BlockTransferAbortFlag();

		public TestNewOffsiteServerClientController(Job job, IProviderFactory providerFactory, ILogProvider logProvider, bool remote, string remoteInvokerAddress = "")
			:base(job, providerFactory, logProvider, remote, remoteInvokerAddress)
		{
			logProvider?.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), "ctor"), "Instantiating TestNewOffsiteServerClientController");
		}

		protected override BaseOperationResult DoWork()
		{
			DateTime startTime = DateTime.Now;

			try
			{
				string source = @"C:\sample_temp\myfile.txt";
				var destination = $@"C:\sample_temp_dest\myfile.txt";

				var client = new FileTransferClient(Logger);

				// The control API and block transfer use different ports, 35116 and 35115, and the
				// block transfer port is held as a string.
				var controlConnectionDetails = new ControlConnectionDetails()
				{
					BaseUrl = "api",
					PasswordHash = "",
					ServerAddress = @"localhost",
					ServerPort = 35116,
					UseHttps = false,
					UserName = ""
				};

				// 1024 * 1024 * 2 gives blocks of 2,097,152 bytes (2 MiB), moved on four threads.
				var transferConnectionDetails = new BlockTransferConnectionDetails()
				{
					ServerAddress = @"localhost",
					Port = "35115",
					BlockSize = 1024 * 1024 * 2,
					Threads = 4,
				};

				/* Start an authenticated session with the offsite server */

				var proxy = new Proxy(Logger);

				var sessionResult = proxy.Sessions.StartSession(controlConnectionDetails, new SessionDetails(SessionType.Testing, "", ""));

				// Each failed step throws, so the outer catch records it and none of the later
				// steps run.
				if (!sessionResult.Success)
					throw new Exception(sessionResult.ErrorMessage);

				// Set the connection details to include the session token for all further operations

				controlConnectionDetails.SetAuthentictedDetails(sessionResult.SessionId);

				var sessionId = sessionResult.SessionId;

				/* Start a job with the offsite server */

				var jobDetails = new JobDetails()
				{
					Id = this.Job.ID,
					JobType = this.Job.JobType,
					ClusterId = this.Job.ClusterId,
					VmSystemId = this.Job.VirtualMachineSystemId,
					VmName = this.Job.VmName,
					HostId = this.Job.HostId,
					HostType = this.Job.HostType,
					HostName = this.Job.HostName,
				};

				var startJobResult = proxy.JobsProxy.StartJob(controlConnectionDetails, jobDetails, sessionId, false);

				if (!startJobResult.Success)
					throw new Exception(startJobResult.ErrorMessage);

				# region Testing of file transfer

				// Because of the finally block, the job and session are ended even when the upload
				// or download throws.
				try
				{
					client.UploadFile(proxy, controlConnectionDetails, transferConnectionDetails, abortFlag, sessionId, source, "TESTUPLOAD", UpdateFileTransferProgress);
					client.DownloadFile(proxy, controlConnectionDetails, transferConnectionDetails, abortFlag, sessionId, destination, "TESTDOWNLOAD", UpdateFileTransferProgress);
				}
				finally
				{
					var endJobResult = proxy.JobsProxy.EndJob(controlConnectionDetails, sessionId, false);

					// If EndJob fails, its exception replaces any exception from the transfers,
					// and EndSession is not called.
					if (!endJobResult.Success)
						throw new Exception(endJobResult.ErrorMessage);

					var endSessionResult = proxy.Sessions.EndSession(controlConnectionDetails, sessionId);

					if (!endSessionResult.Success)
						throw new Exception(endSessionResult.ErrorMessage);
				}

				#endregion

				return BuildOperationResult(BaseResult.Success, startTime);
			}
			catch (Exception ex)
			{
				// The recorded error carries a timestamp, the job ID, the Run operation type and
				// Error severity.
				this.AddErrorMessage(ErrorMessageHandler.BuildFromException(DateTime.Now, ex, Job.ID, ErrorMessageOperationType.Run, ErrorMessageSeverity.Error, false));

				return BuildOperationResult(BaseResult.Failed, startTime);
			}
		}

		/// <summary>
		/// Runs on each progress report; once AbortPending is seen, Aborting is set and this method
		/// never clears it.
		/// </summary>
		private void UpdateFileTransferProgress(BlockTransferProgress progress)
		{
			if (this.AbortPending)
			{
				this.abortFlag.Aborting = true;
			}
			
			this.SetProgressObject(
				new BaseProgressObject()
				{
					AllowAbort = true,
					AllowPause = false,					
					Current = progress.Current,
					Total = progress.Total,
					CurrentOperationCode = progress.TransferOperationCode
				}, false);
		}

		/// <summary>
		/// Declared with new, so it hides the base method and is reached only through this type.
		/// Both durations are whole seconds with the fraction cut off, so a 2.9 second run gives 2.
		/// VssResult and FilesProcessedCount are fixed values here.
		/// </summary>
		protected new BaseOperationResult BuildOperationResult(BaseResult result, DateTime startTime, bool warningIcon = false)
		{
			this.Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "Building backup result: " + result, null);

			var endTime = DateTime.Now;

			var backupResult = new BackupOperationResult
			{
				TimeEnded = endTime,
				TimeStarted = startTime,
				ActiveDuration = (long)endTime.Subtract(startTime).TotalSeconds,
				JobResult = result,
				TotalDuration = (long)endTime.Subtract(startTime).TotalSeconds,
				VssResult = SnapshotResult.Success,
				FilesProcessedCount = 1,
				HasWarnings = warningIcon
			};

			return backupResult;
		}
	}
}
