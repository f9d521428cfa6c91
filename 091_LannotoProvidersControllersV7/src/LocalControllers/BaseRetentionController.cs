/*
 * Runs the retention step for one virtual machine and turns its outcome into a
 * RetentionOperationResult. DoWork starts the active timer, stops early if the job is cancelled,
 * gets a disposable temporary folder, then calls InitialiseParameters and
 * CreateDataVerificationResults in that order, since the second reads the parameters the first
 * sets. Unless SkipRetention was set, it then runs the pre, main and post steps, where the main
 * step is supplied by a subclass. Each kind of exception maps to a result state plus an error
 * message. The static GetConfigurationData builds the preloaded config from the database and dedup
 * provider, and SetConfigurationData clears BackupTaken on matching reset flags once retention is
 * done.
 */
#region Imports

using Lannoto.Base.Errors;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.Exceptions.Licensing;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Jobs.OperationParameters;
using Lannoto.Contracts.Data.Jobs.OperationResults;
using Lannoto.Contracts.Data.Jobs.OperationRetrospective;
using Lannoto.Contracts.Data.Jobs.PreloadedConfig;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.ControllersV5;
using Lannoto.Resources.Strings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

#endregion Imports

namespace Lannoto.Providers.ControllersV7.LocalControllers
{
    public abstract class BaseRetentionController : BaseOperationController
    {
        #region Protected Members and Properties

        /// <summary>
        /// Set in DoWork and disposed there only when the job succeeds; it is reset to null at the
        /// start of each run.
        /// </summary>
        protected Contracts.Interfaces.PathBuilders.IDisposableTemporaryFolderProvider TemporaryFolderProvider;
        protected RetentionV7Parameters RetentionV7Parameters;
        protected RetentionV7PreloadedConfig RetentionPreloadedConfig;
        protected DedupService DedupServiceDetails;
        /// <summary>
        /// Built once in the constructor and passed to GetConfigurationData when the job carries no
        /// preloaded config.
        /// </summary>
        protected readonly IConfigurationProvider ConfigurationProvider;
        /// <summary>
        /// Not assigned in this class; whatever value it holds when a result is built is passed
        /// into RetentionOperationResult.ArchivedClusterVmIdentifiers.
        /// </summary>
        protected List<ClusterVmIdentifier> ArchivedClusterVmIdentifiers;
        /// <summary>
        /// Set only by InitialiseParameters when a drive rotation location cannot be prepared;
        /// DoWork then skips the pre, main and post steps but still reports Success.
        /// </summary>
        protected bool SkipRetention;
        /// <summary>
        /// Created by CreateDataVerificationResults after parameters are loaded, and attached to
        /// every result built afterwards.
        /// </summary>
        protected DataVerificationResults dataVerificationResults;

        #endregion Protected Members and Properties

        #region Constructors

