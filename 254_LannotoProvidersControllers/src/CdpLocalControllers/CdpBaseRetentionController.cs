/*
 * Runs one retention job as a fixed sequence that derived controllers fill in by implementing
 * MainRetentionOperations. DoWork starts the timer, checks for cancellation, creates a temporary
 * folder and calls InitialiseParameters, which validates the job's preloaded config and parameters
 * and prepares the backup location. If preparation did not set SkipRetention, DoWork then runs the
 * pre, main and post steps. Every outcome, whether success, controller error, cancellation or
 * other exception, goes through BuildOperationResult. That method stops the timer, rewrites
 * billing details for drive-type locations and packs the shared fields into a
 * RetentionOperationResult. A nested finally records any error message, sets the progress object
 * to COMPLETED and closes the log region.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

using Lannoto.Base.Crypto;
using Lannoto.Base.Data.Comparers;
using Lannoto.Base.Errors;
using Lannoto.Base.FileSystem;
using Lannoto.Base.Utilities;
using Lannoto.Common.Backup;
using Lannoto.Contracts.Data.Backups;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.Controllers.Stats;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.Head;
using Lannoto.Contracts.Data.Head.Backups;
using Lannoto.Contracts.Data.History;
using Lannoto.Contracts.Data.Jobs.OperationParameters;
using Lannoto.Contracts.Data.Jobs.OperationResults;
using Lannoto.Contracts.Data.Jobs.OperationRetrospective;
using Lannoto.Contracts.Data.Jobs.PreloadedConfig;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.Update.V74Dedup;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.BackupServer;
using Lannoto.Contracts.Interfaces.BackupServer.BackupLocation;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.HyperV;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Mappers;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Resources.Strings;

namespace Lannoto.Providers.Controllers.CdpLocalControllers
{
    /// <summary>
    /// Defines the <see cref="CdpBaseRetentionController" />
    /// </summary>
    public abstract class CdpBaseRetentionController : BaseOperationController
    {
        /// <summary>
        /// Defines the TemporaryFolderPathProvider
        /// </summary>
        protected IDisposableTemporaryFolderProvider TemporaryFolderProvider;

        /// <summary>
        /// Defines the RetentionParameters
        /// </summary>
        protected RetentionV7Parameters RetentionV7Parameters;

        /// <summary>
        /// Defines the RetentionPreloadedConfig
        /// </summary>
        protected RetentionV7PreloadedConfig RetentionPreloadedConfig;

        /// <summary>
        /// Defines the DedupServiceDetails
        /// </summary>
        protected DedupService DedupServiceDetails;

        /// <summary>
        /// Defines the ConfigurationProvider
        /// </summary>
        protected readonly IConfigurationProvider ConfigurationProvider;

        /// <summary>
        /// Defines the ArchivedClusterVmIdentifiers
        /// </summary>
        protected List<ClusterVmIdentifier> ArchivedClusterVmIdentifiers;

        /// <summary>
        /// Defines the SkipRetention
        /// </summary>
        protected bool SkipRetention;

        /// <summary>
        /// Defines the dataVerificationResults
        /// </summary>
        protected DataVerificationResults dataVerificationResults;

        /// <summary>
        /// Defines the StorageBillingVmDetailsList
        /// </summary>
        protected List<StorageBillingVmDetails> StorageBillingVmDetailsList;

        /// <summary>
        /// Defines the MainRetentionOperations
        /// </summary>
        protected abstract void MainRetentionOperations();

        /// <summary>
        /// Defines the CdpBaseRetentionController
        /// </summary>
        /// <param name="job">Parameter of type <see cref="Job"/></param>
        /// <param name="providerFactory">Parameter of type <see cref="IProviderFactory"/></param>
        /// <param name="controllerLoggerPathBuilder">Parameter of type <see cref="IControllerLoggerPathBuilder"/></param>
        /// <param name="logProviderFactory">Parameter of type <see cref="ILogProviderFactory"/></param>
        /// <param name="logProvider">Parameter of type <see cref="ILogProvider"/></param>
        protected CdpBaseRetentionController(
            Job job,
            IProviderFactory providerFactory,
            IControllerLoggerPathBuilder controllerLoggerPathBuilder,
            ILogProviderFactory logProviderFactory,
            ILogProvider logProvider)
            : base(
                job: job, 
                providerFactory: providerFactory, 
                controllerLoggerPathBuilder: controllerLoggerPathBuilder, 
                logProviderFactory: logProviderFactory, 
                logProvider: logProvider)
        {
            // The trace is written only when a log provider was passed in. A null provider is
            // tolerated here.
            if (logProvider != null)
            {
                logProvider.Trace(
                    logProvider.GetTypeMethodLabel(this.GetType().ToString(), "ctor"),
                    "Instantiating BaseRetentionController");
            }
            // Built once per controller and readonly, so every derived controller shares this
            // configuration provider. It comes from the dedup provider, using the profile folder
            // provider and this.Logger.
            this.ConfigurationProvider = this.ProviderFactory.DedupProvider.CreateConfigurationProvider(
                this.ProviderFactory.ProfileFolderProvider, this.Logger);
        }

        /// <summary>
        /// Defines the InitialiseParameters
        /// </summary>
        private void InitialiseParameters()
        {
            //          -- Vars
            string MethodName = MethodBase.GetCurrentMethod().Name;

            //          -- Get preloaded config
            this.RetentionPreloadedConfig = this.Job.PreloadedConfig as RetentionV7PreloadedConfig;
            // The `as` cast gives null both when no config is attached and when the config is of
            // another type. Both cases stop initialisation here with an ArgumentNullException.
            if (this.RetentionPreloadedConfig == null)
            {
                this.Log(MethodBase.GetCurrentMethod().Name, "PreloadedConfig is NULL");
                throw new ArgumentNullException("PreloadedConfig");
            }
            else
            {
                this.Log(MethodBase.GetCurrentMethod().Name, "PreloadedConfig cast to RetentionV7PreloadedConfig");
            }

            //          -- Get parameters
            if (this.Job.OperationParameters == null)
            {
                // A job with no operation parameters fails before any type check is tried.
                throw new ArgumentNullException(this.Job.GetType().ToString(),
                    "BaseOperationParameters are not not set to an instance");
            }

            // The check compares exact types, so an object of a class derived from
            // RetentionV7Parameters is rejected here, even though the `as` cast below would accept
            // it.
            if (this.Job.OperationParameters.GetType() != typeof(RetentionV7Parameters))
            {
                throw new InvalidCastException("BaseOperationParameters are not of type RetentionV7Parameters");
            }

            // Once the exact type has matched, this cast cannot yield null. The null check below
            // is a second guard on the same condition.
            this.RetentionV7Parameters = this.Job.OperationParameters as RetentionV7Parameters;
            if (this.RetentionV7Parameters == null)
            {
                throw new InvalidCastException("BaseOperationParameters are not of type RetentionV7Parameters");
            }

            this.Log(
                MethodName,
                $"Retention Type: {this.RetentionV7Parameters.RetentionType}");

            //          -- Create new result class
            this.Job.OperationRetrospective = new RetentionV7Retrospective();

            // Configuration paths
            this.DedupServiceDetails = this.RetentionPreloadedConfig.DedupServiceDetails;

            //        -- Log dedup service details
            if (this.DedupServiceDetails == null)
            {
                // Missing dedup service details are only logged, not treated as an error.
                // DedupServiceDetails can therefore be null when derived controllers run.
                this.Log(MethodBase.GetCurrentMethod().Name, "No dedup service details provided");
            }
            else
            {
                this.Log(MethodBase.GetCurrentMethod().Name, "dedup service details provided");
                this.Log(MethodBase.GetCurrentMethod().Name, "ID:      " + this.DedupServiceDetails.Id);
                this.Log(MethodBase.GetCurrentMethod().Name, "Address: " + this.DedupServiceDetails.Address);
                this.Log(MethodBase.GetCurrentMethod().Name, "Port:    " + this.DedupServiceDetails.Port.ToString());
            }

            this.Log(MethodBase.GetCurrentMethod().Name, "Job OperationRetrospective set");

            //          -- Logging
            if (this.Logger != null)
            {
                // The parameter is logged only when a logger exists. The Log calls around it run
                // regardless of this check.
                this.Log(MethodName, "RetentionV7Param RestoreFromLocation: " +
                                     this.RetentionV7Parameters.RestoreFromLocation);
            }

            // An existing list is kept along with its entries. Otherwise an empty list is created,
            // so BuildOperationResult always has a non-null list to pass to
            // FixStorageBillingVmDetailsAndUpdate once this method has run.
            if (this.StorageBillingVmDetailsList == null)
                this.StorageBillingVmDetailsList = new List<StorageBillingVmDetails>();

            if (this.RetentionPreloadedConfig == null)
            {
                this.Log(MethodBase.GetCurrentMethod().Name, "Cannot set password from config with a null PreloadedConfig");
                throw new Exception("ALTERR_BASERETENTIONCONTROLLER_002");
            }

            // Replaces any earlier progress object. Abort and pause are disabled, and a marquee is
            // shown because no totals are known during preparation.
            this.ProgressObject = new BaseProgressObject
            {
                AllowAbort = false,
                AllowPause = false,
                ShowMarquee = true,
                CurrentOperationCode = "RETAIN",
                CurrentSubOperationCode = "PREPARING"
            };

            this.SetProgressObject(this.ProgressObject, false);

            //          -- Run checks
            this.Log(MethodName, "Root folder name: " + RetentionV7Parameters.RootFolderName);
            this.Log(MethodName, "Retention type: " + RetentionV7Parameters.RetentionType.ToString());
            // Recovery-point GFS retention is allowed only under the V7S base path, compared
            // ignoring case. For example, a root folder equal to that path in different letter
            // case passes, while any other root folder with RecoveryPointGFS throws. Other
            // retention types accept any root folder.
            if (!RetentionV7Parameters.RootFolderName.Equals(
                    FileAndFolderNames.V7SBasePath,
                    StringComparison.OrdinalIgnoreCase) &&
                RetentionV7Parameters.RetentionType == RetentionType.RecoveryPointGFS)
            {
                throw new InvalidOperationException(RetentionV7Parameters.RootFolderName +
                                                    " is not supported when Retention Type is: " +
                                                    RetentionV7Parameters.RetentionType.ToString());
            }

            // For a drive rotation pool, the thread first blocks for 30 seconds. That delay is
            // added to every drive rotation run, before preparation starts.
            this.Log(MethodName, "Preparing backup location...");
            
            // Give the drive some time before accessing it
            if (this.RetentionPreloadedConfig.BackupLocationPool != null &&
                this.RetentionPreloadedConfig.BackupLocationPool.IsDriveRotation()) { Thread.Sleep(TimeSpan.FromSeconds(30)); }

            // Starts as false, so an exception swallowed below for drive rotation leaves it false
            // and leads to the skip branch.
            bool prepResult = false;
            try
            {
                // Prepares the location the job restores from, using the drive provider and this
                // controller's logger.
                prepResult = this.ProviderFactory.BackupLocationPoolManager.PrepareBackupLocation(
                    this.ProviderFactory.DriveProvider,
                    this.Logger,
                    this.RetentionV7Parameters.RestoreFromLocation,
                    false,
                    false);
            }
            catch (Exception e)
            {
                // Only non-rotation pools log and rethrow. For drive rotation the exception is
                // dropped without logging, and control continues to the prepResult check.
                if (!this.RetentionPreloadedConfig.BackupLocationPool.IsDriveRotation())
                {
                    this.Log(MethodName, "Failed to prepare backup location", e);
                    throw;
                }
            }

            // A failed preparation has two outcomes. A drive rotation pool leads to a skipped
            // retention, and any other pool leads to a failed job.
            if (!prepResult)
            {
                if (this.RetentionPreloadedConfig.BackupLocationPool.IsDriveRotation())
                {
                    // With this flag set, DoWork skips the pre, main and post steps but still
                    // builds a Success result.
                    this.SkipRetention = true;
                    this.Log(MethodName, "Drive rotation location could not be prepared - Skipping retention");
                }
                else
                {
                    this.Log(MethodName, "Location could not be prepared");
                    // Propagates out of InitialiseParameters into DoWork's general exception
                    // handler, which reports the job as Error.
                    throw new Exception("ALTERR_DRIVELOCATION_001");
                }
            }

            this.Log(MethodName, "Exiting " + MethodName);

        }

        #region Data Remissal

        // Creates a new DataVerificationResults to the dataVerificationResults property,
        // and initialises the DataVerificationRealmResults, the BackupLocation,
        // FullScanComplete, and Percentage properties.
        /// <summary>
        /// Defines the CreateDataVerificationResults
        /// </summary>
        private void CreateDataVerificationResults()
        {
            // Reads RetentionV7Parameters, so it must run after InitialiseParameters. The same
            // object is attached to every result built afterwards: no realms, scan not complete, 0
            // percent.
            this.dataVerificationResults = new DataVerificationResults
            {
                AffectedRealms = new List<DataVerificationRealmResult>(),
                BackupLocation = this.RetentionV7Parameters.RestoreFromLocation,
                FullScanComplete = false,
                Percentage = 0.0f
            };
        }

        #endregion

        /// <summary>
        /// Builds a new instance of <see cref="RetentionOperationResult"/> and sets its properties
        /// </summary>
        /// <param name="result">The result from the current operation. Results in a result within the job result page</param>
        /// <param name="warningIcon">Whether or not to show a warning icon for the job result</param>
        /// <returns>Returns a new instance of <see cref="RetentionOperationResult"/></returns>
        private BaseOperationResult BuildOperationResult(BaseResult result, bool warningIcon = false)
        {
            // The active timer is stopped here, before ActiveTime is read below. Every result path
            // calls this method, so the timer is stopped whatever the outcome.
            this.Log(MethodBase.GetCurrentMethod().Name, "Building retention result: " + result.ToString());
            this.StopActiveTime();

            // One timestamp feeds both TimeEnded and TotalDuration, so the two values always
            // agree.
            DateTime TimeEnded = DateTime.Now;

            // Billing entries are adjusted in place before the same list is attached to the
            // result.
            this.FixStorageBillingVmDetailsAndUpdate(StorageBillingVmDetailsList, this.RetentionV7Parameters.RestoreFromLocation);

            // Both durations are whole seconds, truncated by the cast. For example, an operation
            // time of 10:00:00.0 and an end of 10:02:30.7 give TotalDuration 150. File counts and
            // sizes are always reported as 0 by this class.
            return new RetentionOperationResult
            {
                //-- Datetimes
                TimeEnded = TimeEnded,
                TimeStarted = this.Job.OperationTime,
                ActiveDuration = (long)this.ActiveTime.TotalSeconds, // Seconds actual working
                //-- Results
                JobResult = result,
                TotalDuration = (long)TimeEnded.Subtract(this.Job.OperationTime).TotalSeconds, // Seconds
                DataVerificationResults = this.dataVerificationResults,
                FilesProcessedCount = 0, // Whole number
                OriginalSizeProcessed = 0, // Bytes
                TreatedSizeProcessed = 0, // Bytes
                HasWarnings = warningIcon,
                ArchivedClusterVmIdentifiers = this.ArchivedClusterVmIdentifiers,
                StorageBillingVmDetailsList = this.StorageBillingVmDetailsList
            };
        }

        /// <summary>
        /// Called to ensure the state of the StorageBillingVmDetails class instances is complete
        /// </summary>
        /// <param name="storageBillingVmDetailsList">A list of <see cref="StorageBillingVmDetails"/> class instances</param>
        /// <param name="backupLocation">The supplied backup location object to use on retention controllers</param>
        protected void FixStorageBillingVmDetailsAndUpdate(
            List<StorageBillingVmDetails> storageBillingVmDetailsList, 
            BackupLocation backupLocation)
        {
            // Only external drive, external drive rotation and generic writer locations are
            // rewritten. Entries for any other location type keep the values they already had.
            if (backupLocation.LocationType == LocationType.ExternalDrive ||
                backupLocation.LocationType == LocationType.ExternalDriveRotation ||
                backupLocation.LocationType == LocationType.GenericWriter)
            {
                this.Log(MethodBase.GetCurrentMethod().Name, 
                    string.Format("Fixing backup location information for type: {0}", backupLocation.LocationType));

                // Each entry's location fields are overwritten with the current location's values.
                // An empty list does nothing, but the list itself must not be null.
                foreach (var storageBillingVmDetails in storageBillingVmDetailsList)
                {
                    storageBillingVmDetails.BackupLocationId = backupLocation.ID;
                    // The stored path is whatever the location's ToString returns.
                    storageBillingVmDetails.BackupLocationPath = backupLocation.ToString();
                    storageBillingVmDetails.BackupLocationPoolId = backupLocation.BackupLocationPoolId;
                    storageBillingVmDetails.BackupLocationType = backupLocation.LocationType;
                }
            }
        }

        /// <summary>
        /// Defines the PreRetentionOperations
        /// </summary>
        private void PreRetentionOperations()
        {
            //          -- Vars
            this.Log(MethodBase.GetCurrentMethod().Name, "Pre-retention operations...");

            //          -- Set progress
            this.ProgressObject.FileTotal = 0;
            // Clears totals and counters left from preparation, so derived controllers start from
            // zero when reporting progress.
            this.ProgressObject.Total = 0;
            this.ProgressObject.Current = 0;
            this.ProgressObject.FileCurrent = 0;
            this.ProgressObject.ShowMarquee = true;
            this.SetProgressObject(this.ProgressObject, false);
        }

        /// <summary>
        /// Defines the PostRetentionOperations
        /// </summary>
        protected void PostRetentionOperations()
        {
            //          -- Vars
            this.Log(MethodBase.GetCurrentMethod().Name, "Post retention operations...");

            //          -- Set progress
            this.ProgressObject.CurrentSubOperationCode = "RETAIN";
            // The earlier RETAIN assignment is overwritten at once, so the sub-operation code
            // reported is COMPLETING. Abort is disabled for the completing phase.
            this.ProgressObject.CurrentSubOperationCode = "COMPLETING";
            this.ProgressObject.ShowMarquee = true;
            this.ProgressObject.AllowAbort = false;
            this.ProgressObject.FileTotal = 0;
            this.SetProgressObject(this.ProgressObject, false);
        }

        #region BaseController overrides

        /// <summary>
        /// Defines the DoWork
        /// </summary>
        /// <returns>The <see cref="BaseOperationResult"/></returns>
        protected override BaseOperationResult DoWork()
        {
            //          -- Vars
            string MethodName = MethodBase.GetCurrentMethod().Name;

            // ErrorMessage stays null unless a catch block builds one, and the finally block
            // reports it only if it is set.
            ErrorMessage ErrorMessage = null;
            BaseOperationResult Result = null;

            // Reset before the try so the finally block's null check reflects this run. If an
            // exception happens before the provider is created, nothing is disposed.
            this.TemporaryFolderProvider = null;
            try
            {
                //          -- Logging
                this.Logger.StartRegion(
                    this.Logger.GetTypeMethodLabel(this.GetType().ToString(), MethodName),
                    "Retention Controller: Virtual Machine = " + this.Job.VirtualMachineSystemId + " (" + this.Job.VmName + ")");

                // Started before any other work. BuildOperationResult stops it on every path.
                this.StartActiveTime();

                //          -- Check for cancellation
                if (this.Job.Cancelled)
                {
                    // A job cancelled before starting gets a fresh CANCELLING progress object. It
                    // then goes straight to the cancellation handler, without InitialiseParameters
                    // or the temporary folder having run.
                    this.ProgressObject = new BaseProgressObject
                    {
                        AllowAbort = false,
                        AllowPause = false,
                        ShowMarquee = true,
                        CurrentOperationCode = "RETAIN",
                        CurrentSubOperationCode = "CANCELLING"
                    };

                    throw new OperationCanceledException();
                }

                //          -- Initialise local vars
                this.TemporaryFolderProvider = this.ProviderFactory.GetIDisposableTempFolderProvider(
                    this.Logger,
                    FileAndFolderNames.DataTransferTemp);
                this.Log(MethodName, "Using temporary folder: " + this.TemporaryFolderProvider.FolderPath);
                // Must run before CreateDataVerificationResults and the retention steps, which
                // read the parameters, config and progress object it sets.
                this.InitialiseParameters();

                //          -- Create data verification results class
                this.CreateDataVerificationResults();

                // When drive rotation preparation failed, no retention work runs, but the job
                // still reports Success below.
                if (!this.SkipRetention)
                {
                    //          -- Prepare retention
                    this.PreRetentionOperations();

                    //          -- Do active work
                    this.MainRetentionOperations();

                    //          -- Set progress
                    this.PostRetentionOperations();
                }

                // Success carries the warning icon state held by the base controller, so warnings
                // raised during the work still show.
                Result = this.BuildOperationResult(BaseResult.Success, this.WarningIcon);
            }
            catch (ControllerException cE)
            {
                // Keeps the controller's own error message and adds a top-level item. The job
                // result comes from the exception, without a warning icon.
                ErrorMessage = cE.ErrorMessage;
                ErrorMessage.AddTopLevelItem("ALTERR_BASERETENTIONCONTROLLER_006");
                Result = this.BuildOperationResult(cE.BaseResult);
            }
            catch (OperationCanceledException)
            {
                // Catch Cancellations
                bool handled = false;
                // A cancellation on a drive rotation pool becomes Postponed. Its Info message is
                // only traced, because ErrorMessage stays null and nothing is added.
                try
                {
                    // Reads the config from the job rather than the field, so this check does not
                    // depend on InitialiseParameters having run. Any exception in this block,
                    // including a missing config, falls through to the Cancelled path.
                    if ((Job.PreloadedConfig as RetentionV7PreloadedConfig).BackupLocationPool.IsDriveRotation())
                    {
                        this.Log(MethodBase.GetCurrentMethod().Name, "Postponing drive rotation abort");
                        var msg = ErrorMessageHandler.BuildFromException(
                            DateTime.Now,
                            new Exception("ALTERR_BASERETENTIONCONTROLLER_007"),
                            this.Job.ID,
                            ErrorMessageOperationType.Retention,
                            ErrorMessageSeverity.Info,
                            true);
                        this.Logger.Trace(this.Logger.GetTypeMethodLabel(this.GetType().Name, MethodBase.GetCurrentMethod().Name), msg);
                        // Postponed results are built without a warning icon, unlike Cancelled
                        // results below.
                        Result = this.BuildOperationResult(BaseResult.Postponed);
                        handled = true;
                    }
                }
                catch (Exception) { }

                // Any other cancellation is reported as Cancelled with a warning icon, and an
                // Info-severity message is added in the finally block.
                if (!handled)
                {
                    ErrorMessage = ErrorMessageHandler.BuildFromException(
                        DateTime.Now,
                        new Exception("ALTERR_BASERETENTIONCONTROLLER_007"),
                        this.Job.ID,
                        ErrorMessageOperationType.Retention,
                        ErrorMessageSeverity.Info,
                        true);
                    Result = this.BuildOperationResult(BaseResult.Cancelled, true);
                }
            }
            catch (Exception e)
            {
                //          -- Log the exception
                this.Log(MethodBase.GetCurrentMethod().Name, "MAIN EXCEPTION IN CONTROLLER:", e);

                //          -- Build error message
                ErrorMessage = ErrorMessageHandler.BuildFromException(
                    DateTime.Now,
                    new Exception("ALTERR_BASERETENTIONCONTROLLER_008", e),
                    this.Job.ID,
                    ErrorMessageOperationType.Retention,
                    ErrorMessageSeverity.Error,
                    false);

                //          -- Set error result
                Result = this.BuildOperationResult(BaseResult.Error);
            }
            finally
            {
                // Runs after every outcome. The inner try keeps a cleanup failure from escaping
                // and turns it into an added error message instead.
                try
                {
                    //          -- Add Vm and host Infomation
                    if (ErrorMessage != null)
                    {
                        // Null job fields become empty strings, so the message always carries host
                        // and VM values.
                        ErrorMessage.HostGuid = this.Job.HostId ?? string.Empty;
                        ErrorMessage.HostName = this.Job.HostName ?? string.Empty;
                        ErrorMessage.VmGuid = this.Job.VirtualMachineSystemId ?? string.Empty;
                        ErrorMessage.VmName = this.Job.VmName ?? string.Empty;

                        this.Log(MethodName, "MAIN EXCEPTION: Adding main error message object:");
                        // This is the single point where the main error message from any catch
                        // block is recorded.
                        this.AddErrorMessage(ErrorMessage);
                    }

                    // The temporary folder is disposed only after a successful run. Failed,
                    // cancelled and postponed runs leave it undisposed here.
                    if (this.TemporaryFolderProvider != null &&
                        Result != null &&
                        Result.JobResult == BaseResult.Success)
                    {
                        this.TemporaryFolderProvider.Dispose();
                    }

                    // COMPLETED is set for every outcome, including cancelled and failed runs.
                    this.ProgressObject.CurrentSubOperationCode = "COMPLETED";
                    this.SetProgressObject(this.ProgressObject, false);
                }
                catch (Exception e)
                {
                    // The log label depends on whether this cleanup failure is the job's first
                    // error or follows an earlier one.
                    this.Log(MethodName,
                        Result != null && Result.JobResult == BaseResult.Success
                            ? "MAIN EXCEPTION: Adding error message encountered in finally block:"
                            : "ADDITIONAL EXCEPTION: Adding error message encountered in finally block:");

                    //          -- Handle any additional exception
                    var AdditionalMessage = ErrorMessageHandler.BuildFromException(
                        DateTime.Now,
                        new Exception("ALTERR_BASERETENTIONCONTROLLER_009", e),
                        this.Job.ID,
                        ErrorMessageOperationType.Retention,
                        ErrorMessageSeverity.Error,
                        false);
                    // The cleanup failure is always recorded as an extra Error message, separate
                    // from any main message added above.
                    this.AddErrorMessage(AdditionalMessage);

                    // Only a successful result is downgraded to Error. An existing error,
                    // cancellation or postponement keeps its original result.
                    if (Result != null && Result.JobResult == BaseResult.Success)
                    {
                        Result = this.BuildOperationResult(BaseResult.Error);
                    }
                }
                finally
                {
                    //          -- Logging
                    this.Logger.EndRegion(
                        this.Logger.GetTypeMethodLabel(this.GetType().ToString(), MethodName),
                        "Retention Controller");

                    // Result can still be null here if building the result itself threw, so the
                    // final result is logged only when one exists.
                    if (Result != null)
                    {
                        this.Log(MethodBase.GetCurrentMethod().Name, "CONTROLLER RESULT = " + Result.JobResult.ToString());
                    }

                    // Not disposing since we should do so in the derived classes to not introduce exceptions from off-thread logging
                }
            }

            this.Log(MethodName, "Exiting DoWork");
            // The caller receives the result chosen above. It is null only if BuildOperationResult
            // failed on every path that called it.
            return Result;
        }

        #endregion
    }
}
