/*
 * Runs a backup retention cleanup job and reports it as a RetentionCleanupOperationResult. DoWork
 * first checks for cancellation, then validates the job's preloaded config and parameters,
 * prepares the cleanup location, and runs the pre, main and post steps in that order. The main
 * step branches on the mapped location. A server location runs a remote session that starts a job,
 * polls its state and ends it. Any other location runs a local RetentionCleanupOperation.
 * InitialiseParameters fills the fields every later step reads, so it must come first;
 * affectedEntities, WarningIcon and StorageBillingVmDetailsList are filled during the main step
 * and read when the result is built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Lannoto.Base.Errors;
using Lannoto.Base.IO;
using Lannoto.Base.Utilities.DataSerializers;
using Lannoto.Common.Tracing;
using ControllerException = Lannoto.Contracts.Data.Controllers.ControllerException;
using RemoteSecondaryRetentionStateReturn = Lannoto.Contracts.Data.Controllers.RemoteSecondaryRetentionStateReturn;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.OffsiteServer.Service;
using Lannoto.Obs.SharedContracts.Service.Data.Connection;
using Lannoto.Obs.SharedContracts.Service.Data.PostArguments;
using Lannoto.Obs.SharedContracts.Service.Data.Responses;
using Lannoto.Providers.OffsiteServer.Client.ClientProxies;
using Lannoto.Providers.SblStore.Mappers;
using Lannoto.Resources.Strings;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Locations;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Vmb.SharedContracts.Data.History;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationResults;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationRetrospective;
using Lannoto.Vmb.SharedContracts.Data.Jobs.PreloadedConfig;

namespace Lannoto.Providers.Controllers.CdpLocalControllers
{
    public partial class RetentionCleanupController : BaseOperationController
    {
        #region Private Members

        /// <summary>
        /// Temporary folder handed to the local retention operation; DoWork clears it before each
        /// run and deletes it only when the job ends in Success.
        /// </summary>
        private IPersistentTemporaryFolderProvider persistentFolderProvider;
        /// <summary>
        /// Job parameters cast in InitialiseParameters; read by the GFS override, both retention
        /// paths and the result builder, which tolerates a null value.
        /// </summary>
        private RetentionCleanupParameters retentionCleanupParameters;
        private RetentionCleanupPreloadedConfig retentionCleanupPreloadedConfig;
        /// <summary>
        /// Cleanup location mapped for the store layer; its runtime type decides between remote and
        /// local retention.
        /// </summary>
        private BackupLocation sblBackupLocation;
        /// <summary>
        /// Entities reported by the local operation; left unset on the remote path and copied into
        /// the result as they are.
        /// </summary>
        private IList<AffectedEntity> affectedEntities;
        /// <summary>
        /// Billing details copied from the server's result after a remote run; RemoteRetention
        /// assigns it, LocalRetention does not.
        /// </summary>
        protected List<StorageBillingVmDetails> StorageBillingVmDetailsList;

        #endregion

        #region Constructor
        public RetentionCleanupController(Job job, IProviderFactory providerFactory, ILogProvider logger)
            : base(job, providerFactory, logger)
        {
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Validates the job and fills the fields the later steps read; any missing piece throws,
        /// and DoWork turns that into a Failed result. The parameters must be read before the
        /// location is mapped and before CheckAndLoadGfsOverride edits their retention settings.
        /// </summary>
        private void InitialiseParameters()
        {
            // Extract preloaded config
            retentionCleanupPreloadedConfig = Job.PreloadedConfig as RetentionCleanupPreloadedConfig;

            if (retentionCleanupPreloadedConfig == null)
            {
                // Both an absent config and one of another type end here, because the 'as' cast
                // yields null for either.
                throw new ArgumentException("PreloadedConfig");
            }

            Tracer.Info("PreloadedConfig cast to RetentionCleanupPreloadedConfig", this);

            // Extract params
            retentionCleanupParameters = (RetentionCleanupParameters)Job.OperationParameters;

            if (retentionCleanupParameters == null)
            {
                throw new ArgumentNullException("OperationParameters");
            }

            if (retentionCleanupParameters.VmsRetentionSettings == null)
            {
                throw new ArgumentNullException("VmsRetentionSettings");
            }

            // The retrospective is attached before the token check, so a job that fails that check
            // still carries one.
            Job.OperationRetrospective = new RetentionCleanupRetrospective();

            Tracer.Info("Job OperationRetrospective set", this);

            if (String.IsNullOrEmpty(Job.StoreAuthToken))
            {
                throw new ArgumentNullException("StoreAuthToken");
            }

            // Mapped once here; MainRetentionOperations uses the type of the result to choose
            // remote or local retention.
            sblBackupLocation = BackupLocationMapper.ToSblBackupLocation(retentionCleanupParameters.CleanupLocation);

            Tracer.Info("RetentionCleanupParameters CleanupLocation:                " + retentionCleanupParameters.CleanupLocation, this);
            Tracer.Info("RetentionCleanupParameters CleanupLocationIsDriveRotation: " + retentionCleanupParameters.CleanupLocationIsDriveRotation, this);

            // Progress starts as a non-abortable marquee in the RETAIN/PREPARING phase, hidden
            // when the job was triggered by an online backup permission request.
            ProgressObject = new BaseProgressObject
            {
                AllowAbort = false,
                AllowPause = false,
                ShowMarquee = true,
                Visible = Job.TriggerType != TriggerType.OnlineBackupPermissionRequest,
                CurrentOperationCode = "RETAIN",
                CurrentSubOperationCode = "PREPARING"
            };

            // Initialise Progress
            SetProgressObject(ProgressObject, false);

            // Prep backup location
            Tracer.Info("Preparing backup location...", this);

            try
            {
                ProviderFactory.BackupLocationPoolManager.PrepareBackupLocation(retentionCleanupParameters.CleanupLocation);
            }
            catch (Exception e)
            {
                // For a drive rotation location, any preparation failure becomes a
                // DriveNotFoundException, which DoWork's filter turns into a Success result; other
                // failures are logged and rethrown unchanged.
                if (retentionCleanupParameters.CleanupLocationIsDriveRotation)
                {
                    throw new DriveNotFoundException($"Drive rotation detected. Drive {retentionCleanupParameters.CleanupLocation} not connected.");
                }
                Tracer.Error("Failed to prepare backup location", e, this);
                throw;
            }

            // Must run after the parameters are loaded, because it rewrites their
            // VmsRetentionSettings in place.
            CheckAndLoadGfsOverride();

            Tracer.Info("Exiting ", this);
        }

        /// <summary>
        /// This will save the updated retentionCleanupParameter Retention sets to the current vm set settings.
        /// This is a special case where the 1 time GFS option can be set at time of run, needs to be called when params are first read & if they are re-read.
        /// </summary>
        private void CheckAndLoadGfsOverride()
        {
            try
            {
                // The override file sits under the profile's OverrideFolderParent; when it is
                // absent the settings are left as they are.
                var GfsOverridePath = Paths.Combine(ProviderFactory.ProfileFolderProvider.OverrideFolderParent,
                    "GfsOverride.txt");
                if (FileOp.Exists(GfsOverridePath))
                {
                    Tracer.Info($"GFS Override file found: {GfsOverridePath}", this, nameof(CheckAndLoadGfsOverride));
                    JsonSerializer jsonSerializer = new JsonSerializer();
                    // The whole file is read as one Archive, and this same object is assigned to
                    // every matching VM setting below.
                    Archive archive = jsonSerializer.DeserializeFromDisk<Archive>(GfsOverridePath);

                    bool loadedGfs = false;
                    foreach (var vmSetting in retentionCleanupParameters.VmsRetentionSettings)
                    { 
                        // Only settings whose archive type is WeeklyMonthlyYearlyLastBackup take
                        // the override; other types are untouched. With three VMs of which two use
                        // that type, both get the file's Archive and the header line is traced
                        // once.
                        if (vmSetting.Value.Archive.ArchiveType == ArchiveType.WeeklyMonthlyYearlyLastBackup)
                        {
                            vmSetting.Value.Archive = archive;
                            if (!loadedGfs)
                            {
                                Tracer.Info($"Override Retention Settings:", this, nameof(CheckAndLoadGfsOverride));
                                loadedGfs = true;
                            }
                        }
                    }

                    if (loadedGfs)
                    {
                        Tracer.Info("GFS Override Loaded.", this, nameof(CheckAndLoadGfsOverride));
                    }
                }
                else
                {
                    Tracer.Info("No GFS Override or GFS disabled.", this, nameof(CheckAndLoadGfsOverride));
                }
            }
            catch (Exception e)
            {
                // Any error, such as an unreadable file or a setting without an Archive, is only
                // logged as a warning; settings replaced before the error keep the override and
                // the job goes on.
                Tracer.Warn("Unable to load GFS override: ", e, this, nameof(CheckAndLoadGfsOverride));
            }
        }

        /// <summary>
        /// This method performs operations only applicable for pre retention cleanup
        /// </summary>
        private void PreRetentionCleanupOperations()
        {
            Tracer.Info("Pre-retention Cleanup operations...", this);

            // Counters are reset to zero and the marquee is shown before the main step; the bar is
            // made visible even for permission-request jobs that started hidden.
            ProgressObject.FileTotal = 0;
            ProgressObject.Total = 0;
            ProgressObject.Current = 0;
            ProgressObject.FileCurrent = 0;
            ProgressObject.ShowMarquee = true;
            ProgressObject.Visible = true;

            // Initialise Progress
            SetProgressObject(ProgressObject, false);
        }


        /// <summary>
        /// This method performs operations only applicable for post retention cleanup
        /// </summary>
        protected void PostRetentionCleanupOperations()
        {
            Tracer.Info("Post retention cleanup operations...", this);

            ProgressObject.CurrentSubOperationCode = "RETAIN";
            
            // Marks the COMPLETING phase; abort stays disabled and the file total is cleared
            // before the progress is pushed.
            ProgressObject.CurrentSubOperationCode = "COMPLETING";
            ProgressObject.ShowMarquee = true;
            ProgressObject.AllowAbort = false;
            ProgressObject.FileTotal = 0;
            ProgressObject.Visible = true;

            // Initialise Progress
            SetProgressObject(ProgressObject, false);
        }

        /// <summary>
        /// Stops the active timer and builds the result from Job.OperationTime to now, truncating
        /// durations to whole seconds. An operation time of 10:00:00 and an end of 10:05:30.9 give
        /// a TotalDuration of 330. File counts and sizes are always zero, and the ?. operator lets
        /// it run after a parameter failure.
        /// </summary>
        private BaseOperationResult BuildOperationResult(BaseResult result, bool warningIcon = false)
        {
            Tracer.Info("Building retention result: " + result, this);

            StopActiveTime();

            DateTime endTime = DateTime.Now;

            return new RetentionCleanupOperationResult
            {
                TimeEnded = endTime,
                TimeStarted = Job.OperationTime,
                ActiveDuration = (long)(ActiveTime.TotalSeconds),
                JobResult = result,
                TotalDuration = (long)(endTime.Subtract(Job.OperationTime).TotalSeconds),
                BackupLocation = retentionCleanupParameters?.CleanupLocation,
                AffectedEntities = affectedEntities,
                FilesProcessedCount = 0,
                OriginalSizeProcessed = 0,
                TreatedSizeProcessed = 0,
                HasWarnings = warningIcon
            };
        }


        #endregion

        #region Base Operation Controller override Methods


        /// <summary>
        /// Do the actual work
        /// </summary>
        protected override BaseOperationResult DoWork()
        {
            using (Tracer.Region("Retention Cleanup Controller", this))
            {
                ErrorMessage errorMessage = null;
                BaseOperationResult operationResult = null;

                // Cleared first so the finally block can only delete a folder that this run
                // obtained.
                persistentFolderProvider = null;

                try
                {
                    StartActiveTime();

                    // A job cancelled before it starts gets a hidden CANCELLING progress object
                    // and throws. Unless an abort is pending, the exception falls through to the
                    // general catch and the job is reported as Failed.
                    if (Job.Cancelled)
                    {
                        ProgressObject = new BaseProgressObject
                        {
                            AllowAbort = false,
                            AllowPause = false,
                            ShowMarquee = true,
                            CurrentOperationCode = "RETAIN",
                            CurrentSubOperationCode = "CANCELLING",
                            Visible = false
                        };

                        throw new OperationCanceledException();
                    }

                    // Must come before everything below: the folder, the three steps and the
                    // result all read the fields it sets.
                    InitialiseParameters();

                    // Its folder path is passed to the local retention operation.
                    persistentFolderProvider = ProviderFactory.GetIPersistentTempFolderProvider(Logger,
                        FileAndFolderNames.DataTransferTemp, "");

                    Tracer.Info("Using persistent folder: " + persistentFolderProvider.FolderPath, this);

                    #region Pre retention cleanup operations

                    // Pre retention cleanup operations
                    PreRetentionCleanupOperations();

                    #endregion

                    #region Main retention cleanup operations

                    // Main retention cleanup operations
                    MainRetentionOperations();

                    #endregion

                    #region Post retention cleanup operations

                    // Post retention cleanup operations
                    PostRetentionCleanupOperations();

                    #endregion

                    // WarningIcon may have been set by the main step, either by the local
                    // operation or by a failed remote EndJob, and marks the success as having
                    // warnings.
                    operationResult = BuildOperationResult(BaseResult.Success, WarningIcon);
                }
                catch (ControllerException e)
                {
                    // The controller exception's own message is kept and wrapped with a top-level
                    // item, and its BaseResult is cast to give the job result.
                    errorMessage = e.ErrorMessage;
                    errorMessage.AddTopLevelItem("ALTERR_RETENTIONCLEANUPCONTROLLER_006", ErrorMessageOperationType.Default, null);
                    operationResult = BuildOperationResult((BaseResult)e.BaseResult);
                }
                catch (OperationCanceledException) when (IsAbortPending())
                {
                    // Reached only when an abort is pending: the job gets an Info-severity message
                    // and an Aborted result with the warning flag.
                    errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_RETENTIONCLEANUPCONTROLLER_007"), Job.ID, ErrorMessageOperationType.StoreCreation, ErrorMessageSeverity.Info, true);
                    operationResult = BuildOperationResult(BaseResult.Aborted, true);
                }
                catch (DriveNotFoundException e) when (retentionCleanupParameters.CleanupLocationIsDriveRotation)
                {
                    // A disconnected rotation drive is not treated as an error: no message is
                    // added and the job counts as Success.
                    Tracer.Debug(e.Message, this);
                    operationResult = BuildOperationResult(BaseResult.Success);
                }
                catch (Exception e)
                {
                    // Every other exception becomes a Failed result. That includes cancellations
                    // without a pending abort and missing-drive errors on non-rotation locations.
                    Tracer.Error("MAIN EXCEPTION IN CONTROLLER:", e, this);

                    errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_RETENTIONCLEANUPCONTROLLER_008", e), Job.ID, ErrorMessageOperationType.StoreCreation);
                    operationResult = BuildOperationResult(BaseResult.Failed);
                }
                finally
                {
                    // Errors raised during this cleanup are caught, so the method still returns
                    // the result built above.
                    try
                    {
                        if (errorMessage != null)
                        {
                            // Null job identifiers are replaced with empty strings before the
                            // message is recorded.
                            errorMessage.HostGuid = Job.HostId ?? "";
                            errorMessage.HostName = Job.HostName ?? "";
                            errorMessage.VmGuid = Job.VirtualMachineSystemId ?? "";
                            errorMessage.VmName = Job.VmName ?? "";

                            Tracer.Info("MAIN EXCEPTION: Adding main error message object:", this);

                            AddErrorMessage(errorMessage);
                        }

                        // The temporary folder is removed only on Success; on any other result it
                        // stays on disk.
                        if (operationResult != null && operationResult.JobResult == BaseResult.Success)
                        {
                            persistentFolderProvider?.Delete();
                        }

                        ProgressObject.CurrentSubOperationCode = "COMPLETED";
                        SetProgressObject(ProgressObject, false);
                    }
                    catch (Exception e)
                    {
                        // The trace text depends on whether this is the first error (the job had
                        // succeeded) or an additional one.
                        Tracer.Error(operationResult != null && operationResult.JobResult == BaseResult.Success
                            ? "MAIN EXCEPTION: Adding error message encountered in finally block:"
                            : "ADDITIONAL EXCEPTION: Adding error message encountered in finally block:",
                            this);

                        ErrorMessage newErrorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now,
                            new Exception("ALTERR_RETENTIONCLEANUPCONTROLLER_009", e),
                            Job.ID, ErrorMessageOperationType.StoreCreation);

                        AddErrorMessage(newErrorMessage);

                        // A failure here downgrades a Success to Failed; any other result keeps
                        // its value, with the new message added alongside.
                        if (operationResult != null && operationResult.JobResult == BaseResult.Success)
                        {
                            operationResult = BuildOperationResult(BaseResult.Failed);
                        }
                    }
                    finally
                    {
                        // Add to log object
                        if (operationResult != null)
                        {
                            Tracer.Info("CONTROLLER RESULT = " + operationResult.JobResult, this);
                        }
                    }
                }

                Tracer.Info("Exiting DoWork", this);

                return operationResult;
            }
        }
        #endregion

        /// <summary>
        /// This method performs operations only applicable for main retention cleanup
        /// </summary>
        private void MainRetentionOperations()
        {
            // A ServerBackupLocation goes to the remote path; every other mapped type runs
            // locally.
            Tracer.Info("Main retention cleanup operations...", this);

            // If remote remove old backups
            if (sblBackupLocation is ServerBackupLocation)
            {
                Tracer.Info("Remote retention cleanup operations...", this);

                RemoteRetention();
            }
            // If local remove old backups
            else
            {
                Tracer.Info("Local retention cleanup operations...", this);

                LocalRetention();
            }
        }

        /// <summary>
        /// Runs the retention cleanup on the local location through RetentionCleanupOperation; the
        /// affected entities are collected even when the run throws or is aborted.
        /// </summary>
        private void LocalRetention()
        {
            using (var retentionOperation = new Lannoto.Providers.Controllers.Common.Operations.RetentionCleanupOperation(Job,
                       retentionCleanupPreloadedConfig.StoreServiceDetails, retentionCleanupParameters,
                       optionsManager.GetOption<Lannoto.Contracts.Interfaces.OptionSupport.IRetentionCleanupControllerOptions>(),
                       ProviderFactory.GetStartFromScratchProvider, ProviderFactory.GetIBackupHistoryManagerInstanceSbl,
                       persistentFolderProvider.FolderPath, AddErrorMessage, cancellationTokenSource.Token))
            {
                try
                {
                    // StartRetention is given CheckControllerAbort and returns a flag that becomes
                    // WarningIcon and later the result's HasWarnings.
                    WarningIcon = retentionOperation.StartRetention(CheckControllerAbort);
                }
                finally
                {
                    affectedEntities = retentionOperation.GetAffectedEntities();
                }
            }
        }

        /// <summary>
        /// Calls the server in a fixed order: StartSession, StartJob, repeated
        /// GetRemoteSecondaryRetentionState instructions until the state reports completion, then
        /// EndJob and EndSession. EndJob runs in a finally block once polling stops, and EndSession
        /// runs whenever the session was started.
        /// </summary>
        private void RemoteRetention()
        {
            // Failed progress requests are counted across the whole polling run, not reset after a
            // good poll; the third failure stops polling.
            const int maxFailedCount = 3;
            const string message = "Remote retention completed";

            Tracer.Info("Initializing Remote Secondary Target Provider", this, "RemoteRetention");

            JsonSerializer serializer = new JsonSerializer();
            
            // The unmapped parameter location is cast to the config ServerBackupLocation; its
            // credentials and addresses build the session and connection below.
            Lannoto.Vmb.SharedContracts.Data.Config.ServerBackupLocation serverBackupLocation = (Lannoto.Vmb.SharedContracts.Data.Config.ServerBackupLocation)retentionCleanupParameters.CleanupLocation;

            // The job is sent to the server as a scheduled retention with the same per-VM
            // settings, including any GFS override already applied.
            JobDetails jobDetails  = new JobDetails
            {
                Id = Job.ID,
                JobType = Job.JobType,
                VmName = Job.VmName,
                Entity = Job.Entity,
                HostId = Job.HostId,
                HostType = Job.HostType,
                HostName = Job.HostName,
                HostLabel = Job.HostLabel,
                StoreAuthToken = Job.StoreAuthToken,
                SecondaryTargetParameters = new Lannoto.Obs.SharedContracts.Data.SecondaryTargetParameters.SecondaryTargetRetentionParameters
                {
                    RetentionType = Lannoto.Contracts.Data.Jobs.RetentionType.Scheduled,
                    VmsRetentionSettings = retentionCleanupParameters.VmsRetentionSettings
                }
            };

            SessionDetails sessionOptions = new SessionDetails(Lannoto.Obs.SharedContracts.Service.Data.PostArguments.SessionType.RetentionSession,
                serverBackupLocation.Credential.Username, serverBackupLocation.Credential.Password, ServiceVersions.Current.Vmb);

            // Connects to the control port under base path "api" with UseHttps false and an empty
            // password hash.
            ControlConnectionDetails controlConnectionDetails = new ControlConnectionDetails
            {
                ServerAddress = serverBackupLocation.ServerAddress,
                ServerPort = serverBackupLocation.ControlPort,
                UserName = serverBackupLocation.Credential.Username,
                Password = serverBackupLocation.Credential.Password,
                BaseUrl = "api",
                PasswordHash = "",
                UseHttps = false
            };

            Tracer.Info("Preparing to connect to server", this, nameof(RemoteRetention));

            Proxy proxy = new Proxy(ProviderFactory.ProfileFolderProvider, Logger);

            Tracer.Info("Starting session...", this, nameof(RemoteRetention));

            SessionResponse sessionResponse = proxy.Sessions.StartSession(controlConnectionDetails, sessionOptions);

            // A failed session start throws before the try block, so EndSession is not attempted
            // and DoWork reports Failed.
            sessionResponse.ThrowIfError();

            Tracer.Info("Session started", this, nameof(RemoteRetention));

            string sessionId = sessionResponse.SessionId;

            try
            {
                Tracer.Info("Session ID = " + sessionId, this, nameof(RemoteRetention));

                // Later calls use the JWT returned by the session.
                controlConnectionDetails.SetAuthenticatedDetails(sessionResponse.Jwt);

                Tracer.Info("Starting job...", this, nameof(RemoteRetention));

                proxy.JobsProxy.StartJob(controlConnectionDetails, jobDetails, sessionId, true).ThrowIfError();

                Tracer.Info("Job started", this, nameof(RemoteRetention));

                int failedCount = 0;

                try
                {
                    while (true)
                    {
                        try
                        {
                            InstructionResponse progressResponse = proxy.JobsProxy.SendInstruction(
                                controlConnectionDetails,
                                new Lannoto.Obs.SharedContracts.Service.Data.PostArguments.Instruction(InstructionType.GetRemoteSecondaryRetentionState, null),
                                sessionId, false);

                            progressResponse.ThrowIfError();

                            RemoteSecondaryRetentionStateReturn progress = serializer.Deserialize<RemoteSecondaryRetentionStateReturn>(progressResponse.InstructionResponseJsonPayload);

                            // While the state is not complete, any progress sent by the server is
                            // shown and the next poll waits 10 seconds; there is no overall time
                            // limit.
                            if (progress.Completed == false)
                            {
                                if (progress.Progress != null)
                                {
                                    SetProgressObject(progress.Progress, false);
                                }

                                Thread.Sleep(10000);
                                continue;
                            }

                            Tracer.Info(message, this, "RemoteRetention");
                            break;

                        }
                        catch (Exception e)
                        {
                            // Each failure waits 30 seconds before the next try. Failures on polls
                            // 2, 5 and 9 make failedCount 1, 2 and 3, and the third one ends
                            // polling.
                            Tracer.Error($"Could not retrieve progress - Attempt {++failedCount}", e, this, "RemoteRetention");

                            if (failedCount >= maxFailedCount)
                            {
                                Tracer.Warn("Max failed progress attempts reached", this, "RemoteRetention");
                                // Returning here still runs EndJob and EndSession through the
                                // finally blocks, so the outcome then depends on EndJob.
                                return;
                            }

                            Thread.Sleep(30000);
                        }
                    }
                }
                finally
                {
                    // Stays null until EndJob returns a result; the catch below uses this to tell
                    // a failed call from a server-side failure.
                    BaseOperationResult serverBaseOperationResult = null;

                    try
                    {
                        JobResultResponse endJobResponse = proxy.JobsProxy.EndJob(controlConnectionDetails, sessionId, false);

                        endJobResponse.ThrowIfError();

                        serverBaseOperationResult = endJobResponse.Result;

                        if (serverBaseOperationResult != null)
                        {
                            // A non-success server result throws while the result is set, so the
                            // catch rethrows it and the job fails.
                            if (serverBaseOperationResult.JobResult != BaseResult.Success)
                            {
                                Tracer.Error("EndJob instruction could not be sent to server", this, nameof(RemoteRetention));
                                throw new Exception("ALTERR_RETENTIONCONTROLLER_002");
                            }

                            // A result of any other type throws InvalidCastException here, which
                            // the catch also rethrows because the result is set.
                            StorageBillingVmDetailsList = ((RetentionOperationResult)serverBaseOperationResult).StorageBillingVmDetailsList;
                        }
                        else
                        {
                            Tracer.Error("Server Operation Result is NULL", this, nameof(RemoteRetention));
                            // A null result throws while the result is still null, so the catch
                            // handles it like a failed call.
                            throw new NullReferenceException(nameof(serverBaseOperationResult));
                        }
                    }
                    catch (Exception e)
                    {
                        // With no result from the server (failed call, error response or null
                        // result), the method only sets WarningIcon and adds an Info message, so
                        // the job can still end in Success with warnings.
                        if (serverBaseOperationResult == null)
                        {
                            Tracer.Warn("EndJob instruction could not be sent to server", e, this, nameof(RemoteRetention));
                            WarningIcon = true;
                            AddErrorMessage(ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_RETENTIONCONTROLLER_003"), Job.ID, ErrorMessageOperationType.StoreCreation, ErrorMessageSeverity.Info, false));
                        }
                        else
                        {
                            Tracer.Error("Error encountered on the server - Fail operation.", e, this, nameof(RemoteRetention));
                            // DoWork's general catch then reports the job as Failed.
                            throw;
                        }
                    }
                }
            }
            finally
            {
                try
                {
                    // A failure to close the session is only logged and does not change the
                    // outcome.
                    proxy.Sessions.EndSession(controlConnectionDetails, sessionId).ThrowIfError();
                }
                catch (Exception e)
                {
                    Tracer.Warn("Session could not be closed", e, this, nameof(RemoteRetention));
                }
            }
        }

    }
}
