/*
 * Restores one virtual machine from an offsite backup server through an abstract controller;
 * subclasses supply the platform setup (PlatformSpecificCalls) and the file transfer
 * (RestoreFiles). DoWork runs the steps in a fixed order: a cancellation check,
 * InitialiseParameters, AllowOperation, then PreOffsiteRestoreOperations (key, connection,
 * rollback, session), PlatformSpecificCalls, MainOffsiteRestoreTransferOperations and
 * PostOffsiteRestoreOperations. The steps share state through protected fields. ConnectionDetails,
 * AuthenticationResult, SessionId and RestoreSession must be set before the transfer, and
 * IsRestoreSessionStarted tells FinaliseRestoreSession whether a server session must be closed and
 * its job-history entry updated. Failures become ALTERR error messages and a BaseOperationResult
 * instead of escaping DoWork. GetConfigurationData is a static helper that reads the master key
 * and the host licence details from the config database when the job carries no preloaded config.
 */
using Lannoto.Base.Errors;
using Lannoto.Contracts.BackupServer;
using Lannoto.Contracts.BackupServer.Data.Protocol;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Jobs.Files.LocationForAccess;
using Lannoto.Contracts.Data.Jobs.OperationParameters;
using Lannoto.Contracts.Data.Jobs.OperationRetrospective;
using Lannoto.Contracts.Data.Jobs.PreloadedConfig;
using Lannoto.Contracts.Data.Licensing;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Licensing;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Lannoto.Providers.Controllers.V6OffsiteControllers
{
    /// <summary>
    /// It is part of old V6 which is still supported. Should not be used in future code
    /// </summary>
    [Obsolete("It is part of old V6 which is still supported. Should not be used in future code")]
    public abstract class V6BaseOffsiteRestoreController : BaseOperationController
    {
        /// <summary>
        /// Taken from Job.PreloadedConfig, or loaded through GetConfigurationData when that is
        /// null. It supplies EncryptionKey when the parameters ask for the key from config.
        /// </summary>
        protected OffsiteRestorePreloadedConfig OffsiteRestorePreloadedConfig;
        protected string VmBackupFolder;                
        /// <summary>
        /// A new GUID string made at the end of PreOffsiteRestoreOperations. It names the server
        /// restore session in StartVmRestore, EndVmRestore and CloseRestoreSession.
        /// </summary>
        protected string SessionId;
        /// <summary>
        /// Set true in PrepareRestoreSession just before StartRestoreSession is called.
        /// FinaliseRestoreSession clears it before closing, so each session is closed at most once.
        /// </summary>
        protected bool IsRestoreSessionStarted;
        /// <summary>
        /// Obtained at the start of DoWork. It is disposed only when the final result is
        /// Successful.
        /// </summary>
        protected IDisposableTemporaryFolderProvider TemporaryFolderProvider;

        /// <summary>
        /// Filled by the out parameter of StartRestoreSession. DoWork takes its first Vms entry as
        /// SessionVm.
        /// </summary>
        protected Session RestoreSession;
        /// <summary>
        /// Its ID is passed to StartVmRestore and EndVmRestore. Its Files list feeds the counts and
        /// sizes in BuildOperationResult.
        /// </summary>
        protected SessionVm SessionVm;
        /// <summary>
        /// The record sent to AddJobToHistory when the session opens. FinaliseRestoreSession
        /// completes it with the outcome and sends it to UpdateJobInHistory.
        /// </summary>
        protected SessionJob SessionJob;

        /// <summary>
        /// Assigned from Job.OperationParameters both in InitialiseParameters and again in
        /// PreOffsiteRestoreOperations.
        /// </summary>
        protected OffsiteRestoreParameters OffsiteRestoreParameters;
        /// <summary>
        /// Built from ServerBackupLocation and passed to every call to the server proxies.
        /// </summary>
        protected ConnectionDetail ConnectionDetails;
        /// <summary>
        /// Its Authenticated flag gates the restore. Its Token and UserAccountId go into the
        /// restore Session.
        /// </summary>
        protected AuthenticationResult AuthenticationResult;
        /// <summary>
        /// The RestoreFromLocation of the parameters after casting. Since the cast keeps the same
        /// reference, changes to it also show through the parameters.
        /// </summary>
        protected ServerBackupLocation ServerBackupLocation;
        protected VirtualMachine OriginalVirtualMachine;
        protected VirtualMachine RestoredVirtualMachine;
        protected IBackupServerProviderFactory ServerProviderFactory;
        /// <summary>
        /// Taken from the parameters or from the preloaded config. A null or empty key stops the
        /// restore.
        /// </summary>
        protected string DecryptionKey;

        /// <summary>
        /// Set when adding the in-progress job to history fails. FinaliseRestoreSession only logs
        /// that the warning was already added when it finds this set.
        /// </summary>
        private bool jobHistoryWarningAdded = false;

        /// <summary>
        /// Called by DoWork after SessionVm is chosen and before StartVmRestore, so it can rely on
        /// an open session and authenticated connection.
        /// </summary>
        protected abstract void PlatformSpecificCalls();

        /// <summary>
        /// Runs between StartVmRestore and EndVmRestore. An OperationCanceledException passes
        /// through unchanged, and any other exception is wrapped as
        /// ALTERR_BASEOFFSITERESTORECONTROLLER_014.
        /// </summary>
        protected abstract void RestoreFiles();

        /// <summary>
        /// The base constructor runs first; this constructor then only checks and stores the server
        /// provider factory.
        /// </summary>
        protected V6BaseOffsiteRestoreController(Job job, IProviderFactory providerFactory, IBackupServerProviderFactory serverProviderFactory,
            IControllerLoggerPathBuilder controllerLoggerPathBuilder, ILogProviderFactory logProviderFactory, ILogProvider logProvider)
            : base(job, providerFactory, controllerLoggerPathBuilder, logProviderFactory, logProvider)
        {
            #region Common Logging
            
            // A null factory is rejected at once, since every server call in this class goes
            // through it.
            if (serverProviderFactory == null)
            {
                throw new System.ArgumentNullException("serverProviderFactory");
            }
            this.ServerProviderFactory = serverProviderFactory;            

            // logProvider may be null; in that case the trace is skipped rather than failing
            // construction.
            if (logProvider != null)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(this.GetType().ToString(), "ctor", null), "Instantiating OffsiteRestoreController");
            }
            #endregion
        }

        /// <exception cref="ArgumentNullException"></exception>
        /// <exception cref="InvalidCastException"></exception>
        /// <exception cref="NullReferenceException"></exception>
        private void InitialiseParameters()
        {
            // The method name is read once and reused as the label for the logs below.
            string methodName = MethodBase.GetCurrentMethod().Name;

            // Missing parameters raise ArgumentNullException. DoWork catches it and reports it as
            // a critical failure.
            if (Job.OperationParameters == null)
            {
                throw new ArgumentNullException(Job.GetType().ToString(), "BaseOperationParameters are not not set to an instance");
            }
            // This is an exact type comparison, so a type derived from OffsiteRestoreParameters is
            // rejected here.
            if (Job.OperationParameters.GetType() != typeof(OffsiteRestoreParameters))
            {
                throw new InvalidCastException("BaseOperationParameters are not of type RestoreParameters");
            }

            OffsiteRestoreParameters = Job.OperationParameters as OffsiteRestoreParameters;
            if (OffsiteRestoreParameters == null)
            {
                throw new InvalidCastException("BaseOperationParameters are not of type RestoreParameters");
            }
            // The restore source is required; a null location raises NullReferenceException with
            // the property name as message.
            if (OffsiteRestoreParameters.RestoreFromLocation == null)
            {
                throw new NullReferenceException("RestoreParameters.RestoreFromLocation");
            }

            // These logs run only when a Logger exists. VersionTime is written as a long date
            // followed by a long time.
            if (Logger != null)
            {
                Log(methodName, "RestoreParams VM Name: " + OffsiteRestoreParameters.OldRestoreVmName);
                Log(methodName, "RestoreParams Version: " + OffsiteRestoreParameters.VersionTime.ToLongDateString() + " " + OffsiteRestoreParameters.VersionTime.ToLongTimeString());
                Log(methodName, "RestoreParams Overwrite: " + OffsiteRestoreParameters.Overwrite.ToString());
                Log(methodName, "RestoreParams Load Key from Config: " + OffsiteRestoreParameters.LoadDecryptionKeyFromConfig.ToString());
            }

            // The progress starts as a marquee under the Preparing sub-operation, with abort and
            // pause disabled.
            ProgressObject = new BaseProgressObject
            {
                AllowAbort = false,
                AllowPause = false,
                ShowMarquee = true,

                CurrentOperationCode = ControllerConstants.OperationCode.OFFSITERESTORE,
                CurrentSubOperationCode = ControllerConstants.SubOperationCode.PREPARING,
            };
            // Publishes the new progress object so watchers see the Preparing stage.
            SetProgressObject(ProgressObject);
        }

        private void PrepareRestoreSession()
        {
            // Every failure in this block, including codes 001 to 003, is rethrown as
            // ALTERR_BASEOFFSITERESTORECONTROLLER_004 with the original as inner exception.
            // Job-history failures are caught further in and do not reach here.
            try
            {
                Log(MethodBase.GetCurrentMethod().Name, string.Format("Preparing Restore Session on ClusterId: {0}", Job.ClusterId));
                // The session expires at DateTime.MaxValue, so only CloseRestoreSession ends it.
                // It is stamped with the cluster id, the authenticated user and the WindowsAgent
                // client type.
                Session session = new Session(
                    this.AuthenticationResult.Token,
                    Session.SessionTypes.Restore,
                    DateTime.MaxValue, //Set to max. Session only closed via a call to CloseRestoreSession. If RE-opening a closed session, update the expiry date
                    SessionStatus.Open,
                    SessionId,
                    this.AuthenticationResult.UserAccountId,
                    Job.ClusterId,   //Client specifies the cluster Id
                    Session.ClientTypes.WindowsAgent //Always flag as Windows client
                    );

                DateTime? serverDateTime;
                // Both a non-success return and a null time count as failure. The result code and
                // return code are carried in the 001 message, separated by |^|.
                RemoteReturn restoreResult = ServerProviderFactory.WanHandshakeProxy.GetServerDateTime(this.ConnectionDetails, out serverDateTime);
                if (restoreResult.ReturnResult != RemoteReturnResult.Success || !serverDateTime.HasValue)
                {
                    Log(MethodBase.GetCurrentMethod().Name, string.Format("Failed to get server time:  ReturnResult: {0}, ReturnCode: {1}", restoreResult.ReturnResult, restoreResult.ReturnCode));
                    throw new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_001|^|" + restoreResult.ReturnResult.ToString() + "|^|" + restoreResult.ReturnCode);
                }

                // Rebuilds the server time without its fraction of a second, and the Kind becomes
                // Unspecified. For example, 10:15:30.750 becomes 10:15:30.
                var serverDate = new DateTime(serverDateTime.Value.Year, serverDateTime.Value.Month, serverDateTime.Value.Day, serverDateTime.Value.Hour, serverDateTime.Value.Minute, serverDateTime.Value.Second);

                // The session VM is keyed by the VM system id and the old VM name, and carries the
                // server time and the requested version time. The cluster and host come from the
                // Job.
                SessionVm sessionVm = new SessionVm(
                    Job.VirtualMachineSystemId,
                    this.OffsiteRestoreParameters.OldRestoreVmName,
                    serverDate,
                    this.OffsiteRestoreParameters.VersionTime)
                {
                    ClusterID = Job.ClusterId,
                    ClusterName = "NOT USED",      //Client cannot set ClusterName. That is meant as an output value from the server                    

                    ActualHostId = Job.HostId,
                    HostName = Job.HostName,
                    HostType = Job.HostType,
                };
                // Exactly one VM is added here; DoWork later reads it back through
                // RestoreSession.Vms.FirstOrDefault().
                session.Vms.Add(sessionVm);

                //We are intentionally setting this variable here
                //The only reason for not setting is that the service call crashes. Since we got a response back that means the service call was performed
                //If we don't set here we will not attempt to close this session on error since isRestoreSessionStarted will be false
                IsRestoreSessionStarted = true;

                // Stays at its default value unless the server reports why the session was
                // refused.
                DisallowStartSessionReason disallowStartSessionReason = default(DisallowStartSessionReason);
                // RestoreSession is filled through the out parameter. The returned session, not
                // the local one, is used from here on.
                restoreResult = ServerProviderFactory.WanRestoreOperationsProxy.StartRestoreSession(this.ConnectionDetails, session, out this.RestoreSession, out disallowStartSessionReason);
                // A success result with a null session still counts as failure. The refusal reason
                // decides between code 002 (a previous operation is still open) and code 003.
                if (restoreResult.ReturnResult != RemoteReturnResult.Success || this.RestoreSession == null)
                {
                    if (disallowStartSessionReason == DisallowStartSessionReason.PreviousOperationNotClosed)
                    {
                        Log(MethodBase.GetCurrentMethod().Name, string.Format("Cannot start a new restore operation because a previous operation for this Host and User Account is still open. It is possible that the previous operation was not closed correctly due to a network failure or client error"));
                        throw new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_002");
                    }
                    else
                    {
                        Log(MethodBase.GetCurrentMethod().Name, string.Format("A problem was encountered when communicating with the Offsite Server in order to start the restore operation. ReturnResult = {0}, ReturnCode = {1}", restoreResult.ReturnResult, restoreResult.ReturnCode));
                        throw new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_003|^|" + restoreResult.ReturnResult.ToString() + "|^|" + restoreResult.ReturnCode);
                    }
                }
                Log(MethodBase.GetCurrentMethod().Name, "Opened Session");

                #region Job

                // Failures in this job-history block, including invalid casts, become warnings so
                // that the restore continues.
                try
                {
                    // Built from the Job and from the OffsiteRestoreRetrospective set in
                    // PreOffsiteRestoreOperations. Each cast requires the retrospective to be of
                    // that type, or the catch below takes over.
                    this.SessionJob = new SessionJob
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
                        SourceBackupLocationName = Job.OperationRetrospective.ToString(),

                        DestinationVirtualMachineDbId = ((OffsiteRestoreRetrospective)Job.OperationRetrospective).RestoredAsVirtualMachine.ID,
                        DestinationVirtualMachineSystemId = ((OffsiteRestoreRetrospective)Job.OperationRetrospective).RestoredAsVirtualMachine.VirtualMachineSystemId,
                        DestinationVmName = ((OffsiteRestoreRetrospective)Job.OperationRetrospective).RestoredAsVirtualMachine.VirtualMachineName,

                        DestinationHostId = ((OffsiteRestoreRetrospective)Job.OperationRetrospective).RestoreToHost.ID,
                        DestinationHostAddress = ((OffsiteRestoreRetrospective)Job.OperationRetrospective).RestoreToHost.HostAddress,
                        DestinationHostLabel = ((OffsiteRestoreRetrospective)Job.OperationRetrospective).RestoreToHost.HostLabel,
                        DestinationHostName = ((OffsiteRestoreRetrospective)Job.OperationRetrospective).RestoreToHost.HostName,
                        DestinationHostType = ((OffsiteRestoreRetrospective)Job.OperationRetrospective).RestoreToHost.HostType,
                    };

                    #region Job.LocationType Directory

                    //This section is non critical. Don't throw any error messages
                    if (((OffsiteRestoreRetrospective)Job.OperationRetrospective).RestoredFromLocation.LocationType == LocationType.Local)
                    {
                        // A local source records its directory and device id, plus the host name
                        // it is attached to when one is set.
                        var localLocation = ((OffsiteRestoreRetrospective)Job.OperationRetrospective).RestoredFromLocation as LocalBackupLocation;
                        SessionJob.Directory = localLocation.Directory;
                        SessionJob.DeviceId = localLocation.DeviceId;
                        if (localLocation.ConnectedToHost != null)
                        {
                            SessionJob.ConnectedToHostName = localLocation.ConnectedToHost.HostName;
                        }
                    }
                    else if (((OffsiteRestoreRetrospective)Job.OperationRetrospective).RestoredFromLocation.LocationType == LocationType.Network)
                    {
                        // A network source records its UNC path as the directory.
                        var networkLocation = ((OffsiteRestoreRetrospective)Job.OperationRetrospective).RestoredFromLocation as NetworkBackupLocation;
                        SessionJob.Directory = networkLocation.UncPath;
                    }
                    else if (((OffsiteRestoreRetrospective)Job.OperationRetrospective).RestoredFromLocation.LocationType == LocationType.Server)
                    {
                        // A server source records the server address as the directory. Any other
                        // location type leaves Directory unset.
                        var serverLocation = ((OffsiteRestoreRetrospective)Job.OperationRetrospective).RestoredFromLocation as ServerBackupLocation;
                        SessionJob.Directory = serverLocation.ServerAddress;
                    }
                    #endregion

                    // A non-success return is turned into exception 022, which the catch below
                    // downgrades to a warning.
                    RemoteReturn serverResult = ServerProviderFactory.WanBackupOperationsProxy.AddJobToHistory(this.ConnectionDetails, this.SessionJob);
                    if (serverResult.ReturnResult != RemoteReturnResult.Success)
                    {
                        Log(MethodBase.GetCurrentMethod().Name, string.Format("Could not add InProgress job to ABS Job History. ReturnResult={0}, ReturnCode={1}", serverResult.ReturnResult, serverResult.ReturnCode));
                        throw new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_022|^|" + serverResult.ReturnResult.ToString() + "|^|" + serverResult.ReturnCode);
                    }
                    Log(MethodBase.GetCurrentMethod().Name, "InProgress Job Added in ABS History");
                }
                catch (Exception ex) //This section is non critical. Just log and continue
                {
                    Log(MethodBase.GetCurrentMethod().Name, "InProgress Job coult no be added to ABS History", ex);
                    // The warning is built with Warning severity and the failure as inner
                    // exception. It is added to the job messages, but the restore goes on.
                    var errMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_234", ex), Job.ID, ErrorMessageOperationType.Offsite, ErrorMessageSeverity.Warning, false);
                    AddErrorMessage(errMessage);
                    // Lets FinaliseRestoreSession know a history warning has already been
                    // recorded.
                    jobHistoryWarningAdded = true;
                }
                #endregion
            }
            catch (Exception ex)
            {
                // Reaching here means the restore session could not be prepared. DoWork reports
                // the wrapped 004 as a critical failure.
                Log(MethodBase.GetCurrentMethod().Name, string.Format("Could not communicate with offsite server"));
                throw new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_004", ex);
            }           

            Log(MethodBase.GetCurrentMethod().Name, "Restore Session Prepared");
        }

        /// <summary>
        /// Builds the final result; warningIcon only sets HasWarnings.
        /// </summary>
        protected BaseOperationResult BuildOperationResult(BaseResult result, bool warningIcon = false)
        {
            Log(MethodBase.GetCurrentMethod().Name, "Building offsite restore result: " + result.ToString());

            // Active time is stopped before ActiveTime is read, so the reported active duration is
            // fixed at this moment.
            StopActiveTime();
            var timeOperationEnded = DateTime.Now;

            // TotalDuration counts whole seconds from Job.OperationTime to now. For example, a
            // start at 10:00:00 and an end at 10:02:05.9 give 125. When SessionVm or its Files is
            // null, as on failure before a session exists, the file count and sizes are 0.
            return new BaseOperationResult
            {
                TimeEnded = timeOperationEnded,
                TimeStarted = Job.OperationTime,
                ActiveDuration = (long)this.ActiveTime.TotalSeconds,
                JobResult = result,
                TotalDuration = (long)(timeOperationEnded.Subtract(Job.OperationTime).TotalSeconds),
                FilesProcessedCount = SessionVm == null || SessionVm.Files == null ? 0 : SessionVm.Files.Count,
                OriginalSizeProcessed = SessionVm == null || SessionVm.Files == null ? 0 : SessionVm.Files.Sum(file => file.OriginalSize),
                TreatedSizeProcessed = SessionVm == null || SessionVm.Files == null ? 0 : SessionVm.Files.Sum(file => file.OriginalSize),
                HasWarnings = warningIcon
            };
        }

        /// <summary>
        /// The steps below must run in this order, because each needs values set by the one before,
        /// ending in PrepareRestoreSession.
        /// </summary>
        protected void PreOffsiteRestoreOperations()
        {
            #region Casts

            // A direct cast, so a wrong parameter type throws InvalidCastException. A null
            // parameter passes the cast and is caught by the check below.
            this.OffsiteRestoreParameters = (OffsiteRestoreParameters)Job.OperationParameters;
            Log(MethodBase.GetCurrentMethod().Name, "OperationParameters successfully cast to OffsiteRestoreParameters");

            if (this.OffsiteRestoreParameters == null)
            {
                Log(MethodBase.GetCurrentMethod().Name, "OffsiteRestoreParameters cannot be null");
                throw new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_005");
            }

            // An existing preloaded config is reused. Otherwise one is loaded from the database
            // and stored back on the Job so later readers see the same object.
            this.OffsiteRestorePreloadedConfig = Job.PreloadedConfig as OffsiteRestorePreloadedConfig;
            if (this.OffsiteRestorePreloadedConfig == null)
            {
                Log(MethodBase.GetCurrentMethod().Name, "PreloadedConfig is NULL. Must call GetConfigurationData");
                this.OffsiteRestorePreloadedConfig = (OffsiteRestorePreloadedConfig)GetConfigurationData(Job, ProviderFactory.Config, ProviderFactory.LicensingProvider, this.Logger);
                Job.PreloadedConfig = OffsiteRestorePreloadedConfig;
            }
            Log(MethodBase.GetCurrentMethod().Name, "PreloadedConfig cast to OffsiteRestorePreloadedConfig");
            #endregion

            #region Set Decryption Key

            // The key comes either from the parameters or, when LoadDecryptionKeyFromConfig is
            // set, from the preloaded config.
            if (this.OffsiteRestoreParameters.LoadDecryptionKeyFromConfig == false)
            {
                Log(MethodBase.GetCurrentMethod().Name, "Setting decryption key from OffsiteRestoreParameters");
                this.DecryptionKey = this.OffsiteRestoreParameters.DecryptionKey;

                Log(MethodBase.GetCurrentMethod().Name, "Password set from parameters");
            }
            else
            { //Set password from backup job
                // Reading the key from config requires a preloaded config; without one the restore
                // stops with 006.
                if (this.OffsiteRestorePreloadedConfig != null)
                {
                    this.DecryptionKey = this.OffsiteRestorePreloadedConfig.EncryptionKey;
                    Log(MethodBase.GetCurrentMethod().Name, "Password set from config");
                }
                else
                {
                    Log(MethodBase.GetCurrentMethod().Name, "Cannot set password from config with a null PreloadedConfig");
                    throw new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_006");
                }
            }
            #endregion

            #region Validate appropriate encryption key
            // A null or empty key stops the restore with 007, since offsite data is restored only
            // when encrypted.
            if (string.IsNullOrEmpty(this.DecryptionKey))
            {
                Log(MethodBase.GetCurrentMethod().Name, "Encryption must be enabled for an offsite restore");
                throw new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_007");
            }
            #endregion

            #region Common Initialisations

            Log(MethodBase.GetCurrentMethod().Name, "Getting restore parameters from Job Parameters object");
            // The destination host is required, both for the retrospective below and for the
            // job-history record.
            if (this.OffsiteRestoreParameters.RestoreToHost == null)
            {
                Log(MethodBase.GetCurrentMethod().Name, "Cannot restore to a null host");
                throw new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_008");
            }
            // The original VM is identified by database and system id. The restored VM carries
            // only the new name from the parameters.
            this.OriginalVirtualMachine = new VirtualMachine { ID = Job.VirtualMachineDbId, VirtualMachineSystemId = Job.VirtualMachineSystemId };
            this.RestoredVirtualMachine = new VirtualMachine { VirtualMachineName = this.OffsiteRestoreParameters.NewRestoreVmName };

            // The source location is checked again here because the cast below needs it.
            if (this.OffsiteRestoreParameters.RestoreFromLocation == null)
            {
                Log(MethodBase.GetCurrentMethod().Name, "RestoreFromLocation cannot be null for an offsite restore");
                throw new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_009");
            }

            // The source must be a ServerBackupLocation, or InvalidCastException is thrown. Its
            // AOS version is reset to unknown on the shared object before connecting.
            this.ServerBackupLocation = (ServerBackupLocation)this.OffsiteRestoreParameters.RestoreFromLocation;
            this.ServerBackupLocation.AosVersion = AosVersion.AOS_UNKNOWN;
            Log(MethodBase.GetCurrentMethod().Name, "RestoreFromLocation parsed to ServerBackupLocation");

            // Replaces any earlier retrospective. The user id and name come from the credential of
            // the server location, so that credential must not be null.
            Job.OperationRetrospective = new OffsiteRestoreRetrospective
            {
                OriginalHost = new Host { ID = Job.HostId, HostName = Job.HostName, HostLabel = Job.HostLabel, HostType = Job.HostType, ClusterId = Job.ClusterId },
                OriginalVirtualMachine = this.OriginalVirtualMachine,

                RestoreToHost = this.OffsiteRestoreParameters.RestoreToHost,
                RestoredAsVirtualMachine = this.RestoredVirtualMachine,
                RestoredFromLocation = this.OffsiteRestoreParameters.RestoreFromLocation,

                UserId = this.ServerBackupLocation.Credential.ID,   //The user is the credential used by the backup server
                UserName = this.ServerBackupLocation.Credential.Username
            };
            Log(MethodBase.GetCurrentMethod().Name, "Job OperationRetrospective set");

            // Derives the connection settings from the server location; every later server call
            // uses them.
            this.ConnectionDetails = this.ServerProviderFactory.OffsiteProvider.GetConnectionDetails(this.ServerBackupLocation);
            Log(MethodBase.GetCurrentMethod().Name, "ConnectionDetails have been set from the ServerBackupLocation");

            // A failed login stops the restore with 010. The user name and server address travel
            // as |^|-separated parameters.
            this.AuthenticationResult = this.ServerProviderFactory.OffsiteProvider.OpenConnection(this.ConnectionDetails);
            if (this.AuthenticationResult.Authenticated == false)
            {
                Log(MethodBase.GetCurrentMethod().Name, string.Format("Authentication for user {0} on server {1} failed", ConnectionDetails.UserName, ConnectionDetails.ServerAddress));
                throw new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_010|^|" + ConnectionDetails.UserName + "|^|" + ConnectionDetails.ServerAddress);
            }
            Log(MethodBase.GetCurrentMethod().Name, string.Format("Authentication for user {0} on server {1} succeeded", ConnectionDetails.UserName, ConnectionDetails.ServerAddress));

            // A rollback runs on the server for this VM before any new session is opened; both its
            // output flags are checked below.
            Log(MethodBase.GetCurrentMethod().Name, string.Format("Peforming Rollback on ClusterId: {0}", Job.ClusterId));
            bool hasError;
            string errorMessagesSerialized, errorsRetrievingErrorMessages;

            this.ServerProviderFactory.OffsiteProvider.PerformRollback(OriginalVirtualMachine.VirtualMachineSystemId, ConnectionDetails, AuthenticationResult, DateTime.Now, Job.ClusterId, Job.HostName, out hasError, out errorMessagesSerialized, out errorsRetrievingErrorMessages,
                /* intermediateDataRespository: */ null,
                /* sessionRepositiryDetails: */ null);

            // Failing to fetch the rollback error messages stops the restore with 011, carrying
            // that text.
            if (!string.IsNullOrEmpty(errorsRetrievingErrorMessages))
            {
                Log(MethodBase.GetCurrentMethod().Name, string.Format("Failed to close rollback session. Error: {0}", errorsRetrievingErrorMessages));
                throw new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_011|^|" + errorsRetrievingErrorMessages);
            }

            // When the rollback reports errors, only the first decoded ErrorMessage is turned into
            // a chain of exceptions.
            if (hasError)
            {
                Exception rollbackException = null;
                List<ErrorMessage> errorMessages = ErrorMessageHandler.ConvertFromBase64String(errorMessagesSerialized);
                try
                {
                    if (errorMessages.Count > 0)
                    {
                        ErrorMessage errorMessage = errorMessages[0];
                        // Items are walked from last to first, so each new exception wraps the
                        // previous one and item 0 ends up outermost. For items A, B and C, C is
                        // built first, then B wraps C, and A wraps B.
                        for (int i = errorMessage.Items.Count - 1; i > -1; i--)
                        {
                            string errorCode = errorMessage.Items[i].ErrorCode;
                            foreach (string errorParameter in errorMessage.Items[i].ErrorParameters)
                            {
                                // Parameters are appended with |^|. For example, code X with
                                // parameters p1 and p2 becomes X|^|p1|^|p2.
                                errorCode += "|^|" + errorParameter;
                            }
                            rollbackException = rollbackException == null ? new Exception(errorCode) : new Exception(errorCode, rollbackException);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure while decoding is only logged. The 012 exception below is still
                    // thrown, with whatever chain was built, possibly none.
                    Log(MethodBase.GetCurrentMethod().Name, "Cannot rebuild rollback exception", ex);
                }

                Log(MethodBase.GetCurrentMethod().Name, "A rollback error has occured", rollbackException);
                throw new System.Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_012", rollbackException);
            }

            // The session id is created only after a successful rollback, just before
            // PrepareRestoreSession uses it.
            SessionId = Guid.NewGuid().ToString();
            Log(MethodBase.GetCurrentMethod().Name, string.Format("Session ID set to {0}", SessionId));

            #endregion

            // Runs last because it needs ConnectionDetails, AuthenticationResult and SessionId
            // from the steps above.
            PrepareRestoreSession();
        }

        /// <summary>
        /// Brackets RestoreFiles between StartVmRestore and EndVmRestore on the server, using
        /// SessionId and SessionVm.ID.
        /// </summary>
        private void MainOffsiteRestoreTransferOperations()
        {
            Log(MethodBase.GetCurrentMethod().Name, "Starting Main Offsite Restore Transfer Operations");

            //ALERT: We are skipping any checks performed by the server during LogSessionBegin which
            //Were performed when VM restore begun. Listed below:
            //VerifySessionRepository :
            //      * Not applicable. Your client will call StartBackup which already performs this check               
            //CheckAvailableHostSpace :
            //      * Is meant to be for preventing already running out of disk space even as A-2012 roleback fails
            //          We are not sure why its useful
            //GetDedupLocationAosInfo :
            //      * Not applicable. 

            RemoteReturn serverResult = ServerProviderFactory.WanRestoreOperationsProxy.StartVmRestore(this.ConnectionDetails, this.SessionId, this.SessionVm.ID);
            // If the VM restore cannot be started, the restore stops with 013 before any file is
            // transferred.
            if (serverResult.ReturnResult != RemoteReturnResult.Success)
            {
                Log(MethodBase.GetCurrentMethod().Name, string.Format("There was a communication problem while trying to start the VM restore. ReturnResult = {0}, ReturnCode = {1}", serverResult.ReturnResult, serverResult.ReturnCode));
                throw new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_013|^|" + serverResult.ReturnResult.ToString() + "|^|" + serverResult.ReturnCode);
            }

            // Records whether RestoreFiles finished, which the finally block uses to decide
            // whether an EndVmRestore failure may throw.
            bool done = false;

            try
            {
                RestoreFiles();
                done = true;
            }
            catch (OperationCanceledException)
            {
                // A cancellation is rethrown unchanged so DoWork can report it as Cancelled rather
                // than Failed.
                Log(MethodBase.GetCurrentMethod().Name, string.Format("An abort was detected while restoring the files"));
                throw;
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, string.Format("A failure occured while restoring the files"));
                // Any other transfer failure is wrapped as 014.
                throw new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_014", ex);
            }
            finally
            {
                // EndVmRestore is attempted after success and failure alike. Its failure throws
                // 015 only when RestoreFiles finished, so an earlier transfer exception is not
                // replaced. For example, if RestoreFiles throws, the 014 error still propagates
                // even when EndVmRestore fails.
                if (this.SessionVm != null)
                {
                    serverResult = ServerProviderFactory.WanRestoreOperationsProxy.EndVmRestore(this.ConnectionDetails, this.SessionId, this.SessionVm.ID);
                    if (serverResult.ReturnResult != RemoteReturnResult.Success)
                    {
                        if (done) //ALERT: We are not throwing a new exception here since we would rather want for the earlier more detailed exception to be thrown 
                        {
                            Log(MethodBase.GetCurrentMethod().Name, string.Format("Failed to End VM Restore. Return Result: {0}, Return Code: {1}", serverResult.ReturnResult, serverResult.ReturnCode));
                            throw new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_015|^|" + serverResult.ReturnResult.ToString() + "|^|" + serverResult.ReturnCode);
                        }
                    }
                }
            }

            Log(MethodBase.GetCurrentMethod().Name, "Main Offsite Restore Transfer Operations Completed");
        }        

        /// <summary>
        /// Virtual, so subclasses can add their own finishing steps after the transfer.
        /// </summary>
        protected virtual void PostOffsiteRestoreOperations()
        {
            Log(MethodBase.GetCurrentMethod().Name, "Post offsite restore operations...");

            // Switches the progress to CompletingRestore as a marquee with abort disabled and a
            // file total of zero.
            ProgressObject.CurrentSubOperationCode = ControllerConstants.SubOperationCode.COMPLETINGRESTORE;
            ProgressObject.ShowMarquee = true;
            ProgressObject.AllowAbort = false;
            ProgressObject.FileTotal = 0;
            SetProgressObject(ProgressObject);
        }

        /// <summary>
        /// //NOTE: If vm exists, don't restore offsite. Client cannot do any pre-checks since
        /// Client is not aware of backup server hostIDs (and therefore) hostNames
        /// New Design: Create a virtual machine, set it to the restored host
        /// Restore will *only* be performed when host ids match
        /// </summary>
        protected override BaseOperationResult DoWork()
        {
            // errorMessage may be filled by AllowOperation's out parameter or by one of the catch
            // blocks. The finally block adds it to the job when it is set.
            ErrorMessage errorMessage = null;
            BaseOperationResult returnResult = null;
            try
            {
                // *************************************************************************************************************
                // ALERT: The following log markers are DEVELOPMENT ONLY. This code must be retested before being used for production
                // *************************************************************************************************************             
                Logger.StartRegion(Logger.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name, null),
                    "Offsite Restore Controller. Virtual Machine = " + Job.VirtualMachineSystemId + " (" + Job.VmName + ")");

                // Active time starts here; BuildOperationResult stops it when the result is built.
                this.StartActiveTime();

                // A job cancelled before it starts sets a Cancelling progress and throws, so the
                // cancellation catch below builds the Cancelled result.
                if (Job.Cancelled)
                {
                    ProgressObject = new BaseProgressObject
                    {
                        AllowAbort = false,
                        AllowPause = false,
                        ShowMarquee = true,

                        CurrentOperationCode = ControllerConstants.OperationCode.OFFSITERESTORE,
                        CurrentSubOperationCode = ControllerConstants.SubOperationCode.CANCELLING,
                    };
                    throw new OperationCanceledException();
                }

                // The temporary folder provider is created before the parameters are checked, so
                // it exists on every path after this line.
                TemporaryFolderProvider = ProviderFactory.GetIDisposableTempFolderProvider(Logger);
                // Parameter errors thrown here end in the general catch and are reported as 019.
                InitialiseParameters();

                // When the destination host and server location are not allowed, the result is
                // Failed without touching the server. The error message returned through the out
                // parameter is added in the finally block.
                if (!AllowOperation(this.OffsiteRestoreParameters.RestoreToHost, null, null, this.OffsiteRestoreParameters.RestoreFromLocation as ServerBackupLocation, null, out errorMessage))
                {
                    returnResult = BuildOperationResult(BaseResult.Failed);
                }
                else
                {
                    #region Restore Operation
                    PreOffsiteRestoreOperations();

                    // The session VM returned by the server is used for the transfer; none means
                    // there is nothing to restore, and the restore stops with 016.
                    this.SessionVm = RestoreSession.Vms.FirstOrDefault();
                    if (this.SessionVm == null)
                    {
                        Log(MethodBase.GetCurrentMethod().Name, string.Format("Nothing to restore since Session VM is null"));
                        throw new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_016");
                    }
                    Log(MethodBase.GetCurrentMethod().Name, "Session VM Set");

                    // The order matters: platform calls need the open session, the transfer needs
                    // them, and the post steps only update progress.
                    PlatformSpecificCalls();

                    MainOffsiteRestoreTransferOperations();

                    PostOffsiteRestoreOperations();
                    Log(MethodBase.GetCurrentMethod().Name, string.Format("VM has been successfully restored"));

                    // A successful result carries the base class's WarningIcon flag as
                    // HasWarnings.
                    returnResult = BuildOperationResult(BaseResult.Successful, WarningIcon);
                    #endregion
                }
            }
            catch (ControllerException ceex)
            {
                // A ControllerException keeps its own message with 017 added on top, and its
                // BaseResult decides the job result.
                errorMessage = ceex.ErrorMessage;
                errorMessage.AddTopLevelItem("ALTERR_BASEOFFSITERESTORECONTROLLER_017", ErrorMessageOperationType.None);
                returnResult = BuildOperationResult(ceex.BaseResult);
            }
            catch (OperationCanceledException)
            {
                // A cancellation is recorded with Warning severity and gives a Cancelled result
                // with the warning icon.
                errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_018"), Job.ID,
                    ErrorMessageOperationType.RestoreOperation, ErrorMessageSeverity.Warning, true);

                returnResult = BuildOperationResult(BaseResult.Cancelled, true);
            }
            catch (Exception ex) //Mandatory log just in case AddErrorMessage fails
            {
                Log(MethodBase.GetCurrentMethod().Name, "MAIN EXCEPTION IN CONTROLLER:", ex);
                // Any other failure gets a Critical message wrapping the original as 019, and a
                // Failed result.
                errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_019", ex), Job.ID,
                    ErrorMessageOperationType.RestoreOperation, ErrorMessageSeverity.Critical, false);

                returnResult = BuildOperationResult(BaseResult.Failed);
            }
            finally
            {
                try
                {
                    // The message is stamped with host and VM identity, with empty strings in
                    // place of nulls.
                    if (errorMessage != null)
                    {                        
                        errorMessage.HostGuid = Job.HostId ?? "";
                        errorMessage.HostName = Job.HostName ?? "";
                        errorMessage.VmGuid = Job.VirtualMachineSystemId ?? "";
                        errorMessage.VmName = Job.VmName ?? "";
                        Log(MethodBase.GetCurrentMethod().Name, "MAIN EXCEPTION: Adding main error message object:");
                        AddErrorMessage(errorMessage);
                    }

                    // Runs for every outcome. It closes the server session when one was started,
                    // and may change returnResult.JobResult to Failed in place.
                    FinaliseRestoreSession(returnResult);
                    // The temporary folder is disposed only after a successful restore; on failure
                    // or cancel it is left as is.
                    if (TemporaryFolderProvider != null && returnResult != null && returnResult.JobResult == BaseResult.Successful)
                    {
                        TemporaryFolderProvider.Dispose();
                    }
                    
                    // Marks the progress as Completed whatever the outcome.
                    ProgressObject.CurrentSubOperationCode = ControllerConstants.SubOperationCode.COMPLETED;
                    SetProgressObject(ProgressObject);
                }
                catch (Exception ex)
                {
                    // A failure while finishing adds a Critical 020 message. The log text tells
                    // whether it is the main error or an extra one.
                    Log(MethodBase.GetCurrentMethod().Name, (returnResult != null && returnResult.JobResult == BaseResult.Successful) ? "MAIN EXCEPTION: Adding error message encountered in finally block:" : "ADDITIONAL EXCEPTION: Adding error message encountered in finally block:");
                    ErrorMessage additionalErrorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_020", ex), Job.ID,
                        ErrorMessageOperationType.RestoreOperation, ErrorMessageSeverity.Critical, false);
                    AddErrorMessage(additionalErrorMessage); //Mandatory log just in case AddErrorMessage fails
                    // A result that was Successful is rebuilt as Failed. A result that had already
                    // failed is kept.
                    if (returnResult != null && returnResult.JobResult == BaseResult.Successful)
                    {
                        returnResult = BuildOperationResult(BaseResult.Failed);
                    }
                }
                finally
                {
                    // *************************************************************************************************************
                    // ALERT: The following log markers are DEVELOPMENT ONLY. This code must be retested before being used for production
                    // *************************************************************************************************************
                    Logger.EndRegion(Logger.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name, null),
                        "Offsite Restore Controller. Virtual Machine = " + Job.VirtualMachineSystemId + " (" + Job.VmName + ")");
                    // The controller result is logged after the log region has been closed.
                    if (returnResult != null)
                    {
                        Log(MethodBase.GetCurrentMethod().Name, "CONTROLLER RESULT = " + returnResult.JobResult.ToString());
                    }
                }
            }
            Log(MethodBase.GetCurrentMethod().Name, "Exiting DoWork");
            // Each path above assigns returnResult before this point.
            return returnResult;
        }
        
        /// <summary>
        /// IMPORTANT: This method will NOT throw any exceptions for two reasons:
        /// 1. This method is mostly used with Finally blocks
        /// 2. The caller client (Windows Agent or above) must be able to rectify any issues with the server after the operation is complete
        /// Especially ending a pending session or adding a job to the history    
        /// </summary>
        protected void FinaliseRestoreSession(BaseOperationResult returnResult)
        {
            try
            {
                #region Restore Open Session
                // Nothing is sent to the server unless PrepareRestoreSession got as far as calling
                // StartRestoreSession.
                if (this.IsRestoreSessionStarted)
                {
                    // The flag is cleared before the close call, so a failed close is not retried
                    // by a later call to this method.
                    this.IsRestoreSessionStarted = false; //IMPORTANT: Alert. Intentional. This is to prevent Finally clauses from erring        

                    // A failed close throws 021, which the outer catch turns into a Critical
                    // message and a Failed result. The job-history update below is then skipped.
                    RemoteReturn restoreResult = ServerProviderFactory.WanRestoreOperationsProxy.CloseRestoreSession(ConnectionDetails, SessionId);
                    if (restoreResult.ReturnResult != RemoteReturnResult.Success)
                    {
                        Log(MethodBase.GetCurrentMethod().Name, string.Format("Failed to close restore session. ReturnResult: {0}, ReturnCode: {1}", restoreResult.ReturnResult, restoreResult.ReturnCode));
                        throw new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_021|^|" + restoreResult.ReturnResult.ToString() + "|^|" + restoreResult.ReturnCode);
                    }


                    #region Job

                    try
                    {
                        // Copies the outcome onto the Job and onto SessionJob. A null returnResult
                        // or SessionJob makes these lines throw, which the catch below only logs.
                        Job.OperationResult = returnResult;
                        SessionJob.JobResult = returnResult.JobResult;
                        SessionJob.ActiveDuration = returnResult.ActiveDuration;
                        SessionJob.TotalDuration = returnResult.TotalDuration;
                        SessionJob.TotalSize = returnResult.TotalSize;
                        SessionJob.TimeStarted = returnResult.TimeStarted;
                        SessionJob.TimeEnded = returnResult.TimeEnded;
                        SessionJob.TreatedSizeProcessed = returnResult.TreatedSizeProcessed;
                        SessionJob.OriginalSizeProcessed = returnResult.OriginalSizeProcessed;

                        // A failed history update is only logged and does not change the job
                        // result.
                        RemoteReturn serverResult = ServerProviderFactory.WanBackupOperationsProxy.UpdateJobInHistory(this.ConnectionDetails, this.SessionJob);
                        if (serverResult.ReturnResult != RemoteReturnResult.Success)
                        {
                            Log(MethodBase.GetCurrentMethod().Name, string.Format("Could not update Job in ABS Job History. Will continue since operation was successful. ReturnResult={0}, ReturnCode={1}", serverResult.ReturnResult, serverResult.ReturnCode));
                        }
                    }
                    catch (Exception ex) //Not critical
                    {
                        // History errors here are only logged. No error message is added, and the
                        // result is unchanged.
                        Log(MethodBase.GetCurrentMethod().Name, "ABS JobHistory could not be updated", ex);
                        if (!jobHistoryWarningAdded)
                        {
                            jobHistoryWarningAdded = true;
                        }
                        else
                        {
                            Log(MethodBase.GetCurrentMethod().Name, "Job History Warning already added");
                        }
                    }
                    #endregion
                }
                #endregion
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, string.Format("Exception occured while trying to close restore session"));
                // Any failure to close the session is added as a Critical error message built from
                // the exception itself.
                ErrorMessage newErrorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, ex, Job.ID,
                    ErrorMessageOperationType.RestoreOperation, ErrorMessageSeverity.Critical, false);
                AddErrorMessage(newErrorMessage);

                // The caller's result object is changed in place: Successful becomes Failed, and
                // any other result is left as is.
                if (returnResult != null && returnResult.JobResult == BaseResult.Successful)
                {
                    Log(MethodBase.GetCurrentMethod().Name, "Changing result to FAILED");
                    returnResult.JobResult = BaseResult.Failed;
                }
                else
                {
                    Log(MethodBase.GetCurrentMethod().Name, "Result already failed. Ignoring additional error other than to add an additional error message.");
                }
            }
        }

        /// <summary>
        /// Only for use where the quicker ConfigDbContext need not be used (Where you're not using the database directly).
        /// Always Dispose after usage
        /// </summary>
        public static BasePreloadedConfig GetConfigurationData(Job job, IConfig config, ILicensing licensingProvider, ILogProvider logProvider)
        {
            // Fields that cannot be read below keep their default values in the returned object.
            OffsiteRestorePreloadedConfig obtainedConfiguration = new OffsiteRestorePreloadedConfig();

            // logProvider is used without a null check, so callers must pass one.
            logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Getting Configuration Data");

            LicenseDetails licenseDetails;
            CannotUseLicenseKeyReason reason;
            // The config context and the unit of work are both disposed when these using blocks
            // end, before the method returns.
            using (IConfigContext dbContext = config.DbContext)
            {
                using (var uow = dbContext.CreateUnitOfWork(true))
                {
                    // The parameters must be OffsiteRestoreParameters; any other type leaves this
                    // null, and the next line then throws.
                    var offsiteRestoreParameters = job.OperationParameters as OffsiteRestoreParameters;
                    if (offsiteRestoreParameters.LoadDecryptionKeyFromConfig)
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Retrieving decryption key from config db");
                        // The master encryption key from the config database becomes the
                        // decryption key used for the restore.
                        obtainedConfiguration.EncryptionKey = uow.MasterEncryptionKeys.Get().Key;
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Retrieved master encryption key");
                    }

                    //Get the license to pass to the replication job. Log exception but allow operation to continue
                    try
                    {
                        // The source licence is looked up through the VM's LicenseId. When it
                        // exists and is not UnLicensed, it is replaced by the details returned
                        // from VerifyLicenseKey.
                        var vm = uow.VirtualMachines.Get(job.VirtualMachineDbId);
                        obtainedConfiguration.LicenseDetailsOfSourceHost = uow.Licenses.Get(vm.LicenseId);
                        if (obtainedConfiguration.LicenseDetailsOfSourceHost != null &&
                            obtainedConfiguration.LicenseDetailsOfSourceHost.Edition != LicenseKeyEdition.UnLicensed)
                        {
                            // Decrypt the key for this host
                            licensingProvider.VerifyLicenseKey(obtainedConfiguration.LicenseDetailsOfSourceHost.SignedLicenseKey,
                                                               obtainedConfiguration.LicenseDetailsOfSourceHost.Deactivated,
                                                               obtainedConfiguration.LicenseDetailsOfSourceHost.DeactivationDate,
                                                               out licenseDetails,
                                                               out reason);
                            obtainedConfiguration.LicenseDetailsOfSourceHost = licenseDetails;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Licence errors for the source host are logged as warnings and do not
                        // stop loading the config.
                        logProvider.TraceWarning(null, System.Reflection.MethodBase.GetCurrentMethod(), "Failed to get source host license details.  For now we will NULL the key only.", ex);
                    }

                    try
                    {
                        // The destination licence is looked up only when the parameters name a
                        // destination host id.
                        var offisteRestoreparameters = job.OperationParameters as OffsiteRestoreParameters;

                        if (offisteRestoreparameters != null)
                        {
                            if (!String.IsNullOrEmpty(offisteRestoreparameters.RestoreToHost.ID))
                            {
                                // The destination host's LicenseKeyId selects the licence. As for
                                // the source, one that exists and is not UnLicensed is replaced by
                                // the verified details.
                                var hostToRestoreTo = uow.Hosts.Get(offisteRestoreparameters.RestoreToHost.ID);
                                obtainedConfiguration.LicenseDetailsOfDestHost = uow.Licenses.Get(hostToRestoreTo.LicenseKeyId);
                                if (obtainedConfiguration.LicenseDetailsOfDestHost != null  &&
                                    obtainedConfiguration.LicenseDetailsOfDestHost.Edition != LicenseKeyEdition.UnLicensed)
                                {
                                    // decrypt the key for this host
                                    licensingProvider.VerifyLicenseKey(obtainedConfiguration.LicenseDetailsOfDestHost.SignedLicenseKey,
                                                                       obtainedConfiguration.LicenseDetailsOfDestHost.Deactivated,
                                                                       obtainedConfiguration.LicenseDetailsOfDestHost.DeactivationDate,
                                                                       out licenseDetails,
                                                                       out reason);
                                    obtainedConfiguration.LicenseDetailsOfDestHost = licenseDetails;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Licence errors for the destination host are logged as warnings, and the
                        // config is still returned.
                        logProvider.TraceWarning(null, System.Reflection.MethodBase.GetCurrentMethod(), "Failed to get dest host license details.  For now we will NULL the key only.", ex);
                    }
                }
            }

            // The caller stores this object as Job.PreloadedConfig, as PreOffsiteRestoreOperations
            // does.
            return obtainedConfiguration;
        }
    }
}
