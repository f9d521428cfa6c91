/*
 * Runs a data-verification job that checks the realms stored in one backup repository, block by
 * block, through a per-realm dedup service. StartDoWork validates the job parameters, prepares the
 * backup location and opens the repository, then walks the realms in the order the resume provider
 * returns, and maps the outcome or exception to an operation result. EndDoWork blocks until
 * StartDoWork's final cleanup sets doWorkCompleted, then returns that result. Progress state lives
 * in the shared ProgressObject; OnProgressEvent adds per-realm units to CurrentRealmStartProgress.
 * Cancellation is an OperationCanceledException thrown by CheckControllerAbort; the realm loop
 * saves resume state before it reaches StartDoWork.
 */
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;
using Lannoto.Contracts.Data.Exceptions;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Jobs.OperationParameters;
using Lannoto.Contracts.Data.Jobs.OperationResults;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces.Controllers;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.OffsiteServer.Interfaces;
using Lannoto.Base.Errors;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Data.Reset;

using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Lannoto.Contracts.Data.Config;
using Lannoto.Providers.Controllers.Helpers;
using Lannoto.Providers.Deduplication.Contracts;
using Lannoto.Providers.Deduplication.Errors;
using Lannoto.Providers.Deduplication.Providers;

namespace Lannoto.Services.OffsiteServer.Library.Controllers
{
	/// <summary>
	/// Data Verification Controller.
	/// Controller responsible for logically validating the Realms that are stored on one of the
	/// repositories
	/// </summary>
	public class RemoteDataVerificationController : BaseOperationController
	{
        /// <summary>
        /// Resume Provider
        /// </summary>
        private readonly IHealthMonResumeProvider resumeProvider;

		#region protected members
		/// <summary>
		/// Set once in StartDoWork to Success or according to the exception caught; the cleanup
		/// handler may replace a Success with Failure. EndDoWork returns it only after
		/// doWorkCompleted is true.
		/// </summary>
		private BaseOperationResult returnResult;
		private readonly IConfigurationProvider configurationProvider;
		/// <summary>
		/// Created for each run in StartDoWork; its FolderPath is given to the RepositoryProvider.
		/// It is disposed only when the result is Success or Cancelled.
		/// </summary>
		protected IDisposableTemporaryFolderProvider TemporaryFolderProvider;
		protected DataVerificationParameters DataVerificationParameters;
		protected DedupService DedupServiceDetails;
		/// <summary>
		/// Sum of blocksFailed over every realm analysed in this run, reported as
		/// TotalFailedBlocks.
		/// </summary>
		protected int TotalAnalyzedFailedBlocks;
		/// <summary>
		/// Value of ProgressObject.Current when the current realm started. OnProgressEvent adds the
		/// realm's processed units to it. For example, 500 bytes from earlier realms plus 200
		/// processed units gives Current = 700.
		/// </summary>
		protected long CurrentRealmStartProgress;
		#endregion

        /// <summary>
        /// DataVerificationResume
        /// </summary>
        private DataVerificationResume resumeResult;

        /// <summary>
        /// True if the DoWork is complete
        /// </summary>
        private bool doWorkCompleted;

		/// <summary>
		/// Builds the configuration provider from the dedup provider and the profile folder. The
		/// resume provider gets a callback into SetProgressObject, so its progress updates, such as
		/// skipped realms, go through the same reporting as the controller's own.
		/// </summary>
		public RemoteDataVerificationController(
			Contracts.Data.Jobs.Job job, 
			IOffsiteServerProviderFactory providerFactory,
			ILogProvider logProvider)
			: base(job, providerFactory, logProvider) {
			Logger?.Trace(Logger.GetTypeMethodLabel(GetType().ToString(), "ctor"), "Instantiating RemoteDataVerificationController");
			configurationProvider = ProviderFactory.DedupProvider.CreateConfigurationProvider(ProviderFactory.ProfileFolderProvider, Logger);
            this.resumeProvider = new Lannoto.Providers.Deduplication.Providers.HealthMonResumeProvider(
                progObj =>
                {
                    SetProgressObject(progObj);
                },
                logProvider);
        }

