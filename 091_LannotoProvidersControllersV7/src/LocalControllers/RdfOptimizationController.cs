/*
 * Runs an RDF optimization job against a backup location. It validates the job's parameters,
 * prepares the location, opens the repository and, for each realm, starts a dedup service and runs
 * one optimization pass while turning progress events into the shared progress object. DoWork
 * drives a fixed order: apply overrides and start a one-shot abort timer, create a temporary
 * folder, InitialiseParameters, then the pre, main and post steps, and finally build a result.
 * State passes through protected fields: parameters and config set during initialisation,
 * CurrentFreeBytes summed from progress events, and RdfOptimizationResults, which is copied into
 * every result.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using Lannoto.Base.Errors;
using Lannoto.Base.IO;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Jobs.OperationParameters;
using Lannoto.Contracts.Data.Jobs.OperationResults;
using Lannoto.Contracts.Data.Jobs.OperationRetrospective;
using Lannoto.Contracts.Data.Jobs.PreloadedConfig;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Licensing;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Providers.ControllersV5;
using Lannoto.Providers.ControllersV7.Helpers;
using Lannoto.Providers.Deduplication.Errors;
using Lannoto.Providers.Deduplication.Providers;
using Lannoto.Resources.Strings;
using Lannoto.Contracts.Data.Reset;

namespace Lannoto.Providers.ControllersV7.LocalControllers
{
	/// <summary>
	/// Drives one RDF optimization job from validation to its final result; DoWork is the only
	/// entry point the base class calls here.
	/// </summary>
	public class RdfOptimizationController : BaseOperationController
	{
		#region private

		/// <summary>
		/// Created in DoWork before InitialiseParameters, so any step that reads FolderPath depends
		/// on DoWork having run first.
		/// </summary>
		protected IDisposableTemporaryFolderProvider TemporaryFolderProvider;
		/// <summary>
		/// Set by InitialiseParameters only after the job's parameters pass the exact type check.
		/// </summary>
		protected RdfOptimizationParameters RdfOptimizationParameters;
		/// <summary>
		/// Taken from the job if it was preloaded, otherwise built by GetConfigurationData and
		/// stored back on the job.
		/// </summary>
		protected RdfOptimizationPreloadedConfig RdfOptimizationPreloadedConfig;
		protected DedupService DedupServiceDetails;
		protected readonly IConfigurationProvider ConfigurationProvider;

		/// <summary>
		/// Initialised here so that BuildOperationResult has a results object even when a failure
		/// happens before CreateOptimizationResult replaces it.
		/// </summary>
		protected RdfOptimizationResults RdfOptimizationResults = new RdfOptimizationResults();
		/// <summary>
		/// Set by PrepareBackupLocation when a drive-rotation location cannot be prepared; DoWork
		/// then returns Success with the warning flag and runs no optimization.
		/// </summary>
		protected bool SkipRdfOptimizationOnRotationDrive;

		protected int TotalAnalyzedFailedBlocks;

		/// <summary>
		/// Running total of bytes freed, summed from each realm's Completed progress event; it
		/// becomes Current in the final progress and TotalFreed in the results.
		/// </summary>
		protected long CurrentFreeBytes;

		/// <summary>
		/// Read once in the constructor; null means no override file was found, and the default
		/// timeout then stays in force.
		/// </summary>
		private RdfOverrides rdfOverrides;
		private Timer timerAbortOperation;

		/// <summary>
		/// Milliseconds: 12 × 3,600,000 = 43,200,000. LoadOverridesParamaters replaces this with
		/// the override's value in hours.
		/// </summary>
		private long rdfOperationTimeout = 43200000;		// 12 hour 

		/// <summary>
		/// Chooses the partition type of the realms listed in LocalRdfOptimization.
		/// </summary>
		private readonly bool isAos;

		#endregion
		#region ctor

		public RdfOptimizationController(
			Job job, IProviderFactory providerFactory, ILogProvider logProvider
			, bool remote, string remoteInvokerAddress = "", bool isAos = false)
			: base(job, providerFactory, logProvider, remote, remoteInvokerAddress)
		{
			// The logger may be null at this point, so the trace is guarded.
			if (logProvider != null)
				logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), "ctor"),
					"Instantiating RdfOptimizationController");

			// Created in the constructor because InitialiseParameters, GetConfigurationData and
			// every repository and dedup service call reuse this single instance.
			ConfigurationProvider = ProviderFactory.DedupProvider.CreateConfigurationProvider(ProviderFactory.ProfileFolderProvider, Logger);
			this.isAos = isAos;
			// Only reads the override file; its values take effect when LoadOverridesParamaters
			// runs.
			SetupOverrides();
		}

		#endregion
		#region private

		/// <summary>
		/// Validates the job, loads its config, prepares the backup location and sets up the
		/// results and progress objects. Any failure throws, and DoWork turns that into an error
		/// result.
		/// </summary>
		private void InitialiseParameters()
		{
			const string methodName = "InitialiseParameters";

			{
				RdfOptimizationPreloadedConfig = Job.PreloadedConfig as RdfOptimizationPreloadedConfig;

				if(RdfOptimizationPreloadedConfig == null)
				{
					// A job without preloaded config is loaded here from the database and dedup
					// provider, then cached on the job so later readers see the same object.
					Log(MethodBase.GetCurrentMethod().Name, "PreloadedConfig is NULL. Must call GetConfigurationData");
					RdfOptimizationPreloadedConfig = (RdfOptimizationPreloadedConfig) GetConfigurationData(Job, ProviderFactory.Config, ProviderFactory.LicensingProvider, ConfigurationProvider, ProviderFactory.DedupProvider, ProviderFactory.ProfileFolderProvider, Logger);
					Job.PreloadedConfig = RdfOptimizationPreloadedConfig;
				}

				Log(MethodBase.GetCurrentMethod().Name, "PreloadedConfig cast to RdfOptimizationPreloadedConfig");
			}

			// Overrides are applied here again. DoWork has already applied them before starting
			// the timeout timer.
			LoadOverridesParamaters();

			if (Job.OperationParameters == null)
				throw new ArgumentNullException((Job.GetType().ToString()), "BaseOperationParameters are not not set to an instance");

			// Compares exact types, so a subclass of RdfOptimizationParameters is rejected as
			// well.
			if (Job.OperationParameters.GetType() != typeof(RdfOptimizationParameters))
				throw new InvalidCastException("BaseOperationParameters are not of type RdfOptimizationParameters");

			RdfOptimizationParameters = Job.OperationParameters as RdfOptimizationParameters;

			if (RdfOptimizationParameters == null)
				throw new InvalidCastException("BaseOperationParameters are not of type RdfOptimizationParameters");

			Log(methodName, string.Format("RdfOptimizationType Type: {0}", RdfOptimizationParameters.RdfOptimizationType));
			// Throws if the selector or its backup location is missing, or if the location is
			// Azure Blob, before any location or repository work starts.
			CheckRdfOptimizationSelector(RdfOptimizationParameters);

			//Initialise RdfOptimizationRetrospective

			Job.OperationRetrospective = new RdfOptimizationRetrospective();

			// The dedup service details come from the preloaded config and not from the
			// parameters; every realm's dedup service is created from them.
			DedupServiceDetails = RdfOptimizationPreloadedConfig.DedupServiceDetails;

			if (DedupServiceDetails == null)
			{
				Log(MethodBase.GetCurrentMethod().Name, "No dedup service details provided");
				throw new ArgumentNullException("DedupServiceDetails");
			}
			
			Log(MethodBase.GetCurrentMethod().Name, "dedup service details provided");
			Log(MethodBase.GetCurrentMethod().Name, "ID:      " + DedupServiceDetails.Id);
			Log(MethodBase.GetCurrentMethod().Name, "Address: " + DedupServiceDetails.Address);
			Log(MethodBase.GetCurrentMethod().Name, "Port:    " + DedupServiceDetails.Port);

			Log(MethodBase.GetCurrentMethod().Name, "Job OperationRetrospective set");

			if (RdfOptimizationPreloadedConfig == null)
			{
				Log(MethodBase.GetCurrentMethod().Name, "Cannot set password from config with a null PreloadedConfig");
				throw new Exception("ALTERR_RDFOPTCONTROLLER_001");
			}
			// Must run before CreateOptimizationResult and before the optimization steps. For a
			// drive-rotation pool, a failure here sets the skip flag and does not throw.
			PrepareBackupLocation(RdfOptimizationParameters.RdfOptimizationSelector.BackupLocation);

			// Replaces the default results object with one tied to this job's backup location and
			// marked not completed.
			CreateOptimizationResult();

			// Action we're doing
			ProgressObject = new BaseProgressObject
			{
				AllowAbort = false,
				AllowPause = false,
				ShowMarquee = true,
				ShowingCurrentInBytes = true,
				Current = 0,
				CurrentOperationCode = "OPTIMIZATION",
				CurrentSubOperationCode = "PREPARING"
			};

			// The progress object starts with abort disabled; OnProgressEvent enables abort once
			// the optimization provider reports activity.
			SetProgressObject(ProgressObject, false);

			Log(methodName, "Exiting " + methodName);
		}

		/// <summary>
		/// Prepare the backup location. Query the Driver Provider if the path is a valid and an existing location. If mounting is required, tests and mount process is done in the driver provider.
		/// </summary>
		/// <param name="location">Backup Location Provided</param>
		private void PrepareBackupLocation(BackupLocation location)
		{
			// Example: for a drive-rotation pool, if PrepareBackupLocation throws, the exception
			// is swallowed, prepared stays false and the job is skipped with a warning; for any
			// other pool the same exception is logged and rethrown.
			const string methodName = "PrepareBackupLocation";

			Log(methodName, "Preparing backup location...");			
			Log(methodName, "RdfOptimizationParameters RestoreFromLocation: " + location);

			var prepared = false;
			
			try
			{
				prepared = ProviderFactory.BackupLocationPoolManager.PrepareBackupLocation(ProviderFactory.DriveProvider, Logger, location, false);
			}
			catch (Exception ex)
			{
				// Only drive-rotation pools tolerate a failure to prepare; the exception is
				// dropped, and the false result is handled below.
				if (!RdfOptimizationPreloadedConfig.BackupLocationPool.IsDriveRotation())
				{
					Log(methodName, "Failed to prepare backup location", ex);
					throw;
				}
			}

			// A false return without an exception is handled the same way: rotation pools skip the
			// job, any other pool fails it.
			if (!prepared)
			{
				if (RdfOptimizationPreloadedConfig.BackupLocationPool.IsDriveRotation())
				{
					SkipRdfOptimizationOnRotationDrive = true;
					Log(methodName, "Drive rotation location could not be prepared - Skipping rdf optimization");
				}
				else
				{
					Log(methodName, "Location could not be prepared");
					throw new Exception("ALTERR_RDFOPTCONTROLLER_002");
				}
			}

			Log(methodName, "Location prepared");
		}

		/// <summary>
		/// Checks that the parameters carry a selector with a backup location and rejects Azure
		/// Blob locations with NotSupportedException. It logs the values it checks.
		/// </summary>
		private void CheckRdfOptimizationSelector(RdfOptimizationParameters Parms)
		{
			Logger.Trace(this, MethodBase.GetCurrentMethod(), "\tRootFolderName:       " + Parms.RootFolderName);
			Logger.Trace(this, MethodBase.GetCurrentMethod(), "\tRdfOptimizationType: " + Parms.RdfOptimizationType.ToString());
			Logger.Trace(this, MethodBase.GetCurrentMethod(), "\tRemote:               " + Parms.Remote.ToString());

			if (Parms.RdfOptimizationSelector == null)
				throw new ArgumentNullException("RdfOptimizationSelector");

			Logger.Trace(this, MethodBase.GetCurrentMethod(), Parms.RdfOptimizationSelector, "RdfOptimizationSelector Values:");

			var WorkingSelector = Parms.RdfOptimizationSelector;

			if (WorkingSelector.BackupLocation == null)
				throw new ArgumentNullException("BackupLocation");

			if(WorkingSelector.BackupLocation.LocationType == LocationType.AzureBlob)
				throw new NotSupportedException(string.Format("This feature doesn't support AOS. Backup Location type set {0}", WorkingSelector.BackupLocation.LocationType));
		}

		private void CreateOptimizationResult()
		{
			RdfOptimizationResults = new RdfOptimizationResults()
			{
				BackupLocation = RdfOptimizationParameters.RdfOptimizationSelector.BackupLocation,
				IsOptimizationCompleted = false,
				TotalFreed = 0,
			};
		}

		/// <summary>
		/// Wraps the current RdfOptimizationResults in an operation result. The warning flag only
		/// sets HasWarnings, and DoWork uses it for skipped or cancelled runs.
		/// </summary>
		private BaseOperationResult BuildOperationResult(BaseResult result, bool warningIcon = false)
		{
			Log(MethodBase.GetCurrentMethod().Name, "Building rdf optimization result: " + result);
			// Active time is stopped before the end time is read, so ActiveDuration covers the
			// work only up to this point.
			StopActiveTime();
			var TimeEnded = DateTime.Now;

			// Durations are whole seconds because the casts truncate: a run of 330.7 seconds since
			// Job.OperationTime gives TotalDuration 330.
			return new RdfOptimizationOperationResults
			{
				TimeEnded = TimeEnded,
				TimeStarted = Job.OperationTime,
				ActiveDuration = (long)ActiveTime.TotalSeconds,
				JobResult = result,
				TotalDuration = (long)TimeEnded.Subtract(Job.OperationTime).TotalSeconds,
				RdfOptimizationResults = RdfOptimizationResults,
				HasWarnings = warningIcon
			};
		}

		/// <summary>
		/// Resets the progress to zero bytes with a marquee before the realms are processed.
		/// </summary>
		private void PreRdfOptimizationOperations()
		{
			{
				Log(MethodBase.GetCurrentMethod().Name, "Pre Rdf Optimization operations...");

				//Preparing initial progress bar data
				ProgressObject.ShowingCurrentInBytes = true;
				ProgressObject.Current = 0;
				ProgressObject.ShowMarquee = true;

				SetProgressObject(ProgressObject, false);

			}
		}

		/// <summary>
		/// Publishes the final progress, with Current set to the total bytes freed across all
		/// realms.
		/// </summary>
		protected void PostRdfOptimizationOperations()
		{
			{
				Log(MethodBase.GetCurrentMethod().Name, "Post Rdf Optimization operations...");

				ProgressObject.CurrentSubOperationCode = "OPTIMIZATION";
				ProgressObject.CurrentSubOperationCode = "COMPLETED";
				ProgressObject.ShowMarquee = true;
				ProgressObject.AllowAbort = false;
				ProgressObject.ShowingCurrentInBytes = true;
				// CurrentFreeBytes already holds the sum from every Completed event, so the final
				// bar shows the total and not just the last realm.
				ProgressObject.Current = CurrentFreeBytes;

				SetProgressObject(ProgressObject, false);

			}
		}

		/// <summary>
		/// Runs the whole job and always returns a result instead of throwing: Success, Cancelled,
		/// a ControllerException's own result, or Error.
		/// </summary>
		protected override BaseOperationResult DoWork()
		{
			const string methodName = "DoWork";
			ErrorMessage controllerErrorMessage = null;
			BaseOperationResult result = null;
			// Cleared first so the finally block can tell whether a temporary folder was ever
			// created.
			TemporaryFolderProvider = null;

			try
			{
				Logger.StartRegion(Logger.GetTypeMethodLabel(GetType().ToString(), methodName), "Rdf Optimization Controller");

				//start timer
				LoadOverridesParamaters();
				// Overrides are applied just before this so the one-shot abort timer uses the
				// overridden timeout.
				StartCancelOperationTimer(rdfOperationTimeout);

				// A job cancelled before it starts skips all work; the exception is caught below
				// and becomes a Cancelled result with the warning flag.
				if (Job.Cancelled)
				{
					ProgressObject = new BaseProgressObject
					{
						AllowAbort = false,
						AllowPause = false,
						ShowMarquee = true,
						CurrentOperationCode = "OPTIMIZATION",
						CurrentSubOperationCode = "CANCELLING"
					};

					throw new OperationCanceledException();
				}

				// Created before InitialiseParameters because the repository, verification and
				// optimization providers all work inside this folder.
				TemporaryFolderProvider = ProviderFactory.GetIDisposableTempFolderProvider(Logger);
				Log(methodName, "Using temporary folder: " + TemporaryFolderProvider.FolderPath);

				InitialiseParameters();

				if (SkipRdfOptimizationOnRotationDrive)
				{
					Log(methodName, "Skipping Rdf Optimization on Rotation Drive");
					result = BuildOperationResult(BaseResult.Success, true);
				}
				else
				{
					PreRdfOptimizationOperations();
					MainRdfOptimizationOperations();
					PostRdfOptimizationOperations();

					// Return status is success (warning icon being pased from tweaks and config)
					result = BuildOperationResult(BaseResult.Success, WarningIcon);
				}
			}
			catch (Exception ex)
			{
				// Unwrapping first lets a cancellation or ControllerException be recognised even
				// when it arrives wrapped in another exception.
				var unwrappedException = ex.Unwrap(); // exceptions constructed with CORE::Critical are wrapped

				Log(methodName, "MAIN EXCEPTION IN CONTROLLER:", unwrappedException);

				var exceptionAsOperationCanceled = unwrappedException as OperationCanceledException;
				var exceptionAsControllerException = unwrappedException as ControllerException;

				// Cancellation is logged with Information severity and not as an error.
				if (exceptionAsOperationCanceled != null)
				{
					Log(methodName, "WrappedException: Operation was cancelled ");

					// OperationCancelled
					controllerErrorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now,
						new Exception("ALTERR_RDFOPTCONTROLLER_003"),
						Job.ID, ErrorMessageOperationType.Job,
						ErrorMessageSeverity.Information, true);

					result = BuildOperationResult(BaseResult.Cancelled, true);
				}
				else if (exceptionAsControllerException != null)
				{
					// ControllerException
					controllerErrorMessage = exceptionAsControllerException.ErrorMessage;
					// The ControllerException keeps its own message and result; a top-level item
					// is added on top of it.
					controllerErrorMessage.AddTopLevelItem("ALTERR_RDFOPTCONTROLLER_004", ErrorMessageOperationType.Unknown);
					result = BuildOperationResult(exceptionAsControllerException.BaseResult);
				}
				else
				{
					// Unknown Exception
					controllerErrorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now,
						new Exception("ALTERR_RDFOPTCONTROLLER_005", unwrappedException),
						Job.ID, ErrorMessageOperationType.Job,
						ErrorMessageSeverity.Error, false);

					// Any other exception becomes Error, with the original exception attached as
					// the inner exception of a new one.
					result = BuildOperationResult(BaseResult.Error);
				}
			}
			finally
			{
				try
				{
					#region Unset Guids

					// Only runs when the catch built a message; null job identity fields are
					// stored as empty strings.
					if (controllerErrorMessage != null)
					{
						controllerErrorMessage.HostGuid = Job.HostId ?? "";
						controllerErrorMessage.HostName = Job.HostName ?? "";
						controllerErrorMessage.VmGuid = Job.VirtualMachineSystemId ?? "";
						controllerErrorMessage.VmName = Job.VmName ?? "";

						Log(methodName, "MAIN EXCEPTION: Adding main error message object:");
						AddErrorMessage(controllerErrorMessage);
					}
					#endregion
					#region TemporaryFolderProvider

					// The temporary folder is disposed only after Success or Cancelled; after an
					// Error, or when no result was built, it is left undisposed.
					if (TemporaryFolderProvider != null && result != null && (result.JobResult == BaseResult.Success || result.JobResult == BaseResult.Cancelled))
						TemporaryFolderProvider.Dispose();
					#endregion

					ProgressObject.CurrentSubOperationCode = "COMPLETED";
					SetProgressObject(ProgressObject, false);
				}
				catch (Exception ex)
				{
					// The log label depends on whether this is the first failure of a run that had
					// succeeded until now.
					Log(methodName, result != null && result.JobResult == BaseResult.Success ? "MAIN EXCEPTION: Adding error message encountered in finally block:" : "ADDITIONAL EXCEPTION: Adding error message encountered in finally block:");
					var controllerErrorMessage2 = ErrorMessageHandler.BuildFromException(DateTime.Now,
						new Exception("ALTERR_RDFOPTCONTROLLER_006", ex),
						Job.ID, ErrorMessageOperationType.Job,
						ErrorMessageSeverity.Error, false);
					// Failures in cleanup are recorded as a separate error and not rethrown, so a
					// result is still returned.
					AddErrorMessage(controllerErrorMessage2);

					//we need to have an error Job result so the controller is run
					if (result != null && result.JobResult == BaseResult.Success)
						result = BuildOperationResult(BaseResult.Error);
				}
				finally
				{
					// Stops the abort timer so it cannot fire after the job has finished; the
					// timer may be null if DoWork failed before it was started.
					timerAbortOperation?.Dispose();
					Logger.EndRegion(Logger.GetTypeMethodLabel(GetType().ToString(), methodName), "RdfOptimization Controller");

					if (result != null)
						Log(MethodBase.GetCurrentMethod().Name, "CONTROLLER RESULT = " + result.JobResult);
				}
			}

			Log(methodName, "Exiting DoWork");
			
			return result;
		}

		#endregion
		#region public interface

		/// <summary>
		/// Builds the preloaded config for a job: the backup location pool found by the selector's
		/// pool id, plus the dedup service details. The cast throws if the job's parameters are not
		/// RdfOptimizationParameters.
		/// </summary>
		public static BasePreloadedConfig GetConfigurationData(Job job, IConfig config, ILicensing licensingProvider, IConfigurationProvider configurationProvider, IDedupProvider dedupProvider, IProfileFolderProvider profileFolderProvider, ILogProvider logProvider)
		{
			logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Getting Configuration Data");
			{
				var operationParms = (RdfOptimizationParameters)job.OperationParameters;
				BackupLocationPool lPool;

				// Both the context and the unit of work are disposed before the config is built,
				// so only the loaded pool object is kept.
				using (var cfgCtx = config.DbContext)
				using (var uoW = cfgCtx.CreateUnitOfWork(true))
				{
					lPool = uoW.BackupLocationPools.Get(operationParms.RdfOptimizationSelector.BackupLocation.BackupLocationPoolId);

				}

				return new RdfOptimizationPreloadedConfig
				{
					DedupServiceDetails = dedupProvider.GetDedupServiceDetails(configurationProvider, profileFolderProvider, logProvider),
					BackupLocationPool = lPool
				};
			}
		}

		/// <summary>
		/// Maps each provider progress event to a sub-operation code and publishes it. Each known
		/// event enables abort.
		/// </summary>
		private void OnProgressEvent(object sender, RdfOptimizationEventArgs args)
		{
			switch (args.Operation)
			{
				case RdfOptimizationEventArgs.OperationType.Starting:
					ProgressObject.AllowAbort = true;
					ProgressObject.ShowMarquee = true;
					ProgressObject.CurrentSubOperationCode = "PREPARING";
					break;

				case RdfOptimizationEventArgs.OperationType.Shrink:
					ProgressObject.AllowAbort = true;
					ProgressObject.ShowMarquee = true;
					ProgressObject.CurrentSubOperationCode = "SHRINKING";
					break;

				case RdfOptimizationEventArgs.OperationType.Optimize:
					ProgressObject.AllowAbort = true;
					ProgressObject.ShowMarquee = true;
					ProgressObject.CurrentSubOperationCode = "OPTIMIZING";
					break;

				// Example: realm A completes with 500 units and realm B with 300, so
				// CurrentFreeBytes and Current become 500 and then 800.
				case RdfOptimizationEventArgs.OperationType.Completed:
					ProgressObject.AllowAbort = true;
					ProgressObject.ShowMarquee = true;
					ProgressObject.CurrentSubOperationCode = "COMPLETING";

					// preserve freeded byte count from the "Completed" event
					ProgressObject.Current = CurrentFreeBytes += args.ProcessedUnits;
					break;

				default:
					// Any event type not listed above throws from inside the handler.
					throw new NotSupportedException("Invalid operation: " + args.Operation);
			}

			SetProgressObject(ProgressObject, false);
		}
		
		/// <summary>
		/// Perfom Rdf Optimization as requested.
		/// </summary>
		protected void MainRdfOptimizationOperations()
		{
			const string methodName = "MainRdfOptimizationOperations";
			Log(methodName, "Main rdf optimization operations...");

			// Checks for an abort before any repository work starts.
			CheckControllerAbort();

			LocalRdfOptimization();
		}
		
		/// <summary>
		/// Opens the repository and optimizes every realm of the chosen partition type in turn. The
		/// first failure that is not a cancellation stops the loop and is wrapped with the backup
		/// location.
		/// </summary>
		private void LocalRdfOptimization()
		{
			const string methodName = "LocalRdfOptimization";

			Log(methodName, "Starting to process file list...");

			ProgressObject.CurrentOperationCode = "OPTIMIZATION";
			ProgressObject.CurrentSubOperationCode = "PREPARING";
			ProgressObject.FileCurrent = 0;
			ProgressObject.Total = 100;
			ProgressObject.ShowMarquee = true;

			SetProgressObject(ProgressObject, false);

			//Get a repository

			var repositoryProvider = new RepositoryProvider(RdfOptimizationParameters.RdfOptimizationSelector.BackupLocation, ConfigurationProvider, TemporaryFolderProvider.FolderPath, Logger, RdfOptimizationParameters.RootFolderName);

			try
			{
				// A missing realm database counts as completed with nothing freed; any other reset
				// reason, or any other exception, leaves this method.
				repositoryProvider.Open(FileMode.Open);
			}
			catch(ResetException ex)
			{
				Log(methodName, "An error occurred while opening repository", ex);

				if (ex.Detail.Reason == ResetBackupReason.MissingRealmDatabase)
				{
					Log(methodName, "reason was a missing realm db. rdf optimization is SKIPPED");

					// complete operation even though skipped - set these very same as the OnProgressDone callback
					RdfOptimizationResults.TotalFreed = CurrentFreeBytes;
					RdfOptimizationResults.IsOptimizationCompleted = true;
					return;
				}
				throw;
			}

			// The isAos flag picks the partition; only realms for this dedup service id are
			// returned.
			var realms = repositoryProvider.GetAllRealms(isAos ? 
			RepositoryProvider.BackupPartitionType.SecondBackupType : RepositoryProvider.BackupPartitionType.VmData, DedupServiceDetails.Id);

			using (Logger.TraceRegion(this, MethodBase.GetCurrentMethod(), "Found Realms"))
			{
				foreach (var realmDetails in realms)
					Log(methodName, "Realm ID: " + realmDetails.RealmId);
			}
			// Forwards the controller's state changes to DataTransferProgressEvent for the whole
			// realm loop. The finally block below unsubscribes and disposes it whether the loop
			// succeeds or fails.
			var eventProvider = new ControlEvents(this, Logger);
			try
			{
				eventProvider.StateChange += new EventHandler<ControlEventArgs>(DataTransferProgressEvent);

				ProgressObject.ShowMarquee = true;
				SetProgressObject(ProgressObject, false);

				foreach (var realmDetails in realms)
				{
					//cleanup temporary folder for RDFO operation
					var dir = new DirectoryInfo(TemporaryFolderProvider.FolderPath);
					// Runs before every realm so that leftovers from the previous realm's pass do
					// not reach the next one.
					foreach (var file in dir.GetFiles())
					{
						//crystal database will be checked for corruption
						if (file.Name != "Realm.altdb")
							file.Delete();
					}
					var realmId = realmDetails.RealmId;
					try
					{
						// Checked once per realm, so an abort takes effect between realms as well
						// as inside a pass.
						CheckControllerAbort();

						PerformingRdfOptimization(realmId, repositoryProvider, eventProvider);
					}
					catch (Exception ex)
					{
						var unwrappedException = ex.Unwrap();
						Logger.TraceWarning(this, MethodBase.GetCurrentMethod(),
							string.Format("Exception while processing realm {0}", realmId), unwrappedException);
						if (unwrappedException is OperationCanceledException)
						{
							Log(methodName, "Operation cancelled Handling done. Re-throwing.");
							// Cancellation is rethrown unchanged so DoWork reports Cancelled and
							// not Error.
							throw;
						}

						// Results are marked completed with the bytes freed by earlier realms
						// before the error is raised.
						RdfOptimizationResults.TotalFreed = CurrentFreeBytes;
						RdfOptimizationResults.IsOptimizationCompleted = true;
						throw new Exception("ALTERR_RDFOPTCONTROLLER_007|^|" + RdfOptimizationParameters.RdfOptimizationSelector.BackupLocation, unwrappedException);
					}
				}

				// Reached only when every realm finished without an exception.
				RdfOptimizationResults.TotalFreed = (CurrentFreeBytes);
				RdfOptimizationResults.IsOptimizationCompleted = true;
			}
			finally
			{
				if (eventProvider != null)
				{
					eventProvider.StateChange -= new EventHandler<ControlEventArgs>(DataTransferProgressEvent);
					eventProvider.Dispose();
				}
			}

			// This count is only logged and does not affect the result.
			Log(methodName, "All realms Analyzed. Total Failed Blocks: " + TotalAnalyzedFailedBlocks.ToString(CultureInfo.InvariantCulture));
			Log(methodName, "Rdf Optimization Success");
		}

		/// <summary>
		/// Perfom Rdf Optimization as requested.
		/// </summary>
		private void PerformingRdfOptimization(
			Guid realmId,
			RepositoryProvider repo,
			IControlEvents controlEvents)
		{
			// Order matters: the realm is selected and health-checked before a dedup service is
			// created and started for it. The optimization provider then uses that running service
			// for one pass.
			const string methodName = "PerformingRdfOptimization";

			using (Logger.TraceRegion(this, MethodBase.GetCurrentMethod(), string.Format("Performing Rdf Optimization for realm: {0}", realmId)))
			{
				Log(methodName, string.Format("Opening realm: {0}", realmId));

				{
					repo.SelectRealm(realmId, FileMode.Open);
					// Runs before the dedup service starts, so a realm that fails this check never
					// has a service started.
					repo.CheckRealmHealth();

					// Get information
					var realmFolder = repo.SelectedRealmPathProvider.RealmBasePath;
					Log(methodName, "Got Realm Folder: " + realmFolder);
				}

				// A new dedup service is made for each realm, using the job's id and
				// authentication token.
				var dedupService = ProviderFactory.DedupProvider.CreateDedupService(DedupServiceDetails, true, Job.ID, Job.DedupServiceAuthenticationToken, realmId, ConfigurationProvider, Logger);

				IRdfOptimizationProvider cleanup = null;

				try
				{
					Log(methodName, "Got Dedup Service");
					dedupService.Start(realmId);
					Log(methodName, "Dedup Service Started");

					var dataVerificationProvider = ProviderFactory.GetDataVerificationProvider(dedupService, ConfigurationProvider, TemporaryFolderProvider.FolderPath, Logger);

					// The using block disposes the provider when the pass ends; the handler is
					// removed in the finally block below.
					using (cleanup = ProviderFactory.GetRdfOptimizationProvider(
						dedupService,
						ConfigurationProvider,
						TemporaryFolderProvider.FolderPath,
						dataVerificationProvider,
						controlEvents,
						Logger,
						RdfOptimizationParameters.RdfOptimizationSelector.BackupLocation,
						realmId,
						RdfOptimizationParameters.RootFolderName))
					{

						// Add event listener to drive the progress bar in the UI
						cleanup.ProgressEvent += new EventHandler<RdfOptimizationEventArgs>(OnProgressEvent);

						// Progress from this pass arrives through OnProgressEvent, which adds the
						// realm's freed bytes to CurrentFreeBytes.
						cleanup.PerformOptimizationPass();
					}
				}
				finally
				{
					if (cleanup != null)
					{
						// Clean up event listener
						cleanup.ProgressEvent -= new EventHandler<RdfOptimizationEventArgs>(OnProgressEvent);
					}

					// A failure to stop the service is only logged, so it cannot replace an
					// exception from the pass.
					try
					{
						if (dedupService != null)
							dedupService.Stop();
					}
					catch (Exception ex)
					{
						Logger.TraceWarning(this, MethodBase.GetCurrentMethod(), "Failed to stop dedup service", ex);
					}

					Log(methodName, "Dedup Service stopped");

					Log(methodName, string.Format("Rdf Optimization for {0} Complete", realmId));
				}
			}
		}

		#endregion
		#region operation time out

		/// <summary>
		/// Starts active-time tracking and a one-shot timer: period 0 makes the callback fire once,
		/// after dueTime milliseconds.
		/// </summary>
		private void StartCancelOperationTimer(long dueTime)
		{
			StartActiveTime();
			Log(MethodBase.GetCurrentMethod().Name,
				string.Format(
				"Operation started at {0} which is not allowed more than {1} milliseconds.",
				DateTime.Now, dueTime));
			// Kept in a field so DoWork can dispose it when the job ends and the callback can
			// dispose it when it fires.
			timerAbortOperation = new Timer(TimerCancelOperationCallback, null, dueTime, 0);
		}

		//unused argument is required by Timer.cs constructor (implementation dependant)
		private void TimerCancelOperationCallback(Object state)
		{
			// The timer is disposed before Abort so it cannot fire again.
			timerAbortOperation.Dispose();
			Abort();
			Log(MethodBase.GetCurrentMethod().Name,
				string.Format(
				"Callback executed at {0} .", DateTime.Now));
		}

		#endregion
		#region overrides

		/// <summary>
		/// Setup overrides if present.
		/// </summary>
		private void SetupOverrides()
		{
			// The override file is read from the override folder under the profile folder's
			// parent, as RdfOverride.txt.
			var strFilePath = Paths.Combine(ProviderFactory.ProfileFolderProvider.ProfileFolderParent,
				FileAndFolderNames.OverrideFolder);
			strFilePath = Paths.Combine(strFilePath, "RdfOverride.txt");
			// A null result is taken to mean there is no override file, and the defaults are kept.
			rdfOverrides = RdfOverrides.DeSerialize(strFilePath);
			if (rdfOverrides != null)
			{
				Logger.Trace(this, MethodBase.GetCurrentMethod(), rdfOverrides, "Rdf Overrides");
			}
			else
			{
				Logger.Trace(this, MethodBase.GetCurrentMethod(), "No Rdf Overrides file present.");
			}
		}

		/// <summary>
		/// Load with overriden values.
		/// </summary>
		private void LoadOverridesParamaters()
		{
			// OperationTimeout is in hours: an override of 2 gives 3,600,000 × 2 = 7,200,000
			// milliseconds.
			if (rdfOverrides != null)
			{
				rdfOperationTimeout = 3600000 * rdfOverrides.OperationTimeout;
			}
			else
			{
				Log(MethodBase.GetCurrentMethod().Name, "No Rdf Override file to load.");
			}

		}
#endregion
	}
}