        protected BaseRetentionController(Job job, IProviderFactory providerFactory, ILogProvider logProvider,
            bool remote, string remoteInvokerAddress = "") : base(job, providerFactory, logProvider, remote, remoteInvokerAddress)
        {
            if (logProvider != null) logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), "ctor"), "Instantiating BaseRetentionController");
            // Uses ProviderFactory and Logger from the base constructor, which has already run at
            // this point.
            ConfigurationProvider = ProviderFactory.DedupProvider.CreateConfigurationProvider(ProviderFactory.ProfileFolderProvider, Logger);
        }

        #endregion Constructors

        #region Parameter/Config Setup

        /// <summary>
        /// Loads the preloaded config and parameters, resets the retrospective and progress, then
        /// prepares the backup location. It throws on bad parameters or an unusable non-rotation
        /// location, and DoWork maps those exceptions to a Failed result.
        /// </summary>
        private void InitialiseParameters()
        {
            var methodLabel = MethodBase.GetCurrentMethod().Name;

            // A config already attached to the job is reused; otherwise it is loaded and stored
            // back on the job so later users of the job see the same instance.
            RetentionPreloadedConfig = Job.PreloadedConfig as RetentionV7PreloadedConfig;
            if (RetentionPreloadedConfig == null)
            {
                Log(MethodBase.GetCurrentMethod().Name, "PreloadedConfig is NULL. Must call GetConfigurationData");
                RetentionPreloadedConfig = (RetentionV7PreloadedConfig)GetConfigurationData(Job, ProviderFactory.Config, ProviderFactory.LicensingProvider, ConfigurationProvider, ProviderFactory.DedupProvider, ProviderFactory.ProfileFolderProvider, Logger);
                Job.PreloadedConfig = RetentionPreloadedConfig;
            }

            Log(MethodBase.GetCurrentMethod().Name, "PreloadedConfig cast to RetentionV7PreloadedConfig");

            if (Job.OperationParameters == null) throw new ArgumentNullException(Job.GetType().ToString(), "BaseOperationParameters are not not set to an instance");
            // The exact type is compared, so a subclass of RetentionV7Parameters is rejected here
            // even though the cast below would accept it.
            if (Job.OperationParameters.GetType() != typeof(RetentionV7Parameters)) throw new InvalidCastException("BaseOperationParameters are not of type RetentionV7Parameters");

            RetentionV7Parameters = Job.OperationParameters as RetentionV7Parameters;

            if (RetentionV7Parameters == null) throw new InvalidCastException("BaseOperationParameters are not of type RetentionV7Parameters");

            Log(methodLabel, string.Format("Retention Type: {0}", RetentionV7Parameters.RetentionType));

            // Each run starts with a fresh retrospective, which replaces anything left on the job.
            Job.OperationRetrospective = new RetentionV7Retrospective();

            DedupServiceDetails = RetentionPreloadedConfig.DedupServiceDetails;

            if (DedupServiceDetails == null)
            {
                Log(MethodBase.GetCurrentMethod().Name, "No dedup service details provided");
            }
            else
            {
                Log(MethodBase.GetCurrentMethod().Name, "dedup service details provided");
                Log(MethodBase.GetCurrentMethod().Name, "ID:      " + DedupServiceDetails.Id);
                Log(MethodBase.GetCurrentMethod().Name, "Address: " + DedupServiceDetails.Address);
                Log(MethodBase.GetCurrentMethod().Name, "Port:    " + DedupServiceDetails.Port);
            }

            Log(MethodBase.GetCurrentMethod().Name, "Job OperationRetrospective set");

            if (Logger != null)
            {
                Log(methodLabel, "RetentionV7Param RestoreFromLocation: " + RetentionV7Parameters.RestoreFromLocation);
            }

            if (RetentionPreloadedConfig == null)
            {
                Log(MethodBase.GetCurrentMethod().Name, "Cannot set password from config with a null PreloadedConfig");
                throw new Exception("ALTERR_BASERETENTIONCONTROLLER_002");
            }

            // The progress shown while the location is prepared is a marquee with abort and pause
            // disabled; later steps change this same object.
            ProgressObject = new BaseProgressObject
            {
                AllowAbort = false,
                AllowPause = false,
                ShowMarquee = true,
                CurrentOperationCode = "RETAIN",
                CurrentSubOperationCode = "PREPARING"
            };

            SetProgressObject(ProgressObject);

            Log(methodLabel, "Preparing backup location...");

            // Prepare drive
            var error = false;
            // A false return counts as failure. If PrepareBackupLocation throws on a drive
            // rotation pool, the exception is swallowed and error stays false, so control falls
            // into the skip branch below. For example, a missing rotation drive leads to
            // SkipRetention = true instead of a thrown exception.
            try
            {
                error = ProviderFactory.BackupLocationPoolManager.PrepareBackupLocation(ProviderFactory.DriveProvider, Logger, RetentionV7Parameters.RestoreFromLocation, false);
            }
            catch (Exception exc)
            {
                // Was drive rotation
                if (!RetentionPreloadedConfig.BackupLocationPool.IsDriveRotation())
                {
                    Log(methodLabel, "Failed to prepare backup location", exc);
                    // Really failed to prepare storage drive
                    throw;
                }
            }

            // A non-rotation pool that reports failure ends the job with an exception. A rotation
            // pool only marks the run as skipped.
            if (!error)
            {
                if (RetentionPreloadedConfig.BackupLocationPool.IsDriveRotation())
                {
                    SkipRetention = true;
                    Log(methodLabel, "Drive rotation location could not be prepared - Skipping retention");
                }
                else
                {
                    Log(methodLabel, "Location could not be prepared");
                    throw new Exception("ALTERR_DRIVELOCATION_001");
                }
            }

            Log(methodLabel, "Exiting " + methodLabel);
        }

        private void CreateDataVerificationResults()
        {
            // Starts with no affected realms, 0 percent and the full scan not complete; nothing in
            // this class updates these values later.
            dataVerificationResults = new DataVerificationResults
            {
                AffectedRealms = new List<DataVerificationRealmResult>(),
                BackupLocation = RetentionV7Parameters.RestoreFromLocation,
                FullScanComplete = false,
                Percentage = 0
            };
        }

        #endregion Parameter/Config Setup

        #region Result Handling

        /// <summary>
        /// Stops the active timer and fills in timings with fractions cut off. For example, an
        /// active time of 12.9 s is stored as 12, and TotalDuration runs from Job.OperationTime to
        /// now. File and size counters are always reported as 0. It may be called twice in one run,
        /// once in a catch and again in the finally handler.
        /// </summary>
        private BaseOperationResult BuildOperationResult(BaseResult result, bool warningIcon = false)
        {
            Log(MethodBase.GetCurrentMethod().Name, "Building retention result: " + result);

            StopActiveTime();

            var timeEnded = DateTime.Now;

            var operationResult = new RetentionOperationResult
            {
                TimeEnded = timeEnded,
                TimeStarted = Job.OperationTime,
                ActiveDuration = (long)ActiveTime.TotalSeconds,
                JobResult = result,
                TotalDuration = (long)timeEnded.Subtract(Job.OperationTime).TotalSeconds,
                DataVerificationResults = dataVerificationResults,
                FilesProcessedCount = 0,
                OriginalSizeProcessed = 0,
                TreatedSizeProcessed = 0,
                HasWarnings = warningIcon,
                ArchivedClusterVmIdentifiers = ArchivedClusterVmIdentifiers
            };

            return operationResult;
        }

        #endregion Result Handling

        #region Work Checking

        /// <summary>
        /// Clears the file and byte counters so the main step starts its progress from zero.
        /// </summary>
        private void PreRetentionOperations()
        {
            Log(MethodBase.GetCurrentMethod().Name, "Pre-retention operations...");

            ProgressObject.FileTotal = 0;
            ProgressObject.Total = 0;
            ProgressObject.Current = 0;
            ProgressObject.FileCurrent = 0;
            ProgressObject.ShowMarquee = true;

            SetProgressObject(ProgressObject);
        }

        /// <summary>
        /// Marks the progress as completing with abort disabled. Subclasses can call it too, since
        /// it is protected.
        /// </summary>
        protected void PostRetentionOperations()
        {
            Log(MethodBase.GetCurrentMethod().Name, "Post retention operations...");

            ProgressObject.CurrentSubOperationCode = "RETAIN";
            ProgressObject.CurrentSubOperationCode = "COMPLETING";
            ProgressObject.ShowMarquee = true;
            ProgressObject.AllowAbort = false;
            ProgressObject.FileTotal = 0;

            SetProgressObject(ProgressObject);
        }

        #endregion Work Checking

        #region Main/After Work

        /// <summary>
        /// Supplied by subclasses to do the real retention work. It runs only when SkipRetention is
        /// false, and any exception it throws is mapped to a result by DoWork.
        /// </summary>
        protected abstract void MainRetentionOperations();

        protected override BaseOperationResult DoWork()
        {
            var methodLabel = MethodBase.GetCurrentMethod().Name;

            ErrorMessage mainErrorMessage = null;
            BaseOperationResult result = null;
            // Cleared so the dispose check in the finally block reflects only a folder created in
            // this run.
            TemporaryFolderProvider = null;

            try
            {
                Logger.StartRegion(Logger.GetTypeMethodLabel(GetType().ToString(), methodLabel), "Retention Controller: Virtual Machine = " + Job.VirtualMachineSystemId + " (" + Job.VmName + ")");

                StartActiveTime();

                // A cancelled job shows a CANCELLING progress object and throws at once, so no
                // temporary folder or parameters are created. The OperationCanceledException
                // handler then returns Cancelled with the warning flag set.
                if (Job.Cancelled == true)
                {
                    ProgressObject = new BaseProgressObject
                    {
                        AllowAbort = false,
                        AllowPause = false,
                        ShowMarquee = true,
                        CurrentOperationCode = "RETAIN",
                        CurrentSubOperationCode = "CANCELLING"
                    };
                    throw new OperationCanceledException();
                }

                TemporaryFolderProvider = ProviderFactory.GetIDisposableTempFolderProvider(Logger, FileAndFolderNames.DataTransferTemp);

                Log(methodLabel, "Using temporary folder: " + TemporaryFolderProvider.FolderPath);

                // Must come before CreateDataVerificationResults, which reads
                // RetentionV7Parameters.RestoreFromLocation.
                InitialiseParameters();

                CreateDataVerificationResults();

                if (!SkipRetention)
                {
                    PreRetentionOperations();
                    MainRetentionOperations();
                    PostRetentionOperations();
                }

                // A skipped run also lands here and is reported as Success, with the warning flag
                // taken from WarningIcon.
                result = BuildOperationResult(BaseResult.Success, WarningIcon);
            }
            catch (ControllerException exception)
            {
                // ControllerException already carries its own error message and result state; a
                // top-level item is added and its BaseResult is kept.
                mainErrorMessage = exception.ErrorMessage;

                mainErrorMessage.AddTopLevelItem("ALTERR_BASERETENTIONCONTROLLER_006", ErrorMessageOperationType.None);
                result = BuildOperationResult(exception.BaseResult);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is logged with Error severity rather than FatalError, and the
                // result carries the warning flag.
                mainErrorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_BASERETENTIONCONTROLLER_007"), Job.ID, ErrorMessageOperationType.Retention, ErrorMessageSeverity.Error, true);
                result = BuildOperationResult(BaseResult.Cancelled, true);
            }
            catch (Exception exception)
            {
                // Any other exception becomes a FatalError message wrapping the original and a
                // Failed result; the catch order makes sure the two more specific handlers above
                // are tried first.
                Log(MethodBase.GetCurrentMethod().Name, "MAIN EXCEPTION IN CONTROLLER:", exception);

                mainErrorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_BASERETENTIONCONTROLLER_008", exception), Job.ID, ErrorMessageOperationType.Retention, ErrorMessageSeverity.FatalError, false);
                result = BuildOperationResult(BaseResult.Failed);
            }
            finally
            {
                try
                {
                    if (mainErrorMessage != null)
                    {
                        // Missing host or VM identity values are stored as empty strings, not
                        // null.
                        mainErrorMessage.HostGuid = Job.HostId ?? "";
                        mainErrorMessage.HostName = Job.HostName ?? "";
                        mainErrorMessage.VmGuid = Job.VirtualMachineSystemId ?? "";
                        mainErrorMessage.VmName = Job.VmName ?? "";

                        Log(methodLabel, "MAIN EXCEPTION: Adding main error message object:");
                        AddErrorMessage(mainErrorMessage);
                    }

                    // The temporary folder is removed only after success; after a failure or
                    // cancellation it is left in place.
                    if (TemporaryFolderProvider != null && result != null && result.JobResult == BaseResult.Success)
                    {
                        TemporaryFolderProvider.Dispose();
                    }

                    // COMPLETED is set on every path, including failure and cancellation.
                    ProgressObject.CurrentSubOperationCode = "COMPLETED";
                    SetProgressObject(ProgressObject);
                }
                catch (Exception exception)
                {
                    // Any exception raised during the cleanup above is logged under a label that
                    // shows whether the job had succeeded up to that point.
                    Log(MethodBase.GetCurrentMethod().Name, ((result != null) && (result.JobResult == BaseResult.Success)) ? "MAIN EXCEPTION: Adding error message encountered in finally block:" : "ADDITIONAL EXCEPTION: Adding error message encountered in finally block:");
                    ErrorMessage errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_BASERETENTIONCONTROLLER_009", exception), Job.ID, ErrorMessageOperationType.Retention, ErrorMessageSeverity.FatalError, false);
                    AddErrorMessage(errorMessage);
                    // Only a Success result is downgraded to Failed; Cancelled and Failed results
                    // stay unchanged, and a null result stays null.
                    if ((result != null) && (result.JobResult == BaseResult.Success))
                    {
                        result = BuildOperationResult(BaseResult.Failed);
                    }
                }
                finally
                {
                    // Runs in an inner finally so the log region opened at the start of DoWork is
                    // always closed, even if cleanup fails.
                    Logger.EndRegion(Logger.GetTypeMethodLabel(GetType().ToString(), methodLabel), "Retention Controller");

                    if (result != null) Log(MethodBase.GetCurrentMethod().Name, "CONTROLLER RESULT = " + result.JobResult);
                }
            }

            Log(methodLabel, "Exiting DoWork");
            return result;
        }

        #endregion Main/After Work

        #region Static Config Setup

        /// <summary>
        /// Throws InvalidCastException if the job's parameters are not RetentionV7Parameters. The
        /// pool is looked up by RestoreFromLocation.BackupLocationPoolId, and the database context
        /// and unit of work are disposed before the dedup service details are fetched.
        /// </summary>
        public static BasePreloadedConfig GetConfigurationData(Job job, Contracts.Interfaces.Config.IConfig config, Contracts.Interfaces.Licensing.ILicensing licensingProvider, IConfigurationProvider configurationProvider,
            Contracts.Interfaces.DataTransfer.Dedup.IDedupProvider dedupProvider, Contracts.Interfaces.PathBuilders.IProfileFolderProvider profileFolderProvider, ILogProvider logProvider)
        {
            logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Getting Configuration Data");

            var retentionParameters = (RetentionV7Parameters)job.OperationParameters;
            BackupLocationPool backupLocationPool;
            using (var configContext = config.DbContext)
            using (var unitOfWork = configContext.CreateUnitOfWork(true))
            {
                backupLocationPool = unitOfWork.BackupLocationPools.Get(retentionParameters.RestoreFromLocation.BackupLocationPoolId);
            }

            var preloadedConfig = new RetentionV7PreloadedConfig
            {
                DedupServiceDetails = dedupProvider.GetDedupServiceDetails(configurationProvider, profileFolderProvider, logProvider),
                BackupLocationPool = backupLocationPool
            };

            return preloadedConfig;
        }

        /// <summary>
        /// Does nothing for a null or empty list. Any exception is logged and swallowed, so callers
        /// never see a failure here.
        /// </summary>
        public static void SetConfigurationData(Job job, IConfig config, List<ClusterVmIdentifier> clusterVmIdentifiers, ILogProvider logProvider)
        {
            var methodLabel = MethodBase.GetCurrentMethod().Name;

            try
            {
                if ((clusterVmIdentifiers != null) && (clusterVmIdentifiers.Any()))
                {
                    logProvider.Trace(methodLabel, "Setting configuration data");

                    using (var configContext = config.DbContext)
                    using (var unitOfWork = configContext.CreateUnitOfWork(false))
                    {
                        RetentionV7Parameters retentionParameters = (RetentionV7Parameters)job.OperationParameters;

                        foreach (ClusterVmIdentifier clusterVmIdentifier in clusterVmIdentifiers)
                        {
                            // Is true when the root folder name equals
                            // FileAndFolderNames.V7BasePath, and selects which reset flag is read
                            // for each VM.
                            bool isMetaData = retentionParameters.RootFolderName == FileAndFolderNames.V7BasePath;

                            ResetFlag resetFlag = unitOfWork.ResetFlags.Get(clusterVmIdentifier, retentionParameters.RestoreFromLocation, isMetaData);

                            // VMs without a matching reset flag are skipped without logging.
                            if (resetFlag != null)
                            {
                                resetFlag.BackupTaken = false;
                                unitOfWork.ResetFlags.Upsert(resetFlag);
                                logProvider.Trace(methodLabel, "Updated reset flag after retention:");
                                logProvider.Trace(methodLabel, resetFlag.GetLogInformation());
                            }
                        }

                        // Saved once after the loop, so the flag updates are sent to the database
                        // in a single SaveChanges call.
                        unitOfWork.SaveChanges();
                    }
                    logProvider.Trace(methodLabel, "Updated Reset Flags");
                }
            }
            catch (Exception e)
            {
                logProvider.Trace(methodLabel, "Failed to set retention configuration data", e);
            }
        }

        #endregion Static Config Setup
    }
}