		/// <summary>
		/// Runs in a fixed order: validate the parameters, create the resume provider's
		/// verification result for the location, validate the selector, reset the retrospective,
		/// fetch the dedup service details, prepare the location, then publish a PREPARING progress
		/// object. Any throw here ends in StartDoWork's catch.
		/// </summary>
		private void InitialiseParameters() {
			const string method = nameof(InitialiseParameters);

			if (Job.OperationParameters == null)
				throw new ArgumentNullException(
					Job.GetType().ToString(),
					string.Concat("BaseOperationParameters are not not set to an instance"));
			// The exact type comparison rejects subclasses of DataVerificationParameters, although
			// the as-cast below would accept them.
			if (Job.OperationParameters.GetType() != typeof(DataVerificationParameters)) {
				throw new InvalidCastException(
					"BaseOperationParameters are not of type DataVerificationParameters");
			}
			DataVerificationParameters = Job.OperationParameters as DataVerificationParameters;
			if (DataVerificationParameters == null)
				throw new InvalidCastException(
					"BaseOperationParameters are not of type DataVerificationParameters");

			Log(method, string.Format("DataVerificationType Type: {0}", DataVerificationParameters.DataVerificationType));

			// The resume provider's verification result is set up for the selected location before
			// any realm is processed.
			resumeProvider.CreateVerificationResult(DataVerificationParameters.DataVerificationSelector.BackupLocation);
			
			//check user selection
			CheckDataVerificationSelector(DataVerificationParameters);

			//set up results
			Job.OperationRetrospective = new DataVerificationRetrospective();

			//get data storage info
			DedupServiceDetails = ProviderFactory.DedupProvider.GetDedupServiceDetails(ProviderFactory.ProfileFolderProvider, Logger);
			// Missing service details end the job as Failure through the generic branch of
			// StartDoWork's catch.
			if (DedupServiceDetails == null) {
				Log(MethodBase.GetCurrentMethod().Name, "No dedup service details provided");
				throw new ArgumentNullException("DedupServiceDetails");
			}
			Log(MethodBase.GetCurrentMethod().Name, "dedup service details provided");
			Log(MethodBase.GetCurrentMethod().Name, "ID:      " + DedupServiceDetails.Id);
			Log(MethodBase.GetCurrentMethod().Name, "Address: " + DedupServiceDetails.Address);
			Log(MethodBase.GetCurrentMethod().Name, "Port:    " + DedupServiceDetails.Port);

			//make sure repository is accessible
			Log(MethodBase.GetCurrentMethod().Name, "Job OperationRetrospective set");

			// The location has to be prepared before LocalDataVerification opens the repository on
			// it.
			PrepareBackupLocation(DataVerificationParameters.DataVerificationSelector.BackupLocation);

			// Replaces any earlier progress object. The marquee is shown because the byte total is
			// not known until the realms are sorted, and abort and pause are off during
			// preparation.
			ProgressObject = new BaseProgressObject {
				AllowAbort = false,
				AllowPause = false,
				ShowMarquee = true,
				CurrentOperationCode = "VERIFICATION",
				CurrentSubOperationCode = "PREPARING",
			};
			SetProgressObject(ProgressObject);
			Log(method, "Exiting " + method);
		}

		/// <summary>
		/// Hands the preparation to the pool manager. A thrown exception is logged and rethrown
		/// unchanged, while a false return becomes a plain Exception carrying the drive-location
		/// error code.
		/// </summary>
		private void PrepareBackupLocation(BackupLocation location) {
			const string method = nameof(PrepareBackupLocation);
			Log(method, "Preparing backup location...");
			Log(method, (string)("DataVerificationParameters RestoreFromLocation: " + location));

			bool isSet = false;
			try {
				isSet = ProviderFactory.BackupLocationPoolManager.PrepareBackupLocation(
					ProviderFactory.DriveProvider,
					Logger,
					location);
			} catch (Exception ex) {
				Log(method, "Failed to prepare backup location", ex);
				throw;
			}
			if (!isSet) {
				Log(method, "Location could not be prepared");
				throw new Exception(Errors.Error.ALTERR_DRIVELOCATION_001.ToString());
			}
			Log(method, "Location prepared");
		}

		/// <summary>
		/// Rules enforced: the selector and its BackupLocation are required. A null VmDetails list
		/// means the whole repository. An empty list is accepted and later makes every realm skip.
		/// A non-empty list needs a ClusterId and a VmId on each entry.
		/// </summary>
		private void CheckDataVerificationSelector(DataVerificationParameters parms) {
			// These traces read the selector parameters before the selector null check below.
			Logger.Trace(this, MethodBase.GetCurrentMethod(), "\tRootFolderName:       " + parms.RootFolderName);
			Logger.Trace(this, MethodBase.GetCurrentMethod(), "\tDataVerificationType: " + parms.DataVerificationType);
			Logger.Trace(this, MethodBase.GetCurrentMethod(), "\tRemote:               " + parms.Remote);
			Logger.Trace(this, MethodBase.GetCurrentMethod(), parms.DataVerificationSelector, "DataVerificationSelector Values:");

			if (parms.DataVerificationSelector == null)
				throw new ArgumentNullException("DataVerificationSelector");

			DataVerificationSelector dataVerificationSelector = parms.DataVerificationSelector;
			if (dataVerificationSelector.BackupLocation == null)
				throw new ArgumentNullException("BackupLocation");

			if (dataVerificationSelector.VmDetails != null) {
				// An empty list is valid here, so the per-entry checks are bypassed.
				if (!dataVerificationSelector.VmDetails.Any()) {
					Logger.Trace(this, MethodBase.GetCurrentMethod(), "VmDetails is an empty list");
					return;
				}

				foreach (VmSelector vmSelector in dataVerificationSelector.VmDetails) {
					if (string.IsNullOrEmpty(vmSelector.ClusterId) || string.IsNullOrEmpty(vmSelector.VmId)) {
						Logger.Trace(this, MethodBase.GetCurrentMethod(), "Missing ClusterID: " + vmSelector.ClusterId + " or VmId " + vmSelector.VmId);
						throw new ArgumentException("VmDetails");
					}
				}
			}
		}

