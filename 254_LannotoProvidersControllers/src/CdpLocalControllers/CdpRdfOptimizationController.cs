/*
 * Runs an RDF optimization job against a local or network backup location. DoWork loads timeout
 * overrides, arms a timer that calls Abort when the timeout elapses, and then calls
 * InitialiseParameters, which reads the Job's parameters and preloaded configuration and prepares
 * the location through the pool manager. After that come the pre, main and post steps. The main
 * step opens the repository and, for each realm in turn, starts a dedup service and runs one
 * optimization pass, adding the freed bytes to a running total. Progress goes through the shared
 * ProgressObject, which both the steps and the relayed provider events in OnProgressEvent update.
 * DoWork turns exceptions from the work into an error message and an Aborted, Failed or
 * controller-supplied result.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Reflection;

using Lannoto.Base.IO;

using Lannoto.Base.Errors;
using Lannoto.Base.Utilities.String;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Licensing;
using Lannoto.Contracts.Data.Jobs.OperationParameters;
using Lannoto.Contracts.Data.Jobs.PreloadedConfig;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Data.Jobs.OperationResults;
using Lannoto.Contracts.Data.Jobs.OperationRetrospective;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;

using Lannoto.Resources.Strings;
using Lannoto.Providers.Deduplication.Errors;
using Lannoto.Providers.Controllers.Helpers;
using Lannoto.Providers.Deduplication.Providers;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using IProviderFactory = Lannoto.Contracts.Interfaces.IProviderFactory;
using Job = Lannoto.Vmb.SharedContracts.Data.Jobs.Job;
using BasePreloadedConfig = Lannoto.Vmb.SharedContracts.Data.Jobs.PreloadedConfig.BasePreloadedConfig;
using BaseOperationResult = Lannoto.Vmb.SharedContracts.Data.Controllers.BaseOperationResult;
using BaseProgressObject = Lannoto.Vmb.SharedContracts.Data.Controllers.BaseProgressObject;
using BaseResult = Lannoto.Vmb.SharedContracts.Data.Controllers.BaseResult;
using BackupLocationPool = Lannoto.Vmb.SharedContracts.Data.Config.BackupLocationPool;

namespace Lannoto.Providers.Controllers.CdpLocalControllers
{
    /// <summary>
    /// Its fields hold the state of a single run: parameters, results, the temporary folder, the
    /// abort timer and the progress throttle.
    /// </summary>
    public class CdpRdfOptimizationController : BaseOperationController
    {
        #region Members Variables

        /// <summary>
        /// Created in DoWork before InitialiseParameters and used as the working folder for the
        /// repository, data verification and optimization providers. DoWork disposes it only when
        /// the result is Success or Aborted.
        /// </summary>
        protected IDisposableTemporaryFolderProvider TemporaryFolderProvider;
        protected RdfOptimizationParameters RdfOptimizationParameters;
        protected RdfOptimizationPreloadedConfig RdfOptimizationPreloadedConfig;
        /// <summary>
        /// Replaced by CreateOptimizationResult during InitialiseParameters. TotalFreed accumulates
        /// across realms. IsOptimizationCompleted is set true on a normal finish, on a missing
        /// realm database, and also when a realm fails.
        /// </summary>
        protected RdfOptimizationResults RdfOptimizationResults = new RdfOptimizationResults();
        /// <summary>
        /// Taken from the preloaded config. Its Id filters the realms GetAllRealms returns, and the
        /// whole object is passed to each realm's dedup service.
        /// </summary>
        protected DedupService DedupServiceDetails = null;
        protected readonly IConfigurationProvider ConfigurationProvider;
        /// <summary>
        /// The factory passed in, as the older IProviderFactory that serves the deduplication store
        /// (DedupProvider and its data verification and RDF optimization providers).
        /// </summary>
        protected readonly Lannoto.Contracts.IProviderFactory DedupProviderFactory;
        /// <summary>
        /// Set by PrepareBackupLocation when a drive-rotation pool's location cannot be prepared.
        /// DoWork then returns Success with the warning flag instead of optimizing.
        /// </summary>
        protected bool SkipRdfOptimizationOnRotationDrive;
        /// <summary>
        /// Reported in the log once every realm has been processed.
        /// </summary>
        protected int TotalAnalyzedFailedBlocks;
        /// <summary>
        /// Read from RdfOverride.txt in the constructor. Null is treated as no overrides file.
        /// </summary>
        private RdfOverrides _rdfOverrides;
        /// <summary>
        /// 2 × 24 × 3600 × 1000 = 172,800,000 ms. The L suffix makes the final product a long.
        /// </summary>
        private long _rdfOperationTimeout = 2 * 24 * 3600 * 1000L; // 2 days timeout in milliseconds
        /// <summary>
        /// One-shot timer armed in StartCancelOperationTimer. Its own callback disposes it, and so
        /// does the innermost finally of DoWork.
        /// </summary>
        private System.Threading.Timer _timerAbortOperation;
        /// <summary>
        /// Chooses AosOffsite partitions instead of LocalAndLocalOffsite when listing realms.
        /// </summary>
        private readonly bool _isAos;
        /// <summary>
        /// When not null, it must parse as a Guid and must match exactly one listed realm, or the
        /// main step throws.
        /// </summary>
        private readonly string specificRealm;
        /// <summary>
        /// In hours. Any negative value, including the default -1, means none was supplied; 0 or
        /// more takes precedence over the overrides file.
        /// </summary>
        private readonly int specificOperationTimeout;
        #endregion Members Variables

        #region Constructor

        /// <summary>
        /// Casts providerFactory to Lannoto.Contracts.IProviderFactory, so a factory that does not
        /// implement that interface throws InvalidCastException here. The configuration provider
        /// and overrides are set up at construction, before DoWork runs.
        /// </summary>
        public CdpRdfOptimizationController(Job job, IProviderFactory providerFactory,
            IControllerLoggerPathBuilder controllerLoggerPathBuilder,
            ILogProviderFactory logProviderFactory, ILogProvider logger, bool isAos = false, string specificRealm = null, int specificOperationTimeout = -1)
            : base(job, providerFactory, logger)
        {
            // Only this trace is skipped when no logger is passed in.
            if (logger != null)
                logger.Trace(logger.GetTypeMethodLabel(GetType().ToString(), "ctor"), "Instantiating RdfOptimizationController");
            DedupProviderFactory = (Lannoto.Contracts.IProviderFactory)providerFactory;
            // Needs DedupProviderFactory, so the cast above must come first.
            ConfigurationProvider = DedupProviderFactory.DedupProvider.CreateConfigurationProvider(providerFactory.ProfileFolderProvider, Logger);

            _isAos = isAos;

            this.specificRealm = specificRealm;
            this.specificOperationTimeout = specificOperationTimeout;

            // Reads the override file now, so its timeout is ready when DoWork calls
            // LoadOverridesParamaters.
            SetupOverrides();
        }

        #endregion Constructor

        #region Private Methods

        /// <summary>
        /// Must run before the pre, main and post steps, because it sets the preloaded config,
        /// parameters, DedupServiceDetails, RdfOptimizationResults and ProgressObject and prepares
        /// the backup location. Any missing or mistyped input throws, and DoWork reports it as
        /// Failed.
        /// </summary>
        private void InitialiseParameters()
        {
            var currentMethodName = MethodBase.GetCurrentMethod().Name;

            // The as-cast gives null both when nothing was preloaded and when the config has
            // another type. Either way the config is rebuilt below.
            RdfOptimizationPreloadedConfig = Job.PreloadedConfig as RdfOptimizationPreloadedConfig;
            if (RdfOptimizationPreloadedConfig == null)
            {
                //We do not expect this here. Perhaps it is better to raise an error, instead of trying to fetch configuration data.
                Log(MethodBase.GetCurrentMethod().Name, "PreloadedConfig is NULL. Must call GetConfigurationData");

                // Builds the config from the stored pool and the dedup service details, then
                // stores it on the Job so later readers see the same object.
                RdfOptimizationPreloadedConfig =
                    (RdfOptimizationPreloadedConfig)GetConfigurationData(Job, ProviderFactory.Config, ProviderFactory.LicensingProvider,
                    ConfigurationProvider, DedupProviderFactory.DedupProvider, ProviderFactory.ProfileFolderProvider, Logger);

                //Set the Job PreloadedConfig
                Job.PreloadedConfig = RdfOptimizationPreloadedConfig;
            }
            Log(MethodBase.GetCurrentMethod().Name, "PreloadedConfig cast to RdfOptimizationPreloadedConfig");

            if (Job.OperationParameters == null)
            {
                throw new ArgumentNullException(Job.GetType().ToString(), "BaseOperationParameters are not not set to an instance");
            }
            else
            {
                //Validate this is the correct type.
                var typeOfRdfOptimizationParametersParms = typeof(RdfOptimizationParameters);

                // The exact type comparison rejects subclasses of RdfOptimizationParameters, which
                // the as-cast alone would accept.
                if (Job.OperationParameters.GetType() != typeOfRdfOptimizationParametersParms)
                {
                    throw new InvalidCastException("BaseOperationParameters are not of type RdfOptimizationParameters");
                }

                //Cast it
                RdfOptimizationParameters = Job.OperationParameters as RdfOptimizationParameters;
                if (RdfOptimizationParameters == null)
                {
                    throw new InvalidCastException("BaseOperationParameters are not of type RdfOptimizationParameters");
                }
            }
            Log(currentMethodName, string.Format("RdfOptimizationType Type: {0}", RdfOptimizationParameters.RdfOptimizationType));
            Log(currentMethodName, string.Format("Capping Size: {0}", ConfigurationProvider.RdfOptimisationCappingSize));

            // Validates the selector before PrepareBackupLocation and CreateOptimizationResult
            // read its BackupLocation.
            CheckRdfOptimizationSelector(RdfOptimizationParameters);

            //Setting up Job.OperationRetrospective
            Job.OperationRetrospective = new RdfOptimizationRetrospective()
            { };

            DedupServiceDetails = RdfOptimizationPreloadedConfig.DedupServiceDetails;
            if (DedupServiceDetails == null)
            {
                Log(MethodBase.GetCurrentMethod().Name, "No dedup service details provided");
                throw new ArgumentNullException("DedupServiceDetails");
            }
            Log(MethodBase.GetCurrentMethod().Name, "dedup service details provided");
            Log(MethodBase.GetCurrentMethod().Name, "ID:      " + DedupServiceDetails.Id);
            Log(MethodBase.GetCurrentMethod().Name, "Address: " + DedupServiceDetails.Address);
            Log(MethodBase.GetCurrentMethod().Name, "Port:    " + DedupServiceDetails.Port.ToString());

            Log(MethodBase.GetCurrentMethod().Name, "Job OperationRetrospective set");

            if (RdfOptimizationPreloadedConfig == null)
            {
                Log(MethodBase.GetCurrentMethod().Name, "Cannot set password from config with a null PreloadedConfig");
                throw new Exception("ALTERR_RDFOPTCONTROLLER_001");
            }

            // On a drive-rotation pool this can return without preparing the location, leaving
            // SkipRdfOptimizationOnRotationDrive set for DoWork.
            PrepareBackupLocation(RdfOptimizationParameters.RdfOptimizationSelector.BackupLocation);
            // Starts the results over with TotalFreed 0, so the totals count only this run.
            CreateOptimizationResult();

            //Set the default object.
            ProgressObject = new BaseProgressObject()
            {
                AllowAbort = false,
                AllowPause = false,
                ShowMarquee = true,
                ShowingCurrentInBytes = true,
                Current = 0,
                CurrentOperationCode = "OPTIMIZATION",
                CurrentSubOperationCode = "PREPARING"
            };

            //Update progress from the controller.
            SetProgressObject(ProgressObject, false);

            Log(currentMethodName, "Exiting " + currentMethodName);
        }

        /// <summary>
        /// Failure handling depends on the pool. For a drive-rotation pool, any exception from
        /// preparing is swallowed and the run is marked to be skipped. For any other pool the same
        /// exception is rethrown.
        /// </summary>
        private void PrepareBackupLocation(BackupLocation location)
        {
            var currentMethodName = MethodBase.GetCurrentMethod().Name;
            Log(currentMethodName, "Preparing backup location...");
            Log(currentMethodName, "RdfOptimizationParameters RestoreFromLocation: " + location);

            // Set true only after PrepareSharedContractsLocation returns without throwing.
            var preparedBackupLocation = false;

            try
            {
                // The pool manager throws when the location cannot be prepared.
                PrepareSharedContractsLocation(location);
                preparedBackupLocation = true;
            }
            catch (Exception e)
            {
                // Reads the pool from the preloaded config, so RdfOptimizationPreloadedConfig must
                // already be set when this runs.
                if (!RdfOptimizationPreloadedConfig.BackupLocationPool.IsDriveRotation())
                {
                    Log(currentMethodName, "Failed to prepare backup location", e);
                    throw;
                }
            }

            // False here means the catch above swallowed the exception.
            if (!preparedBackupLocation)
            {
                if (RdfOptimizationPreloadedConfig.BackupLocationPool.IsDriveRotation())
                {
                    SkipRdfOptimizationOnRotationDrive = true;
                    Log(currentMethodName, "Drive rotation location could not be prepared - Skipping rdf optimization");
                }
                else
                {
                    Log(currentMethodName, "Location could not be prepared");
                    throw new Exception("ALTERR_RDFOPTCONTROLLER_002");
                }
            }
            Log(currentMethodName, "Location prepared");
        }

        /// <summary>
        /// The pool manager prepares locations of the shared contracts: a local or network location
        /// is handed to it as one, and the device id it finds for a local one is set back on the
        /// selector's location, whose path the repository reads.
        /// </summary>
        private void PrepareSharedContractsLocation(BackupLocation location)
        {
            // Copies the local location field by field into the shared-contracts type that the
            // pool manager accepts.
            if (location is LocalBackupLocation localLocation)
            {
                var sharedLocation = new Lannoto.Vmb.SharedContracts.Data.Config.LocalBackupLocation
                {
                    ID = localLocation.ID,
                    Description = localLocation.Description,
                    BackupLocationPoolId = localLocation.BackupLocationPoolId,
                    Priority = localLocation.Priority,
                    CredentialFk = localLocation.CredentialFk,
                    VolumeSerialNumber = localLocation.VolumeSerialNumber,
                    VolumeName = localLocation.VolumeName,
                    DeviceId = localLocation.DeviceId,
                    Directory = localLocation.Directory
                };
                ProviderFactory.BackupLocationPoolManager.PrepareBackupLocation(sharedLocation);
                // Only the device id is copied back. Any other change the pool manager makes to
                // the copy does not reach the selector's location.
                localLocation.SetDeviceId(sharedLocation.DeviceId);
            }
            else if (location is NetworkBackupLocation networkLocation)
            {
                // The credential is copied into a new shared-contracts NetworkCredential, or null
                // is passed when the location has none. Nothing is copied back for network
                // locations.
                var credential = networkLocation.Credential;
                ProviderFactory.BackupLocationPoolManager.PrepareBackupLocation(new Lannoto.Vmb.SharedContracts.Data.Config.NetworkBackupLocation
                {
                    ID = networkLocation.ID,
                    Description = networkLocation.Description,
                    BackupLocationPoolId = networkLocation.BackupLocationPoolId,
                    Priority = networkLocation.Priority,
                    CredentialFk = networkLocation.CredentialFk,
                    UncPath = networkLocation.UncPath,
                    Credential = credential == null ? null : new Lannoto.Vmb.SharedContracts.Data.Config.NetworkCredential(credential.ID,
                        credential.Username, credential.Password, credential.Domain)
                });
            }
            else
            {
                // This throw happens inside PrepareBackupLocation's try block, so on a
                // drive-rotation pool it is swallowed and the run is skipped as well.
                throw new NotSupportedException(string.Format("Backup location type {0} cannot be prepared", location.LocationType));
            }
        }

        /// <summary>
        /// Logs the parameters and rejects a null selector and a Server location before the
        /// location is prepared.
        /// </summary>
        private void CheckRdfOptimizationSelector(RdfOptimizationParameters parms)
        {
            Logger.Trace(this, MethodBase.GetCurrentMethod(), "\tRootFolderName:       " + parms.RootFolderName);
            Logger.Trace(this, MethodBase.GetCurrentMethod(), "\tRdfOptimizationType: " + parms.RdfOptimizationType.ToString());
            Logger.Trace(this, MethodBase.GetCurrentMethod(), "\tRemote:               " + parms.Remote.ToString());

            // A null selector is rejected before any of its members are read.
            if (parms.RdfOptimizationSelector == null)
            {
                throw new ArgumentNullException("RdfOptimizationSelector");
            }

            Logger.Trace(this, MethodBase.GetCurrentMethod(), parms.RdfOptimizationSelector, "RdfOptimizationSelector Values:");
            var rdfOptimizationSelector = parms.RdfOptimizationSelector;

            //Validation
            //Rdf optimization on offsite server does not have any use case at the moment.
            if (rdfOptimizationSelector.BackupLocation.LocationType == LocationType.Server)
                throw new NotSupportedException(string.Format("This feature doesn't support AOS. Backup Location type set {0}",
                    rdfOptimizationSelector.BackupLocation.LocationType));

            if (rdfOptimizationSelector.BackupLocation == null)
            {
                throw new ArgumentNullException("BackupLocation");
            }
        }

        /// <summary>
        /// Sets BackupLocation from the selector, so the result names the location that was
        /// optimized.
        /// </summary>
        private void CreateOptimizationResult()
        {
            RdfOptimizationResults = new RdfOptimizationResults
            {
                BackupLocation = RdfOptimizationParameters.RdfOptimizationSelector.BackupLocation,
                IsOptimizationCompleted = false,
                TotalFreed = 0
            };
        }

        /// <summary>
        /// Stops the active-time clock and stamps the end time. TotalDuration counts from
        /// Job.OperationTime; for example, a start at 10:00:00 and an end at 10:05:30 gives 330
        /// seconds. Both durations are truncated to whole seconds by the long cast.
        /// </summary>
        private BaseOperationResult BuildOperationResult(BaseResult result, bool warningIcon = false)
        {
            Log(MethodBase.GetCurrentMethod().Name, "Building rdf optimization result: " + result.ToString());
            StopActiveTime();
            var endTime = DateTime.Now;

            return new RdfOptimizationOperationResults()
            {
                TimeEnded = endTime,
                TimeStarted = Job.OperationTime,
                ActiveDuration = (long)ActiveTime.TotalSeconds,
                JobResult = result,
                TotalDuration = (long)endTime.Subtract(Job.OperationTime).TotalSeconds,
                RdfOptimizationResults = RdfOptimizationResults,
                HasWarnings = warningIcon
            };
        }

        /// <summary>
        /// Resets Current to 0 before the main step, so the byte count shown later starts from
        /// zero.
        /// </summary>
        private void PreRdfOptimizationOperations()
        {
            Log(MethodBase.GetCurrentMethod().Name, "Pre Rdf Optimization operations...");

            ProgressObject.ShowingCurrentInBytes = true;
            ProgressObject.Current = 0;

            ProgressObject.ShowMarquee = true;
            SetProgressObject(ProgressObject, false);
        }

        /// <summary>
        /// Shows the total freed bytes as Current with the COMPLETED sub-operation.
        /// </summary>
        protected void PostRdfOptimizationOperations()
        {
            Log(MethodBase.GetCurrentMethod().Name, "Post Rdf Optimization operations...");

            ProgressObject.CurrentOperationCode = "OPTIMIZATION";
            ProgressObject.CurrentSubOperationCode = "COMPLETED";
            ProgressObject.ShowMarquee = true;
            ProgressObject.AllowAbort = false;
            ProgressObject.ShowingCurrentInBytes = true;
            ProgressObject.Current = RdfOptimizationResults.TotalFreed;

            Log(MethodBase.GetCurrentMethod().Name, string.Format("Progress: Current={0} {1} / {2}", ProgressObject.Current, ProgressObject.CurrentOperationCode, ProgressObject.CurrentSubOperationCode));
            SetProgressObject(ProgressObject, false);
        }

        #endregion Private Methods

        #region Overridden Methods

        /// <summary>
        /// Outcomes map to results as follows. A skipped rotation drive or a normal finish gives
        /// Success. OperationCanceledException gives Aborted with an Info message.
        /// ControllerException keeps its own message and result. Any other exception gives Failed.
        /// The finally blocks then attach the error, clean up and dispose the abort timer.
        /// </summary>
        protected override BaseOperationResult DoWork()
        {
            ErrorMessage topLevelErrorMessage = null;
            BaseOperationResult controllerResult = null;

            var currentMethodName = MethodBase.GetCurrentMethod().Name;

            // Cleared so the finally block can tell whether a temporary folder was created.
            TemporaryFolderProvider = null;

            try
            {
                Logger.StartRegion(Logger.GetTypeMethodLabel(GetType().ToString(), currentMethodName), "Rdf Optimization Controller");

                // Must come before the timer is armed, because it sets _rdfOperationTimeout.
                LoadOverridesParamaters();
                // From here until the innermost finally disposes it, the timer can fire and call
                // Abort on this controller.
                StartCancelOperationTimer(_rdfOperationTimeout);

                //Check cancelled state
                if (Job.Cancelled)
                {
                    // Gives the finally block a progress object to update, because
                    // InitialiseParameters has not run on this path.
                    ProgressObject = new BaseProgressObject()
                    {
                        AllowAbort = false,
                        AllowPause = false,
                        ShowMarquee = true,
                        CurrentOperationCode = "OPTIMIZATION",
                        CurrentSubOperationCode = "CANCELLING"
                    };

                    // Caught below and reported as Aborted.
                    throw new OperationCanceledException();
                }

                // Created before InitialiseParameters so the later steps can use it and the
                // finally block can dispose it.
                TemporaryFolderProvider = ProviderFactory.GetIDisposableTempFolderProvider(Logger);

                Log(currentMethodName, "Using temporary folder: " + TemporaryFolderProvider.FolderPath);

                InitialiseParameters();

                if (SkipRdfOptimizationOnRotationDrive)
                {
                    Log(currentMethodName, "Skipping Rdf Optimization on Rotation Drive");
                    controllerResult = BuildOperationResult(BaseResult.Success, true);
                }
                else
                {
                    PreRdfOptimizationOperations();
                    MainRdfOptimizationOperations();
                    PostRdfOptimizationOperations();

                    // WarningIcon decides whether a successful run carries the warning flag.
                    controllerResult = BuildOperationResult(BaseResult.Success, WarningIcon);
                }
            }
            catch (Exception e)
            {
                // Unwrapping lets a cancellation or ControllerException inside a wrapper still be
                // recognised.
                var unwrappedException = WrappedException.Unwrap(e);
                Log(MethodBase.GetCurrentMethod().Name, "MAIN EXCEPTION IN CONTROLLER:", unwrappedException);

                var operationCanceledException = unwrappedException as OperationCanceledException;
                var controllerException = unwrappedException as ControllerException;

                if (operationCanceledException != null)
                {
                    Log(currentMethodName, "WrappedException: Operation was cancelled ");

                    // Cancellation is reported at Info severity with a generic error code and an
                    // Aborted result that carries the warning flag.
                    topLevelErrorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_RDFOPTCONTROLLER_003"),
                        Job.ID, ErrorMessageOperationType.RdfOptimizationError, ErrorMessageSeverity.Info, true);
                    controllerResult = BuildOperationResult(BaseResult.Aborted, true);
                }
                else if (controllerException != null)
                {
                    // Reuses the controller exception's own message with a top-level item added,
                    // and its BaseResult becomes the job result without the warning flag.
                    topLevelErrorMessage = controllerException.ErrorMessage;
                    topLevelErrorMessage.AddTopLevelItem("ALTERR_RDFOPTCONTROLLER_004", ErrorMessageOperationType.Default);
                    controllerResult = BuildOperationResult((BaseResult)controllerException.BaseResult);
                }
                else
                {
                    // The original exception is kept as the inner exception of the generic error.
                    topLevelErrorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_RDFOPTCONTROLLER_005", unwrappedException),
                        Job.ID, ErrorMessageOperationType.RdfOptimizationError);
                    controllerResult = BuildOperationResult(BaseResult.Failed);
                }
            }
            finally
            {
                try
                {
                    // Host and VM fields fall back to empty strings when the Job has no value for
                    // them.
                    if (topLevelErrorMessage != null)
                    {
                        topLevelErrorMessage.HostGuid = Job.HostId ?? "";
                        topLevelErrorMessage.HostName = Job.HostName ?? "";

                        topLevelErrorMessage.VmGuid = Job.VirtualMachineSystemId ?? "";
                        topLevelErrorMessage.VmName = Job.VmName ?? "";

                        Log(currentMethodName, "MAIN EXCEPTION: Adding main error message object:");
                        AddErrorMessage(topLevelErrorMessage);
                    }

                    // The temporary folder is disposed only for Success or Aborted. Any other
                    // result leaves it undisposed here.
                    if (TemporaryFolderProvider != null && controllerResult != null &&
                        (controllerResult.JobResult == BaseResult.Success || controllerResult.JobResult == BaseResult.Aborted))
                    {
                        TemporaryFolderProvider.Dispose();
                    }

                    // Even after a failure or cancellation, the last progress update reports
                    // COMPLETED.
                    ProgressObject.CurrentSubOperationCode = "COMPLETED";
                    SetProgressObject(ProgressObject, false);
                }
                catch (Exception e)
                {
                    // The wording depends on whether the main work had succeeded, because in that
                    // case this is the only error.
                    Log(MethodBase.GetCurrentMethod().Name, controllerResult != null && controllerResult.JobResult == BaseResult.Success
                        ? "MAIN EXCEPTION: Adding error message encountered in finally block:"
                        : "ADDITIONAL EXCEPTION: Adding error message encountered in finally block:");

                    var finallyErrorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_RDFOPTCONTROLLER_006", e),
                        Job.ID, ErrorMessageOperationType.RdfOptimizationError);

                    AddErrorMessage(finallyErrorMessage, false);

                    if (controllerResult != null && controllerResult.JobResult == BaseResult.Success)
                    {
                        //Overwrite the previous BackupResult because it doesn't make sense to have success here, since our finally has failed.
                        controllerResult = BuildOperationResult(BaseResult.Failed);
                    }
                }
                finally
                {
                    // Stops a pending abort from firing after the job ends. The null-conditional
                    // covers a run that threw before the timer was created.
                    _timerAbortOperation?.Dispose();
                    Logger.EndRegion(Logger.GetTypeMethodLabel(GetType().ToString(), currentMethodName), "RdfOptimization Controller");

                    if (controllerResult != null)
                    {
                        Log(MethodBase.GetCurrentMethod().Name, "CONTROLLER RESULT = " + controllerResult.JobResult.ToString());
                    }
                }
            }

            Log(currentMethodName, "Exiting DoWork");
            return controllerResult;
        }

        /// <summary>
        /// Static, so configuration can be preloaded without a controller instance.
        /// InitialiseParameters also calls it when the Job has no usable preloaded config. The
        /// parameters must be RdfOptimizationParameters with a selector and location, or the cast
        /// or a dereference throws.
        /// </summary>
        public static BasePreloadedConfig GetConfigurationData(Job job, IConfig config, ILicensing licensingProvider,
            IConfigurationProvider configurationProvider, IDedupProvider dedupProvider, IProfileFolderProvider profileFolderProvider, ILogProvider logProvider)
        {
            logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Getting Configuration Data");

            var parameters = (RdfOptimizationParameters)job.OperationParameters;

            BackupLocationPool backupLocationPool;
            // The unit of work is disposed before the pool is used. The pool must already hold
            // whatever the controller reads from it later.
            using (var unitOfWork = config.GetConfigUow(true))
            {
                backupLocationPool = unitOfWork.BackupLocationPools.Get(parameters.RdfOptimizationSelector.BackupLocation.BackupLocationPoolId);
            }

            // The dedup service details come from the profile folder through the dedup provider.
            var preloadedConfig = new RdfOptimizationPreloadedConfig()
            {
                DedupServiceDetails = dedupProvider.GetDedupServiceDetails(profileFolderProvider, logProvider),
                BackupLocationPool = backupLocationPool
            };

            return preloadedConfig;
        }

        #endregion Overridden Methods

        #region Public Events

        /// <summary>
        /// Raised for every provider event before the controller's own handling, so subscribers
        /// also see events whose logging is throttled.
        /// </summary>
        public event EventHandler<RdfOptimizationEventArgs> RawRdfOptimizationProgress;

        /// <summary>
        /// Subscribed to each realm's optimization provider. It maps the event's operation to a
        /// sub-operation code and pushes the progress object for each of the four known operations,
        /// but logs only while isUpdateProgress stays true.
        /// </summary>
        private void OnProgressEvent(object sender, RdfOptimizationEventArgs args)
        {
            RawRdfOptimizationProgress?.Invoke(sender, args);

            var isUpdateProgress = true;
            switch (args.Operation)
            {
                case RdfOptimizationEventArgs.OperationType.ChoosingRdf:
                    ProgressObject.AllowAbort = true;
                    ProgressObject.ShowMarquee = true;
                    ProgressObject.CurrentSubOperationCode = "PREPARING";
                    break;
                case RdfOptimizationEventArgs.OperationType.Shrinking:
                    ProgressObject.AllowAbort = true;
                    ProgressObject.ShowMarquee = true;
                    ProgressObject.CurrentSubOperationCode = "SHRINKING";
                    // A Shrinking event is logged only when TotalUnits is 0; with any other value
                    // it is pushed but not logged.
                    if (args.TotalUnits != 0)
                    {
                        isUpdateProgress = false;
                    }
                    break;
                case RdfOptimizationEventArgs.OperationType.Optimizing:
                    ProgressObject.AllowAbort = true;
                    ProgressObject.ShowMarquee = true;
                    ProgressObject.CurrentSubOperationCode = "OPTIMIZING";
                    // Optimizing events are logged at most once per 15 minutes. An event at 10:00
                    // logs and sets the next time to 10:15, so events at 10:05 or 10:14 are only
                    // pushed, and the first one at or after 10:15 logs again.
                    if (DateTime.UtcNow >= nextOptimizingProgress)
                    {
                        nextOptimizingProgress = DateTime.UtcNow + TimeSpan.FromMinutes(15);
                    }
                    else
                    {
                        isUpdateProgress = false;
                    }
                    break;
                case RdfOptimizationEventArgs.OperationType.Completed:
                    ProgressObject.AllowAbort = true;
                    ProgressObject.ShowMarquee = true;
                    ProgressObject.CurrentSubOperationCode = "COMPLETING";
                    // TotalFreed is only updated after the pass returns, so this shows earlier
                    // realms plus the current pass. For example, 500 bytes freed before and 200
                    // processed units show 700.
                    ProgressObject.Current = RdfOptimizationResults.TotalFreed + args.ProcessedUnits;
                    break;
                default:
                    // An operation value outside these four throws before any progress is pushed.
                    throw new NotSupportedException("Invalid operation: " + args.Operation);
            }

            if (isUpdateProgress)
            {
                Log(MethodBase.GetCurrentMethod().Name, string.Format("Progress: Current={0} {1} / {2}", ProgressObject.Current,
                        ProgressObject.CurrentOperationCode, ProgressObject.CurrentSubOperationCode));
            }

            SetProgressObject(ProgressObject, false);
        }

        #endregion Public Events

        /// <summary>
        /// Checks for an abort before any repository work, then runs the local optimization.
        /// </summary>
        protected void MainRdfOptimizationOperations()
        {
            var currentMethodName = MethodBase.GetCurrentMethod().Name;

            Log(currentMethodName, "Main rdf optimization operations...");

            CheckControllerAbort();

            LocalRdfOptimization();
        }

        /// <summary>
        /// Starts at construction time, so the first Optimizing event is already due and is logged.
        /// </summary>
        private DateTime nextOptimizingProgress = DateTime.UtcNow; 

        /// <summary>
        /// Opens the repository at the selected location and lists the realms for this dedup
        /// service, optionally narrowed to one. It then optimizes them one at a time, sharing one
        /// ControlEvents. A missing realm database ends this step early as completed. A
        /// cancellation, or any other realm failure wrapped in a new exception, stops the loop and
        /// is rethrown.
        /// </summary>
        private void LocalRdfOptimization()
        {
            var currentMethodName = MethodBase.GetCurrentMethod().Name;

            Log(currentMethodName, "Starting to process file list...");

            ProgressObject.CurrentOperationCode = "OPTIMIZATION";
            ProgressObject.CurrentSubOperationCode = "PREPARING";
            ProgressObject.FileCurrent = 0;
            // Total is fixed at 100 here, while Current later carries freed byte counts.
            ProgressObject.Total = 100;
            ProgressObject.ShowMarquee = true;

            SetProgressObject(ProgressObject, false);

            // The temporary folder serves as the repository's working folder.
            var repo = new RepositoryProvider(RdfOptimizationParameters.RdfOptimizationSelector.BackupLocation, ConfigurationProvider, TemporaryFolderProvider.FolderPath,
                                              Logger, RdfOptimizationParameters.RootFolderName);

            try
            {
                repo.Open(FileMode.Open);
            }
            catch (ResetException e)
            {
                Log(currentMethodName, "An error occurred while opening repository", e);

                // With no realm database there is nothing to optimize, so the step counts as
                // completed with TotalFreed 0 and DoWork still reports Success.
                if (e.Detail.Reason == Contracts.Data.Reset.ResetBackupReason.RealmDbMissing)
                {
                    Log(currentMethodName, "reason was a missing realm db. rdf optimization is SKIPPED");
                    RdfOptimizationResults.IsOptimizationCompleted = true;
                    return;
                }
                else
                {
                    throw;
                }
            }

            // AOS controllers list offsite partitions and others list local and local-offsite
            // ones, both filtered by the dedup service id.
            var realms = repo.GetAllRealms(_isAos ? RepositoryProvider.BackupPartitionType.AosOffsite : RepositoryProvider.BackupPartitionType.LocalAndLocalOffsite, DedupServiceDetails.Id);

            using (Logger.TraceRegion(this, MethodBase.GetCurrentMethod(), "Found Realms"))
            {
                foreach (var realmKvp in realms)
                    Log(currentMethodName, "Realm ID: " + realmKvp.RealmId);
            }

            //If we specify an individual realm on the commandline
            if (specificRealm != null)
            {
                Guid specificRealmGuid;
                Log(currentMethodName, "A specific realm id was supplied: " + specificRealm);
                // A string that is not a Guid throws here. A valid Guid that matches no realm
                // leaves zero entries and throws below.
                if (!Guid.TryParse(specificRealm, out specificRealmGuid))
                {
                    Log(currentMethodName, "Specific realm ID has an invalid format");
                    throw new Exception("Specific realm ID has an invalid format");
                }
                // Exactly one realm must match; zero or more than one entry throws.
                realms = realms.Where(x => x.RealmId == specificRealmGuid).ToArray();
                if (realms.Count != 1)
                {
                    Log(currentMethodName, $"Could not find a realm with realm id: {specificRealmGuid}");
                    throw new Exception($"Could not find a realm with realm id: {specificRealmGuid}");
                }
            }

            ControlEvents controlEvents = null;
            try
            {
                // One ControlEvents instance is shared by every realm's provider, and
                // DataTransferProgressEvent receives its state changes.
                controlEvents = new ControlEvents(this, Logger);
                controlEvents.StateChange += DataTransferProgressEvent;

                ProgressObject.ShowMarquee = true;
                SetProgressObject(ProgressObject, false);

                foreach (var realmKvp in realms)
                {
                    //Clean folder to get rid of old dedup cache
                    var folder = new DirectoryInfo(TemporaryFolderProvider.FolderPath);
                    // Before each realm, every file in the top level of the temporary folder
                    // except Realm.altdb is deleted. Subfolders are not touched.
                    foreach (var file in folder.GetFiles())
                    {
                        if (file.Name != "Realm.altdb")
                            file.Delete();
                    }

                    var realmId = realmKvp.RealmId;

                    try
                    {
                        // Checked before each realm, so an abort that is already set stops the
                        // loop at the next realm.
                        CheckControllerAbort();

                        PerformingRdfOptimization(realmId, repo, controlEvents);
                    }
                    catch (Exception e)
                    {
                        var unwrappedException = WrappedException.Unwrap(e);
                        Logger.TraceWarning(this, MethodBase.GetCurrentMethod(), string.Format("Exception while processing realm {0}", realmId), unwrappedException);

                        // Rethrown unchanged so DoWork reports Aborted, which leaves any later
                        // realms unprocessed.
                        if (unwrappedException is OperationCanceledException)
                        {
                            Log(currentMethodName, "Operation cancelled Handling done. Re-throwing.");
                            throw;
                        }
                        else
                        {
                            // Set true on this failure path as well, and TotalFreed keeps the
                            // bytes freed by earlier realms.
                            RdfOptimizationResults.IsOptimizationCompleted = true;
                            // Joins the error code and the location text with |^| and keeps the
                            // original exception as the inner one. DoWork reports this as Failed.
                            throw new Exception("ALTERR_RDFOPTCONTROLLER_007" + "|^|" +
                                                RdfOptimizationParameters.RdfOptimizationSelector.BackupLocation?.ToString(),
                                unwrappedException);
                        }
                    }
                }

                // Reached only after every selected realm has been processed without an exception.
                RdfOptimizationResults.IsOptimizationCompleted = true;
            }
            finally
            {
                // Detaches the handler and disposes the shared ControlEvents on every exit from
                // the loop, including exceptions.
                if (controlEvents != null)
                {
                    controlEvents.StateChange -= DataTransferProgressEvent;
                    controlEvents.Dispose();
                }
            }
            
            Log(currentMethodName, "All realms Analyzed. Total Failed Blocks: " + TotalAnalyzedFailedBlocks.ToString(System.Globalization.CultureInfo.InvariantCulture));
            Log(currentMethodName, "Rdf Optimization Success");
        }

        /// <summary>
        /// Selects and health-checks the realm, then starts a dedup service for it and runs one
        /// optimization pass, adding the freed bytes to TotalFreed. The service is stopped whether
        /// the pass succeeds or fails, and a failure to stop is only logged.
        /// </summary>
        private void PerformingRdfOptimization(Guid realmId, RepositoryProvider repo, IControlEvents controlEvents)
        {
            var currentMethodName = MethodBase.GetCurrentMethod().Name;

            using (Logger.TraceRegion(this, MethodBase.GetCurrentMethod(), "Performing Rdf Optimization for realm: " + realmId))
            {
                Log(currentMethodName, "Opening realm: " + realmId);
                repo.SelectRealm(realmId, FileMode.Open);
                // The health check runs before a dedup service is created, so an unhealthy realm
                // throws without starting one.
                repo.CheckRealmHealth();

                var realmFolder = repo.SelectedRealmPathProvider.RealmBasePath;
                Log(currentMethodName, "Got Realm Folder: " + realmFolder);

                // Created per realm with the job's id and store token. It sits outside the try
                // block, so if creation throws, the stop logic in the finally does not run.
                var dedupService = DedupProviderFactory.DedupProvider.CreateDedupService(DedupServiceDetails, true, Job.ID, Job.StoreAuthToken, realmId,
                                                ConfigurationProvider, Logger);

                IRdfOptimizationProvider opt = null;
                try
                {
                    Log(currentMethodName, "Got Dedup Service");
                    dedupService.Start(realmId);
                    Log(currentMethodName, "Dedup Service Started");

                    var dataVerificationProvider = DedupProviderFactory.GetDataVerificationProvider(dedupService, ConfigurationProvider, TemporaryFolderProvider.FolderPath, Logger);

                    // The using block disposes the provider before the finally block unsubscribes
                    // through opt, which by then refers to the disposed instance.
                    using (opt = DedupProviderFactory.GetRdfOptimizationProvider(dedupService, ConfigurationProvider, TemporaryFolderProvider.FolderPath, dataVerificationProvider,
                                                                            controlEvents, Logger, RdfOptimizationParameters.RdfOptimizationSelector.BackupLocation,
                                                                            realmId, RdfOptimizationParameters.RootFolderName))
                    {
                        opt.ProgressEvent += OnProgressEvent;

                        // The returned byte count is added to the running total. For example,
                        // 1,048,576 freed after 2,097,152 from earlier realms gives 3,145,728.
                        var freed = opt.PerformOptimizationPass();

                        RdfOptimizationResults.TotalFreed += freed;
                        Log(currentMethodName,
                            string.Format("Freed in realm: {0} B ({1}), total: {2} B ({3})", freed, StringUtilities.FormatBytesAsHumanReadable(freed),
                            RdfOptimizationResults.TotalFreed, StringUtilities.FormatBytesAsHumanReadable(RdfOptimizationResults.TotalFreed)));
                    }
                }
                finally
                {
                    if (opt != null)
                    {
                        opt.ProgressEvent -= OnProgressEvent;
                    }

                    //Stop Dedup Service.
                    try
                    {
                        // Stop failures are only logged, so they do not replace an exception
                        // already leaving the try block.
                        if (dedupService != null)
                        {
                            dedupService.Stop();
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.TraceWarning(this, MethodBase.GetCurrentMethod(), "Failed to stop dedup service", e);
                    }

                    Log(currentMethodName, "Dedup Service stopped");
                    Log(currentMethodName, string.Format("Rdf Optimization for {0} Complete", realmId));
                }
            }
        }

        /// <summary>
        /// Starts the active-time clock and arms a one-shot timer; a period of 0 makes the callback
        /// run once after dueTime milliseconds.
        /// </summary>
        private void StartCancelOperationTimer(long dueTime)
        {
            StartActiveTime();
            Log(MethodBase.GetCurrentMethod().Name, $"Operation started at {DateTime.Now} which is not allowed more than {dueTime} milliseconds.");

            _timerAbortOperation = new System.Threading.Timer(TimerCancelOperationCallback, null, dueTime, 0);
        }

        private void TimerCancelOperationCallback(Object state)
        {
            // Disposes its own timer first, then asks the controller to abort.
            _timerAbortOperation.Dispose();

            Abort();

            Log(MethodBase.GetCurrentMethod().Name, $"Callback executed at {DateTime.Now} .");
        }

        /// <summary>
        /// Looks for RdfOverride.txt in the override folder under the parent of the profile folder.
        /// </summary>
        private void SetupOverrides()
        {
            var overrideFolder = Paths.Combine(ProviderFactory.ProfileFolderProvider.ProfileFolderParent, Resources.Strings.FileAndFolderNames.OverrideFolder);
            overrideFolder = Paths.Combine(overrideFolder, "RdfOverride.txt");

            _rdfOverrides = RdfOverrides.DeSerialize(overrideFolder);

            if (_rdfOverrides != null)
                Logger.Trace(this, MethodBase.GetCurrentMethod(), _rdfOverrides, "Rdf Overrides");
            else
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "No Rdf Overrides file present.");
        }

        /// <summary>
        /// Timeouts are given in hours and converted to milliseconds; for example, 3 hours gives 3
        /// × 3600 × 1000 = 10,800,000 ms. A command-line value of 0 or more wins, then the override
        /// file, and otherwise the two-day default stays. A value of 0 gives a due time of 0, so
        /// the timer fires at once.
        /// </summary>
        private void LoadOverridesParamaters()
        {
            //Explicit commandline paramater for operation timeout overides the default and the overrides paramater
            if (specificOperationTimeout >= 0)
            {
                _rdfOperationTimeout = 3600 * 1000L * specificOperationTimeout;
                Log(MethodBase.GetCurrentMethod().Name, $"An explicit operation timeout was supplied: {_rdfOperationTimeout} milliseconds .");
                return;
            }

            if (_rdfOverrides != null)
            {
                _rdfOperationTimeout = 3600 * 1000L * _rdfOverrides.OperationTimeout;
                Log(MethodBase.GetCurrentMethod().Name, $"Rdf Override file was found and rdfOperationTimeout is set to {_rdfOperationTimeout} milliseconds .");
            }
            else
                Log(MethodBase.GetCurrentMethod().Name, "No Rdf Override file to load.");
        }
    }
}
