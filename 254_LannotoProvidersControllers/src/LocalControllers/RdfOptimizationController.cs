/*
 * Runs an optimization job over the repository at one backup location. It checks the job
 * parameters, prepares the backup location, opens the repository, and then runs one optimization
 * pass per realm, each against its own started dedup service. DoWork is the entry point and calls
 * the other steps in a fixed order, so parameters are loaded before any realm is touched. The
 * steps share the progress object, the running CurrentFreeBytes total, the results object and the
 * temporary folder. An optional override file, read at construction, can change the timeout; when
 * that timeout elapses, a one-shot timer calls Abort.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Reflection;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Diagnostics;

using Lannoto.Contracts.Data.Controllers.DataTransfer;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.Jobs.OperationParameters;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.Licensing;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.Playbooks;
using Lannoto.Providers.Deduplication.Errors;

using Lannoto.Base.Errors;
using Lannoto.Base.IO;
using Lannoto.Base.Utilities;

using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.Jobs.OperationResults;
using Lannoto.Contracts.Data.Config;
using Lannoto.Providers.Deduplication.Providers;

using Lannoto.Contracts.Data.Jobs.PreloadedConfig;
using Lannoto.Contracts.Data.Jobs.OperationRetrospective;
using Lannoto.Providers.Controllers.Helpers;
using Lannoto.Contracts.Data.Controllers.Records;

using Lannoto.Resources.Strings;
using Lannoto.Contracts.Interfaces.Alarms;
using Lannoto.Providers.Controllers.Helpers.Alarms;
using Lannoto.Contracts.Data.Alarms;

namespace Lannoto.Providers.Controllers.LocalControllers
{
    /// <summary>
    /// Controller for one optimization job. DoWork turns every outcome (success, skip, cancel,
    /// controller error, other error) into a RdfOptimizationOperationResults and, where needed, an
    /// error message.
    /// </summary>
    public class RdfOptimizationController : BaseOperationController
    {

        /// <summary>
        /// Created in DoWork before InitialiseParameters. Its folder is the working area for the
        /// repository and providers, and is cleared between realms except for Realm.altdb.
        /// </summary>
        protected IDisposableTemporaryFolderProvider TemporaryFolderProvider;
        protected RdfOptimizationParameters RdfOptimizationParameters;
        protected RdfOptimizationPreloadedConfig RdfOptimizationPreloadedConfig;
        /// <summary>
        /// Replaced by CreateOptimizationResult during initialisation. BuildOperationResult returns
        /// the current object, so a failure before that step reports this default instance.
        /// </summary>
        protected RdfOptimizationResults RdfOptimizationResults = new RdfOptimizationResults();
        protected DedupService DedupServiceDetails;
        protected readonly IConfigurationProvider ConfigurationProvider;
        /// <summary>
        /// Set only by PrepareBackupLocation, when a drive-rotation location could not be prepared.
        /// DoWork then returns SUCCESS with the warning flag instead of optimizing.
        /// </summary>
        protected bool SkipRdfOptimizationOnRotationDrive = false;
        protected int TotalAnalyzedFailedBlocks;
        /// <summary>
        /// Running total of ProcessedUnits from OptimizationPass progress events, summed across all
        /// realms. It is copied into TotalFreed and shown as the progress Current value.
        /// </summary>
        protected long CurrentFreeBytes = 0;
        /// <summary>
        /// Default 12 hours, which is 43,200,000 ms. LoadOverridesParamaters may replace it at the
        /// start of DoWork, before the abort timer is started.
        /// </summary>
        private long rdfOperationTimeout = 12 * 60 * 60 * 1000; // Time in milliseconds...12 Hours
        /// <summary>
        /// Null when the override file yields nothing. In that case the default timeout stays in
        /// force.
        /// </summary>
        private RdfOverrides rdfOverrides;
        private Timer timerAbortOperation;
        private readonly bool isAos;

        public RdfOptimizationController(Job job, IProviderFactory providerFactory, IControllerLoggerPathBuilder controllerLoggerPathBuilder, ILogProviderFactory logProviderFactory, ILogProvider logger)
            : base(job, providerFactory, controllerLoggerPathBuilder, logProviderFactory, logger)
        {
            if (logger != null)
                logger.Trace(logger.GetTypeMethodLabel(this.GetType().ToString(), "ctor"), "Instantiating RdfOptimizationController");

            // The configuration provider is built once here and passed to the repository, the
            // dedup services and the verification and optimization providers.
            this.ConfigurationProvider = this.ProviderFactory.DedupProvider.CreateConfigurationProvider(this.ProviderFactory.ProfileFolderProvider, this.Logger);

            this.isAos = isAos;

            // The override file is read at construction but only applied when DoWork calls
            // LoadOverridesParamaters.
            SetupOverrides();
        }

        /// <summary>
        /// Loads and checks everything the optimization needs, in the order the later steps rely
        /// on: preloaded config, typed parameters, selector checks, dedup service details, backup
        /// location preparation, the result object and the initial progress state.
        /// </summary>
        private void InitialiseParameters()
        {
            string method_name = System.Reflection.MethodBase.GetCurrentMethod().Name;

            // Takes the preloaded config when the job already carries one. When it is null, it is
            // built on the spot and stored back on the job.
            this.RdfOptimizationPreloadedConfig = this.Job.PreloadedConfig as RdfOptimizationPreloadedConfig;

            #region PreloadedConfig / ConfigurationData
            if (this.RdfOptimizationPreloadedConfig == null)
            {
                this.Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "PreloadedConfig is NULL. Must call GetConfigurationData");
                this.RdfOptimizationPreloadedConfig = (RdfOptimizationPreloadedConfig)RdfOptimizationController.GetConfigurationData(this.Job, this.ProviderFactory.Config, this.ProviderFactory.LicensingProvider, this.ConfigurationProvider, this.ProviderFactory.DedupProvider, this.ProviderFactory.ProfileFolderProvider, this.Logger);
                this.Job.PreloadedConfig = this.RdfOptimizationPreloadedConfig;
            }

            this.Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "PreloadedConfig cast to RdfOptimizationPreloadedConfig");

            if (this.Job.OperationParameters == null)
                throw new ArgumentNullException(this.Job.GetType().ToString(), "BaseOperationParameters are not not set to an instance");
            // The check requires the exact type, so a type derived from RdfOptimizationParameters
            // is rejected here even though the cast below would accept it.
            if (this.Job.OperationParameters.GetType() != typeof(RdfOptimizationParameters))
                throw new InvalidCastException("BaseOperationParameters are not of type RdfOptimizationParameters");

            this.RdfOptimizationParameters = this.Job.OperationParameters as RdfOptimizationParameters;

            if (this.RdfOptimizationParameters == null)
                throw new InvalidCastException("BaseOperationParameters are not of type RdfOptimizationParameters");

            this.Log(method_name, string.Format("RdfOptimizationType Type: {0}", this.RdfOptimizationParameters.RdfOptimizationType));

            // Throws when the selector or its backup location is missing, or when the location is
            // cloud storage. This happens before the location is prepared or opened.
            this.CheckRdfOptimizationSelector(this.RdfOptimizationParameters);

            //OperationRetrospective for Dedup
            this.Job.OperationRetrospective = new RdfOptimizationRetrospective();

            this.DedupServiceDetails = this.RdfOptimizationPreloadedConfig.DedupServiceDetails;

            // Without service details no realm can get a dedup service. The job stops here with
            // ArgumentNullException, which DoWork reports as FAILED.
            if (this.DedupServiceDetails == null)
            {
                this.Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "No dedup service details provided");

                //exit job, optimization won't run without config settings
                throw new ArgumentNullException("DedupServiceDetails");
            }

            this.Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "dedup service details provided");
            this.Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "ID:      " + this.DedupServiceDetails.Id);
            this.Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "Address: " + this.DedupServiceDetails.Address);
            this.Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "Port:    " + this.DedupServiceDetails.Port);

            this.Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "Job OperationRetrospective set");

            if (this.RdfOptimizationPreloadedConfig == null)
            {
                this.Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "Cannot set password from config with a null PreloadedConfig");
                throw new Exception("ALTERR_RDFOPTCONTROLLER_001");
            }
            #endregion

            // If backup location is rotation, we need to check if target is Removable Drive, if it's not, assign the rotation drive as target drive
            this.PrepareBackupLocation(this.RdfOptimizationParameters.RdfOptimizationSelector.BackupLocation);

            this.CreateOptimizationResult();

            // Initial progress state. Abort is not allowed yet; OnProgressEvent enables it once
            // the provider reports its stages.
            this.ProgressObject = new BaseProgressObject
            {
                AllowAbort = false,
                AllowPause = false,
                ShowMarquee = true,
                ShowingCurrentInBytes = true,
                Current = 0,
                CurrentOperationCode = "OPTIMIZATION",
                CurrentSubOperationCode = "PREPARING"
            };
            this.SetProgressObject(this.ProgressObject, false);

            this.Log(method_name, "Exiting " + method_name);
        }

        /// <summary>
        /// Asks the location pool manager to prepare the location. Failure is tolerated only for
        /// drive-rotation pools, which end up flagged to be skipped. Any other pool raises an
        /// error.
        /// </summary>
        private void PrepareBackupLocation(BackupLocation location)
        {
            string method_name = System.Reflection.MethodBase.GetCurrentMethod().Name;

            //Preparing
            this.Log(method_name, "Preparing backup location...");

            this.Log(method_name, "RdfOptimizationParameters RestoreFromLocation: " + location);

            Boolean isPrepared = false;

            try
            {
                isPrepared = this.ProviderFactory.BackupLocationPoolManager.PrepareBackupLocation(this.ProviderFactory.DriveProvider,
                                                                                                   this.Logger,
                                                                                                   location, false, false);
            }
            catch (Exception ex)
            {
                // A rotation pool's exception is swallowed and leaves isPrepared false. The check
                // below then turns it into a skip rather than a failure.
                if (this.RdfOptimizationPreloadedConfig.BackupLocationPool.IsDriveRotation() == false)
                {
                    this.Log(method_name, "Failed to prepare backup location", ex);
                    throw;
                }
                else
                {
                    // If prepared location is invalid or located in another Removable Drive
                    // we ignore the exception if a rotation location is used as we will check there is a Removable Drive later
                }
            }

            if (isPrepared == false)
            {
                if (this.RdfOptimizationPreloadedConfig.BackupLocationPool.IsDriveRotation())
                {
                    this.SkipRdfOptimizationOnRotationDrive = true;
                    this.Log(method_name, "Drive rotation location could not be prepared - Skipping rdf optimization");
                }
                else
                {
                    this.Log(method_name, "Location could not be prepared");
                    // Reaches DoWork's general catch and becomes a FAILED result with a critical
                    // error message.
                    throw new Exception("ALTERR_RDFOPTCONTROLLER_002");
                }
            }

            this.Log(method_name, "Location prepared");
        }

        /// <summary>
        /// Checks the selector's preconditions. Null selector or null backup location throw
        /// ArgumentNullException; a CloudStorage location throws NotSupportedException.
        /// </summary>
        private void CheckRdfOptimizationSelector(RdfOptimizationParameters parms)
        {
            this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "\tRootFolderName:       " + parms.RootFolderName);
            this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "\tRdfOptimizationType: " + parms.RdfOptimizationType.ToString());
            this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "\tRemote:               " + parms.Remote.ToString());

            if (parms.RdfOptimizationSelector == null)
                throw new ArgumentNullException("RdfOptimizationSelector");

            this.Logger.Trace(this, MethodBase.GetCurrentMethod(), parms.RdfOptimizationSelector, "RdfOptimizationSelector Values:");

            //to begin with we only want to support verification on a single local drive
            var selector = parms.RdfOptimizationSelector;

            if (selector.BackupLocation == null)
                throw new System.ArgumentNullException("BackupLocation");

            if (selector.BackupLocation.LocationType == LocationType.CloudStorage)
                throw new NotSupportedException(String.Format("This feature doesn't support AOS. Backup Location type set {0}", selector.BackupLocation.LocationType));
        }

        /// <summary>
        /// Starts the result with the chosen backup location, nothing freed and the completion flag
        /// false. LocalRdfOptimization later sets TotalFreed and IsOptimizationCompleted.
        /// </summary>
        private void CreateOptimizationResult()
        {
            this.RdfOptimizationResults = new RdfOptimizationResults
            {
                BackupLocation = this.RdfOptimizationParameters.RdfOptimizationSelector.BackupLocation,
                IsOptimizationCompleted = false,
                TotalFreed = 0
            };
        }

        /// <summary>
        /// Builds the job result. The active timer is stopped first, so ActiveDuration is fixed at
        /// this call. Both durations are whole seconds truncated by the long cast. For example,
        /// OperationTime 10:00:00 and now 10:01:30.7 give a TotalDuration of 90.
        /// </summary>
        private BaseOperationResult BuildOperationResult(BaseResult result, bool warningIcon = false)
        {
            this.Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "Building rdf optimization result: " + result);

            this.StopActiveTime();
            DateTime time = DateTime.Now;
            return new RdfOptimizationOperationResults
            {
                TimeEnded = time,
                TimeStarted = this.Job.OperationTime,
                ActiveDuration = (long)this.ActiveTime.TotalSeconds,
                JobResult = result,
                TotalDuration = (long)time.Subtract(this.Job.OperationTime).TotalSeconds,
                RdfOptimizationResults = this.RdfOptimizationResults,
                HasWarnings = warningIcon
            };
        }

        private void PreRdfOptimizationOperations()
        {
            Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "Pre Rdf Optimization operations...");

            // Resets the progress to zero bytes before the realms are processed, so Current only
            // reflects bytes counted from OptimizationPass events.
            this.ProgressObject.ShowingCurrentInBytes = true;
            this.ProgressObject.Current = 0;
            this.ProgressObject.ShowMarquee = true;

            this.SetProgressObject(this.ProgressObject, false);
        }

        protected void PostRdfOptimizationOperations()
        {
            Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "Post Rdf Optimization operations...");

            this.ProgressObject.CurrentSubOperationCode = "OPTIMIZATION";
            this.ProgressObject.CurrentSubOperationCode = "COMPLETED";
            this.ProgressObject.ShowMarquee = true;
            this.ProgressObject.AllowAbort = false;
            this.ProgressObject.ShowingCurrentInBytes = true;
            // The final progress value shows the total freed across all realms.
            this.ProgressObject.Current = this.CurrentFreeBytes;

            this.SetProgressObject(this.ProgressObject, false);
        }

        /// <summary>
        /// Runs the job in order: overrides, abort timer, cancellation check, temp folder,
        /// initialisation, then either the rotation skip or the pre, main and post steps. The catch
        /// maps exceptions to results. Cancellation gives CANCELLED with a warning,
        /// ControllerException keeps its own BaseResult, and anything else gives FAILED.
        /// </summary>
        protected override BaseOperationResult DoWork()
        {
            string method_name = System.Reflection.MethodBase.GetCurrentMethod().Name;

            ErrorMessage errorMessage = null;
            BaseOperationResult controllerResult = null;
            this.TemporaryFolderProvider = null;

            try
            {
                Logger.StartRegion(this.Logger.GetTypeMethodLabel(this.GetType().ToString(), method_name), "Rdf Optimization Controller");

                // Must come before the timer is started, so an override timeout applies to this
                // run.
                LoadOverridesParamaters();

                // Starts active-time tracking and the one-shot abort timer. The innermost finally
                // disposes the timer on every exit path.
                StartCancelOperationTimer(rdfOperationTimeout);

                if (this.Job.Cancelled)
                {
                    this.ProgressObject = new BaseProgressObject
                    {
                        AllowAbort = false,
                        AllowPause = false,
                        ShowMarquee = true,
                        CurrentOperationCode = "OPTIMIZATION",
                        CurrentSubOperationCode = "CANCELLING"
                    };

                    // The cancelled progress object is set up first, so the finally block marks
                    // this object COMPLETED. No temporary folder exists yet on this path.
                    throw new OperationCanceledException();
                }

                this.TemporaryFolderProvider = this.ProviderFactory.GetIDisposableTempFolderProvider(this.Logger, subPath: "", suffixPath: "");

                Log(method_name, "Using temporary folder: " + this.TemporaryFolderProvider.FolderPath);

                this.InitialiseParameters();

                // If backup location is rotation, check if target is Removable Drive
                if (this.SkipRdfOptimizationOnRotationDrive)
                {
                    this.Log(method_name, "Skipping Rdf Optimization on Rotation Drive");
                    controllerResult = BuildOperationResult(BaseResult.SUCCESS, true);
                }
                else
                {
                    this.PreRdfOptimizationOperations();
                    this.MainRdfOptimizationOperations();
                    this.PostRdfOptimizationOperations();
                    controllerResult = BuildOperationResult(BaseResult.SUCCESS, WarningIcon);
                }
            }
            catch (Exception ex)
            {
                // Exceptions may arrive wrapped. The unwrapped one decides which result category
                // applies.
                Exception exception = WrappedException.Unwrap(ex);

                Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "MAIN EXCEPTION IN CONTROLLER:", exception);

                OperationCanceledException operationCanceled = exception as OperationCanceledException;
                ControllerException controllerException = exception as ControllerException;

                if (operationCanceled != null)
                {
                    this.Log(method_name, "WrappedException: Operation was cancelled ");
                    errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_RDFOPTCONTROLLER_003"), this.Job.ID, ErrorMessageOperationType.RdfOptimization, ErrorMessageSeverity.WARNING, true);
                    controllerResult = BuildOperationResult(BaseResult.CANCELLED, true);
                }
                else if (controllerException != null)
                {
                    // Uses the controller's own error message and adds this controller's top-level
                    // code to it, instead of building a new message.
                    errorMessage = controllerException.ErrorMessage;
                    errorMessage.AddTopLevelItem("ALTERR_RDFOPTCONTROLLER_004");

                    controllerResult = BuildOperationResult(controllerException.BaseResult);
                }
                else
                {
                    errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_RDFOPTCONTROLLER_005", exception), this.Job.ID, ErrorMessageOperationType.RdfOptimization, ErrorMessageSeverity.CRITICAL, false);
                    controllerResult = BuildOperationResult(BaseResult.FAILED, false);
                }
            }
            finally
            {
                try
                {
                    // Adds the host and VM identity to whichever error message was built. Null
                    // identifiers become empty strings.
                    if (errorMessage != null)
                    {
                        errorMessage.HostGuid = Job.HostId ?? "";
                        errorMessage.HostName = Job.HostName ?? "";
                        errorMessage.VmGuid = Job.VirtualMachineSystemId ?? "";
                        errorMessage.VmName = Job.VmName ?? "";
                        
                        this.Log(method_name, "MAIN EXCEPTION: Adding main error message object:");
                        this.AddErrorMessage(errorMessage);
                    }

                    // The temporary folder is disposed only for SUCCESS or CANCELLED results. On
                    // FAILED, or when no result was built, it is left in place.
                    if (this.TemporaryFolderProvider != null &&  controllerResult != null && (controllerResult.JobResult == BaseResult.SUCCESS || controllerResult.JobResult == BaseResult.CANCELLED))
                        this.TemporaryFolderProvider.Dispose();

                    this.ProgressObject.CurrentSubOperationCode = "COMPLETED";
                    this.SetProgressObject(this.ProgressObject, false);
                }
                catch (Exception ex)
                {
                    this.Log(System.Reflection.MethodBase.GetCurrentMethod().Name, controllerResult != null && controllerResult.JobResult == BaseResult.SUCCESS ? "MAIN EXCEPTION: Adding error message encountered in finally block:" : "ADDITIONAL EXCEPTION: Adding error message encountered in finally block:");
                    errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_RDFOPTCONTROLLER_006", ex), this.Job.ID, ErrorMessageOperationType.RdfOptimization, ErrorMessageSeverity.CRITICAL, false);
                    this.AddErrorMessage(errorMessage);

                    if (controllerResult != null && controllerResult.JobResult == BaseResult.SUCCESS)
                        controllerResult = BuildOperationResult(BaseResult.FAILED);
                }
                finally
                {
                    // Stop Timer
                    timerAbortOperation?.Dispose();
                    Logger.EndRegion(this.Logger.GetTypeMethodLabel(this.GetType().ToString(), method_name), "RdfOptimization Controller");

                    if (controllerResult != null)
                        this.Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "CONTROLLER RESULT = " + controllerResult.JobResult);
                }
            }

            this.Log(method_name, "Exiting DoWork");

            return controllerResult;
        }

        /// <summary>
        /// Static helper that builds the preloaded config. It reads the backup location pool by the
        /// selector's pool id through a unit of work and gets the dedup service details from the
        /// dedup provider. InitialiseParameters calls it when the job carries no preloaded config.
        /// </summary>
        public static BasePreloadedConfig GetConfigurationData(Job job, IConfig config, ILicensing licensingProvider, IConfigurationProvider configurationProvider, IDedupProvider dedupProvider, IProfileFolderProvider profileFolderProvider, ILogProvider logProvider)
        {
            logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, "Getting Configuration Data");
            // Direct cast, so a job whose parameters are not RdfOptimizationParameters throws
            // InvalidCastException here, before any type check in InitialiseParameters.
            RdfOptimizationParameters parameter = (RdfOptimizationParameters)job.OperationParameters;

            BackupLocationPool backupLocationPool;

            // The context and unit of work are disposed as soon as the pool is read. The returned
            // config holds only the loaded pool and service details.
            using (IConfigContext context = config.DbContext)
            {
                using (IConfigUow unitOfWork = context.CreateUnitOfWork(true))
                {
                    backupLocationPool = unitOfWork.BackupLocationPools.Get(parameter.RdfOptimizationSelector.BackupLocation.BackupLocationPoolId);
                }
            }

            return new RdfOptimizationPreloadedConfig
            {
                DedupServiceDetails = dedupProvider.GetDedupServiceDetails(profileFolderProvider, logProvider),
                BackupLocationPool = backupLocationPool
            };
        }

        /// <summary>
        /// Handles progress from the optimization provider and moves the progress object between
        /// stages. Each known stage allows abort and shows the marquee. An unknown operation throws
        /// NotSupportedException on the provider's raising path.
        /// </summary>
        private void OnProgressEvent(object sender, RdfOptimizationEventArgs args)
        {
            switch (args.Operation)
            {
                case RdfOptimizationEventArgs.OperationType.Initializing:
                    this.ProgressObject.AllowAbort = true;
                    this.ProgressObject.ShowMarquee = true;
                    this.ProgressObject.CurrentSubOperationCode = "PREPARING";
                    break;
                case RdfOptimizationEventArgs.OperationType.Shrinking:
                    this.ProgressObject.AllowAbort = true;
                    this.ProgressObject.ShowMarquee = true;
                    this.ProgressObject.CurrentSubOperationCode = "SHRINKING";
                    break;
                case RdfOptimizationEventArgs.OperationType.RealmOptimizing:
                    this.ProgressObject.AllowAbort = true;
                    this.ProgressObject.ShowMarquee = true;
                    this.ProgressObject.CurrentSubOperationCode = "OPTIMIZING";
                    break;
                case RdfOptimizationEventArgs.OperationType.OptimizationPass:
                    this.ProgressObject.AllowAbort = true;
                    this.ProgressObject.ShowMarquee = true;
                    this.ProgressObject.CurrentSubOperationCode = "COMPLETING";
                    // Adds the event's ProcessedUnits to the running total and shows the sum. For
                    // example, events of 4096 and then 1024 units move Current from 0 to 4096 to
                    // 5120. The total is not reset between realms.
                    this.ProgressObject.Current = this.CurrentFreeBytes = this.CurrentFreeBytes + args.ProcessedUnits;
                    break;
                default:
                    throw new NotSupportedException("Invalid operation: " + args.Operation);
            }

            this.SetProgressObject(this.ProgressObject, false);
        }

        protected void MainRdfOptimizationOperations()
        {
            string method_name = System.Reflection.MethodBase.GetCurrentMethod().Name;

            Log(method_name, "Main rdf optimization operations...");

            // Gives a pending abort a chance to stop the job before the repository is opened.
            this.CheckControllerAbort();

            this.LocalRdfOptimization();
        }

        /// <summary>
        /// Opens the repository at the backup location, lists its realms for this dedup service and
        /// optimizes each realm in turn. The first realm that fails for a reason other than
        /// cancellation stops the whole loop.
        /// </summary>
        private void LocalRdfOptimization()
        {
            string method_name = System.Reflection.MethodBase.GetCurrentMethod().Name;

            this.Log(method_name, "Starting to process file list...");

            this.ProgressObject.CurrentOperationCode = "OPTIMIZATION";
            this.ProgressObject.CurrentSubOperationCode = "PREPARING";
            this.ProgressObject.FileCurrent = 0;
            // Total is fixed at 100 while the marquee is shown. Byte progress is carried in
            // Current.
            this.ProgressObject.Total = 100;
            this.ProgressObject.ShowMarquee = true;
            this.SetProgressObject(this.ProgressObject, false);

            RepositoryProvider repo = new RepositoryProvider(this.RdfOptimizationParameters.RdfOptimizationSelector.BackupLocation, this.ConfigurationProvider, this.TemporaryFolderProvider.FolderPath, this.Logger, this.RdfOptimizationParameters.RootFolderName);

            try
            {
                repo.Open(FileMode.Open);
            }
            catch (ResetException resetException)
            {
                Log(method_name, "An error occurred while opening repository", resetException);

                if (resetException.Detail.Reason != Lannoto.Contracts.Data.Reset.ResetBackupReason.REALM_DATABASE_MISSING)
                    throw;

                Log(method_name, "reason was a missing realm db. rdf optimization is SKIPPED");
                this.RdfOptimizationResults.TotalFreed = this.CurrentFreeBytes;
                this.RdfOptimizationResults.IsOptimizationCompleted = true;
                return;
            }

            // The partition type chosen from isAos, together with the dedup service id, decides
            // which realms are returned for optimization.
            IList<RealmDetails> realmDetailsList = repo.GetAllRealms(this.isAos ? RepositoryProvider.BackupPartitionType.AOS : RepositoryProvider.BackupPartitionType.Local, this.DedupServiceDetails.Id);

            using (Logger.TraceRegion(this, MethodBase.GetCurrentMethod(), "Found Realms"))
            {
                foreach (var realm in realmDetailsList)
                {
                    this.Log(method_name, "Realm ID: " + realm.RealmId);
                }
            }

            ControlEvents controlEvents = null;

            try
            {
                // One ControlEvents instance is shared by every realm's provider. Its StateChange
                // subscription is removed and the instance disposed in the finally block, even
                // when a realm fails.
                controlEvents = new ControlEvents(this, this.Logger);
                controlEvents.StateChange += this.DataTransferProgressEvent;
                ProgressObject.ShowMarquee = true;
                this.SetProgressObject(this.ProgressObject, false);

                foreach (RealmDetails realmDetails in realmDetailsList)
                {
                    //cleanup temp
                    DirectoryInfo tempFolder = new DirectoryInfo(this.TemporaryFolderProvider.FolderPath);

                    foreach (FileInfo file in tempFolder.GetFiles())
                    {
                        if (file.Name != "Realm.altdb")
                        {
                            file.Delete();
                        }
                    }

                    Guid realmId = realmDetails.RealmId;

                    try
                    {
                        // The abort check runs before each realm, so an abort requested during one
                        // realm is seen before the next starts.
                        this.CheckControllerAbort();

                        this.PerformingRdfOptimization(realmId, repo, controlEvents);
                    }
                    catch (Exception exception)
                    {
                        Exception actualException = WrappedException.Unwrap(exception);

                        this.Logger.TraceWarning(this, MethodBase.GetCurrentMethod(), string.Format("Exception while processing realm {0}", realmId), actualException);

                        OperationCanceledException operationCanceled = actualException as OperationCanceledException;

                        if (operationCanceled != null)
                        {
                            this.Log(method_name, "Operation cancelled Handling done. Re-throwing.");
                            // Cancellation is rethrown unchanged, so DoWork reports CANCELLED. The
                            // completion flag is not set on this path.
                            throw;
                        }
                        else
                        {
                            // On failure the partial total is still recorded and the flag set
                            // before rethrowing. The wrapped exception carries an error code
                            // joined to the backup location text with a |^| separator.
                            this.RdfOptimizationResults.TotalFreed = this.CurrentFreeBytes;
                            this.RdfOptimizationResults.IsOptimizationCompleted = true;
                            throw new Exception("ALTERR_RDFOPTCONTROLLER_007|^|" + this.RdfOptimizationParameters.RdfOptimizationSelector.BackupLocation, actualException);
                        }
                    }
                }

                this.RdfOptimizationResults.TotalFreed = this.CurrentFreeBytes;
                this.RdfOptimizationResults.IsOptimizationCompleted = true;
            }
            finally
            {
                if (controlEvents != null)
                {
                    controlEvents.StateChange -= this.DataTransferProgressEvent;
                    controlEvents.Dispose();
                }
            }

            // TotalAnalyzedFailedBlocks is only read for this log line here; this method does not
            // change it.
            this.Log(method_name, "All realms Analyzed. Total Failed Blocks: " + this.TotalAnalyzedFailedBlocks.ToString(CultureInfo.InvariantCulture));

            this.Log(method_name, "Rdf Optimization Success");
        }

        /// <summary>
        /// Optimizes one realm. It selects and health-checks the realm, starts a dedup service for
        /// it, builds a verification provider and an optimization provider on that service, and
        /// runs one optimization pass. The service is stopped in finally even when starting or the
        /// pass fails.
        /// </summary>
        private void PerformingRdfOptimization(Guid realmId, RepositoryProvider repo, IControlEvents controlEvents)
        {
            string method_name = System.Reflection.MethodBase.GetCurrentMethod().Name;

            using (Logger.TraceRegion(this, MethodBase.GetCurrentMethod(), "Performing Rdf Optimization for realm: " + realmId))
            {
                this.Log(method_name, "Opening realm: " + realmId);
                // Selecting the realm must come before the health check and before reading
                // SelectedRealmPathProvider, since both work on the selected realm.
                repo.SelectRealm(realmId, FileMode.Open);

                repo.CheckRealmHealth();

                // Get the realm folder
                var masterRealmPath = repo.SelectedRealmPathProvider.RealmBasePath;

                this.Log(method_name, "Got Realm Folder: " + masterRealmPath);

                // Get the current dedup service 
                IDedupService service = this.ProviderFactory.DedupProvider.CreateDedupService(this.DedupServiceDetails, 
                                                                                              true, 
                                                                                              this.Job.ID, 
                                                                                              this.Job.DedupServiceAuthenticationToken, 
                                                                                              realmId, 
                                                                                              this.ConfigurationProvider, 
                                                                                              this.Logger);

                IRdfOptimizationProvider rdfOptimizationProvider = null;

                try
                {
                    this.Log(method_name, "Got Dedup Service");

                    service.Start(realmId);
                    this.Log(method_name, "Dedup Service Started");

                    IDataVerificationProvider dataVerificationProvider = this.ProviderFactory.GetDataVerificationProvider(service,
                                                                                                                          ConfigurationProvider,
                                                                                                                          TemporaryFolderProvider.FolderPath,
                                                                                                                          Logger);

                    // The optimization provider is disposed by the using block when the pass ends
                    // or throws. The finally block below still removes the event handler when the
                    // provider was created.
                    using (rdfOptimizationProvider = this.ProviderFactory.GetRdfOptimizationProvider (service,
                                                                                                      ConfigurationProvider,
                                                                                                      TemporaryFolderProvider.FolderPath,
                                                                                                      dataVerificationProvider,
                                                                                                      controlEvents,
                                                                                                      Logger,
                                                                                                      RdfOptimizationParameters.RdfOptimizationSelector.BackupLocation,
                                                                                                      realmId,
                                                                                                      RdfOptimizationParameters.RootFolderName))
                    {
                        rdfOptimizationProvider.ProgressEvent += OnProgressEvent;

                        // Runs synchronously. OnProgressEvent is called during this call and adds
                        // the freed bytes to CurrentFreeBytes.
                        rdfOptimizationProvider.PerformOptimizationPass();
                    }
                }
                finally
                {
                    if (rdfOptimizationProvider != null)
                    {
                        rdfOptimizationProvider.ProgressEvent -= OnProgressEvent;
                    }

                    // A failure to stop the service is only logged as a warning, so it does not
                    // replace an earlier exception or fail a successful realm.
                    try
                    {
                        if (service != null)
                        {
                            service.Stop();
                        }
                    }
                    catch (Exception exception)
                    {
                        this.Logger.TraceWarning(this, MethodBase.GetCurrentMethod(), "Failed to stop dedup service", exception);
                    }

                    this.Log(method_name, "Dedup Service stopped");
                    this.Log(method_name, string.Format("Rdf Optimization for {0} Complete", realmId));
                }
            }
        }

        #region Timer
        /// <summary>
        /// Starts the active-time measure used by BuildOperationResult and a one-shot timer. With
        /// period 0, the callback runs once after dueTime milliseconds.
        /// </summary>
        private void StartCancelOperationTimer(long dueTime)
        {
            StartActiveTime();
            Log(System.Reflection.MethodBase.GetCurrentMethod().Name, string.Format("Operation started at {0} which is not allowed more than {1} milliseconds.", DateTime.Now, dueTime));
            timerAbortOperation = new Timer(TimerCancelOperationCallback, null, dueTime, 0);
        }

        /// <summary>
        /// Runs on a thread-pool thread when the timeout elapses. It disposes its own timer and
        /// then calls Abort; DoWork's finally disposes the same timer on normal completion.
        /// </summary>
        private void TimerCancelOperationCallback(object state)
        {
            timerAbortOperation.Dispose();

            Abort();

            Log(System.Reflection.MethodBase.GetCurrentMethod().Name, string.Format("Callback executed at {0} .", DateTime.Now));
        }
        #endregion

        /// <summary>
        /// Builds the override file path as the profile folder's parent, then the override folder,
        /// then RdfOverride.txt, and deserializes it. A null result is treated as having no
        /// overrides.
        /// </summary>
        private void SetupOverrides()
        {
            var folder = Paths.Combine(this.ProviderFactory.ProfileFolderProvider.ProfileFolderParent, FileAndFolderNames.OverrideFolder);
            folder = Paths.Combine(folder, "RdfOverride.txt");
            rdfOverrides = RdfOverrides.DeSerialize(folder);

            if (rdfOverrides != null)
            {
                this.Logger.Trace(this, MethodBase.GetCurrentMethod(), rdfOverrides, "Rdf Overrides");
            }
            else
            {
                this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "No Rdf Overrides file present.");
            }
        }

        private void LoadOverridesParamaters()
        {
            if (rdfOverrides != null)
            {
                // Override values are in hours. For example, OperationTimeout 2 gives 3,600,000 ×
                // 2 = 7,200,000 ms, replacing the 12-hour default for this run.
                rdfOperationTimeout = 3600000 * rdfOverrides.OperationTimeout; // Time in milliseconds (hours in the override file)
                Log(System.Reflection.MethodBase.GetCurrentMethod().Name, string.Format("Rdf Override file was found and rdfOperationTimeout is set to {0} milliseconds .", rdfOperationTimeout));
            }
            else
            {
                Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "No Rdf Override file to load.");
            }
        }

    }
}