		/// <summary>
		/// Stops the active timer and stamps the end time. TotalDuration is measured from
		/// Job.OperationTime and ActiveDuration comes from the active timer, both truncated to
		/// whole seconds by the long cast. For example, a start at 10:00:00 and an end at
		/// 10:02:30.7 give TotalDuration 150.
		/// </summary>
		private BaseOperationResult BuildOperationResult(BaseResult result, bool warningIcon = false) {
			Log(MethodBase.GetCurrentMethod().Name, "Building data verification result: " + result);
			StopActiveTime();
			var endTime = DateTime.Now;

			return new DataVerificationOperationResult {
				TimeEnded = endTime,
				TimeStarted = Job.OperationTime,
				ActiveDuration = (long)ActiveTime.TotalSeconds,
				JobResult = result,
				TotalDuration = (long)endTime.Subtract(Job.OperationTime).TotalSeconds,
				TotalFailedBlocks = TotalAnalyzedFailedBlocks,
				DataVerificationResults = this.resumeProvider.FinalVerificationResults,
				FilesProcessedCount = 0, // No files copied in data verification - so set to zero
				OriginalSizeProcessed = 0, // No files copied in data verification - so set to zero
				TreatedSizeProcessed = 0, // No files copied in data verification - so set to zero
				HasWarnings = warningIcon,
			};
		}

		/// <summary>
		/// Zeroes the counters before the realm loop. FileCurrent then accumulates the number of
		/// VMs analysed per realm, and Total is set later from the RDF sizes.
		/// </summary>
		private void PreDataVerificationOperations() {
			const string method = nameof(PreDataVerificationOperations);
			Log(method, "Pre-Data Verification operations...");

			ProgressObject.FileTotal = 0;
			ProgressObject.Total = 0;
			ProgressObject.Current = 0;
			ProgressObject.FileCurrent = 0;
			ProgressObject.ShowMarquee = true;
			SetProgressObject(ProgressObject);
		}

		/// <summary>
		/// Switches the progress display to the completing phase with a marquee, and turns abort
		/// off once the realms are done.
		/// </summary>
		protected void PostDataVerificationOperations() {
			Log(MethodBase.GetCurrentMethod().Name, "Post Data Verification operations...");
			ProgressObject.CurrentSubOperationCode = "VERIFICATIONOP";
			ProgressObject.CurrentSubOperationCode = "COMPLETING";
			ProgressObject.ShowMarquee = true;
			ProgressObject.AllowAbort = false;
			ProgressObject.FileTotal = 0;
			SetProgressObject(ProgressObject);
		}

