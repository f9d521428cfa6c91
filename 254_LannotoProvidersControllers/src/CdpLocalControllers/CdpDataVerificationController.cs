/*
 * Runs a data verification job against a backup repository and returns the job's result. DoWork
 * starts the timer and creates a disposable temp folder, then calls InitialiseParameters, which
 * checks the job's preloaded config and parameters, creates the progress object and prepares the
 * backup location. If a drive-rotation location could not be prepared, the job ends as a success
 * with a warning and no scan. Otherwise the pre, main and post steps run in that order. Local
 * verification opens the repository and lets the resume provider order its realms; for each realm
 * it starts a dedup service and has a verification provider analyse raw data file blocks, with
 * progress arriving through OnProgressEvent. DoWork turns any exception into a cancelled,
 * controller or error result, and the resume provider field holds resume state and the final
 * verification results for every step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using Lannoto.Base.Errors;
using Lannoto.Base.Utilities.DataSerializers;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Jobs.OperationParameters;
using Lannoto.Contracts.Data.Jobs.OperationRetrospective;
using Lannoto.Contracts.Data.Jobs.OperationResults;
using Lannoto.Contracts.Data.Jobs.PreloadedConfig;
using Lannoto.Contracts.Data.Log.Values;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Providers.Controllers.Helpers;
using Lannoto.Providers.Deduplication.Contracts;
using Lannoto.Providers.Deduplication.Errors;
using Lannoto.Providers.Deduplication.Providers;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Providers.Deduplication.Utilities;

namespace Lannoto.Providers.Controllers.CdpLocalControllers
{
    /// <summary>
    ///     Responsible for carrying out a data verification job from start to
    ///     finish. Methods are called in succession to do their bit then
    ///     control is passed to the next method.
    /// </summary>
    public partial class CdpDataVerificationController : BaseOperationController
    {
        /// <summary>
        /// Shared by every step: it is created in the constructor, keeps resume state for each
        /// realm, and owns FinalVerificationResults, which BuildOperationResult puts into the job
        /// result.
        /// </summary>
        private readonly IHealthMonResumeProvider resumeProvider;

        private readonly JsonSerializer jsonSerializer = new JsonSerializer();
        protected IDisposableTemporaryFolderProvider TemporaryFolderProvider;
        protected DataVerificationParameters DataVerificationParameters;
        protected DataVerificationPreloadedConfig DataVerificationPreloadedConfig;
        protected DedupService DedupServiceDetails;
        protected readonly IConfigurationProvider ConfigurationProvider;

        protected List<ClusterVmIdentifier> ArchivedClusterVmIdentifiers;

        /// <summary>
        /// Set only by PrepareBackupLocation when a drive-rotation location could not be prepared;
        /// DoWork reads it to skip all verification work.
        /// </summary>
        protected bool SkipDataVerificationOnRotationDrive;

        /// <summary>
        /// Running total of new failed blocks returned by AnalyzeRdfBlocks across all realms; it
        /// goes into the result and, when above zero, turns on super paranoid mode.
        /// </summary>
        protected int TotalAnalyzedFailedBlocks;

        /// <summary>
        /// Progress value at the moment the current realm began. OnProgressEvent adds the
        /// provider's processed units to it, so progress counts up across realms instead of
        /// restarting for each one.
        /// </summary>
        protected long CurrentRealmStartProgress;

        /// <summary>
        /// Filled through the out argument of AnalyzeRdfBlocks and handed to the abort handler when
        /// a realm is cancelled. Because out passes the field itself, anything the provider stored
        /// before throwing stays here; otherwise the value from an earlier realm remains.
        /// </summary>
        private DataVerificationResume resumeResult;

        public CdpDataVerificationController(
            Job job,
            IProviderFactory providerFactory,
            IControllerLoggerPathBuilder controllerLoggerPathBuilder,
            ILogProviderFactory logProviderFactory,
            ILogProvider logProvider)
            : base(job,
                providerFactory,
                controllerLoggerPathBuilder,
                logProviderFactory,
                logProvider)
        {
            // Traces only when a log provider was passed in.
            if (logProvider != null)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), "ctor"),
                    "Instantiating DataVerificationController");
            }

            // Built from the profile folder; later used to create each realm's dedup service,
            // supply the black block limit, and turn on super paranoid mode.
            ConfigurationProvider = ProviderFactory.DedupProvider.CreateConfigurationProvider(
                        ProviderFactory.ProfileFolderProvider, Logger);

            // The resume provider pushes its progress updates through the same SetProgressObject
            // call as the rest of the controller, with the same false flag.
            this.resumeProvider = new HealthMonResumeProvider(prog => SetProgressObject(prog, false), Logger);
        }


        /// <summary>
        ///     Initialises (assigns to variables) all operation parameter state
        ///     variables after type casting to the controller's expected type.
        /// </summary>
        private void InitialiseParameters()
        {
            string tag = MethodBase.GetCurrentMethod().Name;

            // The as-cast gives null both when the config is missing and when it has the wrong
            // type, so both cases throw the same ArgumentNullException.
            DataVerificationPreloadedConfig = Job.PreloadedConfig as DataVerificationPreloadedConfig;
            if (DataVerificationPreloadedConfig == null)
            {
                Log(MethodBase.GetCurrentMethod().Name, "PreloadedConfig is NULL");
                throw new ArgumentNullException("PreloadedConfig");
            }

            Log(MethodBase.GetCurrentMethod().Name, "PreloadedConfig cast to DataVerificationPreloadedConfig");

            //Make sure OperationParameters are acceptable
            if (Job.OperationParameters == null)
            {
                throw new ArgumentNullException(Job.GetType().ToString(),
                    "BaseOperationParameters are not not set to an instance");
            }

            // The exact type comparison rejects subclasses of DataVerificationParameters, which
            // the as-cast below would accept.
            if (Job.OperationParameters.GetType() != typeof(DataVerificationParameters))
            {
                throw new InvalidCastException("BaseOperationParameters are not of type DataVerificationParameters");
            }

            DataVerificationParameters = Job.OperationParameters as DataVerificationParameters;

            if (DataVerificationParameters == null)
            {
                throw new InvalidCastException("BaseOperationParameters are not of type DataVerificationParameters");
            }

            Log(tag, $"DataVerificationType Type: {DataVerificationParameters.DataVerificationType}");

            // The resume provider's verification result is set up for this backup location before
            // PrepareBackupLocation runs or any realm is processed.
            this.resumeProvider.CreateVerificationResult(DataVerificationParameters.DataVerificationSelector.BackupLocation);

            // Check DataVerficationSelector and throw if invalid
            CheckDataVerificationSelector(DataVerificationParameters);

            // Set DataVerificationRetrospective
            Job.OperationRetrospective = new DataVerificationRetrospective();

            // The dedup service details are required: their Id picks the realms in
            // LocalDataVerification, and the object is passed to every realm's dedup service.
            DedupServiceDetails = DataVerificationPreloadedConfig.DedupServiceDetails;

            if (DedupServiceDetails == null)
            {
                Log(MethodBase.GetCurrentMethod().Name, "No dedup service details provided");
                throw new ArgumentNullException("DedupServiceDetails");
            }
            else
            {
                Log(MethodBase.GetCurrentMethod().Name, "dedup service details provided");

                Log(MethodBase.GetCurrentMethod().Name, "ID:      " + DedupServiceDetails.Id);
                Log(MethodBase.GetCurrentMethod().Name, "Address: " + DedupServiceDetails.Address);
                Log(MethodBase.GetCurrentMethod().Name, "Port:    " + DedupServiceDetails.Port);
            }

            Log(MethodBase.GetCurrentMethod().Name, "Job OperationRetrospective set");

            if (DataVerificationPreloadedConfig == null)
            {
                Log(MethodBase.GetCurrentMethod().Name, "Cannot set password from config with a null PreloadedConfig");
                throw new Exception("ALTERR_DATAVERIFICATIONCONTROLLER_002");
            }

            // Create progress object
            ProgressObject = new BaseProgressObject
            {
                AllowAbort = false,
                AllowPause = false,
                ShowMarquee = true,
                CurrentOperationCode = "VERIFICATION",
                CurrentSubOperationCode = "PREPARING"
            };

            SetProgressObject(ProgressObject, false);

            // Create and prepare repository
            PrepareBackupLocation(DataVerificationParameters.DataVerificationSelector.BackupLocation);

            Log(tag, $"Exiting {tag}");
        }

        /// <summary>
        ///     Create dedup backup repository with correct path
        /// </summary>
        private bool PrepareBackupLocation(BackupLocation location)
        {
            string tag = MethodBase.GetCurrentMethod().Name;
            Log(tag, "Preparing backup location...");

            if (Logger != null)
            {
                Log(tag, "DataVerificationParameters RestoreFromLocation: " + location);
            }

            bool prepared = false;
            // A failure from the pool manager is rethrown for ordinary pools. For rotation pools
            // it is swallowed, which leaves prepared false so the skip branch below runs.
            try
            {
                // Prepare backup location
                prepared = ProviderFactory.BackupLocationPoolManager.PrepareBackupLocation(ProviderFactory.DriveProvider, Logger, location);
            }
            catch (Exception e)
            {
                if (!DataVerificationPreloadedConfig.BackupLocationPool.IsDriveRotation())
                {
                    Log(tag, "Failed to prepare backup location", e);
                    throw;
                }
            }

            // Example: a rotation pool whose drive cannot be prepared sets the skip flag and
            // returns false; a non-rotation pool in the same state throws the drive location error
            // code.
            if (!prepared)
            {
                // Hidden On Rotation Drives
                if (DataVerificationPreloadedConfig.BackupLocationPool.IsDriveRotation())
                {
                    SkipDataVerificationOnRotationDrive = true;
                    Log(tag, "Drive rotation location could not be prepared - Skipping data verification");
                }
                else
                {
                    Log(tag, "Location could not be prepared");
                    throw new Exception("ALTERR_DRIVELOCATION_001");
                }
            }

            // Also logged on the rotation skip path, where the location was not actually prepared.
            Log(tag, "Location prepared");

            return prepared;
        }


        /// <summary>
        ///     Check data verification selector for validity
        /// </summary>
        private void CheckDataVerificationSelector(DataVerificationParameters parms)
        {
            Logger.Trace(this, MethodBase.GetCurrentMethod(), $"\tRootFolderName:       {parms.RootFolderName}");
            Logger.Trace(this, MethodBase.GetCurrentMethod(), $"\tDataVerificationType: {parms.DataVerificationType}");
            Logger.Trace(this, MethodBase.GetCurrentMethod(), $"\tRemote:               {parms.Remote}");

            // Parameter "dump"
            Logger.Trace(this, MethodBase.GetCurrentMethod(), parms.DataVerificationSelector, "DataVerificationSelector Values:");

            // The selector values are traced before this null check, so a null selector still
            // appears in the trace.
            if (parms.DataVerificationSelector == null)
            {
                throw new ArgumentNullException("DataVerificationSelector");
            }

            DataVerificationSelector selec = parms.DataVerificationSelector;

            if (selec.BackupLocation == null)
            {
                throw new ArgumentNullException("BackupLocation");
            }

            // A null VmDetails means no VM filter and is accepted. An empty list is only traced
            // here, but PerformDataVerificationForRealm then skips every realm. In a non-empty
            // list each entry must have both ClusterId and VmId, or ArgumentException is thrown.
            if (selec.VmDetails != null)
            {
                if (!selec.VmDetails.Any())
                {
                    Logger.Trace(this, MethodBase.GetCurrentMethod(), "VmDetails is an empty list");
                }
                else
                {
                    foreach (VmSelector vmSelector in selec.VmDetails)
                    {
                        if (string.IsNullOrEmpty(vmSelector.ClusterId) || string.IsNullOrEmpty(vmSelector.VmId))
                        {
                            Logger.Trace(this, MethodBase.GetCurrentMethod(),
                                "Missing ClusterID: " + vmSelector.ClusterId + " or VmId " + vmSelector.VmId);
                            throw new ArgumentException("VmDetails");
                        }
                    }
                }
            }
        }

        /// <summary>
        ///     Constructs BaseOperationResult from the current state variables
        ///     in the controller.
        /// </summary>
        private BaseOperationResult BuildOperationResult(BaseResult result, bool warningIcon = false)
        {
            Log(MethodBase.GetCurrentMethod().Name, "Building data verification result: " + result);

            // The active timer is stopped first so ActiveDuration covers only measured work.
            // TotalDuration runs from Job.OperationTime to now: a start at 10:00:00 and an end at
            // 10:05:30.7 gives 330, because the casts drop fractional seconds.
            StopActiveTime();

            DateTime completionTime = DateTime.Now;

            DataVerificationOperationResult verificationResult = new DataVerificationOperationResult
            {
                TimeEnded = completionTime,
                TimeStarted = Job.OperationTime,
                ActiveDuration = (long)ActiveTime.TotalSeconds,
                JobResult = result,
                TotalDuration = (long)completionTime.Subtract(Job.OperationTime).TotalSeconds,
                TotalFailedBlocks = TotalAnalyzedFailedBlocks,
                DataVerificationResults = this.resumeProvider.FinalVerificationResults,
                FilesProcessedCount = 0,
                OriginalSizeProcessed = 0,
                TreatedSizeProcessed = 0,
                HasWarnings = warningIcon
            };

            return verificationResult;
        }

        /// <summary>
        ///     Performs any operations that should be done before the data
        ///     verification begins, such as parameter checking, progress
        ///     marquees, etc
        /// </summary>
        private void PreDataVerificationOperations()
        {
            Log(MethodBase.GetCurrentMethod().Name, "Pre-Data Verification operations...");

            // Counters go back to zero with the marquee on; LocalDataVerification later sets Total
            // from the realm sizes.
            ProgressObject.FileTotal = 0;
            ProgressObject.Total = 0;
            ProgressObject.Current = 0;
            ProgressObject.FileCurrent = 0;
            ProgressObject.ShowMarquee = true;
            SetProgressObject(ProgressObject, false);
        }

        /// <summary>
        ///     Performs any operations that should be done after the data
        ///     verification, such as unmounting VHDs, etc
        /// </summary>
        protected void PostDataVerificationOperations()
        {
            Log(MethodBase.GetCurrentMethod().Name, "Post Data Verification operations...");
            // Moves progress to the completion state, with abort turned off and the marquee shown.
            ProgressObject.CurrentSubOperationCode = "VERIFICATIONOP";
            ProgressObject.CurrentSubOperationCode = "COMPLETING";
            ProgressObject.ShowMarquee = true;
            ProgressObject.AllowAbort = false;
            ProgressObject.FileTotal = 0;
            SetProgressObject(ProgressObject, false);
        }

        /// <summary>
        ///     This is just a container for all the main work done for the data
        ///     verification. Anything that could throw an error or reference
        ///     anything "dangerous" goes here
        /// </summary>
        protected override BaseOperationResult DoWork()
        {
            string tag = MethodBase.GetCurrentMethod().Name;
            ErrorMessage errorMessage = null;
            BaseOperationResult result = null;
            // Reset to null so the finally block can tell whether a temp folder was ever created.
            TemporaryFolderProvider = null;

            try
            {
                // The region opened here is closed in the innermost finally block, whatever path
                // the method takes.
                Logger.StartRegion(Logger.GetTypeMethodLabel(GetType().ToString(), tag),
                    "Data Verification Controller: Virtual Machine = " + Job.VirtualMachineSystemId + " (" +
                    Job.VmName + ")");
                StartActiveTime();

                // Abort if job has been cancelled
                if (Job.Cancelled)
                {
                    ProgressObject = new BaseProgressObject
                    {
                        AllowAbort = false,
                        AllowPause = false,
                        ShowMarquee = true,
                        CurrentOperationCode = "VERIFICATION",
                        CurrentSubOperationCode = "CANCELLING"
                    };
                    throw new OperationCanceledException();
                }

                // ASSIGN AND CREATE TEMP FOLDER
                TemporaryFolderProvider = ProviderFactory.GetIDisposableTempFolderProvider(Logger);
                Log(tag, "Using temporary folder: " + TemporaryFolderProvider.FolderPath);

                // CHECK CONTROLLER PARAMETERS
                // Also assigns operation parameters to variables
                InitialiseParameters();

                // On the rotation skip path the result is a success with the warning flag set, and
                // the scan is marked as complete.
                if (SkipDataVerificationOnRotationDrive)
                {
                    Log(tag, "Skipping Verification on Rotation Drive");
                    result = BuildOperationResult(BaseResult.Success, true);
                    this.resumeProvider.FinalVerificationResults.FullScanComplete = true;
                }
                else
                {
                    // DO PRE-DATA VERIFICATION OPERATIONS
                    PreDataVerificationOperations();

                    // DO DATA VERIFICATION
                    MainDataVerificationOperations();

                    // DO POST-DATA VERIFICATION OPERATIONS
                    PostDataVerificationOperations();

                    // WarningIcon comes from the base controller and sets HasWarnings on a
                    // successful run.
                    result = BuildOperationResult(BaseResult.Success, WarningIcon);
                }
            }
            catch (Exception ex)
            {
                // Unwrapping lets a wrapped cancellation or ControllerException be classified by
                // its inner type.
                Exception eventualException = WrappedException.Unwrap(ex);

                Log(MethodBase.GetCurrentMethod().Name, "MAIN EXCEPTION IN CONTROLLER:", eventualException);
                OperationCanceledException cancelledException = eventualException as OperationCanceledException;
                ControllerException controllerException = eventualException as ControllerException;

                // Was the job cancelled?
                if (cancelledException != null)
                {
                    Log(tag, "WrappedException: Operation was cancelled ");

                    // Fill out error message object
                    errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now,
                        new Exception("ALTERR_DATAVERIFICATIONCONTROLLER_007"), Job.ID,
                        ErrorMessageOperationType.DataVerification);
                    result = BuildOperationResult(BaseResult.Cancelled, true);
                }
                // Was it a Controller "leaf" exception? These exceptions are thrown from sub-modules
                // where a nice error message is able to be written, so we keep it rather than building it.
                else if (controllerException != null)
                {
                    // Keep the error message object
                    errorMessage = controllerException.ErrorMessage;

                    // Key in the "parent" part of the error tree
                    errorMessage.AddTopLevelItem(
                        "ALTERR_DATAVERIFICATIONCONTROLLER_006", ErrorMessageOperationType.Unknown);

                    result = BuildOperationResult(controllerException.BaseResult);
                }
                else // If it wasn't a cancel or a "leaf" exception, then it is an unexpected exception somewhere up the call stack
                {
                    // Fill out error message object
                    errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now,
                        new Exception("ALTERR_DATAVERIFICATIONCONTROLLER_008", eventualException), Job.ID,
                        ErrorMessageOperationType.DataVerification,
                        ErrorMessageSeverity.Critical, false);
                    result = BuildOperationResult(BaseResult.Error);
                }
            }
            finally
            {
                try
                {
                    // AddErrorMessage
                    if (errorMessage != null)
                    {
                        // We MUST add VM and Host information here or super-huge-bugs will happen
                        errorMessage.HostGuid = Job.HostId ?? "";
                        errorMessage.HostName = Job.HostName ?? "";
                        errorMessage.VmGuid = Job.VirtualMachineSystemId ?? "";
                        errorMessage.VmName = Job.VmName ?? "";
                        Log(tag, "MAIN EXCEPTION: Adding main error message object:");
                        AddErrorMessage(errorMessage);
                    }

                    // If temp folder provider is not null and controller
                    // process wasn't interrupted then DELETE TEMP FOLDER
                    if (TemporaryFolderProvider != null && result != null)
                    {
                        if (result.JobResult == BaseResult.Success || result.JobResult == BaseResult.Cancelled)
                        {
                            TemporaryFolderProvider.Dispose();
                        }
                    }

                    // COMPLETED is published whether the run succeeded or failed.
                    if (ProgressObject != null)
                    {
                        ProgressObject.CurrentSubOperationCode = "COMPLETED";
                        SetProgressObject(ProgressObject, false);
                    }
                }
                catch (Exception ex)
                {
                    // A failure during cleanup is logged as the main error when the result was
                    // Success, since no other error was recorded; otherwise it is logged as an
                    // additional one.
                    Log(MethodBase.GetCurrentMethod().Name,
                        (result != null) && (result.JobResult == BaseResult.Success)
                            ? "MAIN EXCEPTION: Adding error message encountered in finally block:"
                            : "ADDITIONAL EXCEPTION: Adding error message encountered in finally block:");
                    ErrorMessage exceptionErrorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now,
                        new Exception("ALTERR_DATAVERIFICATIONCONTROLLER_009", ex), Job.ID,
                        ErrorMessageOperationType.DataVerification,
                        ErrorMessageSeverity.Critical, false);

                    AddErrorMessage(exceptionErrorMessage);

                    // Only a Success result is downgraded to Error by a cleanup failure; a
                    // Cancelled or Error result is kept as it was. Rebuilding calls StopActiveTime
                    // again.
                    if (result?.JobResult == BaseResult.Success)
                    {
                        result = BuildOperationResult(BaseResult.Error);
                    }
                }
                finally
                {
                    Logger.EndRegion(Logger.GetTypeMethodLabel(GetType().ToString(), tag), "DataVerification Controller");
                    if (result != null)
                    {
                        Log(MethodBase.GetCurrentMethod().Name, "CONTROLLER RESULT = " + result.JobResult);
                    }
                }
            }

            Log(tag, $"Exiting {nameof(DoWork)}");
            return result;
        }

        private void OnProgressEvent(object sender, DataVerificationEventArgs args)
        {
            // Turns provider events into progress codes. Only ContinuingDataProcessing allows
            // abort and moves the progress value; any other operation throws
            // NotSupportedException.
            switch (args.Operation)
            {
                case DataVerificationEventArgs.OperationType.Starting:
                    ProgressObject.AllowAbort = false;
                    ProgressObject.ShowMarquee = false;
                    ProgressObject.CurrentSubOperationCode = "PREPARING";
                    break;
                case DataVerificationEventArgs.OperationType.VerifyingAffectedVmChanneled:
                    ProgressObject.AllowAbort = false;
                    ProgressObject.ShowMarquee = false;
                    ProgressObject.CurrentSubOperationCode = "VERFIYAFFECTEDVM";
                    break;
                case DataVerificationEventArgs.OperationType.ContinuingDataProcessing:
                    ProgressObject.AllowAbort = true;
                    ProgressObject.ShowMarquee = false;
                    ProgressObject.CurrentSubOperationCode = "VERIFYINGDATA";
                    // Example: a realm that starts at 1,000 bytes with 250 units processed gives
                    // Current 1,250.
                    ProgressObject.Current = (CurrentRealmStartProgress + args.ProcessedUnits);
                    break;
                default:
                    throw new NotSupportedException("Invalid operation: " + args.Operation);
            }

            SetProgressObject(ProgressObject, false);
        }

        private int PerformDataVerificationForRealm(Guid realmId,
            RepositoryProvider repo,
            IControlEvents controlEvents,
            int startFromRawDataFileId,
            long startfromRawDataFileOffset,
            long totalRealmRdfSizeInBytes)
        {
            bool dataVerificationFinished = false;

            string tag = MethodBase.GetCurrentMethod().Name;

            using (Logger.TraceRegion(this, MethodBase.GetCurrentMethod(), $"Performing Data Verification for realm: {realmId}"))
            {

                Log(tag, $"Opening realm: {realmId}");
                // The realm must be selected before the health check and before
                // SelectedRealmPathProvider is read below.
                repo.SelectRealm(realmId);

                repo.CheckRealmHealth();

                Log(tag, $"Getting list of VMs to analyse for realm: {realmId}");

                // Uses the selector's VmDetails to get the VMs that belong to this realm.
                IList<VmSelector> dataVerVmSelectors = this.resumeProvider.GetRealmVms(repo, DataVerificationParameters.DataVerificationSelector.VmDetails);

                Log(tag, $"Got {dataVerVmSelectors.Count} VMs");

                // The realm is skipped when no VMs were found, or when the caller passed an empty
                // VM list. It returns 0 without starting a dedup service. Both event values are
                // the realm's total size, so progress moves past the whole realm.
                if (!dataVerVmSelectors.Any() ||
                    (DataVerificationParameters.DataVerificationSelector.VmDetails != null &&
                     !DataVerificationParameters.DataVerificationSelector.VmDetails.Any()))
                {
                    Log(tag, $"SKIPPING as no VMs to verify were found or supplied for realm {realmId}");
                    OnProgressEvent(this,
                        new DataVerificationEventArgs(DataVerificationEventArgs.OperationType.ContinuingDataProcessing,
                            totalRealmRdfSizeInBytes, totalRealmRdfSizeInBytes));

                    return 0;
                }

                // FileCurrent counts VMs across all realms, not files.
                ProgressObject.FileCurrent += dataVerVmSelectors.Count;
                SetProgressObject(ProgressObject, false);

                string currentRealmPath = repo.SelectedRealmPathProvider.RealmBasePath;
                Log(tag, $"Got Realm Folder: {currentRealmPath}");

                Log(tag, "Creating new TempoaryFolderProvider");

                // This persistent temp folder is deleted in the finally block only when analysis
                // finished or was cancelled; after other failures it is left in place.
                IPersistentTemporaryFolderProvider tempFolderProvider =
                    ProviderFactory.GetIPersistentTempFolderProvider(Logger);

                Log(tag, $"Using TempFolder: {tempFolderProvider.FolderPath}");

                // A dedup service is created for each realm, using the job ID and authentication
                // token; the finally block stops it.
                IDedupService dedupService = ProviderFactory.DedupProvider.CreateDedupService
                    (DedupServiceDetails, true,Job.ID,Job.DedupServiceAuthenticationToken,realmId, ConfigurationProvider, Logger);

                Log(tag, "Got Dedup Service");

                bool attemptResume = false;

                IDataVerificationProvider dataVerificationProvider = null;
                try
                {
                    dedupService.Start(realmId);

                    Log(tag, "Dedup Service Started");

                    // Create data verification provider
                    dataVerificationProvider = ProviderFactory.GetDataVerificationProvider
                        (dedupService, ConfigurationProvider, tempFolderProvider.FolderPath, Logger);

                    // The handler is removed in the finally block so it is not left attached after
                    // this realm.
                    dataVerificationProvider.ProgressEvent += OnProgressEvent;

                    // A negative DaysWorthOfBackups means no cutoff (TimeSpan.MaxValue). For
                    // example, 7 gives a cutoff of seven days and 0 gives TimeSpan.Zero.
                    TimeSpan analyzeBackupsDuration =
                        DataVerificationParameters.DataVerificationSelector.DaysWorthOfBackups < 0
                            ? TimeSpan.MaxValue
                            : TimeSpan.FromDays(DataVerificationParameters.DataVerificationSelector.DaysWorthOfBackups);

                    // VmSelectors is null when the job gave no VM list, and the realm's VM list
                    // otherwise. The start file ID and offset come from the realm's resume data.
                    AnalyzeRdfParameters dataVerPars = new AnalyzeRdfParameters
                    {
                        RealmFolder = currentRealmPath,
                        Mode = DataVerificationParameters.DataVerificationType,
                        CutoffInterval = analyzeBackupsDuration,
                        VmSelectors = DataVerificationParameters.DataVerificationSelector.VmDetails == null
                            ? null
                            : dataVerVmSelectors,
                        StartFromRawDataFileId = startFromRawDataFileId,
                        StartFromRawDataFileOffset = startfromRawDataFileOffset,
                        TotalRealmRdfSizeInBytes = totalRealmRdfSizeInBytes,
                        BlackBlockMax = ConfigurationProvider.DedupDataVerificationBlackBlockMax
                    };

                    Log(tag, $"Starting Analyse Blocks");

                    // Start analysing
                    int failedBlockCount = dataVerificationProvider.AnalyzeRdfBlocks(dataVerPars, controlEvents, out resumeResult);

                    TotalAnalyzedFailedBlocks += failedBlockCount;

                    Log(tag,
                        $"Realm {realmId} Blocks Analysed.  New Black Blocks: {failedBlockCount}");

                    int totalblocks = dataVerificationProvider.GetBlackBlockCount(repo.SelectedRealmPathProvider.RealmBasePath);

                    Log(tag, $"Data verification for {realmId} Success.  Total items in blacklist: {totalblocks}");

                    dataVerificationFinished = true;

                    return totalblocks;
                }
                catch (Exception ex)
                {
                    // Cancellation sets attemptResume so the temp folder is still cleared. Every
                    // exception is rethrown for LocalDataVerification to handle.
                    if (WrappedException.Unwrap(ex) is OperationCanceledException)
                    {
                        attemptResume = true;
                    }

                    // throw back to caller to handle
                    throw;
                }
                finally
                {
                    if (dataVerificationProvider != null)
                    {
                        dataVerificationProvider.ProgressEvent -= OnProgressEvent;
                        // Affected VMs are recorded whenever a provider was created, even after a
                        // failure or cancellation.
                        this.resumeProvider.FillRealmsAffectedVMs(dataVerificationProvider, repo);
                    }

                    if (dataVerificationFinished || attemptResume)
                    {
                        tempFolderProvider.Delete();
                        Log(tag, "Temp folder cleared");
                    }

                    // A failure to stop the service is only logged, so it does not replace the
                    // exception or return value already in flight.
                    try
                    {
                        dedupService?.Stop();
                    }
                    catch (Exception ex)
                    {
                        Logger.TraceWarning(this, MethodBase.GetCurrentMethod(), "Failed to stop dedup service", ex);
                    }
                    Log(tag, "Dedup Service stopped");
                    Log(tag, $"Data verification for {realmId} Complete");
                }
            }
        }

        /// <summary>
        ///     Perform main data verification. Processes the backup file list etc
        /// </summary>
        protected void MainDataVerificationOperations()
        {
            string tag = MethodBase.GetCurrentMethod().Name;
            Log(tag, "Main data verification operations...");
            // Abort is checked once before choosing between the local and remote paths.
            CheckControllerAbort();

            // Every location type other than Cloud is verified locally.
            if (!(DataVerificationParameters.DataVerificationSelector.BackupLocation.LocationType == LocationType.Cloud))
            {
                LocalDataVerification();
            }
            else
            {
                RemoteDataVerification();
            }
        }

        private void LocalDataVerification()
        {
            string tag = MethodBase.GetCurrentMethod().Name;

            Log(tag, "Starting to process file list...");
            // Progress goes back to the preparing state before the repository opens and realm
            // sizes are known.
            ProgressObject.CurrentOperationCode = "VERIFICATION";
            ProgressObject.CurrentSubOperationCode = "PREPARING";
            ProgressObject.FileCurrent = 0;
            ProgressObject.Total = 0;
            ProgressObject.ShowMarquee = true;
            SetProgressObject(ProgressObject, false);

            // Open repository
            RepositoryProvider repo = new RepositoryProvider(
                                            DataVerificationParameters.DataVerificationSelector.BackupLocation,
                                            ConfigurationProvider,
                                            TemporaryFolderProvider.FolderPath,
                                            Logger,
                                            DataVerificationParameters.RootFolderName);

            try
            {
                repo.Open();
            }
            catch (ResetException ex)
            {
                Log(tag, $"An error occurred while opening repository", ex);

                // A missing realm database is tolerated only for rotation pools or when no backup
                // has been taken yet: the scan is marked complete and no realm is processed. Other
                // reset reasons and other cases are rethrown.
                if (ex.Detail.Reason == Contracts.Data.Reset.ResetBackupReason.NoRealmDb)
                {
                    if (DataVerificationPreloadedConfig.BackupLocationPool.IsDriveRotation() || !DataVerificationPreloadedConfig.OneBackupTaken)
                    {
                        Log(tag, "reason was a missing realm db. data verification is SKIPPED");
                        this.resumeProvider.FinalVerificationResults.FullScanComplete = true;
                        return;
                    }
                }

                throw;
            }

            // Get a list of all realms
            IList<RealmDetails> realms =
                    repo.GetAllRealms(RepositoryProvider.BackupPartitionType.Normal,
                                            DedupServiceDetails.Id);

            using (Logger.TraceRegion(this, MethodBase.GetCurrentMethod(), "Found Realms"))
            {
                foreach (RealmDetails realmDet in realms)
                {
                    Log(tag, "Realm ID: " + realmDet.RealmId);
                }
            }

            ControlEvents ctrlEvents = null;

            try
            {
                // Attach to data transfer progress events
                ctrlEvents = new ControlEvents(this, Logger);
                ctrlEvents.StateChange += DataTransferProgressEvent;

                int resumeRealmIdIndex;
                long everythingTotalRdfBytesToVerify;

                // The resume provider gives back the realms in processing order, keyed by realm
                // ID, along with the position to resume from and the total bytes to verify across
                // all realms. That total becomes the progress Total.
                OrderedDictionary realmResumeDetails =
                        this.resumeProvider.SortRealmsForResume(realms.Select(x => x.RealmId).ToList(), repo,
                            out resumeRealmIdIndex, out everythingTotalRdfBytesToVerify);

                ProgressObject.Current = 0;
                ProgressObject.Total = everythingTotalRdfBytesToVerify;
                ProgressObject.ShowMarquee = false;

                SetProgressObject(ProgressObject, false);

                // OrderedDictionary enumeration has no index, so the position is counted by hand
                // to compare with the resume index.
                int enumeratorPosition = -1;

                foreach (DictionaryEntry dcsPair in realmResumeDetails)
                {
                    enumeratorPosition++;
                    Guid realmId = (Guid) dcsPair.Key;
                    DataVerificationRealmAttributes realmResumeDetail =
                            (DataVerificationRealmAttributes) dcsPair.Value;
                    // A realm with no stored resume data starts at raw data file 1, offset 0.
                    DataVerificationResume verResume = realmResumeDetail.ResumeDetails ??
                                                       new DataVerificationResume(1,0,DateTime.UtcNow);

                    // Before each realm, the abort check goes through the resume provider with a
                    // start position of file 1, offset 0.
                    this.resumeProvider.CheckControllerAbortAndSaveState(realmId, repo,
                        1, 0, CheckControllerAbort);

                    // Example: with resume index 2, the realms at positions 0 and 1 are passed to
                    // HandleSkipRealm with their sizes, and processing resumes at position 2.
                    if (enumeratorPosition < resumeRealmIdIndex)
                    {
                        this.resumeProvider.HandleSkipRealm(realmId, realmResumeDetail.TotalRdfsSize, ProgressObject);
                        continue;
                    }

                    try
                    {
                        // because we're processing all vms for a realm then they
                        // all have the same size and it doesn't need to be
                        // calculated in the loop
                        CurrentRealmStartProgress = ProgressObject.Current;

                        PerformDataVerificationForRealm(
                                realmId,
                                repo,
                                ctrlEvents,
                                verResume.RawDataFileId,
                                verResume.RawDataFileOffset,
                                realmResumeDetail.TotalRdfsSize);

                        // Example: Current 750 with Total 3,000 gives 25 percent. A Total of 0
                        // gives 0 instead of dividing by zero.
                        this.resumeProvider.FinalVerificationResults.Percentage =
                                (ProgressObject.Total > 0)
                                        ? ((float)ProgressObject.Current / (float)ProgressObject.Total) * 100
                                        : 0;

                        Log(tag,
                            $"Percentage Updated: {this.resumeProvider.FinalVerificationResults.Percentage}");

                        // Once a realm succeeds, its resume file is cleared so a later run does
                        // not resume into it.
                        this.resumeProvider.ClearResumeFileForRealm(repo, realmId);
                    }
                    catch (Exception ex)
                    {
                        Exception eventualException = WrappedException.Unwrap(ex);

                        Logger.TraceWarning(this, MethodBase.GetCurrentMethod(),
                            $"Exception while processing realm {realmId}",
                            eventualException);

                        // Cancellation saves resume state, using the last resume result, and
                        // rethrows so DoWork reports Cancelled.
                        if (eventualException is OperationCanceledException)
                        {
                            this.resumeProvider.HandleAbortDuringRealmDataVerification(repo, realmId, ProgressObject,
                                resumeResult);
                            Log(tag, "Operation cancelled Handling done. Rethrowing.");
                            throw;
                        }

                        // Any other failure clears the realm's resume file, marks the scan
                        // complete, and stops the loop with an error code that carries the backup
                        // location after the separator, keeping the original as inner exception.
                        this.resumeProvider.ClearResumeFileForRealm(repo, realmId);
                        this.resumeProvider.FinalVerificationResults.FullScanComplete = true;
                        throw new Exception("ALTERR_DATAVERIFICATIONCONTROLLER_011|^|" + DataVerificationParameters.DataVerificationSelector.BackupLocation?.ToString(), eventualException);
                    }
                }

                // Any failed block anywhere turns on super paranoid mode in the configuration.
                if (TotalAnalyzedFailedBlocks > 0)
                {
                    ConfigurationProvider.EnableSuperParanoid(Logger);
                }

                // Reached only when every realm was processed or skipped without an exception.
                this.resumeProvider.FinalVerificationResults.FullScanComplete = true;


            }
            finally
            {
                // ctrlEvents is null only if the ControlEvents constructor failed.
                if (ctrlEvents != null)
                {
                    // Unsubscribe from data transfer progress events
                    ctrlEvents.StateChange -= DataTransferProgressEvent;
                    ctrlEvents.Dispose();
                }
            }

            Log(tag, "All realms Analysed. Total Failed Blocks: " + TotalAnalyzedFailedBlocks.ToString(CultureInfo.InvariantCulture));
            Log(tag, "Data verification Success");
        }

    }
}
