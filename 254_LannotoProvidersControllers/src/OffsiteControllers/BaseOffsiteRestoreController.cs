/*
 * Runs an offsite virtual machine restore from a backup server as a fixed sequence inside DoWork.
 * First it validates the job parameters, checks whether the operation is allowed, resolves the
 * decryption key, authenticates, runs a server-side rollback and opens a restore session holding
 * one SessionVm. Then it calls the subclass hook PlatformSpecificCalls, brackets the subclass's
 * RestoreFiles between StartVmRestore and EndVmRestore, and runs PostOffsiteRestoreOperations.
 * Each step leaves its results in protected fields that later steps read, so the steps must run in
 * this order. Any failure becomes an ErrorMessage plus a BaseOperationResult, and the finally path
 * always tries to close the session and update the server's job history through
 * FinaliseRestoreSession.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Lannoto.Base.Errors;
using Lannoto.Contracts;
using Lannoto.Contracts.BackupServer;
using Lannoto.Contracts.BackupServer.Data.Protocol;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Jobs.OperationParameters;
using Lannoto.Contracts.Data.Jobs.OperationRetrospective;
using Lannoto.Contracts.Data.Jobs.PreloadedConfig;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.Licensing;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;

namespace Lannoto.Providers.Controllers.OffsiteControllers
{
    /// <summary>
    /// Subclasses supply only the platform part: PlatformSpecificCalls runs once the session VM is
    /// known, and RestoreFiles does the actual transfer while the server-side VM restore is open.
    /// The protected fields below stay unset until the step that fills them has run.
    /// </summary>
    public abstract class BaseOffsiteRestoreController : BaseOperationController
    {
        /// <summary>
        /// Taken from Job.PreloadedConfig when it already holds this type; otherwise
        /// PreOffsiteRestoreOperations loads it through GetConfigurationData and stores it back on
        /// the Job.
        /// </summary>
        protected OffsiteRestorePreloadedConfig OffsiteRestorePreloadedConfig;
        protected string VmBackupFolder;
        /// <summary>
        /// A new GUID string made after the rollback succeeds and before PrepareRestoreSession. The
        /// same value is passed to StartRestoreSession, StartVmRestore, EndVmRestore and
        /// CloseRestoreSession.
        /// </summary>
        protected string SessionId;
        /// <summary>
        /// Set to true just before StartRestoreSession is called, so FinaliseRestoreSession also
        /// tries to close a session whose start failed. FinaliseRestoreSession clears it before
        /// closing, so each start leads to at most one close attempt.
        /// </summary>
        protected bool IsRestoreSessionStarted;
        protected IDisposableTemporaryFolderProvider TemporaryFolderProvider;
        /// <summary>
        /// Built locally in PrepareRestoreSession, then replaced by the session the server returns
        /// through the out argument of StartRestoreSession.
        /// </summary>
        protected Session RestoreSession;
        /// <summary>
        /// The first VM of the server-returned RestoreSession, assigned in DoWork. Until then it is
        /// null, and BuildOperationResult reports zero files and sizes.
        /// </summary>
        protected SessionVm SessionVm;
        /// <summary>
        /// The job-history record sent to the server. It stays null if PrepareRestoreSession fails
        /// before assigning it.
        /// </summary>
        protected SessionJob SessionJob;
        protected OffsiteRestoreParameters OffsiteRestoreParameters;
        /// <summary>
        /// Derived from ServerBackupLocation in PreOffsiteRestoreOperations and used for every
        /// later server call.
        /// </summary>
        protected ConnectionDetail ConnectionDetails;
        /// <summary>
        /// Supplies the token and user account id for the restore session. A result whose
        /// Authenticated is false stops the restore with error _010.
        /// </summary>
        protected AuthenticationResult AuthenticationResult;
        protected ServerBackupLocation ServerBackupLocation;
        protected VirtualMachine OriginalVirtualMachine;
        protected VirtualMachine RestoredVirtualMachine;
        protected IBackupServerProviderFactory ServerProviderFactory;
        /// <summary>
        /// Taken from the parameters or from the preloaded config, depending on
        /// LoadDecryptionKeyFromConfig. A null or empty value stops the restore with _007.
        /// </summary>
        protected string DecryptionKey;
        /// <summary>
        /// Set when a job-history problem has already been recorded, so FinaliseRestoreSession does
        /// not report it again.
        /// </summary>
        private bool jobHistoryWarningAdded = false;

        /// <summary>
        /// Called after SessionVm is set and before StartVmRestore is requested on the server.
        /// </summary>
        protected abstract void PlatformSpecificCalls();

        /// <summary>
        /// Called between StartVmRestore and EndVmRestore. An OperationCanceledException passes
        /// through unchanged, and any other exception is wrapped as _014.
        /// </summary>
        protected abstract void RestoreFiles();

        protected BaseOffsiteRestoreController(Job job, IProviderFactory providerFactory,
            IBackupServerProviderFactory serverProviderFactory, ILogProvider logProvider, bool remote,
            string remoteInvokerAddress = "")
            : base(job, providerFactory, logProvider, remote, remoteInvokerAddress)
        {
            // The logProvider, in contrast, may be null: the trace below checks it first.
            if (serverProviderFactory == null)
            {
                throw new ArgumentNullException("serverProviderFactory");
            }
            ServerProviderFactory = serverProviderFactory;
            if (logProvider != null) logProvider.Trace(logProvider.GetTypeMethodLabel(this.GetType().ToString(), "ctor", null), "Instantiating OffsiteRestoreController");
        }

        /// <summary>
        /// Requires the runtime type to be exactly OffsiteRestoreParameters, because GetType is
        /// compared rather than using a type test, so a derived type is rejected.
        /// RestoreFromLocation must also be set. After logging, it publishes a PREPARING progress
        /// state with a marquee and with abort and pause disabled.
        /// </summary>
        private void InitialiseParameters()
        {
            string location = MethodBase.GetCurrentMethod().Name;
            if (Job.OperationParameters == null)
            {
                throw new ArgumentNullException(Job.GetType().ToString(),
                    "BaseOperationParameters are not not set to an instance");
            }
            if (Job.OperationParameters.GetType() != typeof(OffsiteRestoreParameters))
            {
                throw new InvalidCastException("BaseOperationParameters are not of type RestoreParameters");
            }
            OffsiteRestoreParameters = Job.OperationParameters as OffsiteRestoreParameters;
            if (OffsiteRestoreParameters == null)
            {
                throw new InvalidCastException("BaseOperationParameters are not of type RestoreParameters");
            }
            if (OffsiteRestoreParameters.RestoreFromLocation == null)
            {
                throw new NullReferenceException("RestoreParameters.RestoreFromLocation");
            }

            // Parameter details are logged only when a logger exists; validation above runs either
            // way.
            if (Logger != null)
            {
                Log(location, "RestoreParams VM Name: " + OffsiteRestoreParameters.OldRestoreVmName);
                Log(location,
                    "RestoreParams Version: " + OffsiteRestoreParameters.VersionTime.ToLongDateString() + " " +
                    OffsiteRestoreParameters.VersionTime.ToLongTimeString());
                Log(location, "RestoreParams Overwrite: " + OffsiteRestoreParameters.Overwrite);
                Log(location,
                    "RestoreParames Load Key from Config: " + OffsiteRestoreParameters.LoadDecryptionKeyFromConfig);
            }

            ProgressObject = new BaseProgressObject
            {
                AllowAbort = false,
                AllowPause = false,
                ShowMarquee = true,
                CurrentOperationCode = "OFFSITERESTORE",
                CurrentSubOperationCode = "PREPARING"
            };
            // Publishes the state right away, so the UI shows PREPARING before the slower server
            // calls that follow.
            SetProgressObject(ProgressObject);
        }

        /// <summary>
        /// Depends on AuthenticationResult, ConnectionDetails and SessionId, which
        /// PreOffsiteRestoreOperations fills just before calling it. Every exception that escapes
        /// the body, including _001, _002 and _003, is rethrown as _004 with the original as its
        /// inner exception.
        /// </summary>
        private void PrepareRestoreSession()
        {
            try
            {
                Log(MethodBase.GetCurrentMethod().Name,
                    string.Format("Preparing Restore Session on ClusterId: {0}", Job.ClusterId));

                RestoreSession = new Session(
                    AuthenticationResult.Token,
                    Session.SessionTypes.RestoreVm,
                    DateTime.MaxValue,
                    SessionStatus.OpenSecure,
                    SessionId,
                    AuthenticationResult.UserAccountId,
                    Job.ClusterId,
                    Session.ClientTypes.LannotoBackup);

                // This call gets server time only
                RemoteReturn rp = null;
                DateTime? serverTime;
                rp = ServerProviderFactory.WanHandshakeProxy.GetServerDateTime(ConnectionDetails, out serverTime);

                // Both checks are needed: a Success result with no time value still cannot supply
                // a date for the session VM.
                if (rp.ReturnResult != RemoteReturnResult.Success || !serverTime.HasValue)
                {
                    Log(MethodBase.GetCurrentMethod().Name,
                        string.Format("Failed to get server time:  ReturnResult: {0}, ReturnCode: {1}", rp.ReturnResult,
                            rp.ReturnCode));
                    throw new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_001|^|" + rp.ReturnResult + "|^|" + rp.ReturnCode);
                }

                // Rebuilds the server time without its sub-second part and with an unspecified
                // DateTimeKind. For example, 10:15:30.789 becomes 10:15:30.
                var doh = new DateTime(serverTime.Value.Year, serverTime.Value.Month, serverTime.Value.Day,
                    serverTime.Value.Hour, serverTime.Value.Minute, serverTime.Value.Second);

                var sessionVm = new SessionVm(
                        Job.VirtualMachineSystemId,
                        OffsiteRestoreParameters.OldRestoreVmName,
                        doh,
                        OffsiteRestoreParameters.VersionTime)
                    {
                        ClusterID = Job.ClusterId,
                        ClusterName = "",
                        ActualHostId = Job.HostId,
                        HostName = Job.HostName,
                        HostType = Job.HostType
                    };

                // The session carries exactly one VM, which DoWork later reads back with
                // FirstOrDefault.
                RestoreSession.Vms.Add(sessionVm);
                // Set before the start call, so the finally path in DoWork still calls
                // CloseRestoreSession if the start fails or returns no session.
                IsRestoreSessionStarted = true;

                DisallowStartSessionReason disallowStartSessionReason;
                // RestoreSession is passed in and also received as an out argument, so the field
                // now holds the server's version. A null session there counts as failure even when
                // the result is Success.
                rp = ServerProviderFactory.WanRestoreOperationsProxy.StartRestoreSession(ConnectionDetails,
                    RestoreSession, out RestoreSession, out disallowStartSessionReason);

                if (rp.ReturnResult != RemoteReturnResult.Success || RestoreSession == null)
                {
                    // A duplicate open session for the same host and user account gets its own
                    // code, _002. Every other failure gets _003 with the result and return code
                    // appended.
                    if (disallowStartSessionReason == DisallowStartSessionReason.DuplicateSession)
                    {
                        Log(MethodBase.GetCurrentMethod().Name,
                            string.Format(
                                "Cannot start a new restore operation because a previous operation for this Host and User Account is still open. It is possible that the previous operation was not closed correctly due to a network failure or client error"));

                        throw new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_002");
                    }

                    Log(MethodBase.GetCurrentMethod().Name,
                        string.Format(
                            "A problem was encountered when communicating with the Offsite Server in order to start the restore operation. ReturnResult = {0}, ReturnCode = {1}",
                            rp.ReturnResult, rp.ReturnCode));
                    throw new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_003|^|" + rp.ReturnResult + "|^|" + rp.ReturnCode);
                }

                Log(MethodBase.GetCurrentMethod().Name, "Opened Session");

                // Any failure from here on, whether building SessionJob or adding it to the
                // history, is caught below and turned into a warning, so the restore still goes
                // ahead.
                try
                {
                    // Filled from the Job and from the retrospective that
                    // PreOffsiteRestoreOperations stored. The casts assume that retrospective is
                    // an OffsiteRestoreRetrospective.
                    SessionJob = new SessionJob
                    {
                        ClusterId = Job.ClusterId,
                        Id = Job.ID,
                        JobOperationType = Job.JobType.OperationType,
                        UserName = ((OffsiteRestoreRetrospective) Job.OperationRetrospective).UserName,

                        SourceHostId = Job.HostId,
                        SourceHostType = Job.HostType,
                        SourceHostName = Job.HostName,
                        SourceHostLabel = Job.HostLabel,
                        SourceVirtualMachineDbId = Job.VirtualMachineDbId,
                        SourceVmName = Job.VmName,
                        SourceVirtualMachineSystemId = Job.VirtualMachineSystemId,
                        SourceBackupLocationId = ((OffsiteRestoreRetrospective) Job.OperationRetrospective).RestoredFromLocation.ID,
                        SourceBackupLocationType =
                            ((OffsiteRestoreRetrospective) Job.OperationRetrospective).RestoredFromLocation.
                                LocationType,
                        SourceBackupLocationName =
                            ((OffsiteRestoreRetrospective) Job.OperationRetrospective).RestoredFromLocation.ToString(),

                        DestinationVirtualMachineDbId =
                            ((OffsiteRestoreRetrospective) Job.OperationRetrospective).RestoredAsVirtualMachine.ID,
                        DestinationVirtualMachineSystemId =
                            ((OffsiteRestoreRetrospective) Job.OperationRetrospective).RestoredAsVirtualMachine.
                                VirtualMachineSystemId,
                        DestinationVmName =
                            ((OffsiteRestoreRetrospective) Job.OperationRetrospective).RestoredAsVirtualMachine.
                                VirtualMachineName,
                        DestinationHostId = ((OffsiteRestoreRetrospective) Job.OperationRetrospective).RestoreToHost.ID,
                        DestinationHostAddress =
                            ((OffsiteRestoreRetrospective) Job.OperationRetrospective).RestoreToHost.HostAddress,
                        DestinationHostLabel = ((OffsiteRestoreRetrospective) Job.OperationRetrospective).RestoreToHost.HostLabel,
                        DestinationHostName = ((OffsiteRestoreRetrospective) Job.OperationRetrospective).RestoreToHost.HostName,
                        DestinationHostType = ((OffsiteRestoreRetrospective) Job.OperationRetrospective).RestoreToHost.HostType
                    };

                    // Directory depends on the location type. Local gives the directory, the
                    // device id and, when present, the connected host name. Network gives the UNC
                    // path, and Server gives the server address. Any other type leaves Directory
                    // unset.
                    if (((OffsiteRestoreRetrospective) Job.OperationRetrospective).RestoredFromLocation.LocationType ==
                        LocationType.Local)
                    {
                        LocalBackupLocation backupLocation =
                            (LocalBackupLocation) ((OffsiteRestoreRetrospective) Job.OperationRetrospective).RestoredFromLocation;
                        SessionJob.Directory = backupLocation.Directory;
                        SessionJob.DeviceId = backupLocation.DeviceId;

                        BackupLocationParentHost parentHost = backupLocation.ConnectedToHost;
                        if (parentHost != null)
                        {
                            SessionJob.ConnectedToHostName = parentHost.HostName;
                        }

                    }
                    else if (
                        ((OffsiteRestoreRetrospective) Job.OperationRetrospective).RestoredFromLocation.LocationType ==
                        LocationType.Network)
                    {
                        NetworkBackupLocation backupLocation =
                            (NetworkBackupLocation) ((OffsiteRestoreRetrospective) Job.OperationRetrospective).RestoredFromLocation;
                        SessionJob.Directory = backupLocation.UncPath;
                    }
                    else if (
                        ((OffsiteRestoreRetrospective) Job.OperationRetrospective).RestoredFromLocation.LocationType ==
                        LocationType.Server)
                    {
                        ServerBackupLocation backupLocation =
                            (ServerBackupLocation) ((OffsiteRestoreRetrospective) Job.OperationRetrospective).RestoredFromLocation;
                        SessionJob.Directory = backupLocation.ServerAddress;
                    }

                    // Records the job as in progress. FinaliseRestoreSession later updates this
                    // same SessionJob with the final result.
                    rp = ServerProviderFactory.WanBackupOperationsProxy.AddJobToHistory(connectionDetails: ConnectionDetails, job: SessionJob);

                    if (rp.ReturnResult != RemoteReturnResult.Success)
                    {
                        Log(MethodBase.GetCurrentMethod().Name,string.Format("Could not add InProgress job to ABS Job History. ReturnResult={0}, ReturnCode={1}", rp.ReturnResult, rp.ReturnCode));
                        // Caught by the catch right below, so a history failure becomes a warning,
                        // not an error.
                        throw new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_022|^|" + rp.ReturnResult + "|^|" + rp.ReturnCode);
                        }

                    Log(MethodBase.GetCurrentMethod().Name,
                        string.Format("InProgress Job Added in ABS History"));
                }
                catch (Exception addJobHistExc)
                {
                    Log(MethodBase.GetCurrentMethod().Name, "InProgress Job coult no be added to ABS History",  addJobHistExc);        
                    // The warning wraps the original exception, and the true argument is not
                    // passed here, unlike the cancel path in DoWork. Setting
                    // jobHistoryWarningAdded keeps FinaliseRestoreSession from counting this
                    // problem again.
                    var warning = ErrorMessageHandler.BuildFromException(DateTime.Now,
                                    new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_234",
                                        addJobHistExc),
                                    Job.ID,
                                    ErrorMessageOperationType.OffsiteRestore,
                                    ErrorMessageSeverity.Warning, false);

                    AddErrorMessage(warning);
                    jobHistoryWarningAdded = true;
                }

            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name,
                    string.Format("Could not communicate with offsite server"));
                // The inner exception keeps the specific cause, such as _002 for a duplicate
                // session.
                throw new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_004", ex);
            }
           
            Log(MethodBase.GetCurrentMethod().Name, "Restore Session Prepared");
        }

        /// <summary>
        /// Stops the active timer, then builds the result. Durations are whole seconds because the
        /// cast truncates. For example, OperationTime 10:00:00 and an end of 10:02:30.9 give
        /// TotalDuration 150. File counts and sizes are 0 while SessionVm or its Files is null.
        /// </summary>
        protected BaseOperationResult BuildOperationResult(BaseResult result, bool warningIcon = false)
        {
            Log(MethodBase.GetCurrentMethod().Name, "Building offsite restore result: " + result);

            StopActiveTime();

            var end = DateTime.Now;

            return new BaseOperationResult
            {
                TimeEnded = end,
                TimeStarted = Job.OperationTime,
                ActiveDuration = (long) ActiveTime.TotalSeconds,
                JobResult = result,
                TotalDuration = (long) end.Subtract(Job.OperationTime).TotalSeconds,
                FilesProcessedCount = (SessionVm == null || SessionVm.Files == null ? 0 : SessionVm.Files.Count),
                OriginalSizeProcessed =
                    (SessionVm == null || SessionVm.Files == null ? 0 : SessionVm.Files.Sum(file => file.OriginalSize)),
                TreatedSizeProcessed =
                    (SessionVm == null || SessionVm.Files == null ? 0 : SessionVm.Files.Sum(file => file.OriginalSize)),
                HasWarnings = warningIcon

            };
        }

        /// <summary>
        /// Order matters: parameters, config, key, host and location checks, retrospective,
        /// connection, authentication, rollback, session id, then PrepareRestoreSession. Each step
        /// relies on fields set by the ones before it.
        /// </summary>
        protected void PreOffsiteRestoreOperations()
        {
            // A direct cast: a parameters object of another type throws InvalidCastException here.
            // A null value passes the cast and is caught by the check below.
            OffsiteRestoreParameters = (OffsiteRestoreParameters)Job.OperationParameters;

            Log(MethodBase.GetCurrentMethod().Name, "OperationParameters successfully cast to OffsiteRestoreParameters");

            if (OffsiteRestoreParameters == null)
            {
                Log(MethodBase.GetCurrentMethod().Name, "OffsiteRestoreParameters cannot be null");
                throw new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_005");
            }

            // Uses the as-cast so a missing or differently typed config falls through to loading
            // it from the database.
            OffsiteRestorePreloadedConfig = Job.PreloadedConfig as OffsiteRestorePreloadedConfig;
            if (OffsiteRestorePreloadedConfig == null)
            {
                Log(MethodBase.GetCurrentMethod().Name,
                    "PreloadedConfig is NULL. Must call GetConfigurationData");
                OffsiteRestorePreloadedConfig =
                    (OffsiteRestorePreloadedConfig) GetConfigurationData(Job, ProviderFactory.Config,
                        ProviderFactory.LicensingProvider, Logger);
                Job.PreloadedConfig = OffsiteRestorePreloadedConfig;
            }

            Log(MethodBase.GetCurrentMethod().Name, "PreloadedConfig cast to OffsiteRestorePreloadedConfig");

            // Parameters take priority unless LoadDecryptionKeyFromConfig is set. Loading from
            // config then needs a config object, otherwise _006 is thrown.
            if (!OffsiteRestoreParameters.LoadDecryptionKeyFromConfig)
            {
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

            // An empty key from either source is rejected, because the offsite restore requires
            // encryption.
            if (String.IsNullOrEmpty(DecryptionKey))
            {
                Log(MethodBase.GetCurrentMethod().Name, "Encryption must be enabled for an offsite restore");
                throw new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_007");
            }

            Log(MethodBase.GetCurrentMethod().Name, "Getting restore parameters from Job Parameters object");
            if (OffsiteRestoreParameters.RestoreToHost == null)
            {
                Log(MethodBase.GetCurrentMethod().Name, "Cannot restore to a null host");
                throw new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_008");
            }

            // The original VM is known only by its database and system ids, and the restored VM
            // only by its new name. Both go into the retrospective below.
            OriginalVirtualMachine = new VirtualMachine
            {
                ID = Job.VirtualMachineDbId,
                VirtualMachineSystemId = Job.VirtualMachineSystemId
            };

            RestoredVirtualMachine = new VirtualMachine
            {
                VirtualMachineName = OffsiteRestoreParameters.NewRestoreVmName
            };

            if (OffsiteRestoreParameters.RestoreFromLocation == null)
            {
                Log(MethodBase.GetCurrentMethod().Name, "RestoreFromLocation cannot be null for an offsite restore");
                throw new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_009");
            }
            // A direct cast, so a RestoreFromLocation of another location type throws
            // InvalidCastException here.
            ServerBackupLocation = (ServerBackupLocation) OffsiteRestoreParameters.RestoreFromLocation;

            Log(MethodBase.GetCurrentMethod().Name, "RestoreFromLocation parsed to ServerBackupLocation");

            // Stored on the Job before connecting, so PrepareRestoreSession can read the host, VM
            // and location details from it. The user fields require
            // ServerBackupLocation.Credential to be set.
            Job.OperationRetrospective = new OffsiteRestoreRetrospective
            {
                OriginalHost = new Host
                {
                    ID = Job.HostId,
                    HostName = Job.HostName,
                    HostLabel = Job.HostLabel,
                    HostType = Job.HostType,
                    ClusterId = Job.ClusterId
                },

                OriginalVirtualMachine = OriginalVirtualMachine,

                RestoreToHost = OffsiteRestoreParameters.RestoreToHost,

                RestoredAsVirtualMachine = RestoredVirtualMachine,

                RestoredFromLocation = OffsiteRestoreParameters.RestoreFromLocation,

                UserId = ServerBackupLocation.Credential.ID,
                UserName = ServerBackupLocation.Credential.Username
            };

            Log(MethodBase.GetCurrentMethod().Name, "Job OperationRetrospective set");

            // Connection details come from the same server location that the retrospective
            // records.
            ConnectionDetails = ServerProviderFactory.OffsiteProvider.GetConnectionDetails(ServerBackupLocation);

            Log(MethodBase.GetCurrentMethod().Name,
                "ConnectionDetails have been set from the ServerBackupLocation");

            AuthenticationResult = ServerProviderFactory.OffsiteProvider.OpenConnection(ConnectionDetails);

            if (!AuthenticationResult.Authenticated)
            {
                Log(MethodBase.GetCurrentMethod().Name,
                    string.Format("Authentication for user {0} on server {1} failed",
                        ConnectionDetails.UserName, ConnectionDetails.ServerAddress));
                throw new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_010|^|" + ConnectionDetails.UserName + "|^|" + ConnectionDetails.ServerAddress);
            }

            Log(MethodBase.GetCurrentMethod().Name,
                string.Format("Authentication for user {0} on server {1} succeeded",
                    ConnectionDetails.UserName, ConnectionDetails.ServerAddress));

            Log(MethodBase.GetCurrentMethod().Name,
                string.Format("Peforming Rollback on ClusterId: {0}", Job.ClusterId));

            bool hasError;
            string compressedErrorMessages, rollbackErrorMessage;

            // Asks the server to roll back any earlier state for this VM before a new session is
            // opened. It reports failure only through the out values, which are checked below.
            ServerProviderFactory.OffsiteProvider.PerformRollback(OriginalVirtualMachine.VirtualMachineSystemId,
                    ConnectionDetails, AuthenticationResult, DateTime.Now, Job.ClusterId, Job.HostName, out hasError,
                    out compressedErrorMessages,
                    out rollbackErrorMessage);

            // A non-empty rollbackErrorMessage means the rollback session itself could not be
            // closed. This is checked before hasError and raises _011.
            if (!string.IsNullOrEmpty(rollbackErrorMessage))
            {
                Log(MethodBase.GetCurrentMethod().Name, string.Format("Failed to close rollback session. Error: {0}",rollbackErrorMessage));
                throw new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_011|^|" + rollbackErrorMessage);
            }

            if (hasError)
            {
                Exception rollbackEx = null;

                // The server sends its error messages as a Base64 string, which is converted back
                // into a list here. Only the first message is used to build the exception chain.
                List<ErrorMessage> messages = ErrorMessageHandler.ConvertFromBase64String(compressedErrorMessages);
                try
                {
                    if (messages.Count > 0)
                    {
                        var rollbackMessage = messages[0];
                        // Walks the items from last to first so that item 0 ends up outermost. For
                        // items [A, B, C], C is created first, B wraps C and A wraps B. Each item
                        // becomes its error code followed by its parameters, joined by "|^|": code
                        // X with parameters p1 and p2 gives "X|^|p1|^|p2".
                        for (int i = rollbackMessage.Items.Count - 1; i > -1; i--)
                        {
                            string excMessage = rollbackMessage.Items[i].ErrorCode;
                            foreach (var erpar in rollbackMessage.Items[i].ErrorParameters)
                            {
                               excMessage = excMessage + "|^|" + erpar;              
                            }    
                            rollbackEx = rollbackEx == null
                                ? new Exception(excMessage)
                                : new Exception(excMessage, rollbackEx);
                        }
                    }
                }
                catch (Exception canEx)
                {
                    // If the rebuild fails, the chain may be partial or null, but _012 is still
                    // thrown below.
                    Log(MethodBase.GetCurrentMethod().Name, "Cannot rebuild rollback exception", canEx);
                }

                Log(MethodBase.GetCurrentMethod().Name, "A rollback error has occured", rollbackEx);
                throw new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_012", rollbackEx);
            }

            // The session id is made only after authentication and rollback have both succeeded.
            SessionId = Guid.NewGuid().ToString();

            Log(MethodBase.GetCurrentMethod().Name, String.Format("Session ID set to {0}", SessionId));

            PrepareRestoreSession();
        }

        /// <summary>
        /// Requires SessionVm to be set, because StartVmRestore is given SessionVm.ID. A failed
        /// start throws _013 before RestoreFiles runs.
        /// </summary>
        void MainOffsiteRestoreTransferOperations()
        {
            Log(MethodBase.GetCurrentMethod().Name, "Starting Main Offsite Restore Transfer Operations");

            RemoteReturn returnValue = ServerProviderFactory.WanRestoreOperationsProxy.StartVmRestore(ConnectionDetails,
                SessionId, SessionVm.ID);

            if (returnValue.ReturnResult != RemoteReturnResult.Success)
            {
                Log(MethodBase.GetCurrentMethod().Name,
                        string.Format(
                            "There was a communication problem while trying to start the VM restore. ReturnResult = {0}, ReturnCode = {1}",
                            returnValue.ReturnResult, returnValue.ReturnCode));

                throw new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_013|^|" + returnValue.ReturnResult + "|^|" + returnValue.ReturnCode);
            }
            // Records whether RestoreFiles finished, so the finally block knows whether an
            // EndVmRestore failure should be raised.
            bool transferStatus = false;

            try
            {
                try
                {
                    RestoreFiles();
                    transferStatus = true;
                }
                catch (OperationCanceledException)
                {
                    Log(MethodBase.GetCurrentMethod().Name,
                        string.Format("An abort was detected while restoring the files"));
                    throw;
                }
                catch (Exception ex)
                {
                    Log(MethodBase.GetCurrentMethod().Name,
                        string.Format("A failure occured while restoring the files"));
                    throw new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_014",ex);
                }
            }
            finally
            {
                // EndVmRestore is tried whenever SessionVm exists, even after a failed or
                // cancelled transfer. Its failure raises _015 only when the transfer succeeded, so
                // it never replaces an exception already in flight.
                if (SessionVm != null)
                {
                    returnValue = ServerProviderFactory.WanRestoreOperationsProxy.EndVmRestore(ConnectionDetails,
                        SessionId, SessionVm.ID);

                    if (returnValue.ReturnResult != RemoteReturnResult.Success)
                    {
                        if (transferStatus)
                        {
                            Log(MethodBase.GetCurrentMethod().Name,
                                string.Format("Failed to End VM Restore. Return Result: {0}, Return Code: {1}",
                                    returnValue.ReturnResult, returnValue.ReturnCode));
                            throw new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_015|^|" + returnValue.ReturnResult + "|^|" + returnValue.ReturnCode);
                        }
                    }
                }
            }

            Log(MethodBase.GetCurrentMethod().Name, "Main Offsite Restore Transfer Operations Completed");
        }

        /// <summary>
        /// Subclasses may extend this. The base version only switches progress to COMPLETINGRESTORE
        /// with abort disabled and the file total reset to 0.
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
        /// Turns every outcome into a BaseOperationResult, and only ControllerException,
        /// OperationCanceledException and other exceptions are told apart. The outer finally always
        /// tries to close the session, publishes COMPLETED and ends the log region.
        /// </summary>
        protected override BaseOperationResult DoWork()
        {
            ErrorMessage mainException = null;
            BaseOperationResult returnValue = null;

            try
            {
                try
                {
                    Logger.StartRegion(
                        Logger.GetTypeMethodLabel(GetType().ToString(),
                            MethodBase.GetCurrentMethod().Name),
                        "Offsite Restore Controller. Virtual Machine = " + Job.VirtualMachineSystemId +
                        " (" + Job.VmName + ")");

                    StartActiveTime();

                    // A job that is already cancelled goes to the OperationCanceledException catch
                    // before any provider or server work starts, giving a Cancelled result.
                    if (Job.Cancelled)
                    {
                        ProgressObject = new BaseProgressObject
                        {
                            AllowAbort = false,
                            AllowPause = false,
                            ShowMarquee = true,
                            CurrentOperationCode = "OFFSITERESTORE",
                            CurrentSubOperationCode = "CANCELLING"
                        };
                        throw new OperationCanceledException();
                    }

                    // Created before the parameters are validated. The finally block disposes it
                    // only when the result is Successful.
                    TemporaryFolderProvider = ProviderFactory.GetIDisposableTempFolderProvider(Logger);

                    InitialiseParameters();

                    // If AllowOperation refuses, it supplies mainException through the out
                    // argument and the result becomes Failed. No session has been started, so
                    // finalising closes nothing.
                    if (!AllowOperation(OffsiteRestoreParameters.RestoreToHost, null, null, OffsiteRestoreParameters.RestoreFromLocation as ServerBackupLocation, null, out mainException))
                    {
                        returnValue = BuildOperationResult(BaseResult.Failed);
                    }
                    else
                    {
                        PreOffsiteRestoreOperations();

                        // Taken from the server-returned session, not from the local SessionVm
                        // added in PrepareRestoreSession.
                        SessionVm = RestoreSession.Vms.FirstOrDefault();

                        if (SessionVm == null)
                        {
                            Log(MethodBase.GetCurrentMethod().Name,
                                string.Format("Nothing to restore since Session VM is null"));
                            throw new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_016");
                        }

                        Log(MethodBase.GetCurrentMethod().Name, "Session VM Set");

                        PlatformSpecificCalls();

                        MainOffsiteRestoreTransferOperations();

                        PostOffsiteRestoreOperations();

                        Log(MethodBase.GetCurrentMethod().Name,
                            string.Format("VM has been successfully restored"));
                        // WarningIcon comes from the base controller and marks a success that
                        // carries warnings.
                        returnValue = BuildOperationResult(BaseResult.Successful, WarningIcon);
                    }
                }
                catch (ControllerException ce)
                {
                    // A ControllerException already carries its ErrorMessage and BaseResult, so
                    // they are reused with _017 added as a new top-level item.
                    mainException = ce.ErrorMessage;
                    mainException.AddTopLevelItem("ALTERR_BASEOFFSITERESTORECONTROLLER_017", ErrorMessageOperationType.Unspecified);
                    returnValue = BuildOperationResult(ce.BaseResult);
                }
                catch (OperationCanceledException)
                {
                    // A cancel is recorded as a warning, not an error, and the Cancelled result
                    // shows the warning icon.
                    mainException =
                        ErrorMessageHandler.BuildFromException(DateTime.Now,
                            new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_018"),
                            Job.ID,
                            ErrorMessageOperationType.OffsiteRestore,
                            ErrorMessageSeverity.Warning, true);
                    returnValue = BuildOperationResult(BaseResult.Cancelled, true);
                }
                catch (Exception ex)
                {
                    Log(MethodBase.GetCurrentMethod().Name, "MAIN EXCEPTION IN CONTROLLER:", ex);

                    // Any other failure becomes an error, _019, wrapping the original exception,
                    // and the result is Failed.
                    mainException = ErrorMessageHandler.BuildFromException(DateTime.Now,
                        new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_019", ex),
                        Job.ID,
                        ErrorMessageOperationType.OffsiteRestore,
                        ErrorMessageSeverity.Error, false);

                    returnValue = BuildOperationResult(BaseResult.Failed);
                }
            }
            finally
            {
                try
                {
                    // Every collected error is tagged with the host and VM identity, using "" for
                    // null values, before it is added.
                    if (mainException != null)
                    {
                        mainException.HostGuid = Job.HostId ?? "";
                        mainException.HostName = Job.HostName ?? "";
                        mainException.VmGuid = Job.VirtualMachineSystemId ?? "";
                        mainException.VmName = Job.VmName ?? "";
                        Log(MethodBase.GetCurrentMethod().Name,
                            "MAIN EXCEPTION: Adding main error message object:");
                        AddErrorMessage(mainException);
                    }

                    // Runs on every path, so a session opened before a failure is still closed. It
                    // may change returnValue.JobResult in place from Successful to Failed.
                    FinaliseRestoreSession(returnValue);

                    if (TemporaryFolderProvider != null && returnValue != null &&
                        returnValue.JobResult == BaseResult.Successful)
                    {
                        TemporaryFolderProvider.Dispose();
                    }

                    ProgressObject.CurrentSubOperationCode = "COMPLETED";
                    SetProgressObject(ProgressObject);
                }
                catch (Exception exception)
                {
                    Log(MethodBase.GetCurrentMethod().Name,
                        (returnValue != null && returnValue.JobResult == BaseResult.Successful)
                            ? "MAIN EXCEPTION: Adding error message encountered in finally block:"
                            : "ADDITIONAL EXCEPTION: Adding error message encountered in finally block:");

                    var error = ErrorMessageHandler.BuildFromException(DateTime.Now,
                        new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_020", exception),
                        Job.ID,
                        ErrorMessageOperationType.OffsiteRestore,
                        ErrorMessageSeverity.Error, false);
                    AddErrorMessage(error);

                    if (returnValue != null && returnValue.JobResult == BaseResult.Successful)
                    {
                        returnValue = BuildOperationResult(BaseResult.Failed);
                    }
                }
                finally
                {
                    // Always ends the log region that was opened at the start of DoWork, even when
                    // the cleanup above threw.
                    Logger.EndRegion(
                        Logger.GetTypeMethodLabel(GetType().ToString(),
                            MethodBase.GetCurrentMethod().Name),
                        "Offsite Restore Controller. Virtual Machine = " + Job.VirtualMachineSystemId + " (" +
                        Job.VmName + ")");

                    if (returnValue != null)
                    {
                        Log(MethodBase.GetCurrentMethod().Name,
                            "CONTROLLER RESULT = " + returnValue.JobResult);
                    }
                }
            }

            Log(MethodBase.GetCurrentMethod().Name, "Exiting DoWork");

            return returnValue;
        }

        /// <summary>
        /// Does nothing unless a session start was attempted. Closing the session comes first, and
        /// a failed close throws _021 to the outer catch. Only after a successful close is the
        /// final result copied into SessionJob and the job history updated.
        /// </summary>
        protected void FinaliseRestoreSession(BaseOperationResult returnResult)
        {
            try
            {
                if (IsRestoreSessionStarted)
                {
                    // Cleared before the close call, so a second call skips the close even if this
                    // one fails.
                    IsRestoreSessionStarted = false;

                    RemoteReturn returnValue =
                        ServerProviderFactory.WanRestoreOperationsProxy.CloseRestoreSession(ConnectionDetails, SessionId);

                    if (returnValue.ReturnResult != RemoteReturnResult.Success)
                    {
                        Log(MethodBase.GetCurrentMethod().Name,
                            string.Format("Failed to close restore session. ReturnResult: {0}, ReturnCode: {1}",
                                          returnValue.ReturnResult, returnValue.ReturnCode));
                        throw new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_021|^|" + returnValue.ReturnResult + "|^|" + returnValue.ReturnCode);
                    }

                    // History update problems are only logged here and never change the result.
                    try
                    {
                        // The result is stored on the Job before the history fields are copied, so
                        // it is kept even when SessionJob is null and the next line throws into
                        // the catch below.
                        Job.OperationResult = returnResult;
                        SessionJob.JobResult = returnResult.JobResult;
                        SessionJob.ActiveDuration = returnResult.ActiveDuration;
                        SessionJob.TotalDuration = returnResult.TotalDuration;
                        SessionJob.TotalSize = returnResult.TotalSize;
                        SessionJob.TimeStarted = returnResult.TimeStarted;
                        SessionJob.TimeEnded = returnResult.TimeEnded;
                        SessionJob.TreatedSizeProcessed = returnResult.TreatedSizeProcessed;
                        SessionJob.OriginalSizeProcessed = returnResult.OriginalSizeProcessed;
                        returnValue = ServerProviderFactory.WanBackupOperationsProxy.UpdateJobInHistory(connectionDetails: ConnectionDetails, job: SessionJob);

                        if (returnValue.ReturnResult != RemoteReturnResult.Success)
                        {
                            Log(MethodBase.GetCurrentMethod().Name, string.Format("Could not update Job in ABS Job History. Will continue since operation was successful. ReturnResult={0}, ReturnCode={1}", returnValue.ReturnResult, returnValue.ReturnCode));
                         }
                    }
                    catch (Exception absJobHistEx)
                    {
                        Log(MethodBase.GetCurrentMethod().Name,"ABS JobHistory could not be updated",
                            absJobHistEx);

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
                Log(MethodBase.GetCurrentMethod().Name,
                    string.Format("Exception occured while trying to close restore session"));

                var error = ErrorMessageHandler.BuildFromException(DateTime.Now,
                    ex, Job.ID, ErrorMessageOperationType.OffsiteRestore, ErrorMessageSeverity.Error,
                    false);
                AddErrorMessage(error);

                // The change is made on the object DoWork holds, so DoWork sees a Successful
                // result become Failed without any return value. A result that is already failed
                // or cancelled is left as it is.
                if (returnResult != null && returnResult.JobResult == BaseResult.Successful)
                {
                    Log(MethodBase.GetCurrentMethod().Name,
                        "Changing result to FAILED");
                    returnResult.JobResult = BaseResult.Failed;
                }
                else
                {
                    Log(MethodBase.GetCurrentMethod().Name,
                        "Result already failed. Ignoring additional error other than to add an additional error message.");
                }
            }
        }

        /// <summary>
        /// Static, so it runs without a controller instance. The master key is read only when
        /// LoadDecryptionKeyFromConfig is set. The source and destination license lookups each sit
        /// in their own try, and a failure there is only traced, leaving whatever was already
        /// assigned.
        /// </summary>
        public static BasePreloadedConfig GetConfigurationData(Job job, IConfig config,
            Lannoto.Contracts.Interfaces.Licensing.ILicensing licensingProvider, ILogProvider logProvider)
        {
            var data = new OffsiteRestorePreloadedConfig();
            logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Getting Configuration Data");

            using (IConfigContext context = config.DbContext)
            {
                using (IConfigUow uow = context.CreateUnitOfWork(true))
                {
                    // A direct cast, so parameters of another type throw here, outside the license
                    // try blocks.
                    var operationParams = (OffsiteRestoreParameters) job.OperationParameters;
                    if (((RestoreParameters) operationParams).LoadDecryptionKeyFromConfig)
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                            "Retrieving decryption key from config db");
                        data.EncryptionKey = uow.MasterEncryptionKeys.Get().Key;
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Retrieved master encryption key");
                    }

                    try
                    {
                        var sourceHost = uow.Hosts.Get(job.HostId);
                        data.LicenseDetailsOfSourceHost = uow.Licenses.Get(sourceHost.LicenseKeyId);

                        // Only a license with a known edition is verified, and then the verified
                        // details from VerifyLicenseKey replace the stored ones. The whynot reason
                        // is not used.
                        if (data.LicenseDetailsOfSourceHost != null &&
                            data.LicenseDetailsOfSourceHost.Edition !=
                            Contracts.Data.Licensing.LicenseKeyEdition.Unknown)
                        {
                            Contracts.Data.Licensing.CannotUseLicenseKeyReason whynot;
                            Contracts.Data.Licensing.LicenseDetails tmpDetails;
                            
                            licensingProvider.VerifyLicenseKey(data.LicenseDetailsOfSourceHost.SignedLicenseKey,
                                data.LicenseDetailsOfSourceHost.Deactivated,
                                data.LicenseDetailsOfSourceHost.DeactivationDate,
                                out tmpDetails, out whynot);

                            data.LicenseDetailsOfSourceHost = tmpDetails;
                        }
                    }
                    catch (Exception)
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                            "Failed to get source host license details.  For now we will NULL the key only.");
                    }

                    try
                    {
                        if (job.OperationParameters != null && 
                            job.OperationParameters is OffsiteRestoreParameters)
                        {
                            var offsiteRestoreParams = job.OperationParameters as OffsiteRestoreParameters;

                            // The destination license is looked up only when the target host has a
                            // non-empty ID.
                            if (!string.IsNullOrEmpty(offsiteRestoreParams.RestoreToHost.ID))
                            {
                                var destHost = uow.Hosts.Get(offsiteRestoreParams.RestoreToHost.ID);
                                data.LicenseDetailsOfDestHost = uow.Licenses.Get(destHost.LicenseKeyId);

                                if (data.LicenseDetailsOfDestHost != null &&
                                    data.LicenseDetailsOfDestHost.Edition !=
                                    Contracts.Data.Licensing.LicenseKeyEdition.Unknown)
                                {
                                    Contracts.Data.Licensing.CannotUseLicenseKeyReason whynot;
                                    Contracts.Data.Licensing.LicenseDetails tmpDetails;
                                    
                                    licensingProvider.VerifyLicenseKey(data.LicenseDetailsOfDestHost.SignedLicenseKey,
                                        data.LicenseDetailsOfDestHost.Deactivated,
                                        data.LicenseDetailsOfDestHost.DeactivationDate,
                                        out tmpDetails, out whynot);

                                    data.LicenseDetailsOfDestHost = tmpDetails;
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
            return data;
        }

        /// <summary>
        /// Offsite restores use only server locations, so there is never a local location to share
        /// and the list is always empty.
        /// </summary>
        public static IEnumerable<LocalBackupLocation> GetShareableBackupLocations(Job job, IConfig config,
            IShareableLocationProvider shareableLocationProvider, ILogProvider logProvider)
        {
            logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                "No shareable locations since there are only Server Locations in Offsite Restore");

            return new List<LocalBackupLocation>();
        }

        /// <summary>
        /// Only traces, because no shareable local location exists for an offsite restore.
        /// </summary>
        public static void SetShareableBackupLocations(Job job, IConfig config,
            IEnumerable<LocalBackupLocation> updatedBackupLocations, ILogProvider logProvider)
        {
            logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                "No shareable locations since there are only Server Locations in Offsite Restore");
        }
    }
}