		/// <summary>
		/// Maps each outcome to a result. A clean run gives Success with the warning flag.
		/// OperationCanceledException gives Cancelled with a critical error message.
		/// ControllerException gives that exception's own result and message. Anything else gives
		/// Failure. The finally block records the error message, cleans up and sets doWorkCompleted
		/// for EndDoWork.
		/// </summary>
		protected override void StartDoWork() {
			const string method = nameof(StartDoWork);

			ErrorMessage mainErrorMessage = null;
			// Cleared first so the finally block never disposes a provider from an earlier run.
			TemporaryFolderProvider = null;

			try {
				Logger.StartRegion(Logger.GetTypeMethodLabel(GetType().ToString(), method), "Data Verification Controller: Virtual Machine = " + Job.VirtualMachineSystemId + " (" + Job.VmName + ")");

				StartActiveTime(); //timing

				// A job cancelled before it starts shows CANCELLING and is reported as Cancelled
				// by the catch below, without touching the repository.
				if (Job != null && Job.Cancelled) {
					ProgressObject = new BaseProgressObject() {
						AllowAbort = false,
						AllowPause = false,
						ShowMarquee = true,
						CurrentOperationCode = "VERIFICATION",
						CurrentSubOperationCode = "CANCELLING"
					};

					throw new OperationCanceledException();
				}

				TemporaryFolderProvider = ProviderFactory.GetIDisposableTempFolderProvider(Logger);

				Log(method, "Using temporary folder: " + TemporaryFolderProvider.FolderPath);

				InitialiseParameters();

				PreDataVerificationOperations();

				MainDataVerificationOperations();

				PostDataVerificationOperations();

				returnResult = BuildOperationResult(BaseResult.Success, WarningIcon);

			}
			catch (Exception outerException) {
				// Unwrapping lets a cancellation that arrives inside a wrapper exception still
				// take the Cancelled branch.
				Exception ex = WrappedException.Unwrap(outerException);
				Log(MethodBase.GetCurrentMethod().Name, "MAIN EXCEPTION IN CONTROLLER:", ex);

				var exCancel = ex as OperationCanceledException;
				var exController = ex as ControllerException;
				if (exCancel != null) {
					Log(method, "WrappedException: Operation was cancelled ");
					mainErrorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception(Errors.Error.ALTERR_REMOTEDATAVERIFICATIONCONTROLLER_007.ToString()), Job.ID, ErrorMessageOperationType.DataVerification, ErrorMessageSeverity.Critical);
					// Cancelled results always carry the warning flag.
					returnResult = BuildOperationResult(BaseResult.Cancelled, true);
				}
				else if (exController != null) {
					mainErrorMessage = exController.ErrorMessage;
					// The exception's own error message is reused with a controller-level item
					// added, and its BaseResult becomes the job result.
					mainErrorMessage.AddTopLevelItem(Errors.Error.ALTERR_REMOTEDATAVERIFICATIONCONTROLLER_006.ToString());
					returnResult = BuildOperationResult(exController.BaseResult);
				}
				else {
					mainErrorMessage = ErrorMessageHandler.BuildFromException(
						DateTime.Now, 
						new Exception(Errors.Error.ALTERR_REMOTEDATAVERIFICATIONCONTROLLER_008.ToString(), ex), 
						Job.ID, 
						ErrorMessageOperationType.DataVerification, 
						ErrorMessageSeverity.Error
					);
					returnResult = BuildOperationResult(BaseResult.Failure);
				}
			}
			finally {
				// The inner try keeps cleanup failures from escaping. Such a failure adds an error
				// message and turns Success into Failure, but leaves Cancelled or Failure as they
				// are.
				try {
					if (mainErrorMessage != null) {
						// Host and VM identity are stamped onto the main error message, with empty
						// strings in place of nulls.
						mainErrorMessage.HostGuid = Job.HostId ?? "";
						mainErrorMessage.HostName = Job.HostName ?? "";
						mainErrorMessage.VmGuid = Job.VirtualMachineSystemId ?? "";
						mainErrorMessage.VmName = Job.VmName ?? "";
						Log(method, "MAIN EXCEPTION: Adding main error message object:");
						AddErrorMessage(mainErrorMessage);
					}

					// The temporary folder is disposed only on Success or Cancelled; after
					// Failure, or when no result was built, it is left in place here.
					if (TemporaryFolderProvider != null && returnResult != null) {
						if (returnResult.JobResult == BaseResult.Success
							|| returnResult.JobResult == BaseResult.Cancelled) {
							//cleanup any temp folder
							TemporaryFolderProvider.Dispose();
						}
					}

					if (ProgressObject != null) {
						ProgressObject.CurrentSubOperationCode = "COMPLETED";
						SetProgressObject(ProgressObject);
					}
				}
				catch (Exception ex) {
					// The log text only shows whether this cleanup error is the first error of the
					// run.
					if (returnResult != null && returnResult.JobResult == BaseResult.Success) {
						Log(MethodBase.GetCurrentMethod().Name, "MAIN EXCEPTION: Adding error message encountered in finally block:");
					}
					else {
						Log(MethodBase.GetCurrentMethod().Name, "ADDITIONAL EXCEPTION: Adding error message encountered in finally block:");
					}
					ErrorMessage message = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception(Errors.Error.ALTERR_REMOTEDATAVERIFICATIONCONTROLLER_009.ToString(), ex), Job.ID, ErrorMessageOperationType.DataVerification, ErrorMessageSeverity.Error);
					AddErrorMessage(message);
					if (returnResult != null && returnResult.JobResult == BaseResult.Success) {
						returnResult = BuildOperationResult(BaseResult.Failure);
					}
				}
				finally {
					// The inner finally always sets doWorkCompleted, so EndDoWork's wait loop ends
					// even when cleanup threw.
					Logger.EndRegion(Logger.GetTypeMethodLabel(GetType().ToString(), method), "DataVerification Controller");
					if (returnResult != null) {
						Log(MethodBase.GetCurrentMethod().Name, "CONTROLLER RESULT = " + returnResult.JobResult);
					}
                    this.doWorkCompleted = true;
				}
			}

