/*
 * Runs an offsite restore of one virtual machine from a server backup location, as a base that
 * platform-specific controllers extend. DoWork drives the sequence. It checks for cancellation,
 * gets a temporary folder provider, validates parameters and asks AllowOperation for permission.
 * PreOffsiteRestoreOperations then resolves the decryption key, records the retrospective,
 * connects, authenticates, rolls back leftover server state and opens a restore session. After
 * that come the derived PlatformSpecificCalls, the transfer that brackets the derived RestoreFiles
 * with StartVmRestore and EndVmRestore, and PostOffsiteRestoreOperations. State passes between
 * these steps through protected fields such as ConnectionDetails, SessionId, RestoreSession,
 * SessionVm and SessionJob. DoWork's finally block records the error, closes the session and
 * updates job history through FinaliseRestoreSession, and disposes temporary files only after a
 * success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Contracts;
using Lannoto.Contracts.BackupServer;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Jobs.PreloadedConfig;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Base.Errors;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.BackupServer.Data.Protocol;
using Lannoto.Contracts.Data.Jobs.OperationParameters;
using Lannoto.Contracts.Data.Jobs.OperationRetrospective;
using System.Reflection;
using Lannoto.Contracts.Interfaces.Licensing;
using Lannoto.Contracts.Data.Licensing;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;

namespace Lannoto.Providers.ControllersV5.OffsiteControllers
{
    /// <summary>
    /// Derived classes supply two steps. PlatformSpecificCalls runs once SessionVm is known and
    /// before any transfer starts. RestoreFiles runs between the server's StartVmRestore and
    /// EndVmRestore calls. The fields below carry state from one stage of DoWork to the next, so
    /// each stage relies on the stages before it having run.
    /// </summary>
    public abstract class BaseOffsiteRestoreController : BaseOperationController
    {
        /// <summary>
        /// Taken from Job.PreloadedConfig, or loaded through GetConfigurationData when the job
        /// carries none. When LoadDecryptionKeyFromConfig is set, its EncryptionKey becomes the
        /// decryption key.
        /// </summary>
        protected OffsiteRestorePreloadedConfig OffsiteRestorePreloadedConfig;
        protected string VmBackupFolder;
        /// <summary>
        /// A new GUID string, created after the rollback and before PrepareRestoreSession. The same
        /// value goes to StartRestoreSession, StartVmRestore, EndVmRestore and CloseRestoreSession,
        /// so it must not change once the session is open.
        /// </summary>
        protected string SessionId;
        /// <summary>
        /// Set to true just before StartRestoreSession is called, so FinaliseRestoreSession tries
        /// to close the session even when starting it failed or threw. FinaliseRestoreSession
        /// clears it before closing, so a second call does nothing.
        /// </summary>
        protected bool IsRestoreSessionStarted;
        /// <summary>
        /// Created at the start of DoWork. It is disposed only when the final result is Success;
        /// otherwise its contents are kept.
        /// </summary>
        protected IDisposableTemporaryFolderProvider TemporaryFolderProvider;
        /// <summary>
        /// Filled by the server's StartRestoreSession. DoWork takes its first Vms entry as
        /// SessionVm.
        /// </summary>
        protected Session RestoreSession;
        /// <summary>
        /// Its ID names the VM in StartVmRestore and EndVmRestore. Its Files list supplies the file
        /// count and the sizes in BuildOperationResult, which reports 0 for each while it is null.
        /// </summary>
        protected SessionVm SessionVm;
        /// <summary>
        /// The job history record sent with AddJobToHistory and later filled with the result for
        /// UpdateJobInHistory. It stays null if building it throws before the assignment.
        /// </summary>
        protected SessionJob SessionJob;
        protected OffsiteRestoreParameters OffsiteRestoreParameters;
        /// <summary>
        /// Derived from ServerBackupLocation by the offsite provider and passed to every server
        /// proxy call.
        /// </summary>
        protected ConnectionDetail ConnectionDetails;
        /// <summary>
        /// Must report Authenticated. Its Token and UserAccountId are copied into the restore
        /// session.
        /// </summary>
        protected AuthenticationResult AuthenticationResult;
        /// <summary>
        /// RestoreFromLocation cast to a server location. Its credential supplies the
        /// retrospective's user id and name.
        /// </summary>
        protected ServerBackupLocation ServerBackupLocation;
        protected VirtualMachine OriginalVirtualMachine;
        protected VirtualMachine RestoredVirtualMachine;
        protected IBackupServerProviderFactory ServerProviderFactory;
        /// <summary>
        /// Comes from the parameters or from the preloaded config; an empty or null value stops the
        /// restore.
        /// </summary>
        protected string DecryptionKey;
        /// <summary>
        /// Set when writing the in-progress job to history failed and a warning was recorded, or
        /// when updating that history later failed.
        /// </summary>
        private bool jobHistoryWarningAdded = false;

        /// <summary>
        /// Called once per run, after the session is open and SessionVm is set, and before the
        /// transfer starts.
        /// </summary>
        protected abstract void PlatformSpecificCalls();
        /// <summary>
        /// Called between StartVmRestore and EndVmRestore. An OperationCanceledException it throws
        /// is passed on unchanged; any other exception is wrapped in code _014.
        /// </summary>
        protected abstract void RestoreFiles();

        /// <summary>
        /// remote and remoteInvokerAddress are only passed on to the base controller.
        /// </summary>
        protected BaseOffsiteRestoreController(Job job, IProviderFactory providerFactory, IBackupServerProviderFactory serverProviderFactory, ILogProvider logProvider, bool remote, string remoteInvokerAddress="") :
            base(job, providerFactory, logProvider, remote, remoteInvokerAddress)
        {
            // A null server provider factory is rejected at once, because every server call goes
            // through it. logProvider may be null, and then the trace is skipped.
            if (serverProviderFactory == null)
            {
                throw new ArgumentNullException("serverProviderFactory");
            }

            this.ServerProviderFactory = serverProviderFactory;

            if (logProvider != null)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(this.GetType().ToString(), "ctor", null), "Instantiating OffsiteRestoreController");
            }
        }

        #region Private Methods

        /// <summary>
        /// Validates Job.OperationParameters, stores them in OffsiteRestoreParameters, logs them
        /// and publishes the PREPARING progress state. The type check compares exact runtime types,
        /// so a class derived from OffsiteRestoreParameters is rejected here with
        /// InvalidCastException.
        /// </summary>
        private void InitialiseParameters()
        {
            string thisMethodName = MethodBase.GetCurrentMethod().Name;

            if (Job.OperationParameters == null)
            {
                throw new ArgumentNullException(Job.GetType().ToString(), "BaseOperationParameters are not not set to an instance");
            }
            else if (Job.OperationParameters.GetType() != typeof(OffsiteRestoreParameters))
            {
                throw new InvalidCastException("BaseOperationParameters are not of type RestoreParameters");
            }

            OffsiteRestoreParameters = Job.OperationParameters as OffsiteRestoreParameters;

            if (OffsiteRestoreParameters == null)
            {
                throw new InvalidCastException("BaseOperationParameters are not of type RestoreParameters");
            }

            // RestoreFromLocation is needed later for the permission check and for the server
            // connection.
            if (OffsiteRestoreParameters.RestoreFromLocation == null)
            {
                throw new NullReferenceException("RestoreParameters.RestoreFromLocation");
            }

            // Logs the parameters only when a logger is present. VersionTime is printed as a long
            // date followed by a long time.
            if (Logger != null)
            {
                Log(thisMethodName, "RestoreParams VM Name: " + OffsiteRestoreParameters.OldRestoreVmName);
                Log(thisMethodName, "RestoreParams Version: " + OffsiteRestoreParameters.VersionTime.ToLongDateString() + " " + OffsiteRestoreParameters.VersionTime.ToLongTimeString());
                Log(thisMethodName, "RestoreParams Overwrite: " + OffsiteRestoreParameters.Overwrite.ToString());                
                Log(thisMethodName, "RestoreParams Load Key from Config: " + OffsiteRestoreParameters.LoadDecryptionKeyFromConfig.ToString());
            }

            // Replaces any earlier progress object. Abort and pause are disabled and a marquee is
            // shown, because the preparing phase has no measurable progress.
            ProgressObject = new BaseProgressObject()
            {
                AllowAbort = false,
                AllowPause = false,
                ShowMarquee = true,
                CurrentOperationCode = "OFFSITERESTORE",
                CurrentSubOperationCode = "PREPARING",
            };
            SetProgressObject(ProgressObject);
        }

        /// <summary>
        /// Needs ConnectionDetails, AuthenticationResult, SessionId and the retrospective set by
        /// PreOffsiteRestoreOperations. It opens the server restore session and then writes an
        /// in-progress entry to job history. Any failure in the session part is rethrown wrapped in
        /// code _004; failures in the history part only add a warning.
        /// </summary>
        private void PrepareRestoreSession()
        {
            try
            {
                Log(MethodBase.GetCurrentMethod().Name, string.Format("Preparing Restore Session on ClusterId: {0}", Job.ClusterId));

                // The session is built from the authentication token and user account, the cluster
                // and the new SessionId, with restore as both session type and client type.
                Session session = new Session(AuthenticationResult.Token, Session.SessionTypes.Restore, DateTime.MaxValue, SessionStatus.Open, SessionId, AuthenticationResult.UserAccountId, Job.ClusterId, Session.ClientTypes.Restore);

                DateTime? serverTimeUtc;

                // The server's clock is fetched so the session VM is stamped with server time and
                // not local time.
                RemoteReturn remoteReturn = ServerProviderFactory.WanHandshakeProxy.GetServerDateTime(ConnectionDetails, out serverTimeUtc);

                // A missing time value is treated as a failure even when the call reports Success.
                // The result and return code are appended to the error code after "|^|"
                // separators.
                if (remoteReturn.ReturnResult != RemoteReturnResult.Success || serverTimeUtc.HasValue == false)
                {
                    Log(MethodBase.GetCurrentMethod().Name, string.Format("Failed to get server time:  ReturnResult: {0}, ReturnCode: {1}", remoteReturn.ReturnResult, remoteReturn.ReturnCode));
                    throw new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_001|^|" + remoteReturn.ReturnResult + "|^|" + remoteReturn.ReturnCode);
                }

                // Rebuilds the time from its date and time parts only. For example, 10:15:30.750
                // UTC becomes 10:15:30 with DateTimeKind.Unspecified, losing the milliseconds and
                // the UTC marker.
                DateTime serverDateTime = new DateTime(serverTimeUtc.Value.Year, serverTimeUtc.Value.Month, serverTimeUtc.Value.Day, serverTimeUtc.Value.Hour, serverTimeUtc.Value.Minute, serverTimeUtc.Value.Second);

                SessionVm sessionVm = new SessionVm(Job.VirtualMachineSystemId, OffsiteRestoreParameters.OldRestoreVmName, serverDateTime, OffsiteRestoreParameters.VersionTime)
                {
                    ClusterID = Job.ClusterId,
                    ClusterName = "",
                    ActualHostId = Job.HostId,
                    HostName = Job.HostName,
                    HostType = Job.HostType,
                };

                // The session carries exactly one VM, which is why DoWork later takes the first
                // entry of the returned session.
                session.Vms.Add(sessionVm);

                // Set before the call so the finally block in DoWork closes the session even when
                // StartRestoreSession throws or fails partway.
                IsRestoreSessionStarted = true;

                DisallowStartSessionReason disallowStartSessionReason;

                remoteReturn = ServerProviderFactory.WanRestoreOperationsProxy.StartRestoreSession(ConnectionDetails, session, out RestoreSession, out disallowStartSessionReason);

                // A null returned session counts as a failure even when ReturnResult is Success.
                if (remoteReturn.ReturnResult != RemoteReturnResult.Success || RestoreSession == null)
                {
                    // A previous session that is still open for this host and user account gets
                    // its own code, _002. Any other failure gets _003, carrying the result and
                    // return code.
                    if (disallowStartSessionReason == DisallowStartSessionReason.JobInProgress)
                    {
                        Log(MethodBase.GetCurrentMethod().Name, string.Format("Cannot start a new restore operation because a previous operation for this Host and User Account is still open. It is possible that the previous operation was not closed correctly due to a network failure or client error"));
                        throw new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_002");
                    }
                    else
                    {
                        Log(MethodBase.GetCurrentMethod().Name, string.Format("A problem was encountered when communicating with the Offsite Server in order to start the restore operation. ReturnResult = {0}, ReturnCode = {1}", remoteReturn.ReturnResult, remoteReturn.ReturnCode));
                        throw new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_003|^|" + remoteReturn.ReturnResult + "|^|" + remoteReturn.ReturnCode);
                    }
                }

                Log(MethodBase.GetCurrentMethod().Name, "Opened Session");

                // The history entry is best effort. Anything thrown in this block becomes a
                // warning, including a failed cast of the retrospective or a null location or
                // host, and the session stays open.
                try
                {
                    // Combines the job's source identity with the destination host, restored VM
                    // and source location that PreOffsiteRestoreOperations put into the
                    // retrospective.
                    SessionJob = new SessionJob
                    {
                        ClusterId = Job.ClusterId,
                        Id = Job.ID,
                        JobOperationType = Job.JobType.OperationType,
                        UserName = ((OffsiteRestoreRetrospective)Job.OperationRetrospective).UserName,
                        SourceHostId = Job.HostId,
                        SourceHostType = Job.HostType,
                        SourceHostName = Job.HostName,
                        SourceHostLabel = Job.HostLabel,
                        SourceVirtualMachineDbId = Job.VirtualMachineDbId,
                        SourceVmName = Job.VmName,
                        SourceVirtualMachineSystemId = Job.VirtualMachineSystemId,
                        SourceBackupLocationId = ((OffsiteRestoreRetrospective)Job.OperationRetrospective).RestoredFromLocation.ID,
                        SourceBackupLocationType = ((OffsiteRestoreRetrospective)Job.OperationRetrospective).RestoredFromLocation.LocationType,
                        SourceBackupLocationName = ((OffsiteRestoreRetrospective)Job.OperationRetrospective).RestoredFromLocation.ToString(),
                        DestinationVirtualMachineDbId = ((OffsiteRestoreRetrospective)Job.OperationRetrospective).RestoredAsVirtualMachine.ID,
                        DestinationVirtualMachineSystemId = ((OffsiteRestoreRetrospective)Job.OperationRetrospective).RestoredAsVirtualMachine.VirtualMachineSystemId,
                        DestinationVmName = ((OffsiteRestoreRetrospective)Job.OperationRetrospective).RestoredAsVirtualMachine.VirtualMachineName,
                        DestinationHostId = ((OffsiteRestoreRetrospective)Job.OperationRetrospective).RestoreToHost.ID,
                        DestinationHostAddress = ((OffsiteRestoreRetrospective)Job.OperationRetrospective).RestoreToHost.HostAddress,
                        DestinationHostLabel = ((OffsiteRestoreRetrospective)Job.OperationRetrospective).RestoreToHost.HostLabel,
                        DestinationHostName = ((OffsiteRestoreRetrospective)Job.OperationRetrospective).RestoreToHost.HostName,
                        DestinationHostType = ((OffsiteRestoreRetrospective)Job.OperationRetrospective).RestoreToHost.HostType,
                    };

                    // Directory depends on the location type. For Local it is the folder, along
                    // with the device id and the connected host name when there is one. For
                    // Network it is the UNC path, and for Server it is the server address. Any
                    // other type leaves Directory unset.
                    if (((OffsiteRestoreRetrospective)Job.OperationRetrospective).RestoredFromLocation.LocationType == LocationType.Local)
                    {
                        LocalBackupLocation localBackupLocationSource = (LocalBackupLocation)((OffsiteRestoreRetrospective)Job.OperationRetrospective).RestoredFromLocation;

                        SessionJob.Directory = localBackupLocationSource.Directory;
                        SessionJob.DeviceId = localBackupLocationSource.DeviceId;

                        BackupLocationParentHost parent = localBackupLocationSource.ConnectedToHost;

                        if (parent != null)
                        {
                            SessionJob.ConnectedToHostName = parent.HostName;
                        }
                    }
                    else if (((OffsiteRestoreRetrospective)Job.OperationRetrospective).RestoredFromLocation.LocationType == LocationType.Network)
                    {
                        NetworkBackupLocation networkBackupLocationSource = (NetworkBackupLocation)((OffsiteRestoreRetrospective)Job.OperationRetrospective).RestoredFromLocation;
                        SessionJob.Directory = networkBackupLocationSource.UncPath;
                    }
                    else if (((OffsiteRestoreRetrospective)Job.OperationRetrospective).RestoredFromLocation.LocationType == LocationType.Server)
                    {
                        ServerBackupLocation serverBackupLocationSource = (ServerBackupLocation)((OffsiteRestoreRetrospective)Job.OperationRetrospective).RestoredFromLocation;
                        SessionJob.Directory = serverBackupLocationSource.ServerAddress;
                    }

                    // A failure is thrown as code _022 and caught just below, so it ends up as a
                    // warning and does not stop the restore.
                    remoteReturn = ServerProviderFactory.WanBackupOperationsProxy.AddJobToHistory(ConnectionDetails, SessionJob);

                    if (remoteReturn.ReturnResult != RemoteReturnResult.Success)
                    {
                        Log(MethodBase.GetCurrentMethod().Name, string.Format("Could not add InProgress job to ABS Job History. ReturnResult={0}, ReturnCode={1}",
                                                                                remoteReturn.ReturnResult, remoteReturn.ReturnCode));
                        throw new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_022|^|" + remoteReturn.ReturnResult + "|^|" + remoteReturn.ReturnCode);
                    }
                    else
                    {
                        Log(MethodBase.GetCurrentMethod().Name, "InProgress Job Added in ABS History");
                    }
                }
                catch (Exception ex)
                {
                    Log(MethodBase.GetCurrentMethod().Name, "InProgress Job coult no be added to ABS History", ex);
                    // The original exception is wrapped under the warning code. The flag is set so
                    // FinaliseRestoreSession can tell that a history warning already exists.
                    ErrorMessage jhwarn = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_234", ex), Job.ID, ErrorMessageOperationType.Backup, ErrorMessageSeverity.Warning);
                    AddErrorMessage(jhwarn);
                    jobHistoryWarningAdded = true;
                }



            }
            catch (Exception ex)
            {
                // Catches everything from the session part, including codes _001, _002 and _003.
                // Each is rethrown as _004 with the original kept as the inner exception.
                Log(MethodBase.GetCurrentMethod().Name, string.Format("Could not communicate with offsite server"));
                throw new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_004", ex);
            }            

            Log(MethodBase.GetCurrentMethod().Name, "Restore Session Prepared");
        }
        #endregion Private Methods

        #region Protected Methods

        /// <summary>
        /// Stops the active timer and packs the counts and timings into a result. Durations are
        /// whole seconds with the fraction dropped. For example, with OperationTime 10:00:00 and an
        /// end of 10:02:30.9, TotalDuration is 150. When SessionVm or its Files list is null, the
        /// count and both sizes are 0.
        /// </summary>
        protected BaseOperationResult BuildOperationResult(BaseResult result, bool warningIcon = false)
        {
            Log(MethodBase.GetCurrentMethod().Name, "Building offsite restore result: " + result);

            // Stopped before ActiveTime is read so the value is final. This method can run more
            // than once in a single DoWork, and each run stops the timer again.
            this.StopActiveTime();

            DateTime endTime = DateTime.Now;

            BaseOperationResult operationResult = new BaseOperationResult()
                {
                    TimeEnded = endTime,
                    TimeStarted = this.Job.OperationTime,
                    ActiveDuration = (long)this.ActiveTime.TotalSeconds,
                    JobResult = result,
                    TotalDuration = (long)endTime.Subtract(this.Job.OperationTime).TotalSeconds,
                    FilesProcessedCount = SessionVm == null || SessionVm.Files == null ? 0 : SessionVm.Files.Count,
                    OriginalSizeProcessed = SessionVm == null || SessionVm.Files == null ? 0 : SessionVm.Files.Sum(file => file.OriginalSize),
                    TreatedSizeProcessed = SessionVm == null || SessionVm.Files == null ? 0 : SessionVm.Files.Sum(file => file.OriginalSize),
                    HasWarnings = warningIcon,
                };

            return operationResult;
        }

        /// <summary>
        /// Must run after InitialiseParameters. It resolves the key, builds the retrospective,
        /// connects, authenticates and rolls back, then creates SessionId and opens the session.
        /// Every step throws on failure, and DoWork turns that into a Fail result.
        /// </summary>
        protected void PreOffsiteRestoreOperations()
        {
            // A direct cast, so a wrong parameter type throws InvalidCastException here. The null
            // check below only catches null parameters.
            this.OffsiteRestoreParameters = (OffsiteRestoreParameters)Job.OperationParameters;

            this.Log(MethodBase.GetCurrentMethod().Name, "OperationParameters successfully cast to OffsiteRestoreParameters");

            if (this.OffsiteRestoreParameters == null)
            {
                this.Log(MethodBase.GetCurrentMethod().Name, "OffsiteRestoreParameters cannot be null");
                throw new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_005");
            }

            // When the job has no preloaded config, one is loaded from the config database and
            // stored on the job for later use.
            this.OffsiteRestorePreloadedConfig = Job.PreloadedConfig as OffsiteRestorePreloadedConfig;

            if (this.OffsiteRestorePreloadedConfig == null)
            {
                this.Log(MethodBase.GetCurrentMethod().Name, "PreloadedConfig is NULL. Must call GetConfigurationData");
                OffsiteRestorePreloadedConfig = (OffsiteRestorePreloadedConfig)GetConfigurationData(Job, ProviderFactory.Config, ProviderFactory.LicensingProvider, Logger);
                Job.PreloadedConfig = OffsiteRestorePreloadedConfig;
            }


            this.Log(MethodBase.GetCurrentMethod().Name, "PreloadedConfig cast to OffsiteRestorePreloadedConfig");


            // get the decryption key
            if (OffsiteRestoreParameters.LoadDecryptionKeyFromConfig == false)
            {
                // The key from the parameters is used when LoadDecryptionKeyFromConfig is false.
                // Otherwise the key comes from the preloaded config, and a missing config fails
                // with _006.
                Log(MethodBase.GetCurrentMethod().Name, "Setting decryption key from OffsiteRestoreParameters");
                DecryptionKey = OffsiteRestoreParameters.DecryptionKey;
                Log(MethodBase.GetCurrentMethod().Name, "Password set from parameters");
            }
            else if (OffsiteRestorePreloadedConfig != null)
            {
                DecryptionKey = OffsiteRestorePreloadedConfig.EncryptionKey;
                Log(MethodBase.GetCurrentMethod().Name, "Password set from config");
            }
            else
            {
                Log(MethodBase.GetCurrentMethod().Name, "Cannot set password from config with a null PreloadedConfig");
                throw new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_006");
            }

            // An empty key is rejected whichever source it came from. An offsite restore therefore
            // always needs an encryption key.
            if (string.IsNullOrEmpty(DecryptionKey))
            {
                Log(MethodBase.GetCurrentMethod().Name, "Encryption must be enabled for an offsite restore");
                throw new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_007");
            }

            // restore parameters
            Log(MethodBase.GetCurrentMethod().Name, "Getting restore parameters from Job Parameters object");
            // A destination host is required. Its identity goes into the retrospective and later
            // into the job history record.
            if (OffsiteRestoreParameters.RestoreToHost == null)
            {
                Log(MethodBase.GetCurrentMethod().Name, "Cannot restore to a null host");
                throw new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_008");
            }

            
            // The original VM is identified only by its database and system ids from the job. The
            // restored VM carries only the new name requested in the parameters.
            OriginalVirtualMachine = new VirtualMachine
            {
                ID = Job.VirtualMachineDbId,
                VirtualMachineSystemId = Job.VirtualMachineSystemId
            };
            
            RestoredVirtualMachine = new VirtualMachine
            {
                VirtualMachineName = OffsiteRestoreParameters.NewRestoreVmName
            };

            // This second null check repeats the one in InitialiseParameters, so this method also
            // works when called on its own.
            if (this.OffsiteRestoreParameters.RestoreFromLocation == null)
            {
                Log(MethodBase.GetCurrentMethod().Name, "RestoreFromLocation cannot be null for an offsite restore");
                throw new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_009");
            }

            // A direct cast, so any location that is not a server location throws
            // InvalidCastException here. AosVersion is reset to Unknown before connection details
            // are derived from the location.
            this.ServerBackupLocation = (ServerBackupLocation)this.OffsiteRestoreParameters.RestoreFromLocation;
            this.ServerBackupLocation.AosVersion = AosVersion.Unknown;
            
            Log(MethodBase.GetCurrentMethod().Name, "RestoreFromLocation parsed to ServerBackupLocation");

            // Overwrites any earlier retrospective on the job. PrepareRestoreSession and
            // FinaliseRestoreSession read the destination and the source location back from it.
            Job.OperationRetrospective = new OffsiteRestoreRetrospective
            {
                OriginalHost = new Host { ID = Job.HostId, HostName = Job.HostName, HostLabel = Job.HostLabel, HostType = Job.HostType, ClusterId = Job.ClusterId },
                OriginalVirtualMachine = OriginalVirtualMachine,
                RestoreToHost = OffsiteRestoreParameters.RestoreToHost,
                RestoredAsVirtualMachine = RestoredVirtualMachine,
                RestoredFromLocation = OffsiteRestoreParameters.RestoreFromLocation,
                UserId = this.ServerBackupLocation.Credential.ID,
                UserName = this.ServerBackupLocation.Credential.Username
            };
            
            Log(MethodBase.GetCurrentMethod().Name, "Job OperationRetrospective set");

            // The connection details come from the server location. Opening the connection returns
            // the authentication result, whose token is used for the session.
            this.ConnectionDetails = this.ServerProviderFactory.OffsiteProvider.GetConnectionDetails(this.ServerBackupLocation);

            Log(MethodBase.GetCurrentMethod().Name, "ConnectionDetails have been set from the ServerBackupLocation");

            this.AuthenticationResult = this.ServerProviderFactory.OffsiteProvider.OpenConnection(this.ConnectionDetails);

            // Authentication failure carries the user name and server address as error parameters
            // after "|^|" separators.
            if (this.AuthenticationResult.Authenticated == false)
            {
                Log(MethodBase.GetCurrentMethod().Name, string.Format("Authentication for user {0} on server {1} failed", this.ConnectionDetails.UserName, this.ConnectionDetails.ServerAddress));
                throw new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_010|^|" + this.ConnectionDetails.UserName + "|^|" + this.ConnectionDetails.ServerAddress);
            }
            else
            {
                Log(MethodBase.GetCurrentMethod().Name, string.Format("Authentication for user {0} on server {1} succeeded", this.ConnectionDetails.UserName, this.ConnectionDetails.ServerAddress));
            }

            Log(MethodBase.GetCurrentMethod().Name, string.Format("Peforming Rollback on ClusterId: {0}", Job.ClusterId));

            
            // any existing errors should be for this vm id - perform a rollback
            bool errors;
            string contentOfSerializedMsgList;
            string errorReason;

            // Rolls back any state left on the server for this VM and cluster, stamped with the
            // local current time. Anything it reports comes back through the three out values.
            this.ServerProviderFactory.OffsiteProvider.PerformRollback(OriginalVirtualMachine.VirtualMachineSystemId, this.ConnectionDetails, this.AuthenticationResult, DateTime.Now, Job.ClusterId, Job.HostName,
                                                                    out errors, out contentOfSerializedMsgList, out errorReason);

            // A non-empty errorReason means the rollback itself failed. When errorReason is empty,
            // errors being true means the rollback returned error messages as a base64 serialized
            // list.
            if (!string.IsNullOrEmpty(errorReason))
            {
                Log(MethodBase.GetCurrentMethod().Name, string.Format("Failed to close rollback session. Error: {0}", errorReason));
                throw new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_011|^|" + errorReason);
            }
            else
            {
                if (errors)
                {
                    Exception remoteException = null;

                    List<ErrorMessage> errorMessages = ErrorMessageHandler.ConvertFromBase64String(contentOfSerializedMsgList);

                    // This will rebuild all the exceptions.
                    try
                    {
                        // Only the first message is used. Its items are walked from last to first,
                        // so the last item becomes the innermost exception. For items [A, B, C], C
                        // is created first, B wraps C, and A is the outermost, with the message
                        // "A|^|param1|^|param2".
                        if (errorMessages.Count > 0)
                        {
                            ErrorMessage returnItem = errorMessages[0];

                            for (int i = returnItem.Items.Count - 1; i > -1; i--)
                            {
                                // As we count backwards to get the base exception first we can create our exceptions correctly from that as it is needed when we create our next exception
                                string excMsg = returnItem.Items[i].ErrorCode;
                                foreach (string str in returnItem.Items[i].ErrorParameters)
                                {
                                    excMsg += "|^|" + str;
                                }

                                if (remoteException == null)
                                {
                                    remoteException = new Exception(excMsg);
                                }
                                else
                                {
                                    remoteException = new Exception(excMsg, remoteException);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // If rebuilding fails, remoteException is null or holds only part of the
                        // chain. Code _012 is thrown either way.
                        Log(MethodBase.GetCurrentMethod().Name, "Cannot rebuild rollback exception", ex);
                    }

                    Log(MethodBase.GetCurrentMethod().Name, "A rollback error has occured", remoteException);

                    throw new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_012", remoteException);
                }
            }

            // A new id for each run, created only after a successful rollback. It is passed to the
            // server in PrepareRestoreSession.
            this.SessionId = Guid.NewGuid().ToString();

            Log(MethodBase.GetCurrentMethod().Name, string.Format("Session ID set to {0}", this.SessionId));

            // The session is opened last, so an earlier failure leaves IsRestoreSessionStarted
            // false and nothing to close.
            this.PrepareRestoreSession();
        }

        /// <summary>
        /// Tells the server to start the VM restore, runs the derived RestoreFiles, and always
        /// tries EndVmRestore afterwards. SessionVm must already be set; DoWork checks it before
        /// calling this.
        /// </summary>
        private void MainOffsiteRestoreTransferOperations()
        {
            Log(MethodBase.GetCurrentMethod().Name, "Starting Main Offsite Restore Transfer Operations");

            RemoteReturn ret = ServerProviderFactory.WanRestoreOperationsProxy.StartVmRestore(ConnectionDetails, SessionId, SessionVm.ID);

            if (ret.ReturnResult != RemoteReturnResult.Success)
            {
                Log(MethodBase.GetCurrentMethod().Name, string.Format("There was a communication problem while trying to start the VM restore. ReturnResult = {0}, ReturnCode = {1}", ret.ReturnResult, ret.ReturnCode));
                throw new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_013|^|" + ret.ReturnResult + "|^|" + ret.ReturnCode);
            }

            // Becomes true only when RestoreFiles returns normally. The finally block uses it to
            // decide whether an EndVmRestore failure should throw.
            bool backupVmRestoreStarted = false;

            try
            {
                this.RestoreFiles();
                
                backupVmRestoreStarted = true;
            }
            catch (OperationCanceledException)
            {
                // A cancellation is rethrown unchanged so DoWork can report it as Cancelled and
                // not as a failure.
                Log(MethodBase.GetCurrentMethod().Name, string.Format("An abort was detected while restoring the files"), null);
                throw;
            }
            catch (Exception exc)
            {
                Log(MethodBase.GetCurrentMethod().Name, string.Format("A failure occured while restoring the files"), null);
                throw new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_014", exc);
            }
            finally
            {
                // EndVmRestore is attempted even after RestoreFiles has failed. Its own failure
                // throws _015 only when the files were restored, so it never replaces an error
                // that is already propagating.
                if (SessionVm != null)
                {
                    ret = ServerProviderFactory.WanRestoreOperationsProxy.EndVmRestore(ConnectionDetails, SessionId, SessionVm.ID);

                    if (ret.ReturnResult != RemoteReturnResult.Success)
                    {
                        if (backupVmRestoreStarted)
                        {
                            Log(MethodBase.GetCurrentMethod().Name, string.Format("Failed to End VM Restore. Return Result: {0}, Return Code: {1}", ret.ReturnResult, ret.ReturnCode));
                            throw new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_015|^|" + ret.ReturnResult + "|^|" + ret.ReturnCode);
                        }
                    }
                }
            }


            Log(MethodBase.GetCurrentMethod().Name, "Main Offsite Restore Transfer Operations Completed");
        }

        /// <summary>
        /// Virtual, so derived classes can add steps. The base version only switches progress to
        /// COMPLETINGRESTORE, as a non-abortable marquee with the file total reset to 0.
        /// </summary>
        protected virtual void PostOffsiteRestoreOperations()
        {
            Log(MethodBase.GetCurrentMethod().Name, "Post offsite restore operations...");

            
            ProgressObject.CurrentSubOperationCode = "COMPLETINGRESTORE";
            ProgressObject.ShowMarquee = true;
            ProgressObject.AllowAbort = false;
            ProgressObject.FileTotal = 0;
            SetProgressObject(ProgressObject);
        }

        /// <summary>
        /// Runs the whole restore and always returns a result instead of throwing. Each failure
        /// path builds an error message and a Fail or Cancelled result. The finally block then
        /// records the message, closes the server session, tidies temporary files and publishes the
        /// COMPLETED progress state.
        /// </summary>
        protected override BaseOperationResult DoWork()
        {
            ErrorMessage errorMessage = null;
            BaseOperationResult returnResult = null;

            try
            {
                this.Logger.StartRegion(this.Logger.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name, null), "Offsite Restore Controller. Virtual Machine = " + Job.VirtualMachineSystemId + " (" + Job.VmName + ")");

                this.StartActiveTime();

                // A job cancelled before it starts gets a CANCELLING progress object, and the
                // throw routes it to the cancellation handler, which returns a Cancelled result.
                // No session has been opened at this point, so there is nothing to close.
                if (this.Job.Cancelled == true)
                {
                    this.ProgressObject = new BaseProgressObject()
                    {
                        AllowAbort = false,
                        AllowPause = false,
                        ShowMarquee = true,
                        CurrentOperationCode = "OFFSITERESTORE",
                        CurrentSubOperationCode = "CANCELLING",
                    };
                    throw new OperationCanceledException();
                }

                // Created before any parameter checks, so the finally block can dispose it after a
                // successful run.
                this.TemporaryFolderProvider = ProviderFactory.GetIDisposableTempFolderProvider(this.Logger);

                this.InitialiseParameters();

                // When AllowOperation refuses, the result is Fail and the message it returned
                // through the out parameter is recorded in the finally block. No server session is
                // opened in this case.
                if (this.AllowOperation(OffsiteRestoreParameters.RestoreToHost, null, null, OffsiteRestoreParameters.RestoreFromLocation as ServerBackupLocation, null, out errorMessage) == false)
                {
                    returnResult = BuildOperationResult(BaseResult.Fail);
                }
                else
                {
                    this.PreOffsiteRestoreOperations();

                    // The session was built with a single VM, so the first entry is the one to
                    // restore. A null value here means the server returned a session with no VMs.
                    this.SessionVm = RestoreSession.Vms.FirstOrDefault();

                    if (SessionVm == null)
                    {
                        this.Log(MethodBase.GetCurrentMethod().Name, "Nothing to restore since Session VM is null");
                        throw new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_016");
                    }

                    this.Log(MethodBase.GetCurrentMethod().Name, "Session VM Set");

                    this.PlatformSpecificCalls();

                    this.MainOffsiteRestoreTransferOperations();

                    this.PostOffsiteRestoreOperations();
                    
                    this.Log(MethodBase.GetCurrentMethod().Name, string.Format("VM has been successfully restored"));

                    // A successful run still passes the base controller's WarningIcon flag, for
                    // example after a job history warning.
                    returnResult = BuildOperationResult(BaseResult.Success, WarningIcon);
                }
            }
            catch (ControllerException ex)
            {
                // A ControllerException keeps its own message and result type. A top-level item is
                // added so the failure is attributed to this controller.
                errorMessage = ex.ErrorMessage;
                errorMessage.AddTopLevelItem("ALTERR_BASEOFFSITERESTORECONTROLLER_017", ErrorMessageOperationType.Unknown);
                returnResult = BuildOperationResult(ex.BaseResult);
            }
            catch (OperationCanceledException)
            {
                // A cancellation is recorded as informational and reported as Cancelled with the
                // warning icon shown.
                errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_018"), this.Job.ID,
                                                                        ErrorMessageOperationType.Restore, ErrorMessageSeverity.Informational, true);
                returnResult = BuildOperationResult(BaseResult.Cancelled, true);
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "MAIN EXCEPTION IN CONTROLLER:", ex);

                // Any other failure is wrapped in code _019 with High severity, and the result is
                // Fail.
                errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_019", ex), this.Job.ID,
                                                                        ErrorMessageOperationType.Restore, ErrorMessageSeverity.High, false);
                returnResult = BuildOperationResult(BaseResult.Fail);
            }
            finally
            {
                try
                {
                    if (errorMessage != null)
                    {
                        // Null host and VM identifiers are stored as empty strings on the message.
                        errorMessage.HostGuid = Job.HostId ?? "";
                        errorMessage.HostName = Job.HostName ?? "";
                        errorMessage.VmGuid = Job.VirtualMachineSystemId ?? "";
                        errorMessage.VmName = Job.VmName ?? "";

                        Log(MethodBase.GetCurrentMethod().Name, "MAIN EXCEPTION: Adding main error message object:");
                        AddErrorMessage(errorMessage);
                    }

                    // FinaliseRestoreSession can change returnResult.JobResult from Success to
                    // Fail in place when closing the session fails.
                    FinaliseRestoreSession(returnResult);

                    // if success then lets clean up all the temp files
                    // otherwise we may need them for diagnostics.
                    if (TemporaryFolderProvider != null)
                    {
                        // Temporary files are kept after a failure or cancellation, and also when
                        // returnResult is null.
                        if (returnResult != null)
                        {
                            if (returnResult.JobResult == BaseResult.Success)
                            {
                                TemporaryFolderProvider.Dispose();
                            }
                        }
                    }

                    this.ProgressObject.CurrentSubOperationCode = "COMPLETED";
                    this.SetProgressObject(ProgressObject);
                }
                catch (Exception ex)
                {
                    // The log text depends on the current result. After a success this is the main
                    // error; after a failure it is an additional one.
                    Log(MethodBase.GetCurrentMethod().Name, (returnResult != null) && (returnResult.JobResult == BaseResult.Success) ?
                                                                            "MAIN EXCEPTION: Adding error message encountered in finally block:" :
                                                                            "ADDITIONAL EXCEPTION: Adding error message encountered in finally block:");

                    ErrorMessage errorMsg = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_020", ex), this.Job.ID,
                                                                ErrorMessageOperationType.Restore, ErrorMessageSeverity.High, false);
                    AddErrorMessage(errorMsg);

                    // Only a Success result is replaced with a new Fail result; an existing
                    // failure or cancellation keeps its result. The replacement is built by
                    // calling BuildOperationResult again.
                    if ((returnResult != null) && (returnResult.JobResult == BaseResult.Success))
                    {
                        // only overwrite the result if it is currently a success
                        returnResult = BuildOperationResult(BaseResult.Fail);
                    }
                }
                finally
                {
                    // EndRegion runs on every path so it pairs with the StartRegion at the top of
                    // DoWork.
                    this.Logger.EndRegion(this.Logger.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name, null), "Offsite Restore Controller. Virtual Machine = " + Job.VirtualMachineSystemId + " (" + Job.VmName + ")");


                    if (returnResult != null)
                    {
                        Log(MethodBase.GetCurrentMethod().Name, "CONTROLLER RESULT = " + returnResult.JobResult);
                    }
                }
            }

            Log(MethodBase.GetCurrentMethod().Name, "Exiting DoWork");

            return returnResult;
        }

        /// <summary>
        /// Closes the server restore session at most once. It then copies the result onto Job and
        /// SessionJob and updates job history. Errors from closing the session are recorded and
        /// turn a Success into Fail in place, while history errors are only logged.
        /// </summary>
        protected void FinaliseRestoreSession(BaseOperationResult returnResult)
        {
            try
            {
                // Does nothing when no session was started, for example when AllowOperation
                // refused or a step failed before PrepareRestoreSession.
                if (this.IsRestoreSessionStarted)
                {
                    // Cleared before the remote call, so a failed close is never retried by a
                    // later call.
                    this.IsRestoreSessionStarted = false;

                    RemoteReturn remoteReturn = this.ServerProviderFactory.WanRestoreOperationsProxy.CloseRestoreSession(this.ConnectionDetails, this.SessionId);

                    if (remoteReturn.ReturnResult != RemoteReturnResult.Success)
                    {
                        this.Log(MethodBase.GetCurrentMethod().Name, string.Format("Failed to close restore session. ReturnResult: {0}, ReturnCode: {1}", remoteReturn.ReturnResult, remoteReturn.ReturnCode));
                        throw new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_021|^|" + remoteReturn.ReturnResult + "|^|" + remoteReturn.ReturnCode);
                    }

                    // A null SessionJob or returnResult raises an exception inside this block and
                    // is only logged. An UpdateJobInHistory failure is also only logged, so
                    // neither changes the job result.
                    try
                    {
                        // transfer to the Job and Session objects
                        Job.OperationResult = returnResult;

                        SessionJob.JobResult = returnResult.JobResult;
                        SessionJob.ActiveDuration = returnResult.ActiveDuration;
                        SessionJob.TotalDuration = returnResult.TotalDuration;
                        SessionJob.TotalSize = returnResult.TotalSize;
                        SessionJob.TimeStarted = returnResult.TimeStarted;
                        SessionJob.TimeEnded = returnResult.TimeEnded;
                        SessionJob.TreatedSizeProcessed = returnResult.TreatedSizeProcessed;
                        SessionJob.OriginalSizeProcessed = returnResult.OriginalSizeProcessed;


                        // update the job in ABS job history
                        remoteReturn = ServerProviderFactory.WanBackupOperationsProxy.UpdateJobInHistory(ConnectionDetails, SessionJob);

                        if (remoteReturn.ReturnResult != RemoteReturnResult.Success)
                        {
                            Log(MethodBase.GetCurrentMethod().Name, string.Format("Could not update Job in ABS Job History. Will continue since operation was successful. ReturnResult={0}, ReturnCode={1}",
                                                                                    remoteReturn.ReturnResult, remoteReturn.ReturnCode));                            
                        }
                        
                    }
                    catch (Exception ex)
                    {
                        Log(MethodBase.GetCurrentMethod().Name, "ABS JobHistory could not be updated", ex);
                        // Only the flag is set here; no error message is added for a failed
                        // history update.
                        if (!jobHistoryWarningAdded)
                        {
                            jobHistoryWarningAdded = true;
                        }
                        else
                        {
                            Log(MethodBase.GetCurrentMethod().Name, "Job History Warning already added");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Close failures and anything else thrown above become a High severity message.
                // Because the same result object that DoWork returns is changed, a Success becomes
                // Fail.
                this.Log(MethodBase.GetCurrentMethod().Name, string.Format("Exception occured while trying to close restore session"));

                ErrorMessage errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, ex, this.Job.ID, ErrorMessageOperationType.Restore, ErrorMessageSeverity.High, false);
                this.AddErrorMessage(errorMessage);


                if (returnResult != null && returnResult.JobResult == BaseResult.Success)
                {
                    this.Log(MethodBase.GetCurrentMethod().Name, "Changing result to FAILED");
                    returnResult.JobResult = BaseResult.Fail;
                }
                else
                {
                    this.Log(MethodBase.GetCurrentMethod().Name, "Result already failed. Ignoring additional error other than to add an additional error message.");
                }
            }
        }

        #endregion Protected Methods

        #region Public Static Methods


        /// <summary>
        /// Static, so it can run without a controller instance. It opens the config database and a
        /// unit of work and loads the master encryption key when LoadDecryptionKeyFromConfig is
        /// set. It also reads the licence details of the source and destination hosts. The
        /// parameter cast at the key check is outside any try, so a job without offsite restore
        /// parameters throws to the caller.
        /// </summary>
        public static BasePreloadedConfig GetConfigurationData(Job job, IConfig config, ILicensing licensingProvider, ILogProvider logProvider)
        {
            OffsiteRestorePreloadedConfig returnConfig = new OffsiteRestorePreloadedConfig();

            logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Getting Configuration Data");

            using (var context = config.DbContext)
            {
                using (var uow = context.CreateUnitOfWork(true))
                {
                    if (((OffsiteRestoreParameters)job.OperationParameters).LoadDecryptionKeyFromConfig)
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Retrieving decryption key from config db");
                        returnConfig.EncryptionKey = uow.MasterEncryptionKeys.Get().Key;
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Retrieved master encryption key");
                    }

                    try
                    {
                        // If a host or licence lookup throws, the failure is only traced. The
                        // licence field keeps whatever value it had when the exception occurred.
                        Host sourceHostLookup = uow.Hosts.Get(job.HostId, false);
                        returnConfig.LicenseDetailsOfSourceHost = uow.Licenses.Get(sourceHostLookup.LicenseKeyId);
                        // A licence is verified only when it was found and has an edition. The
                        // stored details are then replaced with the adjusted details returned by
                        // VerifyLicenseKey.
                        if (returnConfig.LicenseDetailsOfSourceHost != null && returnConfig.LicenseDetailsOfSourceHost.Edition != LicenseKeyEdition.NotSet)
                        {
                            LicenseDetails alteredLicenseDetails;
                            CannotUseLicenseKeyReason unlicensedReason;
                            licensingProvider.VerifyLicenseKey(returnConfig.LicenseDetailsOfSourceHost.SignedLicenseKey, returnConfig.LicenseDetailsOfSourceHost.Deactivated,
                                returnConfig.LicenseDetailsOfSourceHost.DeactivationDate, out alteredLicenseDetails, out unlicensedReason);
                            returnConfig.LicenseDetailsOfSourceHost = alteredLicenseDetails;
                        }
                    }
                    catch (Exception)
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                            "Failed to get source host license details.  For now we will NULL the key only.");
                    }

                    try
                    {
                        if (job.OperationParameters != null && job.OperationParameters is OffsiteRestoreParameters)
                        {
                            var restorePars = ((OffsiteRestoreParameters)job.OperationParameters);
                            // The destination lookup is skipped when the target host has no id. In
                            // that case LicenseDetailsOfDestHost is not set.
                            if (string.IsNullOrEmpty(restorePars.RestoreToHost.ID) == false)
                            {
                                Host destHostLookup =
                                    uow.Hosts.Get(restorePars.RestoreToHost.ID, false);
                                returnConfig.LicenseDetailsOfDestHost =
                                    uow.Licenses.Get(destHostLookup.LicenseKeyId);
                                if (returnConfig.LicenseDetailsOfDestHost != null && returnConfig.LicenseDetailsOfDestHost.Edition != LicenseKeyEdition.NotSet)
                                {
                                    LicenseDetails alteredLicenseDetails;
                                    CannotUseLicenseKeyReason unlicensedReason;
                                    licensingProvider.VerifyLicenseKey(returnConfig.LicenseDetailsOfDestHost.SignedLicenseKey, returnConfig.LicenseDetailsOfDestHost.Deactivated,
                                        returnConfig.LicenseDetailsOfDestHost.DeactivationDate, out alteredLicenseDetails, out unlicensedReason);
                                    returnConfig.LicenseDetailsOfDestHost = alteredLicenseDetails;
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                            "Failed to get dest host license details.  For now we will NULL the key only.");
                    }

                }
            }

            return returnConfig;
        }

        /// <summary>
        /// Offsite restore reads only from server locations, so there are never shareable locations
        /// and the list is always empty.
        /// </summary>
        public static IEnumerable<BackupLocationIsPrimary> GetShareableBackupLocations(Job job, IConfig config, IShareableLocationProvider shareableLocationProvider, ILogProvider logProvider)
        {
            logProvider.Trace(MethodBase.GetCurrentMethod().Name, "No shareable locations since there are only Server Locations in Offsite Restore");
            return new List<BackupLocationIsPrimary>();
        }

        /// <summary>
        /// Deliberately does nothing, for the same reason that the getter above returns an empty
        /// list.
        /// </summary>
        public static void SetShareableBackupLocations(Job job, IConfig config, IEnumerable<LocalBackupLocation> updatedBackupLocations, ILogProvider logProvider)
        {
            logProvider.Trace(MethodBase.GetCurrentMethod().Name, "No shareable locations since there are only Server Locations in Offsite Restore");
        }

        #endregion Public Static Methods

    }
}