			End(false);
			Log(method, "Exiting StartDoWork");
		}

		/// <summary>
		/// Polls doWorkCompleted every 10 seconds, so it can return up to about 10 seconds after
		/// StartDoWork has finished. It returns returnResult as StartDoWork left it.
		/// </summary>
		protected override BaseOperationResult EndDoWork() {
            this.Logger.Trace(this, MethodInfo.GetCurrentMethod(), "EndDoWork called");
            while (!this.doWorkCompleted)
            {
                Thread.Sleep(10000);
            }

            this.Logger.Trace(this, MethodInfo.GetCurrentMethod(), "DoWork completed - EndDoWork can return");
			return returnResult;
		}

        /// <summary>
		/// Called when there is one progress event from the Data Verification
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="args"></param>
		private void OnProgressEvent(object sender, DataVerificationEventArgs args)
        {
            // Maps provider events to progress sub-operations. Only VerifyBlocks allows abort and
            // moves Current. Any other operation type throws NotSupportedException back into the
            // code that raised the event.
            switch (args.Operation)
            {
                case DataVerificationEventArgs.OperationType.OpenRealm:
                    ProgressObject.AllowAbort = false;
                    ProgressObject.ShowMarquee = false;
                    ProgressObject.CurrentSubOperationCode = "PREPARING";
                    break;
                case DataVerificationEventArgs.OperationType.ReadRdf:
                    ProgressObject.AllowAbort = false;
                    ProgressObject.ShowMarquee = false;
                    ProgressObject.CurrentSubOperationCode = "VERFIYAFFECTEDVM";
                    break;

                case DataVerificationEventArgs.OperationType.VerifyBlocks:
                    ProgressObject.AllowAbort = true;
                    ProgressObject.ShowMarquee = false;
                    ProgressObject.CurrentSubOperationCode = "VERIFYINGDATA";
                    // ProcessedUnits is added to the realm's start snapshot rather than to
                    // Current, so it is treated as a running total within the realm.
                    ProgressObject.Current = this.CurrentRealmStartProgress + args.ProcessedUnits;
                    break;

                default:
                    throw new NotSupportedException("Invalid operation: " + args.Operation);
            }

            SetProgressObject(ProgressObject);
        }

		/// <summary>
		/// Opens and health-checks the realm, asks the resume provider which VMs to analyse, and
		/// either skips the realm (returning 0) or starts a dedup service for it. It then runs the
		/// block analysis from the given resume position and returns the realm's total blacklist
		/// size. Exceptions propagate to the realm loop after cleanup.
		/// </summary>
		private int PerformDataVerificationForRealm(
			Guid realmId, 
			RepositoryProvider repo, 
			IControlEvents controlEvents,
			int startFromRawDataFileId,
			long startfromRawDataFileOffset,
			long totalRealmRdfSizeInBytes
		) {
			bool success = false;
			const string method = nameof(PerformDataVerificationForRealm);
			using (Logger.TraceRegion(this, MethodInfo.GetCurrentMethod(), "Performing Data Verification for realm: " + realmId)) {
				Log(method, "Opening realm: " + realmId);
				repo.SelectRealm(realmId, FileMode.Open);

				// A failed health check throws before any dedup service or temp folder exists.
				repo.CheckRealmHealth();

				// Get list of Vmuids that we will process in this call - i.e. either the whole realm if no machine ids are specified
				// of just those machines.
				Log(method, "Getting list of VMs to analyse for realm: " + realmId);

				var vmUidsToAnalyze = this.resumeProvider.GetRealmVms(
					repo,
					DataVerificationParameters.DataVerificationSelector.VmDetails);
				Log(method, String.Format("Got {0} VMs", vmUidsToAnalyze.Count));

				// The realm is skipped when no VMs were found, or when an explicit empty VM list
				// was given. With VmDetails null, found VMs go ahead.
				if (vmUidsToAnalyze.Count == 0
                    || (DataVerificationParameters.DataVerificationSelector.VmDetails != null
                        && DataVerificationParameters.DataVerificationSelector.VmDetails.Count == 0))
                {
					// Skipping this realm - no machines found
					Log(method, String.Format("SKIPPING as no VMs to verify were found or supplied for realm {0}", realmId));

					// A skipped realm counts as complete for progress purposes.
					this.OnProgressEvent(this, new DataVerificationEventArgs(DataVerificationEventArgs.OperationType.VerifyBlocks, totalRealmRdfSizeInBytes, totalRealmRdfSizeInBytes));
					return 0;
				}

				// FileCurrent counts the VMs analysed across all realms so far.
				ProgressObject.FileCurrent += vmUidsToAnalyze.Count;
				SetProgressObject(ProgressObject);

				// Get realm folder
				string pathToRealm = repo.SelectedRealmPathProvider.RealmBasePath;
				Log(method, "Got Realm Folder: " + pathToRealm);

				Log(method, "Creating new TempoaryFolderProvider");
				// A persistent temp folder for the verification provider's working files, deleted
				// below only on success or cancellation.
				var tempFolderProvider = ProviderFactory.GetIPersistentTempFolderProvider(Logger);

				Log(method, "Using TempFolder: " + tempFolderProvider.FolderPath);

				// Create dedup service instance
                var dedupService = ProviderFactory.DedupProvider.CreateDedupService(
					DedupServiceDetails,
					true,
					Job.ID,
					Job.DedupServiceAuthenticationToken,
					realmId,
					configurationProvider,
					Logger);

				Log(method, "Got Dedup Service");

				IDataVerificationProvider dataVer = null;

				// Records whether the failure was a cancellation, so the temp folder is still
				// deleted in that case; other errors leave it in place.
				var cancel = false;
				try {
					dedupService.Start(realmId);

					Log(method, "Dedup Service Started");

					dataVer = ProviderFactory.GetDataVerificationProvider(
						dedupService,
						configurationProvider,
						tempFolderProvider.FolderPath,
						Logger);

					// Unsubscribed in the finally block, so the provider stops calling back into
					// this controller after the realm.
					dataVer.ProgressEvent += OnProgressEvent;

                    // A negative DaysWorthOfBackups means no cutoff (TimeSpan.MaxValue). For
                    // example, 7 gives a seven-day interval and 0 gives TimeSpan.Zero.
                    TimeSpan cutoffInterval = DataVerificationParameters.DataVerificationSelector.DaysWorthOfBackups < 0
                        ? TimeSpan.MaxValue
                        : TimeSpan.FromDays(DataVerificationParameters.DataVerificationSelector.DaysWorthOfBackups);

                    var analyzeRdfParameters = new AnalyzeRdfParameters
                    {
                        RealmFolder = pathToRealm,
                        Mode = DataVerificationParameters.DataVerificationType,
                        CutoffInterval = cutoffInterval,
                        VmSelectors = DataVerificationParameters.DataVerificationSelector.VmDetails == null ? null : vmUidsToAnalyze,
                        StartFromRawDataFileId = startFromRawDataFileId,
                        StartFromRawDataFileOffset = startfromRawDataFileOffset,
                        TotalRealmRdfSizeInBytes = totalRealmRdfSizeInBytes,
                    };

					Log(method, "Starting Analyse Blocks");

					// resumeResult is passed by reference, so the provider can update it. The
					// realm loop hands the same field to the resume provider when a cancellation
					// occurs.
					int blocksFailed = dataVer.AnalyzeRdfBlocks(analyzeRdfParameters, controlEvents, ref resumeResult);

					TotalAnalyzedFailedBlocks += blocksFailed;

					Log(method, string.Format("Realm {0} Blocks Analysed.  New Black Blocks: ", realmId) + blocksFailed);

					// This is the realm's whole blacklist count, not just the new failures added
					// to TotalAnalyzedFailedBlocks.
					int blackBlockCount = dataVer.GetBlackBlockCount(repo.SelectedRealmPathProvider.RealmBasePath);
					Log(method, string.Format("Data verification for {0} Success.  Total items in blacklist: {1}", realmId, blackBlockCount));

					success = true;
					return blackBlockCount;
				}
				catch (Exception outerEx) {
					if (WrappedException.Unwrap(outerEx) is OperationCanceledException) {
						cancel = true;
					}
					throw;
				}
				finally {
					// Affected VMs are collected whenever the provider was created, whether the
					// analysis succeeded or threw.
					if (dataVer != null) {
						dataVer.ProgressEvent -= OnProgressEvent;
						this.resumeProvider.FillRealmsAffectedVMs(dataVer, repo);
					}
					else {
						Log(method, "Dv is null - so didn't clear rdfs failed vm's");
					}

					if (success || cancel) {
						// Clear the TempFolder
						tempFolderProvider.Delete();
						Log(method, "Temp folder cleared");
					}


					// Stop dedup service and shutdown internal dedup process
					try {
						dedupService?.Stop();
					}
					catch (Exception ex) {
						Logger.TraceWarning(this, MethodInfo.GetCurrentMethod(), "Failed to stop dedup service", ex);
					}
					Log(method, "Dedup Service stopped");

					Log(method, string.Format("Data verification for {0} Complete", realmId));
				}
			}
		}

        #region Data Verification Types
        /// <summary>
        /// Checks for abort first. Cloud locations are rejected with NotSupportedException, and
        /// every other location type is verified locally.
        /// </summary>
        protected void MainDataVerificationOperations() {
			const string method = nameof(MainDataVerificationOperations);
			Log(method, "Main data verification operations...");

			CheckControllerAbort();

			switch (DataVerificationParameters.DataVerificationSelector.BackupLocation.LocationType) {
				case LocationType.Cloud:
					throw new NotSupportedException(DataVerificationParameters.DataVerificationSelector.BackupLocation.LocationType.ToString());
				default:
					LocalDataVerification();
					break;
			}
		}

		/// <summary>
		/// Opens the repository, lists its datastore realms for this dedup service, orders them for
		/// resume and verifies each one. FullScanComplete is set after the last realm, when the
		/// realm database cannot be opened, or before rethrowing a non-cancel realm error; a
		/// cancellation leaves it unset.
		/// </summary>
		private void LocalDataVerification() {
			const string method = "LocalDataVerification";

			Log(method, "Starting to process file list...");
			// Set the current operation first (this will force the current sub operation to be reset when it is subsequently set)
			ProgressObject.CurrentOperationCode = "VERIFICATION";
			ProgressObject.CurrentSubOperationCode = "PREPARING";
			ProgressObject.FileCurrent = 0;
			ProgressObject.Total = 0;
			ProgressObject.ShowMarquee = true;
			SetProgressObject(ProgressObject);

			RepositoryProvider repo = new RepositoryProvider(
				DataVerificationParameters.DataVerificationSelector.BackupLocation,
				configurationProvider,
				TemporaryFolderProvider.FolderPath,
				Logger,
				DataVerificationParameters.RootFolderName);

			try {
				// A reset with reason CannotOpenRealmDatabase counts as nothing to verify: the
				// scan is marked complete and the method returns normally, so the job ends as
				// Success. Any other reset reason is rethrown.
				repo.Open(FileMode.Open);
			} catch (ResetException Reset) {
				Log(method, "An error occurred while opening repository", Reset);
				if (Reset.Detail.Reason == ResetBackupReason.CannotOpenRealmDatabase) {
					//The repository is likely empty. Skip data verification as the realm exists but has failed to be written to a few days
					//after being created.
					Log(method, "reason was a missing realm db. data verification is SKIPPED");
					this.resumeProvider.FinalVerificationResults.FullScanComplete = true;
					return;
				}

				//We have another error, keep going and throw
				throw;
			}

			//get Realms and putting them into an array
			var realms = repo.GetAllEntityTypeRealms(
				RepositoryProvider.BackupPartitionType.AllRealms,
				Contracts.Data.DataTransfer.Dedup.Stores.RecordBased.EntityIdentifier.EntityTypes.Datastore,
				DedupServiceDetails.Id);
			
			using (Logger.TraceRegion(this, MethodInfo.GetCurrentMethod(), "Found Realms")) {
				foreach (var realmDetails in realms) {
					Log(method, "Realm ID: " + realmDetails.RealmId);
				}
			}

			ControlEvents controlEvents = null;
			try {
				// ControlEvents wraps this controller and is passed into each realm's analysis.
				// Its StateChange is routed to DataTransferProgressEvent, and the finally block
				// unsubscribes and disposes it.
				controlEvents = new ControlEvents(
					this,
					Logger);
				controlEvents.StateChange += DataTransferProgressEvent;

				// get a sorted list of Realms checking for a resume file along the way
				int firstRealmIndexToProcess;
				long totalRdfSizeToAnalyzeInBytes;
                // Returns the realms as key/value entries in processing order, the index of the
                // first realm still to verify, and the total RDF bytes to analyse, which becomes
                // the progress Total.
                var sortedRealms = this.resumeProvider.SortRealmsForResume(
                    realms.Select(x => x.RealmId).ToList(),
					repo,
					out firstRealmIndexToProcess,
					out totalRdfSizeToAnalyzeInBytes);

				ProgressObject.Current = 0;
				ProgressObject.Total = totalRdfSizeToAnalyzeInBytes;
				ProgressObject.ShowMarquee = false;
				SetProgressObject(ProgressObject);

				// loop through each realm 
				int index = -1;
                // Each key must be a Guid and each value a DataVerificationRealmAttributes; any
                // other type makes the casts below throw.
                foreach (DictionaryEntry realmIdAndResumeInfo in sortedRealms)
                {
                    index++;
                    Guid realmId = (Guid)realmIdAndResumeInfo.Key;
                    var realmVerificationAtrributes = (DataVerificationRealmAttributes)realmIdAndResumeInfo.Value;
                    // A realm with no resume details gets a new record built from 1, 0 and the
                    // current UTC time, whose RawDataFileId and RawDataFileOffset become the
                    // starting point.
                    var resumeFileContents = realmVerificationAtrributes.ResumeDetails ?? new DataVerificationResume(1, 0, DateTime.UtcNow);

					// Check for user abort in between realm processing
					// Note that this (and the other CheckForAbortAndSaveState calls) call back to "Main Thread" so 
					// don't call them to frequently.
					this.resumeProvider.CheckControllerAbortAndSaveState(realmId, repo, 1, 0, this.CheckControllerAbort);

					// Realms before firstRealmIndexToProcess are not analysed again;
					// HandleSkipRealm gets their size and the progress object so the skipped bytes
					// still count.
					if (index < firstRealmIndexToProcess)
                    {
						this.resumeProvider.HandleSkipRealm(realmId, realmVerificationAtrributes.TotalRdfsSize, ProgressObject);
						continue;
                    }

					// Perform data verification on the whole repository
					try {
						// Snapshot taken so that OnProgressEvent computes progress relative to
						// this realm's start.
						this.CurrentRealmStartProgress = ProgressObject.Current;

						PerformDataVerificationForRealm(
							realmId,
							repo,
							controlEvents,
                            resumeFileContents.RawDataFileId,
                            resumeFileContents.RawDataFileOffset,
							realmVerificationAtrributes.TotalRdfsSize);

						// Current / Total × 100, or 0 when Total is 0. For example, 250 of 1000
						// bytes gives 25.
						this.resumeProvider.FinalVerificationResults.Percentage = (ProgressObject.Total > 0) ? ((float)ProgressObject.Current / (float)ProgressObject.Total) * 100 : 0;
						
						Log(method, $"Percentage Updated: {this.resumeProvider.FinalVerificationResults.Percentage}");

						// The realm's resume file is cleared only after the realm finishes, so an
						// interrupted realm can resume where it stopped.
						this.resumeProvider.ClearResumeFileForRealm(repo, realmId);

					} catch (Exception outerException) {
						Exception ex = WrappedException.Unwrap(outerException);
						Logger.TraceWarning(this, MethodInfo.GetCurrentMethod(), string.Format("Exception while processing realm {0}", realmId), ex);
						if (ex is OperationCanceledException) {
							// On cancellation the resume provider records the abort with the
							// latest resumeResult. The original exception is then rethrown, and
							// StartDoWork reports Cancelled.
							this.resumeProvider.HandleAbortDuringRealmDataVerification(repo, realmId, ProgressObject, resumeResult);

							Log(method, "Operation cancelled Handling done. Rethrowing.");
							throw;
						}
						else {
							// Any other error clears the resume file, marks the scan complete and
							// wraps the error with the error code and backup location joined by
							// "|^|".
							this.resumeProvider.ClearResumeFileForRealm(repo, realmId);

							this.resumeProvider.FinalVerificationResults.FullScanComplete = true;

							// Add realm and backup location to exception message
							throw new Exception(Errors.Error.ALTERR_REMOTEDATAVERIFICATIONCONTROLLER_011.ToString() + "|^|" + DataVerificationParameters.DataVerificationSelector.BackupLocation, ex);
						}
					}
				}

				this.resumeProvider.FinalVerificationResults.FullScanComplete = true;
			}
			finally {
				if (controlEvents != null) {
					controlEvents.StateChange -= DataTransferProgressEvent;
					controlEvents.Dispose();
					controlEvents = null;
				}
			}
			Log(method, "All realms Analysed. Total Failed Blocks: " + TotalAnalyzedFailedBlocks.ToString(CultureInfo.InvariantCulture));
			Log(method, "Data verification Success");
		}
        #endregion

        /// <summary>
        /// Throws OperationCanceledException after switching the progress display to ABORTING
        /// whenever the base class reports a pending abort. Callers let it propagate so StartDoWork
        /// reports Cancelled.
        /// </summary>
        protected void CheckControllerAbort() {
			if (IsAbortPending()) {
				Log(MethodBase.GetCurrentMethod().Name, "Operation has been aborted");

				ProgressObject.CurrentSubOperationCode = "ABORTING";
				ProgressObject.ShowMarquee = true;
				ProgressObject.AllowAbort = false;
				SetProgressObject(ProgressObject);

				throw new OperationCanceledException("ABORTED");
			}
		}

		/// <summary>
		/// Reacts only to the Cancelled state, and then only while an abort is pending, by showing
		/// ABORTING. It never throws; other states are ignored.
		/// </summary>
		protected void DataTransferProgressEvent(object sender, ControlEventArgs e) {
			switch (e.NewState) {
				case ControlEventArgs.State.Cancelled:
					if (IsAbortPending()) {
						ProgressObject.CurrentSubOperationCode = "ABORTING";
						ProgressObject.ShowMarquee = true;
						ProgressObject.AllowAbort = false;
						SetProgressObject(ProgressObject);
					}

					break;
			}
		}
	}
}
