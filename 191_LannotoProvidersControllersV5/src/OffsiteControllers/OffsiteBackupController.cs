/*
 * Runs one offsite copy job for a single virtual machine: it sends the files of the latest
 * successful local backup over a session-based protocol, either to a remote backup server or to a
 * local or network folder reached through a server at LOCALHOST. DoWork calls
 * InitialiseParameters, InitialiseLocations, PreOffsiteBackupOperations (authenticate, roll back,
 * open session), MainOffsiteBackupOperations (transfer files) and PostOffsiteBackupOperations in
 * that order, because each step reads fields the one before it set. Its finally block closes the
 * session, writes local backup data back and rolls back failed work. The static methods load and
 * save the job's configuration, shared locations and reset flags.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Lannoto.Base.Errors;
using Lannoto.Base.IO;
using Lannoto.Base.Utilities;
using Lannoto.Base.Utilities.Hashes;
using Lannoto.Base.Utilities.String;
using Lannoto.Contracts;
using Lannoto.Contracts.BackupServer;
using Lannoto.Contracts.BackupServer.Data.Config;
using Lannoto.Contracts.BackupServer.Data.Protocol;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.Controllers.Retention;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Jobs.OperationParameters;
using Lannoto.Contracts.Data.Jobs.OperationResults;
using Lannoto.Contracts.Data.Jobs.OperationRetrospective;
using Lannoto.Contracts.Data.Jobs.PreloadedConfig;
using Lannoto.Contracts.Data.Licensing;
using Lannoto.Contracts.Data.LocationManagement;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.Reset;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.DataTransfer;
using Lannoto.Contracts.Interfaces.HostManagement;
using Lannoto.Contracts.Interfaces.Licensing;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Resources.Strings;

#endregion

namespace Lannoto.Providers.ControllersV5.OffsiteControllers
{
    public class OffsiteBackupController : BaseOperationController
    {
        #region Constructors and Private Variables

        /// <summary>
        /// The base constructor runs before serverProviderFactory is checked, so a null factory
        /// still builds the base state and then throws ArgumentNullException. The log provider is
        /// optional at this point: when it is null the trace is skipped and construction goes on.
        /// </summary>
        public OffsiteBackupController(
            Job job,
            IProviderFactory providerFactory,
            IBackupServerProviderFactory serverProviderFactory,
            ILogProvider logProvider,
            bool remote,
            string remoteInvokerAddress = "")
            : base(
                job,
                providerFactory,
                logProvider,
                remote,
                remoteInvokerAddress)
        {
            this.serverProviderFactory = serverProviderFactory;
            if (this.serverProviderFactory == null)
            {
                throw new ArgumentNullException("serverProviderFactory");
            }

            if (logProvider != null)
            {
                logProvider.Trace(
                    logProvider.GetTypeMethodLabel(
                        GetType().ToString(),
                        "ctor",
                        null),
                    "Instantiating OffsiteBackupController");
            }

            sessionActive = false;
            rollbackTransactionStarted = false;
            gotBackupData = false;
        }

        #endregion

        #region Member Variables

        // Controller Config
        protected OffsiteCopyPreloadedConfig OffsiteCopyPreloadedConfig;
        /// <summary>
        /// Read from Job.OperationParameters by InitialiseParameters. Its OffsiteLocationOverride
        /// can be replaced in place by ConvertLocalSharedLocationsToNetworkLocations with the
        /// shared network form of a local location, so later code may see a different location type
        /// than the job was given.
        /// </summary>
        protected OffsiteCopyParameters OffsiteCopyParameters;
        /// <summary>
        /// Collects the retention results returned by StartVmBackup and EndVmBackup, in call order.
        /// BuildOperationResult hands the list on unchanged with every result, failed ones
        /// included.
        /// </summary>
        protected List<RetentionResults> RetentionResults;
        /// <summary>
        /// The newest successful entry in the local backup history. PrepareBackupSession takes the
        /// version timestamp, VM name, guest and host details and the file list from it, so
        /// PreOffsiteBackupOperations must set it before the session is built.
        /// </summary>
        private BackupHistory latestBackupHistoryEntry;

        /// <summary>
        /// Created at the start of DoWork and disposed there only when the job succeeds. Its folder
        /// path is passed to the backup history manager and to each directory mappings manager.
        /// </summary>
        private IDisposableTemporaryFolderProvider temporaryFolderProvider;
        private IBackupHistoryManager backupHistoryManager;
        private IBackupPathProvider backupPathProvider;

        protected IBackupProvider BackupProvider;
        private readonly IBackupServerProviderFactory serverProviderFactory;

        // VM Backup Config
        private string vmBackupFolder;

        /// <summary>
        /// The location the controller actually connects to. It is either the server location taken
        /// from the override or the secondary pool, or a synthetic LOCALHOST location when the
        /// target is a local or network folder.
        /// </summary>
        private ServerBackupLocation serverBackupLocation;
        /// <summary>
        /// The active target exactly as chosen, before any synthetic server location stands in for
        /// it. It is used to look up the reset flag and is reported in the result as
        /// OffsiteLocationUsed.
        /// </summary>
        private BackupLocation serverBackupLocationUnprocessed;
        private BackupLocation localBackupLocation;
        /// <summary>
        /// Maps each shared network location made during conversion back to the local location it
        /// came from. Reset flag lookup, the job-history source location and the result locations
        /// all go through this map first, so they always name the original drive. A key that is
        /// already present is not added again, so the first mapping wins.
        /// </summary>
        private readonly Dictionary<BackupLocation, BackupLocation> backupLocationsUnshared =
            new Dictionary<BackupLocation, BackupLocation>();
        /// <summary>
        /// Sent with StartBackupSession and PerformRollback. It is set only when the target is a
        /// local or network folder and stays null when the target is a real server location.
        /// </summary>
        private SessionRepositoryDetails sessionRepositoryDetails;

        // Additional Config
        protected ResetFlag ResetFlag;
        private Host hostMachine;
        private VirtualMachine virtualMachine;

        /// <summary>
        /// Taken from the preloaded config in InitialiseLocations, which stops the job when it is
        /// empty. It is used to hash the VM identity and is passed to every data transfer and size
        /// check.
        /// </summary>
        private string encryptionKey;

        // Connection Objects
        private ConnectionDetail connectionDetails;
        private AuthenticationResult authenticationResult;
        private string sessionId;
        private HashTools hashTools;
        private Session backupSession;
        /// <summary>
        /// Set only when the server reports a changed encryption hash and the reset flag does not
        /// both require a reset and grant permission for it. DoWork then writes it and its reason
        /// into the reset flag built for the failed job. The reason's default applies whenever it
        /// was never set.
        /// </summary>
        protected bool ResetRequiredDuringNextBackup;
        protected ResetBackupReason ResetRequiredDuringNextBackupReason = ResetBackupReason.NoBackupOrResetsFound;
        private bool splaLicense;
        private string licenseKey;

        private SessionJob sessionJob;
        /// <summary>
        /// Tells FinaliseOffsiteBackup whether CloseBackupSession must be called.
        /// PrepareBackupSession raises it after building the session and before the server accepts
        /// it.
        /// </summary>
        private bool sessionActive;
        /// <summary>
        /// Raised in BackupVmFiles right after the server accepts StartVmBackup. FollowUpOperations
        /// only rolls back a job that did not succeed when this is set.
        /// </summary>
        private bool rollbackTransactionStarted;
        /// <summary>
        /// Marks that GetBackupData has run, so FinaliseOffsiteBackup knows it must call
        /// SetBackupData to write the local history back.
        /// </summary>
        private bool gotBackupData;
        /// <summary>
        /// Records that a job-history warning was already raised for this run.
        /// FinaliseOffsiteBackup checks it on its job-history failure path.
        /// </summary>
        private bool jobHistoryWarningAdded;

        #endregion

        #region Initialisation

        /// <summary>
        /// Validates and stores the job parameters, then installs a fresh progress object. The type
        /// test is exact, so a subclass of OffsiteCopyParameters is rejected with
        /// InvalidCastException even though the as-cast below would accept it. The parameter
        /// logging only runs when a logger is present.
        /// </summary>
        private void InitialiseParameters()
        {
            if (Job.OperationParameters == null)
            {
                throw new ArgumentNullException("Job", "BaseOperationParameters are not not set to an instance");
            }

            if (Job.OperationParameters.GetType() != typeof (OffsiteCopyParameters))
            {
                throw new InvalidCastException("BaseOperationParameters are not of type OffsiteCopyParameters");
            }

            OffsiteCopyParameters = Job.OperationParameters as OffsiteCopyParameters;

            if (OffsiteCopyParameters != null && Logger != null)
            {
                Log(MethodBase.GetCurrentMethod().Name,
                    "OffsiteCopyParameters: SeedToDisk: " + OffsiteCopyParameters.SeedToDisk,
                    null);

                if (OffsiteCopyParameters.OffsiteLocationOverride != null)
                {
                    Log(MethodBase.GetCurrentMethod().Name, "OffsiteCopyParameters: BackupLocationOverride: true", null);
                    Log(MethodBase.GetCurrentMethod().Name,
                        "OffsiteCopyParameters: BackupLocationOverride: " + OffsiteCopyParameters.OffsiteLocationOverride,
                        null);
                }
            }

            // Starts empty for this run. BackupVmFiles appends to it, and BuildOperationResult
            // reports it.
            RetentionResults = new List<RetentionResults>();

            // Progress Object
            ProgressObject = new BaseProgressObject
            {
                AllowAbort = false,
                AllowPause = false,
                ShowMarquee = true,
                CurrentOperationCode = "OFFSITEBACKUP",
                CurrentSubOperationCode = "PREPARING"
            };

            SetProgressObject(ProgressObject, false);
        }

        /// <summary>
        /// When the controller runs for a remote invoker, local drive locations must be reached as
        /// shares. Each local location in the override and in both pools goes through
        /// GetSharedLocalBackupLocationIfNecessary, and a network result is recorded in
        /// backupLocationsUnshared against its original. Both pools are rebuilt in their original
        /// order. A failure on a primary location aborts the job, while a failing secondary
        /// location is only logged and dropped, so a drive rotation survives as long as at least
        /// one secondary location is left.
        /// </summary>
        private void ConvertLocalSharedLocationsToNetworkLocations()
        {
            // When running locally, the original local paths are usable as they are, so the
            // override and the pools are left untouched.
            if (!Remote)
            {
                Logger.Trace(MethodBase.GetCurrentMethod().Name,
                    "Controller is not running remotely.  No need to use shared path");
                return;
            }

            // OffSite Location Override
            if (OffsiteCopyParameters.OffsiteLocationOverride != null && Remote &&
                OffsiteCopyParameters.OffsiteLocationOverride is LocalBackupLocation)
            {
                var newLocation =
                    ProviderFactory.BackupLocationPoolManager.GetSharedLocalBackupLocationIfNecessary(ProviderFactory
                        .DriveProvider, ProviderFactory.ShareableLocationProvider, Logger,
                        (LocalBackupLocation) OffsiteCopyParameters.OffsiteLocationOverride, hostMachine,
                        RemoteInvokerAddress);
                // Only a NetworkBackupLocation result is mapped back to the original. Any other
                // result is used as it is, with no map entry.
                if (newLocation is NetworkBackupLocation &&
                    !backupLocationsUnshared.ContainsKey(newLocation))
                {
                    backupLocationsUnshared.Add(newLocation, OffsiteCopyParameters.OffsiteLocationOverride);
                }
                OffsiteCopyParameters.OffsiteLocationOverride = newLocation;
            }

            // Primary
            if (virtualMachine.PrimaryRepositoryPool == null)
            {
                throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_065");
            }
            var convertedBackupLocationsPrimary = new List<BackupLocation>();
            foreach (var loc in virtualMachine.PrimaryRepositoryPool.BackupLocations)
            {
                if (Remote && loc is LocalBackupLocation)
                {
                    var convertedBackupLocation =
                        ProviderFactory.BackupLocationPoolManager.GetSharedLocalBackupLocationIfNecessary(
                            ProviderFactory.DriveProvider, ProviderFactory.ShareableLocationProvider, Logger,
                            (LocalBackupLocation) loc, hostMachine, RemoteInvokerAddress);
                    if (convertedBackupLocation is NetworkBackupLocation &&
                        !backupLocationsUnshared.ContainsKey(convertedBackupLocation))
                    {
                        backupLocationsUnshared.Add(convertedBackupLocation, loc);
                    }
                    convertedBackupLocationsPrimary.Add(convertedBackupLocation);
                }
                else
                {
                    convertedBackupLocationsPrimary.Add(loc);
                }
            }
            // Clear and AddRange replace the contents of the pool's own list. virtualMachine is
            // the same object the preloaded config holds, so every later reader of that config
            // also sees the converted locations.
            virtualMachine.PrimaryRepositoryPool.BackupLocations.Clear();
            virtualMachine.PrimaryRepositoryPool.BackupLocations.AddRange(convertedBackupLocationsPrimary);

            // Secondary
            if (virtualMachine.SecondaryRepositoryPool == null)
            {
                throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_064");
            }

            var convertedBackupLocationsSecondary = new List<BackupLocation>();
            foreach (var loc in virtualMachine.SecondaryRepositoryPool.BackupLocations)
            {
                // Each secondary location has its own try block, so one drive that cannot be
                // shared does not stop the others from being converted.
                try
                {
                    if (Remote && loc is LocalBackupLocation)
                    {
                        var convertedBackupLocation =
                            ProviderFactory.BackupLocationPoolManager.GetSharedLocalBackupLocationIfNecessary(
                                ProviderFactory.DriveProvider, ProviderFactory.ShareableLocationProvider, Logger,
                                (LocalBackupLocation) loc, hostMachine, RemoteInvokerAddress);
                        if (convertedBackupLocation is NetworkBackupLocation &&
                            !backupLocationsUnshared.ContainsKey(convertedBackupLocation))
                        {
                            backupLocationsUnshared.Add(convertedBackupLocation, loc);
                        }
                        convertedBackupLocationsSecondary.Add(convertedBackupLocation);
                    }
                    else
                    {
                        convertedBackupLocationsSecondary.Add(loc);
                    }
                }
                catch (Exception ex)
                {
                    Log(MethodBase.GetCurrentMethod().Name,
                        "Failed to convert a shared  offsite physical drive in drive rotation to a network location.  If there are other drives in the rotation then these will be used.  If there is only one then the operation will fail.",
                        ex);
                }
            }
            virtualMachine.SecondaryRepositoryPool.BackupLocations.Clear();
            virtualMachine.SecondaryRepositoryPool.BackupLocations.AddRange(convertedBackupLocationsSecondary);
            // Example: in a rotation of two drives where one fails to share, one location is left
            // and the job goes on. With a single drive that fails, zero are left and the job
            // throws 001.
            if (virtualMachine.SecondaryRepositoryPool.BackupLocations.Count == 0)
            {
                Log(MethodBase.GetCurrentMethod().Name, "Drive must be shared in order for the host to access it", null);
                throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_001");
            }
        }

        /// <summary>
        /// Chooses the copy source from the primary pool. If any server location is in that pool,
        /// the job is refused with 002 before the pool manager is asked. The pool manager then
        /// picks the active location, and InitialiseLocations stops the job if that pick is null.
        /// </summary>
        private void SetLocalActiveBackupLocation()
        {
            if (virtualMachine.PrimaryRepositoryPool.BackupLocations.OfType<ServerBackupLocation>().Any())
            {
                Log(MethodBase.GetCurrentMethod().Name,
                    "ServerBackupLocation detected as a source location for offsite copy - this is not supported as a primary location.  Abort.",
                    null);
                throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_002");
            }

            localBackupLocation =
                ProviderFactory.BackupLocationPoolManager.GetActiveLocation(ProviderFactory.DriveProvider,
                    Logger, virtualMachine.PrimaryRepositoryPool, false);

            Log(MethodBase.GetCurrentMethod().Name, String.Format("Active backup location set to: {0}", localBackupLocation),
                null);
        }

        /// <summary>
        /// Reads the port settings of the server on this machine from a JSON file under the common
        /// application data folder and the profile folder parent. A missing file gives a freshly
        /// constructed configuration instead of an error. A file that cannot be parsed throws, and
        /// SetServerActiveBackupLocation then falls back to default ports.
        /// </summary>
        private ServerConfigurationData GetLocalServerLocationPorts()
        {
            var path = Paths.CombineMultiple(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                ProviderFactory.ProfileFolderProvider.ProfileFolderParent, "LannotoHyperVWANProfile", "Config",
                "wanconfig.dat");


            if (!FileOp.Exists(path))
            {
                return new ServerConfigurationData();
            }

            return (new Lannoto.Base.Utilities.DataSerializers.JsonSerializer()).DeserializeFromDisk
                <ServerConfigurationData>(path);
        }

        /// <summary>
        /// Chooses the copy target and puts it in a form the session protocol can use. An override
        /// takes precedence over the secondary pool. A real server location is used directly once
        /// its credential has been checked. A local or network target is reached instead through a
        /// synthetic LOCALHOST server location, and the folder itself is described in
        /// sessionRepositoryDetails. Every accepted case writes CopiedToLocation, so
        /// Job.OperationRetrospective must already hold an OffsiteCopyRetrospective when this runs.
        /// </summary>
        private void SetServerActiveBackupLocation()
        {
            BackupLocation activeBackupLocation;
            if (OffsiteCopyParameters.OffsiteLocationOverride != null)
            {
                activeBackupLocation = OffsiteCopyParameters.OffsiteLocationOverride;
            }
            else
            {
                // check Server Backup locations and make sure there is only ONE
                if (virtualMachine.SecondaryRepositoryPool.BackupLocations.Count > 1 &&
                    virtualMachine.SecondaryRepositoryPool.BackupLocations.OfType<ServerBackupLocation>().Any())
                {
                    Log(MethodBase.GetCurrentMethod().Name,
                        "Multiple ServerBackupLocations detected (drive rotation) - drive rotation of Server Locations is not supported.  Abort.",
                        null);
                    throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_003");
                }

                // Example: a pool of two network drives passes the check above and the pool
                // manager picks one. A pool holding a single server location also passes. A server
                // location together with any other location throws 003.
                activeBackupLocation =
                    ProviderFactory.BackupLocationPoolManager.GetActiveLocation(ProviderFactory.DriveProvider, Logger,
                        virtualMachine.SecondaryRepositoryPool, false);
            }
            // Kept before any substitution, so reset flags and the result report the real target
            // and not the synthetic LOCALHOST entry.
            serverBackupLocationUnprocessed = activeBackupLocation;

            // Check if this is a server location
            if (activeBackupLocation.LocationType == LocationType.Server)
            {
                Log(MethodBase.GetCurrentMethod().Name,
                    String.Format("Backup Location ID: {0} is a Server Backup Location so it is valid",
                        activeBackupLocation.ID), null);
                serverBackupLocation = activeBackupLocation as ServerBackupLocation;
                // Sets the protocol version on the configured location object itself, so anything
                // else holding a reference to that object sees the change too.
                serverBackupLocation.AosVersion = AosVersion.v1;
                ((OffsiteCopyRetrospective) Job.OperationRetrospective).CopiedToLocation = serverBackupLocation;

                Log(MethodBase.GetCurrentMethod().Name,
                    String.Format("Server backup location has been set to : {0}", serverBackupLocation), null);

                // A real server accepts only user-account credentials. The account's ID and user
                // name go into the retrospective for job history, and any other credential type
                // fails with 004 carrying the credential ID.
                if (serverBackupLocation.Credential.CredentialType == CredentialTypes.UserAccount)
                {
                    ((OffsiteCopyRetrospective) Job.OperationRetrospective).UserId = serverBackupLocation.Credential.ID;
                    ((OffsiteCopyRetrospective) Job.OperationRetrospective).UserName =
                        serverBackupLocation.Credential.Username;
                    Log(MethodBase.GetCurrentMethod().Name,
                        String.Format("Credential: {0} is a User Account so it is valid",
                        serverBackupLocation.Credential.Username), null);
                }
                else
                {
                    Log(MethodBase.GetCurrentMethod().Name,
                        String.Format("Credential ID: {0} is not a User Account", serverBackupLocation.Credential.ID),
                        null);
                    throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_004" + "|^|" +
                                        serverBackupLocation.Credential.ID);
                }
                return;
            }

            // Reached only for local and network targets. If the port file exists but cannot be
            // read, default ports are used instead of failing the job.
            ServerConfigurationData serverConfigurationData = null;
            try
            {
                serverConfigurationData = GetLocalServerLocationPorts();
            }
            catch (Exception ex)
            {
                serverConfigurationData = new ServerConfigurationData();
                Log(MethodBase.GetCurrentMethod().Name, "Unable to deserialize ABS Config file.  We will use default ports.",
                    ex);
            }

            // Check if it is a Local or Network location that we can use for the Offsite Copy

            // Create a fake server location
            serverBackupLocation = new ServerBackupLocation
            {
                ServerAddress = "LOCALHOST",
                Credential = new UserAccountCredential("", "LocalUser", "local", HashType.MachineSid, 0, true),
                AosVersion = AosVersion.v1
            };

            // Each port is overridden only when the file supplies a value, so a file that sets
            // only the control port keeps the other defaults. The LocalUser name in the credential
            // above is what PrepareBackupSession and the rollback loop check before they wait on
            // an existing session instead of failing.
            if (serverConfigurationData.ControlPort.HasValue)
            {
                serverBackupLocation.ControlPort = (int) serverConfigurationData.ControlPort.Value;
            }

            if (serverConfigurationData.DataPortV5.HasValue)
            {
                serverBackupLocation.DataPort = (int) serverConfigurationData.DataPortV5.Value;
            }

            if (serverConfigurationData.FilePortV5.HasValue)
            {
                serverBackupLocation.FileTransferControlPort = (int) serverConfigurationData.FilePortV5.Value;
            }

            if (serverConfigurationData.FileDataPortV5.HasValue)
            {
                serverBackupLocation.FileTransferDataPort = (int) serverConfigurationData.FileDataPortV5.Value;
            }

            // For a local folder the server is given the volume serial number and directory. For a
            // network share it is given the UNC path and the share credential. Example: a local
            // override that ConvertLocalSharedLocationsToNetworkLocations turned into a share
            // takes the network branch here.
            if (activeBackupLocation is LocalBackupLocation)
            {
                var localActiveBackupLocation = (LocalBackupLocation) activeBackupLocation;
                sessionRepositoryDetails = new SessionRepositoryDetails
                {
                    VolumeSerialNumber = localActiveBackupLocation.VolumeSerialNumber,
                    CustomFolderPath = localActiveBackupLocation.Directory
                };
                ((OffsiteCopyRetrospective) Job.OperationRetrospective).CopiedToLocation = localActiveBackupLocation;
            }
            else if (activeBackupLocation is NetworkBackupLocation)
            {
                var networkActiveBackupLocation = (NetworkBackupLocation) activeBackupLocation;
                sessionRepositoryDetails = new SessionRepositoryDetails
                {
                    UncNetworkPath = networkActiveBackupLocation.UncPath,
                    Domain = networkActiveBackupLocation.Credential.Domain,
                    UserName = networkActiveBackupLocation.Credential.Username,
                    Password = networkActiveBackupLocation.Credential.Password
                };
                ((OffsiteCopyRetrospective) Job.OperationRetrospective).CopiedToLocation = networkActiveBackupLocation;
            }
            else
            {
                // No other location type can be described to the local server, so the job stops
                // with 005 and the location ID.
                Log(MethodBase.GetCurrentMethod().Name,
                    String.Format(
                        "Unexpected Server Backup Location Type.  At this point we are expecting a Local or Network location. LocationID: {0}",
                        activeBackupLocation.ID), null);
                throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_005" + "|^|" + activeBackupLocation.ID);
            }
        }

        #endregion

        #region Backup Session

        /// <summary>
        /// Builds the session description for this VM from the latest local backup entry, asks the
        /// server to start the session, and records the job as in progress in the server's job
        /// history. On success backupSession holds the session the server returned, which
        /// PreOffsiteBackupOperations then inspects. Any failure outside the job-history step,
        /// including the retry limit, is wrapped as 009 with the original as the inner exception.
        /// </summary>
        private void PrepareBackupSession(DateTime operationTimestamp, bool deleteVmOffsiteCopyAndStartFromScratch)
        {
            string mn = MethodBase.GetCurrentMethod().Name;
            try
            {
                var sessionVm = new SessionVm(virtualMachine.VirtualMachineSystemId, virtualMachine.VirtualMachineName, operationTimestamp,
                    latestBackupHistoryEntry.VersionTimestamp);

                Log(mn, "Preparing backup session", null);

                // A fresh GUID for each run identifies the session in every later call:
                // StartVmBackup, EndVmBackup, each transfer's options and CloseBackupSession.
                sessionId = Guid.NewGuid().ToString();

                // Create new session
                backupSession = new Session(authenticationResult.Token, Session.SessionTypes.WanBackup, DateTime.MaxValue,
                    SessionStatus.Active, sessionId, authenticationResult.UserAccountId, hostMachine.ClusterId,
                    Session.ClientTypes.ConsoleClient);

                // LatestEcHash is the upper-cased VM system ID hashed with the encryption key.
                // PreOffsiteBackupOperations checks this same value against the local history, and
                // later compares it with the PreviousEcHash the server returns.
                Log(mn, String.Format("Processing VM: {0}", virtualMachine.VirtualMachineSystemId), null);

                // Remote backups have no clustering
                sessionVm.LatestEcHash = hashTools.HashPassword(virtualMachine.VirtualMachineSystemId.ToUpper(), encryptionKey);
                sessionVm.HostType = hostMachine.HostType;
                sessionVm.ClusterID = Job.ClusterId;
                sessionVm.ClusterName = "";
                sessionVm.ActualHostId = hostMachine.ID;
                sessionVm.HostName = hostMachine.HostName;
                sessionVm.OperationTimeStamp = operationTimestamp;
                sessionVm.VersionTimeStamp = latestBackupHistoryEntry.VersionTimestamp;
                sessionVm.FriendlyName = latestBackupHistoryEntry.VirtualMachineName;
                sessionVm.SeedToDisk = OffsiteCopyParameters.SeedToDisk;
                // True only when the stored reset flag both requires a reset and grants permission
                // for it, as decided by the caller.
                sessionVm.DeleteAndStartFromScratch = deleteVmOffsiteCopyAndStartFromScratch;
                sessionVm.GuestOsRestoreExtraInfo = latestBackupHistoryEntry.GuestOsRestoreExtraInfo;
                sessionVm.RetentionThresholdDays = virtualMachine.BackupSettings.SecondaryRetentionDays;
                sessionVm.HostOperatingSystem = latestBackupHistoryEntry.HostOperatingSystem;
                sessionVm.VirtualMachineHardwareVersion = latestBackupHistoryEntry.VirtualMachineHardwareVersion;

                // Each restorable file of the latest backup becomes a session file. Excluded files
                // are skipped here, so they never reach the server and are not counted by
                // BuildOperationResult.
                foreach (var file in backupHistoryManager.GetRestoreFileList(latestBackupHistoryEntry))
                {
                    Log(mn, String.Format("Initialising session VM File: {0}", file.BackupFileName), null);

                    if (file.Excluded)
                    {
                        Log(mn, "Skipping excluded file", null);
                        continue;
                    }

                    var firstLocalBackupDate =
                        backupHistoryManager.GetTimeOfFirstBackup(latestBackupHistoryEntry, file.SourceFilePath);
                    // Only the presence of this override file matters, not its content: while it
                    // exists, LastLocalFirst is left null for each file.
                    if (FileOp.Exists(Paths.Combine(ProviderFactory.ProfileFolderProvider.OverrideFolderParent,
                        FileAndFolderNames.OverrideDisableOffsiteReseed)))
                    {
                        firstLocalBackupDate = null;
                    }

                    // The destination treatment adds only what the default offsite treatment for
                    // the path wants and the local file does not already have. Example: when the
                    // default is compressed and encrypted and the local file is already
                    // compressed, only encryption is added. When both are already present it stays
                    // None.
                    var treatmentOptions = Treatment.TreatmentType.None;

                    if (Treatment.IsCompressed(DefaultTreatments.DefaultOffsiteTreatment(file.SourceFilePath)))
                    {
                        if (!Treatment.IsCompressed(file.Treatment))
                        {
                            treatmentOptions = Treatment.AddCompression(treatmentOptions);
                        }
                    }

                    if (Treatment.IsEncrypted(DefaultTreatments.DefaultOffsiteTreatment(file.SourceFilePath)))
                    {
                        if (!Treatment.IsEncrypted(file.Treatment))
                        {
                            treatmentOptions = Treatment.AddEncryption(treatmentOptions);
                        }
                    }

                    Log(mn, "Translating Destination", null);
                    // A directory mappings manager is created for each file from the VM backup
                    // folder and the temporary folder. It is used to translate the source path
                    // into the local backup file path that is later passed to the transfer.
                    var tempDirectoryMappings = ProviderFactory.GetDirectoryMappingsManager(vmBackupFolder,
                        temporaryFolderProvider.FolderPath, ProviderFactory.BackupPathProvider.FoldersDbFileName, Logger);
                    var translatedDestination = backupPathProvider.TranslateDestination(
                        tempDirectoryMappings,
                        file.SourceFilePath);
                    
                    Log(mn, String.Format("Local backup file translated to: {0}", translatedDestination), null);

                    var sessionVmFile = new SessionVmFile(Guid.NewGuid().ToString(), file.SourceFilePath, treatmentOptions,
                        file.Treatment, file.OriginalSize, operationTimestamp, file.VersionTimestamp,
                        SessionVmFileStatus.Idle, (DateTime?) DateTime.MinValue, false)
                    {
                        PlatformFilePath = file.PlatformFilePath,
                        LocalBackupFilePath = translatedDestination,
                        FinalSize = file.FinalSize,
                        Key = file.Key,
                        BackupCbtStatus = file.CbtStatus,
                        LastLocalFirst = firstLocalBackupDate,
                        AutoRecoveryFile = file.AutoRecoverFile
                    };

                    sessionVm.Files.Add(sessionVmFile);

                    Log(mn, String.Format("Added Session VM File: {0} to the Session VM", sessionVmFile.LocalBackupFilePath),
                        null);
                }

                backupSession.Vms.Add(sessionVm);

                // Raised before the start call, so once the session has been built here,
                // FinaliseOffsiteBackup tries to close it even if starting it fails.
                sessionActive = true;

                // Loops until the server accepts the session. The only refusal that is retried is
                // an existing session for the LocalUser account of the synthetic location. Each
                // retry waits 60 one-second sleeps with abort enabled, and after 1441 waits (about
                // 24 hours) the job fails with 236. Any other refusal, or a null returned session,
                // throws 008 with the server's result and code.
                var retryConnection = true;
                var retryCounter = 0;

                while (retryConnection)
                {
                    if (retryCounter > 1440)
                    {
                        throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_236");
                    }

                    ProgressObject.CurrentSubOperationCode = "STARTINGBACKUPSESSION";
                    ProgressObject.ShowMarquee = true;
                    ProgressObject.AllowAbort = false;
                    SetProgressObject(ProgressObject, false);
                    Log(mn, "Calling StartBackupSession", null);
                    Session newBackupSession = null;
                    DisallowStartSessionReason? disallowStartSessionReason = null;
                    var backupResult = serverProviderFactory.WanBackupOperationsProxy.StartBackupSession(connectionDetails,
                        backupSession, out newBackupSession, out disallowStartSessionReason,
                        sessionRepositoryDetails);
                    if (backupResult.ReturnResult != RemoteReturnResult.Success || newBackupSession == null)
                    {
                        if (serverBackupLocation != null && serverBackupLocation.Credential != null &&
                            serverBackupLocation.Credential.Username.Equals("LocalUser",
                                StringComparison.OrdinalIgnoreCase) &&
                            disallowStartSessionReason == DisallowStartSessionReason.ExistingSessionDetected)
                        {
                            Log(mn,
                                String.Format("Cannot start backup session since the user already has an existing session"),
                                null);

                            ProgressObject.CurrentSubOperationCode = "WAITINGFORACTIVESESSION";
                            ProgressObject.ShowMarquee = true;
                            ProgressObject.AllowAbort = true;
                            ProgressObject.FileTotal = 0;
                            SetProgressObject(ProgressObject, false);

                            retryCounter++;
                            for (var counter = 0; counter < 60; counter++)
                            {
                                // Abort is checked once a second throughout the minute-long wait,
                                // not only after it.
                                CheckControllerAbort();
                                Thread.Sleep(1000);
                            }
                        }
                        else
                        {
                            Log(mn,
                                String.Format(
                                    "Failed to remotely start backup session. ReturnResult = {0}, ReturnCode = {1}",
                                    backupResult.ReturnResult, backupResult.ReturnCode), null);
                            throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_008" + "|^|" + backupResult.ReturnResult +
                                                "|^|" + backupResult.ReturnCode);
                        }
                    }
                    else
                    {
                        // From here on backupSession is the server's copy.
                        // PreOffsiteBackupOperations and CheckSessionFreeSpace read
                        // PreviousEcHash, the last offsite times and FreeSpaceAvailable from it.
                        backupSession = newBackupSession;
                        retryConnection = false;
                    }
                }

                Log(mn, "Opened Session", null);

                // Add the InProgress job in Job History                
                try
                {
                    sessionJob = new SessionJob
                    {
                        Id = Job.ID,
                        ClusterId = Job.ClusterId,
                        JobOperationType = Job.JobType.OperationType,
                        SourceHostId = Job.HostId,
                        SourceHostType = Job.HostType,
                        SourceHostName = Job.HostName,
                        SourceHostLabel = Job.HostLabel,
                        SourceVirtualMachineDbId = Job.VirtualMachineDbId,
                        SourceVmName = Job.VmName,
                        SourceVirtualMachineSystemId = Job.VirtualMachineSystemId,
                        SourceBackupLocationType = ((OffsiteCopyRetrospective) Job.OperationRetrospective).CopiedFromLocation.LocationType,
                        SourceBackupLocationId = ((OffsiteCopyRetrospective) Job.OperationRetrospective).CopiedFromLocation.ID,
                        SourceBackupLocationName = ((OffsiteCopyRetrospective) Job.OperationRetrospective).CopiedFromLocation.ToString(),
                        UserName = ((OffsiteCopyRetrospective) Job.OperationRetrospective).UserName,
                        DestinationBackupLocationId = ((OffsiteCopyRetrospective) Job.OperationRetrospective).CopiedToLocation.ID,
                        DestinationBackupLocationName = ((OffsiteCopyRetrospective) Job.OperationRetrospective).CopiedToLocation.ToString(),
                        DestinationHostAddress = ((OffsiteCopyRetrospective) Job.OperationRetrospective).Host.HostAddress,
                        DestinationHostLabel = ((OffsiteCopyRetrospective) Job.OperationRetrospective).Host.HostLabel,
                        DestinationHostName = ((OffsiteCopyRetrospective) Job.OperationRetrospective).Host.HostName,
                        DestinationHostId = ((OffsiteCopyRetrospective) Job.OperationRetrospective).Host.ID
                    };

                    // CopiedFromLocation is the unshared original, so a drive read through a share
                    // still records its local directory, device and connected host here. A network
                    // source records its UNC path and a server source its address; any other type
                    // leaves Directory unset.
                    if (((OffsiteCopyRetrospective) Job.OperationRetrospective).CopiedFromLocation.LocationType == LocationType.Local)
                    {
                        var locationLocal = (LocalBackupLocation) ((OffsiteCopyRetrospective) Job.OperationRetrospective).CopiedFromLocation;

                        sessionJob.Directory = locationLocal.Directory;
                        sessionJob.DeviceId = locationLocal.DeviceId;
                        BackupLocationParentHost backupLocationParentHost = locationLocal.ConnectedToHost;
                        if (backupLocationParentHost != null)
                        {
                            sessionJob.ConnectedToHostName = backupLocationParentHost.HostName;
                        }
                    }
                    else if (((OffsiteCopyRetrospective) Job.OperationRetrospective).CopiedFromLocation.LocationType ==
                             LocationType.Network)
                    {
                        var locationNetwork = (NetworkBackupLocation) ((OffsiteCopyRetrospective) Job.OperationRetrospective).CopiedFromLocation;

                        sessionJob.Directory = locationNetwork.UncPath;
                    }
                    else if (((OffsiteCopyRetrospective) Job.OperationRetrospective).CopiedFromLocation.LocationType ==
                             LocationType.Server)
                    {
                        var locationServer = (ServerBackupLocation) ((OffsiteCopyRetrospective) Job.OperationRetrospective).CopiedFromLocation;

                        sessionJob.Directory = locationServer.ServerAddress;
                    }

                    var updateResult = serverProviderFactory.WanBackupOperationsProxy.AddJobToHistory(connectionDetails,
                        sessionJob);
                    if (updateResult.ReturnResult != RemoteReturnResult.Success)
                    {
                        Log(mn,
                            String.Format(
                                "Could not add InProgress job to ABS Job History. ReturnResult={0}, ReturnCode={1}",
                                updateResult.ReturnResult, updateResult.ReturnCode));
                        throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_040" + "|^|" + updateResult.ReturnResult +
                                            "|^|" + updateResult.ReturnCode);
                    }

                    Log(mn, "InProgress Job Added in ABS History");
                }
                catch (Exception ex)
                {
                    Log(mn, "InProgress Job coult no be added to ABS History", ex);

                    var jobHistoryWarning =
                        ErrorMessageHandler.BuildFromException(DateTime.Now,
                            new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_234", ex), Job.ID,
                            ErrorMessageOperationType.OffsiteBackupController, ErrorMessageSeverity.Warning);

                    AddErrorMessage(jobHistoryWarning);
                    jobHistoryWarningAdded = true;
                }
            }
            catch (Exception ex)
            {
                Log(mn, "Failed to prepare backup session", null);
                throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_009", ex);
            }
        }

        #endregion

        #region Reset Flags

        /// <summary>
        /// Finds the stored reset flag for the copy target among the preloaded non-primary flags. A
        /// shared network location is first mapped back to its local original, so it matches flags
        /// saved for that drive. Matching ignores case: volume serial plus directory for local
        /// locations, UNC path for network locations, address plus user name for server locations.
        /// No match gives a default-constructed ResetFlag. Several matches give the first, in the
        /// order the flags were loaded.
        /// </summary>
        private ResetFlag GetResetFlagBasedOnLocation(BackupLocation location)
        {
            var returnResetFlags = new List<ResetFlag>();

            // Verify locations
            if (location == null)
            {
                throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_060");
            }

            if (OffsiteCopyPreloadedConfig == null)
            {
                throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_061");
            }

            if (OffsiteCopyPreloadedConfig.ResetFlags == null)
            {
                throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_062");
            }

            // Example: when the target is a share made from a local drive during this run, the
            // lookup uses the local location, so a flag saved with that drive's serial and
            // directory matches.
            var activeBackupLocation = backupLocationsUnshared.ContainsKey(location)
                ? backupLocationsUnshared[location]
                : location;

            // Find location reset flags that match local location
            foreach (var resetFlag in OffsiteCopyPreloadedConfig.ResetFlags)
            {
                if (activeBackupLocation is LocalBackupLocation)
                {
                    var localLocation = activeBackupLocation as LocalBackupLocation;
                    Log(MethodBase.GetCurrentMethod().Name,
                        "localLocation.VolumeSerialNumber: " + localLocation.VolumeSerialNumber, null);
                    Log(MethodBase.GetCurrentMethod().Name, "localLocation.Directory: " + localLocation.Directory, null);

                    if (resetFlag.LocalLocationVolumeSerialNumber.Equals(
                        localLocation.VolumeSerialNumber,
                        StringComparison.OrdinalIgnoreCase)
                        &&
                        resetFlag.LocalLocationDirectory.Equals(localLocation.Directory,
                            StringComparison.OrdinalIgnoreCase)
                        )
                    {
                        returnResetFlags.Add(resetFlag);
                        Log(MethodBase.GetCurrentMethod().Name, "Matching Reset Flag found", null);
                    }
                }
                else if (activeBackupLocation is NetworkBackupLocation)
                {
                    var networkLocation = activeBackupLocation as NetworkBackupLocation;
                    Log(MethodBase.GetCurrentMethod().Name, "networkLocation.UncPath: " + networkLocation.UncPath, null);

                    if (resetFlag.NetworkLocationUncPath.Equals(networkLocation.UncPath, StringComparison.OrdinalIgnoreCase)
                        )
                    {
                        returnResetFlags.Add(resetFlag);
                        Log(MethodBase.GetCurrentMethod().Name, "Matching Reset Flag found", null);
                    }
                }
                else if (activeBackupLocation is ServerBackupLocation)
                {
                    var serverLocation = activeBackupLocation as ServerBackupLocation;
                    Log(MethodBase.GetCurrentMethod().Name,
                        "serverLocation.ServerAddress: " + serverLocation.ServerAddress, null);
                    if (serverLocation.Credential != null)
                    {
                        Log(MethodBase.GetCurrentMethod().Name,
                            "serverLocation.UserName: " + serverLocation.Credential.Username, null);
                    }
                    else
                    {
                        Log(MethodBase.GetCurrentMethod().Name, "serverLocation.Credential: NULL", null);
                    }

                    if (resetFlag.ServerLocationAddress.Equals(serverLocation.ServerAddress,
                        StringComparison.OrdinalIgnoreCase)
                        &&
                        resetFlag.ServerLocationUserName.Equals(serverLocation.Credential.Username,
                            StringComparison.OrdinalIgnoreCase)
                        )
                    {
                        returnResetFlags.Add(resetFlag);
                        Log(MethodBase.GetCurrentMethod().Name, "Matching Reset Flag found", null);
                    }
                }
            }

            // Return Results
            if (returnResetFlags.Count == 0)
            {
                Log(MethodBase.GetCurrentMethod().Name,
                    "No reset flags found for this vm, cluster, location combination.", null);
                return new ResetFlag();
            }

            if (returnResetFlags.Count > 1)
            {
                Log(MethodBase.GetCurrentMethod().Name,
                    "Multiple reset flags found for the same location, vm, cluster combination.  Using first reset flag.",
                    null);
                return returnResetFlags.First();
            }
            Log(MethodBase.GetCurrentMethod().Name,
                "One reset flag found for this vm, cluster, location combination.", null);
            return returnResetFlags.First();
        }

        /// <summary>
        /// Builds a reset flag for the given target, for saving later. IsPrimaryLocation is always
        /// false, which is the only kind GetConfigurationData loads back. The location fields
        /// written for each type are exactly the ones GetResetFlagBasedOnLocation matches on, so a
        /// saved flag can be found again on the next run. A location of any other type leaves the
        /// location fields unset.
        /// </summary>
        private ResetFlag CreateResetFlag(
            string cluserId,
            string vmId,
            BackupLocation location,
            bool backupTaken, bool resetRequired,
            ResetBackupReason resetRequiredReason,
            bool resetPermissionGranted,
            bool forceResetOnNextBackup)
        {
            var resetFlagToReturn = new ResetFlag
            {
                BackupTaken = backupTaken,
                ClusterId = cluserId,
                VirtualMachineSystemId = vmId,
                ForceReset = forceResetOnNextBackup,
                ResetPermissionGranted = resetPermissionGranted,
                ResetRequired = resetRequired,
                ResetRequiredReason = resetRequiredReason,
                IsPrimaryLocation = false,
                LastBackupVersionFormat = BackupVersionFormat.DdbPipeDayV5
            };

            // The null check runs after the flag object is built, so a null location still throws
            // 063 and nothing is returned.
            if (location == null)
            {
                throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_063");
            }

            if (location is LocalBackupLocation)
            {
                var locationLocal = location as LocalBackupLocation;
                Log(MethodBase.GetCurrentMethod().Name,
                    "localLocation.VolumeSerialNumber: " + locationLocal.VolumeSerialNumber, null);
                Log(MethodBase.GetCurrentMethod().Name, "localLocation.Directory: " + locationLocal.Directory, null);

                resetFlagToReturn.LocationType = LocationType.Local;
                resetFlagToReturn.LocalLocationVolumeSerialNumber = locationLocal.VolumeSerialNumber;
                resetFlagToReturn.LocalLocationDirectory = locationLocal.Directory;
            }
            else if (location is NetworkBackupLocation)
            {
                var locationNetwork = location as NetworkBackupLocation;
                Log(MethodBase.GetCurrentMethod().Name, "networkLocation.UncPath: " + locationNetwork.UncPath, null);

                resetFlagToReturn.LocationType = LocationType.Network;
                resetFlagToReturn.NetworkLocationUncPath = locationNetwork.UncPath;
            }
            else if (location is ServerBackupLocation)
            {
                var locationServer = location as ServerBackupLocation;
                Log(MethodBase.GetCurrentMethod().Name,
                    "serverLocation.ServerAddress: " + locationServer.ServerAddress, null);
                if (locationServer.Credential != null)
                {
                    Log(MethodBase.GetCurrentMethod().Name,
                        "serverLocation.UserName: " + locationServer.Credential.Username, null);
                }
                else
                {
                    Log(MethodBase.GetCurrentMethod().Name, "serverLocation.Credential: NULL", null);
                }

                resetFlagToReturn.LocationType = LocationType.Server;
                resetFlagToReturn.ServerLocationAddress = locationServer.ServerAddress;
                resetFlagToReturn.ServerLocationUserName = locationServer.Credential.Username;
            }

            return resetFlagToReturn;
        }

        #endregion

        #region Backup Execution

        /// <summary>
        /// Runs the server side of the copy for one VM. It opens the VM backup on the server,
        /// checks size limits unless seeding to disk, then transfers each file that needs an update
        /// through a data transfer provider and records its sizes. EndVmBackup is called in every
        /// case, and retention results from both ends are collected. The caught exception types
        /// decide how DoWork classifies the outcome: cancelled, seeding threshold or wrapped
        /// failure.
        /// </summary>
        private void BackupVmFiles(SessionVm sessionVm)
        {
            var mn = MethodBase.GetCurrentMethod().Name;

            Log(mn, String.Format("Started VM backup for {0} ({1})", sessionVm.FriendlyName, sessionVm.ID), null);

            RetentionResults retentionResults;
            var backupResult = serverProviderFactory.WanBackupOperationsProxy.StartVmBackup(connectionDetails,
                sessionId, sessionVm.ID, out retentionResults);
            if (backupResult.ReturnResult != RemoteReturnResult.Success)
            {
                Log(mn,
                    String.Format(
                        "Failed to remotely start VM backup. Return Code: {0}, Return Result: {1}",
                        backupResult.ReturnCode, backupResult.ReturnResult), null);
                throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_010" + "|^|" + backupResult.ReturnResult +
                                    "|^|" + backupResult.ReturnCode);
            }
           
            // Results are recorded only when the server returned some maintained history entries;
            // null or empty results add nothing.
            if (retentionResults != null && retentionResults.MaintainedBackupHistoryEntries != null && retentionResults.MaintainedBackupHistoryEntries.Any())
            {
                // if the operation timestamp is 31/12/9999 then the backup took is a start from sratchin case a reset was needed.
                var backupHistory =
                    retentionResults.MaintainedBackupHistoryEntries.FirstOrDefault(
                        x => x.OperationTimestamp.Date == DateTime.MaxValue.Date);
                // Only .Date is compared, so an entry at any time of day on DateTime.MaxValue's
                // date matches. In that case the returned results are replaced by a single
                // BackupHistory built from DateTime.MaxValue and Job.OperationTime, with null as
                // the first RetentionResults argument, and that replacement is what gets recorded.
                if (backupHistory != null)
                {
                    Log(mn, String.Format("Start From Scratch backup history entry has been found. Overriding VersionTimestamp with the Job OperationTime: {0}", Job.OperationTime));
                    backupHistory.VersionTimestamp = Job.OperationTime;
                    var bh = new List<BackupHistory> { new BackupHistory(DateTime.MaxValue, Job.OperationTime) };
                    retentionResults = new RetentionResults(null, bh);
                }
                Log(MethodBase.GetCurrentMethod().Name,
                    "Adding Maintained Backup History Entries to RetentionResults before starting Offsite Backup",
                    null);
                RetentionResults.Add(retentionResults);
            }

            var retentionDone = false;
            // Set as soon as the server has a VM backup open, so any later failure or cancellation
            // makes FollowUpOperations roll the server back.
            rollbackTransactionStarted = true;

            // Now transfer all required files
            try
            {
                // Seed-to-disk sessions skip the size checks. Otherwise the required size is
                // measured once and compared first with the location's seeding threshold, then
                // with the session's free space unless the override file exists.
                if (!sessionVm.SeedToDisk)
                {
                    Log(MethodBase.GetCurrentMethod().Name,
                        String.Format("Session VM is not a Seed to Disk - Must check Seeding Threshold and Session Free Space"),
                        null);
                    var sizeRequired = GetSizeRequired(sessionVm);
                    CheckSeedingThreshold(sizeRequired);
                    if (!FileOp.Exists(Paths.Combine(ProviderFactory.ProfileFolderProvider.OverrideFolderParent,
                        FileAndFolderNames.OverrideFreeSpaceFile)))
                    {
                        CheckSessionFreeSpace(sizeRequired);
                    }
                    else
                    {
                        Log(mn, "OVERRIDING FREE SPACE CHECK", null);
                    }
                }

                // All required files are backed up
                ProgressObject.Current = 0;
                ProgressObject.Total = 0;
                ProgressObject.CurrentSubOperationCode = "TRANSFERRING";
                // FileTotal counts only files that need an update, which matches the FileCurrent
                // increments in the loop below.
                ProgressObject.FileTotal = sessionVm.Files.Count(file => file.RequiresUpdate);
                SetProgressObject(ProgressObject, false);

                foreach (var sessionVmFile in sessionVm.Files)
                {
                    if (!sessionVmFile.RequiresUpdate)
                    {
                        Log(mn, String.Format("File: {0} does not require update", sessionVmFile.OriginalFilePath),
                            null);
                        continue;
                    }

                    ProgressObject.FileCurrent++;
                    ProgressObject.ShowMarquee = true;
                    ProgressObject.AllowAbort = false;
                    ProgressObject.CurrentFilePath = sessionVmFile.OriginalFilePath;
                    ProgressObject.ShowingCurrentInBytes = false;
                    SetProgressObject(ProgressObject, false);
                    Log(mn, String.Format("Backing up file: {0}", sessionVmFile.OriginalFilePath), null);
                    Log(mn, String.Format("Destination: {0}", sessionVmFile.LocalBackupFilePath), null);

                    CheckControllerAbort();

                    // An encrypted destination treatment with no key stops the job with 011 before
                    // any data is sent for that file.
                    if (Treatment.IsEncrypted(sessionVmFile.TreatmentOptions) && String.IsNullOrEmpty(encryptionKey))
                    {
                        Log(mn, String.Format("Offsite backup must be encrypted"), null);
                        throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_011");
                    }

                    Logger.StartRegion(Logger.GetTypeMethodLabel(GetType().ToString(), mn, null),
                        "Processing offsite data transfer for: " + sessionVmFile.OriginalFilePath);
                    try
                    {
                        var wcfOptions = new DataTransferProperties.WcfOptions
                        {
                            ServerSide = false,
                            ServerBackupLocation = serverBackupLocation,
                            PushToClient = null,
                            WanConnectionDetails = connectionDetails,
                            SessionId = sessionId,
                            VmId = sessionVm.ID,
                            FileId = sessionVmFile.ID
                        };

                        // Only delta-type files get a temporary folder. It is deleted after a
                        // successful transfer and stays behind when the transfer fails or is
                        // cancelled.
                        var dataTransferTempFolderProvider =
                            SourceFileTypes.IsFileDeltaType(sessionVmFile.OriginalFilePath)
                                ? ProviderFactory.GetIPersistentTempFolderProvider(Logger,
                                    FileAndFolderNames.DataTransferTemp, "")
                                : null;

                        // TakeFullBackup fills two flags, the delta flag comes from the file type,
                        // and the three trailing timestamps are DateTime.MinValue. BackupProvider
                        // is passed in the position where GetSizeRequired passes null.
                        var dataTransferDescriptor = DataTransferDescriptor.GetBackupDescriptor(
                            sessionVmFile.OriginalFilePath, sessionVmFile.OriginalFilePath,
                            sessionVmFile.LocalBackupFilePath,
                            sessionVmFile.TakeFullBackup,
                            sessionVmFile.TakeFullBackup,
                            SourceFileTypes.IsFileDeltaType(sessionVmFile.OriginalFilePath), false,
                            sessionVm.OperationTimeStamp, sessionVmFile.VersionTimeStamp, DateTime.MinValue,
                            DateTime.MinValue, DateTime.MinValue,
                            sessionVmFile.TreatmentOptions,
                            dataTransferTempFolderProvider == null
                                ? ""
                                : dataTransferTempFolderProvider.FolderPath,
                            encryptionKey,
                            Paths.Combine(vmBackupFolder, FileAndFolderNames.VerificationDatabase),
                            false,
                            "",
                            false,
                            wcfOptions,
                            ProviderFactory.PathTimestampProvider,
                            BackupProvider, ProviderFactory.ProfileFolderProvider,
                            Logger);

                        var dataTransferProvider =
                            ProviderFactory.GetDataTransferProviderInstance(dataTransferDescriptor);

                        // Progress reaches the progress object both from this event and from the
                        // polling loop below, which calls the same handler with GetProgress once a
                        // second.
                        dataTransferProvider.DataTransferProgressEvent +=
                            dtProvider_DataTransferProgressEvent;

                        // ProcessFile starts the transfer, and the loop polls once a second until
                        // the result leaves Running. CheckAbortPauseThrottle is given the provider
                        // on every pass.
                        dataTransferProvider.ProcessFile(mn);

                        BaseResult transferResult;
                        do
                        {
                            Thread.Sleep(1000);

                            // Get current progress and update progress object
                            CommonDtProgressHandler(dataTransferProvider.GetProgress());

                            // Get transfer result
                            transferResult = dataTransferProvider.GetResult();

                            // Check if user stopped the backup
                            CheckAbortPauseThrottle(dataTransferProvider);
                        } while (transferResult == BaseResult.Running);

                        dataTransferProvider.DataTransferProgressEvent -= dtProvider_DataTransferProgressEvent;

                        switch (transferResult)
                        {
                            case BaseResult.Success:

                                // Get file size
                                long sizeNowNotCompressedOrEncrypted, transmittedDeltaSize,
                                    sizeNowCompressed,
                                    savings, sizeNowEncrypted, originalSizeNow;
                                // Example: a delta file without a full backup records the
                                // uncompressed, unencrypted size as DeltaSize and
                                // transmittedDeltaSize as TransmittedSize. A full or non-delta
                                // file records sizeNowEncrypted and originalSizeNow. FinalSize is
                                // originalSizeNow in both cases, and BuildOperationResult sums
                                // these fields for the job totals.
                                dataTransferProvider.GetFileSizes(out sizeNowNotCompressedOrEncrypted,
                                    out transmittedDeltaSize,
                                    out sizeNowCompressed, out savings, out sizeNowEncrypted,
                                    out originalSizeNow,
                                    false, true);

                                sessionVmFile.DeltaSize = sessionVmFile.TakeFullBackup ||
                                                          !SourceFileTypes.IsFileDeltaType(
                                                              sessionVmFile.OriginalFilePath)
                                    ? sizeNowEncrypted
                                    : sizeNowNotCompressedOrEncrypted;

                                sessionVmFile.FinalSize = originalSizeNow;

                                sessionVmFile.TransmittedSize = sessionVmFile.TakeFullBackup ||
                                                                !SourceFileTypes.IsFileDeltaType(
                                                                    sessionVmFile.OriginalFilePath)
                                    ? originalSizeNow
                                    : transmittedDeltaSize;

                                if (dataTransferTempFolderProvider != null)
                                {
                                    dataTransferTempFolderProvider.Delete();
                                }

                                break;

                            // A failed transfer rethrows the provider's exception, which the
                            // general catch below wraps as 012. Cancelled becomes
                            // OperationCanceledException so that it takes the cancel path. Any
                            // other result value throws ArgumentOutOfRangeException.
                            case BaseResult.Failed:
                                throw dataTransferProvider.GetException();

                            case BaseResult.Cancelled:
                                throw new OperationCanceledException();

                            default:
                                throw new ArgumentOutOfRangeException();
                        }
                    }
                    finally
                    {
                        // EndRegion runs in finally, so the log region opened for this file is
                        // closed even when the transfer throws.
                        Logger.EndRegion(Logger.GetTypeMethodLabel(GetType().ToString(), mn, null),
                            "Finished processing data transfer: " + sessionVmFile.OriginalFilePath);
                    }
                }

                Log(mn, "All files have been backed up");
                // Set only after every file has transferred. It decides whether a failed
                // EndVmBackup may throw from the finally block.
                retentionDone = true;
            }
            catch (OperationCanceledException)
            {
                // Do not rollback here.  We are continuing the backup later and want to pick up from the last restore point.
                Log(mn, String.Format("User aborted while backing up a VM file"), null);
                // Rethrown unwrapped so that DoWork classifies it as Cancelled rather than Failed.
                throw;
            }
            catch (Exception ex) when (ex.Message.StartsWith("ALTERR_OFFSITEBACKUPCONTROLLER_015"))
            {
                Log(mn, "Seeding threshold has been exceeded", null);
                // The seeding-threshold error is also rethrown unwrapped, so its code and
                // parameters stay on the outermost exception. The filter matches the message
                // prefix because the parameters follow it after the |^| separator.
                throw;
            }
            catch (Exception ex)
            {
                Log(mn, String.Format("An exception has occured while backing up a VM file"), null);
                // Every other error is wrapped as 012, with the original kept as the inner
                // exception.
                throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_012", ex);
            }
            finally
            {
                Log(mn, "Calling EndVMBackup...", null);
                RetentionResults additionalRetentionResults;
                // EndVmBackup runs whatever happened above. When not all files were done an
                // exception is already propagating, and a failed EndVmBackup does not throw, so
                // the original error is the one that leaves this method.
                backupResult = serverProviderFactory.WanBackupOperationsProxy.EndVmBackup(connectionDetails,
                    sessionId, sessionVm.ID, out additionalRetentionResults);
                if (backupResult.ReturnResult != RemoteReturnResult.Success)
                {
                    if (retentionDone)
                    {
                        Log(mn,
                            String.Format("Failed to remotely end the VM backup. Error code: {0}. Return Result: {1}",
                                backupResult.ReturnCode, backupResult.ReturnResult), null);
                        throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_013" + "|^|" + backupResult.ReturnResult +
                                            "|^|" + backupResult.ReturnCode);
                    }
                }

                Log(mn, "EndVmBackup returned OK");

                // Retention results returned when ending are appended after those from the start,
                // even when the backup failed.
                if (additionalRetentionResults != null && additionalRetentionResults.MaintainedBackupHistoryEntries != null &&
                    additionalRetentionResults.MaintainedBackupHistoryEntries.Any())
                {
                    Log(MethodBase.GetCurrentMethod().Name,
                        "Adding Maintained Backup History Entries to RetentionResults after Offsite Backup completion",
                        null);
                    RetentionResults.Add(additionalRetentionResults);
                }
            }
        }

        /// <summary>
        /// Forwards transfer progress events to the same handler the polling loop uses. Events
        /// without progress data are ignored.
        /// </summary>
        private void dtProvider_DataTransferProgressEvent(object sender,
            DataTransferProgressEventArgs e)
        {
            if (e.DataTransferProgress != null)
            {
                CommonDtProgressHandler(e.DataTransferProgress);
            }
        }

        /// <summary>
        /// Estimates how many bytes this session will send. Only files that need an update count. A
        /// delta file without a forced full backup is measured by a size-check-only transfer
        /// (SizeCheckOnly in its options), adding the changed size GetChangeSizes reports. Every
        /// other file adds OriginalSize when its previous treatment was plain text and FinalSize
        /// otherwise. A session with no files to update gives 0.
        /// </summary>
        private long GetSizeRequired(SessionVm sessionVm)
        {
            var mn = MethodBase.GetCurrentMethod().Name;
            long sizeRequired = 0;
            foreach (var file in sessionVm.Files)
            {
                Log(mn, "Checking: " + file.OriginalFilePath);

                if (file.RequiresUpdate)
                {
                    Log(mn, "File requires update");
                    if (SourceFileTypes.IsFileDeltaType(file.OriginalFilePath) && !file.TakeFullBackup)
                    {
                        var wcfOptions = new DataTransferProperties.WcfOptions
                        {
                            ServerSide = false,
                            ServerBackupLocation = serverBackupLocation,
                            PushToClient = null,
                            WanConnectionDetails = connectionDetails,
                            SessionId = sessionId,
                            VmId = sessionVm.ID,
                            FileId = file.ID,
                            SizeCheckOnly = true
                        };

                        var dataTransferTempFolderProvider =
                            SourceFileTypes.IsFileDeltaType(file.OriginalFilePath)
                                ? ProviderFactory.GetIPersistentTempFolderProvider(Logger,
                                    FileAndFolderNames.DataTransferTemp, "")
                                : null;

                        var dataTransferDescriptor = DataTransferDescriptor.GetBackupDescriptor(
                            file.OriginalFilePath, file.OriginalFilePath,
                            file.LocalBackupFilePath,
                            file.TakeFullBackup,
                            file.TakeFullBackup,
                            SourceFileTypes.IsFileDeltaType(file.OriginalFilePath), false,
                            file.OperationTimeStamp, file.VersionTimeStamp, DateTime.MinValue,
                            DateTime.MinValue, DateTime.MinValue,
                            file.TreatmentOptions,
                            dataTransferTempFolderProvider == null ? "" : dataTransferTempFolderProvider.FolderPath,
                            encryptionKey,
                            Paths.Combine(vmBackupFolder, FileAndFolderNames.VerificationDatabase),
                            false,
                            "",
                            false,
                            wcfOptions,
                            ProviderFactory.PathTimestampProvider,
                            null, ProviderFactory.ProfileFolderProvider,
                            Logger);

                        var dataTransferProvider = ProviderFactory.GetDataTransferProviderInstance(dataTransferDescriptor);
                        dataTransferProvider.ProcessFile(mn);

                        // The size check polls every half second with no abort or progress
                        // handling, so each measurement runs to completion or failure before any
                        // data transfer starts.
                        BaseResult transferResult;
                        do
                        {
                            Thread.Sleep(500);
                            // Get transfer result
                            transferResult = dataTransferProvider.GetResult();
                        } while (transferResult == BaseResult.Running);

                        switch (transferResult)
                        {
                            case BaseResult.Success:

                                // Get file size
                                long sizeNowNotCompressedOrEncrypted, originalSizeNow;
                                dataTransferProvider.GetChangeSizes(true, out sizeNowNotCompressedOrEncrypted,
                                    out originalSizeNow);

                                sizeRequired += originalSizeNow;

                                if (dataTransferTempFolderProvider != null)
                                {
                                    dataTransferTempFolderProvider.Delete();
                                }

                                break;

                            case BaseResult.Failed:
                                throw dataTransferProvider.GetException();

                            case BaseResult.Cancelled:
                                throw new OperationCanceledException();

                            default:
                                throw new ArgumentOutOfRangeException();
                        }
                    }
                    else
                    {
                        Log(mn, "File is not delta file or full backup required");
                        if (Treatment.IsPlaintext(file.PreviousTreatmentOptions))
                        {
                            Log(mn, "File is plain text");
                            // Example: a plain-text file of 4,000,000 bytes adds 4,000,000, and a
                            // previously compressed file with FinalSize 1,500,000 adds 1,500,000,
                            // for a total of 5,500,000.
                            sizeRequired += file.OriginalSize;
                            Log(mn, "Added: " + file.OriginalSize);
                        }
                        else
                        {
                            Log(mn, "File is previously treated as: " + file.PreviousTreatmentOptions);
                            sizeRequired += file.FinalSize;
                            Log(mn, "Added: " + file.FinalSize);
                        }

                        Log(mn, "Size required now = " + sizeRequired);
                    }
                }
                else
                {
                    Log(mn, "File does not require update");
                }
            }
            return sizeRequired;
        }

        /// <summary>
        /// The threshold is stored in gigabytes, and zero or a negative value turns the check off.
        /// Example: 50 becomes 53,687,091,200 bytes after three multiplications by 1024. Going over
        /// it is allowed for manual jobs; any other trigger type fails with 015, carrying the
        /// readable required size and the threshold in GB.
        /// </summary>
        private void CheckSeedingThreshold(long sizeRequired)
        {
            var mn = MethodBase.GetCurrentMethod().Name;
            Log(mn, "Starting seeding threshold check");
            Log(mn, "Total size required = " + sizeRequired);
            Log(mn, "Allowed seed threshold = " + serverBackupLocation.SeedingThreshold);
            long seedThreshold = serverBackupLocation.SeedingThreshold;
            if (seedThreshold > 0)
            {
                seedThreshold *= 1024;
                seedThreshold *= 1024;
                seedThreshold *= 1024;
                Log(mn, "Seeding threshold in bytes = " + seedThreshold);
                if (sizeRequired > seedThreshold)
                {
                    Log(mn, "Threshold exceeded - trigger type = " + Job.TriggerType);

                    if (Job.TriggerType != TriggerType.Manual)
                    {
                        Log(MethodBase.GetCurrentMethod().Name,
                            String.Format(
                                "Non manual trigger type not supported. Size Required: {0}, Seeding Threshold: {1}",
                                sizeRequired, serverBackupLocation.SeedingThreshold), null);
                        throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_015" + "|^|" +
                                            StringUtilities.ConvertToSizeString(sizeRequired) + "|^|" +
                                            serverBackupLocation.SeedingThreshold + "GB");
                    }
                }
            }
        }

        /// <summary>
        /// Adds a fixed margin of 5 GiB (5,368,709,120 bytes) to the required size before comparing
        /// it with the free space the server reported for the session. A reported free space of
        /// zero or less skips the check. Example: 10 GiB required becomes 15 GiB, so the job fails
        /// with 016 when 12 GiB is free and continues when 20 GiB is free.
        /// </summary>
        private void CheckSessionFreeSpace(long sizeRequired)
        {
            var mn = MethodBase.GetCurrentMethod().Name;
            Log(mn, "Starting free space check");
            Log(mn, "Total size required = " + sizeRequired);

            // since en encrypted or compressed file will be rotated in the server, it needs extra safety space on the server

            long safetySpaceRequired = 1073741824L * 5;
            sizeRequired += safetySpaceRequired;

            Log(mn, "Checked safe size required as: " + sizeRequired);

            Log(mn, "Free space on server from session = " + backupSession.FreeSpaceAvailable);
            if (sizeRequired > backupSession.FreeSpaceAvailable && backupSession.FreeSpaceAvailable > 0)
            {
                Log(MethodBase.GetCurrentMethod().Name,
                    String.Format(
                        "Safe Size Required ({0}) is greater than the Free Space Available ({1}) and Free Space Available is greater than 0",
                        sizeRequired, backupSession.FreeSpaceAvailable), null);
                throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_016" + "|^|" +
                                    StringUtilities.ConvertToSizeString(sizeRequired) + "|^|" +
                                    StringUtilities.ConvertToSizeString(backupSession.FreeSpaceAvailable));
            }
        }

        #endregion

        #region Controller Logic

        /// <summary>
        /// Builds the job result from the current state and stops the active timer. Only a
        /// successful result reads the session's files for counts and sizes; other results report
        /// zeros. Durations are cast to whole seconds, so 90.7 seconds becomes 90. Retention
        /// results, license data and the warning flag are carried over whatever the result.
        /// </summary>
        protected BaseOperationResult BuildOperationResult(BaseResult result, bool warningIcon = false)
        {
            Log(MethodBase.GetCurrentMethod().Name,
                "Building offsite backup result: " + result, null);

            StopActiveTime();

            var timeEnded = DateTime.Now;

            SessionVm sessionVm = null;

            // backupSession is read only on success, so the error paths of DoWork can call this
            // method even when no session was ever opened.
            if (result == BaseResult.Success)
            {
                sessionVm = backupSession.Vms.FirstOrDefault();
            }

            // FilesProcessedCount counts every session file, including those that needed no
            // update. OriginalSizeProcessed and TreatedSizeProcessed leave configuration files
            // out, while TotalSize sums FinalSize over all files.
            return new OffsiteCopyOperationResult
            {
                TimeEnded = timeEnded,
                TimeStarted = Job.OperationTime,
                ActiveDuration = (long) ActiveTime.TotalSeconds,
                JobResult = result,
                TotalDuration = (long) timeEnded.Subtract(Job.OperationTime).TotalSeconds,
                VssResult = Contracts.Data.Controllers.SnapshotResult.Success,
                FilesProcessedCount = result == BaseResult.Success && sessionVm != null
                    ? sessionVm.Files.Count
                    : 0,

                OriginalSizeProcessed = result == BaseResult.Success && sessionVm != null
                    ? sessionVm.Files.Where(
                        file =>
                            !SourceFileTypes.IsConfigFile(file.OriginalFilePath)).Sum(file => file.DeltaSize)
                    : 0,

                TreatedSizeProcessed = result == BaseResult.Success && sessionVm != null
                    ? sessionVm.Files.Where(
                        file =>
                            !SourceFileTypes.IsConfigFile(file.OriginalFilePath)).Sum(file => file.TransmittedSize)
                    : 0,

                TotalSize = result == BaseResult.Success && sessionVm != null
                    ? sessionVm.Files.Sum(file => file.FinalSize)
                    : 0,

                HasWarnings = warningIcon,

                RetentionResults = RetentionResults,

                SplaLicense = splaLicense,
                LicenseKey = licenseKey,
                BackupVersionFormat = BackupVersionFormat.DdbPipeDayV5
            };
        }

        #endregion

        #region Configuration Method

        /// <summary>
        /// Loads what the controller needs from the configuration database in one unit of work: the
        /// host, its license, the VM, the encryption key and the VM's non-primary reset flags for
        /// the host's cluster. A missing host or VM throws 017 or 018 with the requested ID.
        /// InitialiseLocations calls this when the job carries no preloaded config.
        /// </summary>
        public static BasePreloadedConfig GetConfigurationData(Job job, IConfig config, ILicensing licensingProvider,
            ILogProvider logProvider)
        {
            var configToReturn = new OffsiteCopyPreloadedConfig();
            using (var ctx = config.DbContext)
            {
                using (var uow = ctx.CreateUnitOfWork())
                {
                    // HOST
                    configToReturn.HostMachine = uow.Hosts.Get(job.HostId);

                    if (configToReturn.HostMachine == null)
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                            String.Format("HostID: {0} does not exist", job.HostId));
                        throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_017" + "|^|" + job.HostId);
                    }

                    logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                        String.Format("Host {0} found from config db", configToReturn.HostMachine.HostLabel));

                    // Host License can be null - a LocalVM has no license key
                    try
                    {
                        // License problems never fail the job: any exception leaves LicenseDetails
                        // null. Editions other than ProductKey are verified, and the
                        // verification's output replaces the details that were read.
                        configToReturn.LicenseDetails = uow.Licenses.Get(configToReturn.HostMachine.LicenseKeyId);
                        if (configToReturn.LicenseDetails != null &&
                            configToReturn.LicenseDetails.Edition != LicenseKeyEdition.ProductKey)
                        {
                            CannotUseLicenseKeyReason reason;
                            LicenseDetails licenseDetails;
                            licensingProvider.VerifyLicenseKey(configToReturn.LicenseDetails.SignedLicenseKey,
                                configToReturn.LicenseDetails.Deactivated,
                                configToReturn.LicenseDetails.DeactivationDate, out licenseDetails, out reason);
                            configToReturn.LicenseDetails = licenseDetails;
                        }
                    }
                    catch (Exception ex)
                    {
                        configToReturn.LicenseDetails = null;
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                            "Failed to get license details.  For now we will NULL the key only.", ex);
                    }


                    // VM
                    configToReturn.VirtualMachine = uow.VirtualMachines.Get(job.VirtualMachineDbId);
                    if (configToReturn.VirtualMachine == null)
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                            String.Format("VirtualMachineSystemID: {0} does not exist", job.VirtualMachineSystemId));
                        throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_018" + "|^|" + job.VirtualMachineSystemId);
                    }

                    logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                        String.Format("VM {0} found from config db", configToReturn.VirtualMachine.VirtualMachineName));

                    // Set Encryption Key - check VM first, then Host, then Master
                    if (!String.IsNullOrEmpty(configToReturn.VirtualMachine.EncryptionKeyOverride))
                    {
                        configToReturn.EncryptionKey = configToReturn.VirtualMachine.EncryptionKeyOverride;
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                            "Retrieved VM Encryption Key Override");
                    }
                    else if (!String.IsNullOrEmpty(configToReturn.HostMachine.EncryptionKeyOverride))
                    {
                        configToReturn.EncryptionKey = configToReturn.HostMachine.EncryptionKeyOverride;
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                            "Retrieved Host Encryption Key Override");
                    }
                    else
                    {
                        configToReturn.EncryptionKey = uow.MasterEncryptionKeys.Get().Key;
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Retrieved master encryption key");
                    }

                    // Resets

                    var listResetFlagTemp = uow.ResetFlags.Get(new ClusterVmIdentifier
                    {
                        ClusterId = configToReturn.HostMachine.ClusterId,
                        VirtualMachineSystemId = job.VirtualMachineSystemId
                    });
                    configToReturn.ResetFlags = new List<ResetFlag>();
                    // Primary-location flags are dropped, so only flags for offsite targets reach
                    // GetResetFlagBasedOnLocation. This matches the IsPrimaryLocation false that
                    // CreateResetFlag writes.
                    foreach (var item in listResetFlagTemp.Where(resetFlag => !resetFlag.IsPrimaryLocation))
                    {
                        configToReturn.ResetFlags.Add(item);
                    }

                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Retrieved ResetFlags");
                }
            }

            return configToReturn;
        }

        /// <summary>
        /// Lists the local locations this job uses that the shareable location provider says must
        /// be shared for this host: first the override, then primary-pool locations marked
        /// IsPrimary and secondary-pool locations marked as not primary. Nothing is de-duplicated,
        /// so an override that is also in a pool appears twice. The parameters are cast directly,
        /// so a job with another parameter type throws InvalidCastException.
        /// </summary>
        public static IEnumerable<BackupLocationIsPrimary> GetShareableBackupLocations(Job job, IConfig config,
            IShareableLocationProvider shareableLocationProvider, ILogProvider logProvider)
        {
            var methodName = MethodBase.GetCurrentMethod().Name;

            logProvider.Trace(methodName, "Getting local backup locations to check for required sharing");

            Host currentHost;
            using (var ctx = config.DbContext)
            {
                using (var uow = ctx.CreateUnitOfWork())
                {
                    currentHost = uow.Hosts.Get(job.HostId);
                }
            }

            var locationsToReturn = new List<BackupLocationIsPrimary>();
            var options = ((OffsiteCopyParameters) job.OperationParameters);

            if (options.OffsiteLocationOverride != null && options.OffsiteLocationOverride is LocalBackupLocation)
            {
                var offsiteOverride = (LocalBackupLocation) options.OffsiteLocationOverride;
                if (shareableLocationProvider.MustShare(currentHost, offsiteOverride))
                {
                    locationsToReturn.Add(new BackupLocationIsPrimary
                    {
                        BackupLocation = offsiteOverride,
                        IsPrimary = false
                    });
                }
            }

            using (var ctx = config.DbContext)
            {
                using (var uow = ctx.CreateUnitOfWork())
                {
                    var vm = uow.VirtualMachines.Get(job.VirtualMachineDbId);

                    var allLocalLocations = new List<BackupLocationIsPrimary>();

                    allLocalLocations.AddRange(vm.PrimaryRepositoryPool.BackupLocations.OfType<LocalBackupLocation>()
                        .ToList()
                        .Select(location => new BackupLocationIsPrimary { BackupLocation = location, IsPrimary = true }));

                    allLocalLocations.AddRange(vm.SecondaryRepositoryPool.BackupLocations.OfType<LocalBackupLocation>()
                        .ToList()
                        .Select(location => new BackupLocationIsPrimary { BackupLocation = location, IsPrimary = false }));


                    locationsToReturn.AddRange(allLocalLocations.Where(next => shareableLocationProvider.MustShare(currentHost, next.BackupLocation)));
                }
            }

            return locationsToReturn;
        }

        /// <summary>
        /// Writes shared versions of local locations back into the job and the database. Each
        /// updated location replaces, by ID ignoring case, the override and the first match in each
        /// pool of the preloaded VM, and is queued once for each replacement. A location with no
        /// match anywhere is not saved. All queued sharing details are stored with a single
        /// SaveChanges.
        /// </summary>
        public static void SetShareableBackupLocations(Job job, IConfig config,
            IEnumerable<LocalBackupLocation> updatedBackupLocations, ILogProvider logProvider)
        {
            var methodName = MethodBase.GetCurrentMethod().Name;

            logProvider.Trace(methodName, "Updating local locations with shared details and saving them to config");

            // Make sure updated VM has correct shared paths
            // Will save the whole VM later
            var updatedLocations = new List<LocalBackupLocation>();
            var options = ((OffsiteCopyParameters) job.OperationParameters);
            var preloadedConfig = (OffsiteCopyPreloadedConfig) job.PreloadedConfig;


            foreach (var updatedLocation in updatedBackupLocations)
            {
                if (options.OffsiteLocationOverride != null &&
                    options.OffsiteLocationOverride.ID.Equals(updatedLocation.ID, StringComparison.OrdinalIgnoreCase))
                {
                    options.OffsiteLocationOverride = updatedLocation;
                    updatedLocations.Add(updatedLocation);
                }

                // Example: a location that is both the override and in the secondary pool is
                // queued twice, once for each place it replaced.
                for (var counter = 0; counter < preloadedConfig.VirtualMachine.PrimaryRepositoryPool.BackupLocations.Count; counter++)
                {
                    if (updatedLocation.ID.Equals(
                        preloadedConfig.VirtualMachine.PrimaryRepositoryPool.BackupLocations[counter].ID,
                        StringComparison.OrdinalIgnoreCase))
                    {
                        preloadedConfig.VirtualMachine.PrimaryRepositoryPool.BackupLocations[counter] =
                            updatedLocation;
                        updatedLocations.Add(updatedLocation);
                        break;
                    }
                }

                for (var counter = 0;
                    counter < preloadedConfig.VirtualMachine.SecondaryRepositoryPool.BackupLocations.Count;
                    counter++)
                {
                    if (updatedLocation.ID.Equals(
                        preloadedConfig.VirtualMachine.SecondaryRepositoryPool.BackupLocations[counter].ID,
                        StringComparison.OrdinalIgnoreCase))
                    {
                        preloadedConfig.VirtualMachine.SecondaryRepositoryPool.BackupLocations[counter] =
                            updatedLocation;
                        updatedLocations.Add(updatedLocation);
                        break;
                    }
                }
            }

            using (var ctx = config.DbContext)
            {
                using (var uow = ctx.CreateUnitOfWork(false))
                {
                    uow.BackupLocations.SetSharingDetails(updatedLocations);
                    uow.SaveChanges();
                }
            }
        }

        /// <summary>
        /// Upserts each given reset flag and commits them all with one SaveChanges. With an empty
        /// list nothing is upserted before the save.
        /// </summary>
        public static void SetConfigurationData(IConfig config, List<ResetFlag> resetFlags, ILogProvider logProvider)
        {
            var methodName = MethodBase.GetCurrentMethod().Name;

            logProvider.Trace(methodName, "Setting configuration data");
            using (var ctx = config.DbContext)
            {
                using (var uow = ctx.CreateUnitOfWork(false))
                {
                    foreach (var flag in resetFlags)
                    {
                        uow.ResetFlags.Upsert(flag);
                    }
                    uow.SaveChanges();
                }
            }
            logProvider.Trace(methodName, "Configuration data saved to Config");
        }

        public static void ShareLocations(ISmbProvider smbProvider, BasePreloadedConfig preloadedConfig,
            ILogProvider logProvider)
        {
        }

        #endregion

        #region Override Methods

        /// <summary>
        /// Resolves the host, VM, source and target locations and the reset flag from the preloaded
        /// config, loading it first when the job has none. The order matters: locations are
        /// converted to shares before the active ones are picked, the retrospective must exist
        /// before SetServerActiveBackupLocation writes into it, and vmBackupFolder is worked out
        /// last from the active local location.
        /// </summary>
        protected void InitialiseLocations()
        {
            Log(MethodBase.GetCurrentMethod().Name, "Getting config from db", null);
            OffsiteCopyPreloadedConfig = Job.PreloadedConfig as OffsiteCopyPreloadedConfig;
            if (OffsiteCopyPreloadedConfig == null)
            {
                Log(MethodBase.GetCurrentMethod().Name,
                    "PreloadedConfig is NULL. Must call GetConfigurationData",
                    null);
                OffsiteCopyPreloadedConfig =
                    GetConfigurationData(Job, ProviderFactory.Config, ProviderFactory.LicensingProvider,
                        Logger) as OffsiteCopyPreloadedConfig;
                // Storing the loaded config on the job means any later read of Job.PreloadedConfig
                // gets it without querying the database again.
                Job.PreloadedConfig = OffsiteCopyPreloadedConfig;
                ShareLocations(ProviderFactory.SmbProvider, OffsiteCopyPreloadedConfig, Logger);
            }

            Log(MethodBase.GetCurrentMethod().Name,
                "This is a remote machine offsite copy. Setting config values from OffsiteCopyPreloadedConfig", null);

            hostMachine = OffsiteCopyPreloadedConfig.HostMachine;
            // Reset flags, the session and the rollback are all keyed by the host's cluster ID, so
            // an empty one stops the job with 019.
            if (String.IsNullOrEmpty(hostMachine.ClusterId))
            {
                Log(MethodBase.GetCurrentMethod().Name, String.Format("ClusterID does not exist"), null);
                throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_019");
            }

            virtualMachine = OffsiteCopyPreloadedConfig.VirtualMachine;

            if (OffsiteCopyPreloadedConfig.LicenseDetails != null)
            {
                splaLicense = OffsiteCopyPreloadedConfig.LicenseDetails.Spla;
                licenseKey = OffsiteCopyPreloadedConfig.LicenseDetails.LicenseKey;
            }

            Log(MethodBase.GetCurrentMethod().Name,
                String.Format("Remote Invoker Address: {0}", RemoteInvokerAddress), null);

            // Determine share path for Effective Host and convert primary and secondary pools to remote supported locations 
            ConvertLocalSharedLocationsToNetworkLocations();

            // Find Active Backup Locations
            SetLocalActiveBackupLocation();
            if (localBackupLocation == null)
            {
                Log(MethodBase.GetCurrentMethod().Name,
                    "LocalBackupLocation was not set. Offsite copy cannot be taken", null);
                throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_020");
            }

            // Job history records the location where the data actually lives: if the source is a
            // share made for this run, its local original is used instead.
            BackupLocation jobhistoryLocation;
            if (backupLocationsUnshared.ContainsKey(localBackupLocation))
            {
                Log(MethodBase.GetCurrentMethod().Name,
                    String.Format("Shared backup location {0} found. Using unshared location {1} for JobHistory",
                        localBackupLocation, backupLocationsUnshared[localBackupLocation]), null);
                jobhistoryLocation = backupLocationsUnshared[localBackupLocation];
            }
            else
            {
                Log(MethodBase.GetCurrentMethod().Name,
                    String.Format("{0} is not a shared backup location. Using it for JobHistory", localBackupLocation),
                    null);
                jobhistoryLocation = localBackupLocation;
            }

            Job.OperationRetrospective = new OffsiteCopyRetrospective
            {
                CopiedFromLocation = jobhistoryLocation,
                Host = hostMachine,
                VirtualMachine = virtualMachine
            };

            // This must come after the retrospective assignment above, because the target is
            // written into it. The reset flag is then looked up with the unprocessed target, so a
            // synthetic LOCALHOST location never stands in for a folder target.
            SetServerActiveBackupLocation();
            if (serverBackupLocation == null)
            {
                Log(MethodBase.GetCurrentMethod().Name,
                    "ServerBackupLocation was not set. Offsite copy cannot be taken", null);
                throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_021");
            }

            // Reset flags
            ResetFlag = GetResetFlagBasedOnLocation(serverBackupLocationUnprocessed);
            Log(MethodBase.GetCurrentMethod().Name, "ResetFlag obtained", null);
            Log(MethodBase.GetCurrentMethod().Name, ResetFlag.GetLogInformation(), null);

            Log(MethodBase.GetCurrentMethod().Name, "Job OperationRetrospective set", null);

            // The key is required for offsite copies. An empty key fails here with 111, before any
            // connection is made.
            encryptionKey = OffsiteCopyPreloadedConfig.EncryptionKey;

            if (String.IsNullOrEmpty(encryptionKey))
            {
                Log(MethodBase.GetCurrentMethod().Name, "Offsite backup must be encrypted", null);
                throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_111");
            }

            // Source Paths - set after serverbackpulocation is set
            vmBackupFolder = ProviderFactory.BackupPathProvider.GetBackupFolderPath(localBackupLocation, hostMachine,
                virtualMachine);

            Log(MethodBase.GetCurrentMethod().Name, "Calculated VM backup folder as: " + vmBackupFolder, null);

            if (vmBackupFolder == null)
            {
                Log(MethodBase.GetCurrentMethod().Name,
                    String.Format("Cannot perform an offsite copy without a VM Backup Folder"), null);
                throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_022");
            }
        }

        /// <summary>
        /// Prepares the server side before any data moves. It loads the local history and picks the
        /// latest successful entry, checks the encryption key against it, tests the server and
        /// authenticates, runs a rollback, reads the server's clock and opens the session. Once the
        /// session is open, it refuses to continue when the key changed without permission to
        /// reset, or when the server already holds a later offsite version or operation time than
        /// this run.
        /// </summary>
        protected void PreOffsiteBackupOperations()
        {
            Log(MethodBase.GetCurrentMethod().Name, "Started PreOffsiteBackupOperations", null);

            // Make sure latest backup is OK to repeat
            backupHistoryManager = ProviderFactory.GetIBackupHistoryManagerInstance(vmBackupFolder, 
                temporaryFolderProvider.FolderPath, ProviderFactory.BackupPathProvider.BackupDataDbFileName, Logger);

            Log(MethodBase.GetCurrentMethod().Name, "Getting local backup history", null);

            // Reading the history raises gotBackupData, and from then on FinaliseOffsiteBackup
            // writes the data back, even if one of the checks below fails.
            backupHistoryManager.GetBackupData(true);
            gotBackupData = true;
            // One entry with a successful result is requested. An empty history, or one with only
            // failed backups, gives null and error 023.
            latestBackupHistoryEntry = backupHistoryManager.GetLatestHistoryEntries(1, BaseResult.Success, true).FirstOrDefault();

            if (latestBackupHistoryEntry == null)
            {
                Log(MethodBase.GetCurrentMethod().Name,
                    "Cannot take an offsite copy since there aren't any recorded successful backups in the primary history",
                    null);
                throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_023");
            }

            // Check Encryption Configuration
            var localEcHash = hashTools.HashPassword(virtualMachine.VirtualMachineSystemId.ToUpper(), encryptionKey);
            // A stored hash that differs, ignoring case, from the hash of the upper-cased VM ID
            // under the current key fails with 024. An empty stored hash skips the comparison.
            if (!String.IsNullOrEmpty(latestBackupHistoryEntry.ECHash))
            {
                if (!latestBackupHistoryEntry.ECHash.Equals(localEcHash, StringComparison.OrdinalIgnoreCase))
                {
                    // Encryption key has changed 
                    Log(MethodBase.GetCurrentMethod().Name,
                        "START FROM SCRATCH: Detected change in Local EC hash.  We do not show a start from scratch message here but just show a normal error asking the user to retake the local backup first.",
                        null);
                    throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_024");
                }
            }
            else
            {
                // This is the scenario where local backup has encryption off but a master encryption key was found. encryption will be on now but not on previously 
                Log(MethodBase.GetCurrentMethod().Name,
                    "Local backup does not have encryption enabled but a master encryption key was found. Local EC mismatch check skipped",
                    null);
            }

            Log(MethodBase.GetCurrentMethod().Name,
                OffsiteCopyParameters.SeedToDisk ? "Wan Location = Seed" : "Wan Location = Not Seed", null);

            // Initialise connection object
            ProgressObject.CurrentSubOperationCode = "CONNECTING";
            ProgressObject.ShowMarquee = true;
            ProgressObject.AllowAbort = false;
            SetProgressObject(ProgressObject, false);

            connectionDetails = (serverProviderFactory.OffsiteProvider.GetConnectionDetails(serverBackupLocation));

            Log(MethodBase.GetCurrentMethod().Name, "Connection Details retrieved. Authenticating", null);
            Log(MethodBase.GetCurrentMethod().Name, String.Format("Username: {0}", connectionDetails.UserName), null);


            // The status check tells an unreachable location (233) apart from a credential or
            // server-down failure (232) before OpenConnection runs, which then reports a failed
            // authentication as 025.
            var checkStatus = ProviderFactory.AgentEnvironmentProvider.GetServerLocationStatus(serverBackupLocation);

            if (checkStatus.BackupLocationAvailablity == BackupLocationAvailablityStatus.UnknownError)
            {
                Log(MethodBase.GetCurrentMethod().Name,
                    "Server Backup Location is not connected. Location can be down or not all ports are open",
                    null);

                throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_233");
            }

            if (checkStatus.BackupLocationAvailablity == BackupLocationAvailablityStatus.UserCredentialWrongOrServerDown)
            {
                Log(MethodBase.GetCurrentMethod().Name,
                    string.Format("Authentication for user {0} on server {1} failed", connectionDetails.UserName, serverBackupLocation.ServerAddress),
                    null);
                throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_232" + "|^|" +  connectionDetails.UserName + "|^|" + serverBackupLocation.ServerAddress);
            }

            authenticationResult = serverProviderFactory.OffsiteProvider.OpenConnection(connectionDetails);

            if (!authenticationResult.Authenticated)
            {
                Log(MethodBase.GetCurrentMethod().Name,
                    String.Format("Authentication for user {0} on server {1} failed", connectionDetails.UserName,
                        serverBackupLocation.ServerAddress),
                    null);
                throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_025|^|" + connectionDetails.UserName + "|^|" +
                                    serverBackupLocation.ServerAddress);
            }
            

            // Rollback
            var rollbackPerformed = false;
            var rollbackErrors = "";

            var rollbackCloseError = "";

            Log(MethodBase.GetCurrentMethod().Name, "Performing rollback", null);

            var lstMachineFileNames = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>(virtualMachine.VirtualMachineSystemId, virtualMachine.VirtualMachineName)
            };

            // Same retry rule as the session start: only the LocalUser account of a synthetic
            // location, failing with inner message ALTERR_OFFSITEPROVIDER_006, waits a minute and
            // retries, up to 1441 waits. Every other exception is rethrown unchanged.
            var retryRollbackConnection = true;
            var retryRollBackCounter = 0;
            while (retryRollbackConnection)
            {
                try
                {
                    if (retryRollBackCounter > 1440)
                    {
                        throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_236");
                    }
                    ProgressObject.CurrentSubOperationCode = "CONNECTING";
                    ProgressObject.ShowMarquee = true;
                    ProgressObject.AllowAbort = false;
                    SetProgressObject(ProgressObject, false);
                    serverProviderFactory.OffsiteProvider.PerformRollback(virtualMachine.VirtualMachineSystemId, connectionDetails, authenticationResult,
                        Job.OperationTime, hostMachine.ClusterId, hostMachine.HostName, out rollbackPerformed,
                        out rollbackErrors, out rollbackCloseError, lstMachineFileNames, sessionRepositoryDetails);
                    retryRollbackConnection = false;
                }
                catch (Exception ex)
                {
                    if (serverBackupLocation != null && serverBackupLocation.Credential != null &&
                        serverBackupLocation.Credential.Username.Equals("LocalUser",
                            StringComparison.OrdinalIgnoreCase) && ex.InnerException != null &&
                        ex.InnerException.Message == "ALTERR_OFFSITEPROVIDER_006")
                    {
                        ProgressObject.CurrentSubOperationCode = "WAITINGFORACTIVESESSION";
                        ProgressObject.ShowMarquee = true;
                        ProgressObject.AllowAbort = true;
                        ProgressObject.FileTotal = 0;
                        SetProgressObject(ProgressObject, false);

                        retryRollBackCounter++;
                        for (var counter = 0; counter < 60; counter++)
                        {
                            CheckControllerAbort();
                            Thread.Sleep(1000);
                        }
                    }
                    else
                    {
                        throw;
                    }
                }
            }

            ProgressObject.CurrentSubOperationCode = "CONNECTING";
            ProgressObject.ShowMarquee = true;
            ProgressObject.AllowAbort = false;
            SetProgressObject(ProgressObject, false);
            // A rollback result of true from the server stops the job here with 046, with the
            // server's errors rebuilt as the inner exception chain.
            if (rollbackPerformed)
            {
                Exception rollbackException = null;

                var rollbackErrorMessages = ErrorMessageHandler.ConvertFromBase64String(rollbackErrors);
                try
                {
                    if (rollbackErrorMessages.Count > 0)
                    {
                        var rollbackError = rollbackErrorMessages[0];
                        // Only the first error message is used. Its items are walked from last to
                        // first and each new exception wraps the previous one, so the first item
                        // ends up outermost. Example: item A with parameter p followed by item B
                        // gives Exception("A|^|p") wrapping Exception("B"). A decoding failure
                        // keeps whatever chain was built so far.
                        for (var errorMessageCounter = rollbackError.Items.Count - 1;
                            errorMessageCounter > -1;
                            errorMessageCounter--)
                        {
                            var s = rollbackError.Items[errorMessageCounter].ErrorCode;
                            foreach (var parameter in rollbackError.Items[errorMessageCounter].ErrorParameters)
                            {
                                s = s + "|^|" + parameter;
                            }

                            rollbackException = rollbackException == null
                                ? new Exception(s)
                                : new Exception(s, rollbackException);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log(MethodBase.GetCurrentMethod().Name, "Cannot rebuild rollback exception", ex);
                }

                Log(MethodBase.GetCurrentMethod().Name, "A rollback error has occured", rollbackException);
                throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_046", rollbackException);
            }
            Log(MethodBase.GetCurrentMethod().Name, "Rollback ready", null);

            // A close error from the rollback session fails the job with 026, even when no
            // rollback was performed.
            if (!string.IsNullOrEmpty(rollbackCloseError))
            {
                Log(MethodBase.GetCurrentMethod().Name, String.Format("Failed to close rollback session: {0}", rollbackCloseError),
                    null);
                throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_026" + "|^|" + rollbackCloseError);
            }

            Log(MethodBase.GetCurrentMethod().Name, String.Format("Preparing backup session", new object[0]), null);

            // Prepare connection session
            RemoteReturn remoteResult;
            // The operation timestamp comes from the server's clock, not the local one. Rebuilding
            // it from its parts drops the milliseconds, so 10:15:30.789 becomes 10:15:30.000, and
            // the result has DateTimeKind Unspecified.
            remoteResult = serverProviderFactory.WanHandshakeProxy.GetServerDateTime(connectionDetails, out var serverTimestamp);
            if (remoteResult.ReturnResult != RemoteReturnResult.Success || !serverTimestamp.HasValue)
            {
                Log(MethodBase.GetCurrentMethod().Name,
                    String.Format("Could not retrieve server time: ReturnResult = {0}, ReturnCode = {1}",
                        remoteResult.ReturnResult,
                        remoteResult.ReturnCode), null);
                throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_030" + "|^|" + remoteResult.ReturnResult +
                                    "|^|" + remoteResult.ReturnCode);
            }
            var operationTimestamp = new DateTime(serverTimestamp.Value.Year,
                serverTimestamp.Value.Month,
                serverTimestamp.Value.Day,
                serverTimestamp.Value.Hour,
                serverTimestamp.Value.Minute,
                serverTimestamp.Value.Second);
            

            Log(MethodBase.GetCurrentMethod().Name, "Attempting to prepare backup session", null);
            // A start from scratch is requested only when the stored flag both requires a reset
            // and grants permission for it.
            PrepareBackupSession(operationTimestamp, ResetFlag.ResetRequired && ResetFlag.ResetPermissionGranted);

            // The session was built with exactly one VM, and the server's returned copy must hold
            // exactly one as well.
            if (backupSession.Vms.Count != 1)
            {
                throw new InvalidOperationException("Exactly one session VM is expected");
            }

            var sessionVm = backupSession.Vms[0];
            Log(MethodBase.GetCurrentMethod().Name,
                String.Format("Session VM for {0} created", virtualMachine.VirtualMachineName), null);

            // Check whether encyryption is still right - note that the SessionVm is different from the SessionVmFile
            // Session VM will have encryption key details
            // Session VM File will have treatment options enabled
            if (!OffsiteCopyParameters.SeedToDisk)
            {
                // The server's previous hash is compared with the new one using !=, so case
                // differences count, and an empty previous hash skips the check. A change is
                // accepted only when a reset is both required and permitted. Otherwise the flag
                // for the next run is marked and the job fails with 031.
                if (sessionVm.PreviousEcHash != sessionVm.LatestEcHash && !String.IsNullOrEmpty(sessionVm.PreviousEcHash))
                {
                    if (!ResetFlag.ResetRequired || !ResetFlag.ResetPermissionGranted)
                    {
                        Log(MethodBase.GetCurrentMethod().Name,
                            String.Format("Encryption settings changed since last offsite backup"), null);
                        ResetRequiredDuringNextBackup = true;
                        ResetRequiredDuringNextBackupReason = ResetBackupReason.EncryptionKeyChanged;
                        throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_031");
                    }
                }
            }
            
            // version time check to ensure that no old version is overritten 
            if (sessionVm.ServerSideLastOffsiteVersionTime.HasValue)
            {
                // CompareTo greater than zero means the server's last offsite time is later than
                // this run's. Example: if the server holds 12:00 and this version is 11:00, the
                // job fails with 231; equal times pass.
                if (sessionVm.ServerSideLastOffsiteVersionTime.Value.CompareTo(sessionVm.VersionTimeStamp) > 0)
                {
                    Log(MethodBase.GetCurrentMethod().Name,
                        "Local version time is older than last offsite version time: " + sessionVm.ServerSideLastOffsiteVersionTime + ", " + sessionVm.VersionTimeStamp,
                        null);
                    throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_231");
                }

            }
            // operation time stamp check to ensure that no old version is overritten 
            if (sessionVm.ServerSideLastOffsiteOperationTime.HasValue)
            {
                // The same rule applies to the operation time, which here comes from the server
                // clock read above.
                if (sessionVm.ServerSideLastOffsiteOperationTime.Value.CompareTo(sessionVm.OperationTimeStamp) > 0)
                {
                    Log(MethodBase.GetCurrentMethod().Name,
                        "Local operation time is older than last offsite version time: " + sessionVm.ServerSideLastOffsiteOperationTime + ", " + sessionVm.OperationTimeStamp,
                        null);
                    throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_231");
                }
            }

            Log(MethodBase.GetCurrentMethod().Name, "PreOffsiteBackupOperations Completed", null);
        }

        /// <summary>
        /// Checks that PreOffsiteBackupOperations left a session holding a VM, checks once for
        /// abort, then transfers that VM's files.
        /// </summary>
        protected void MainOffsiteBackupOperations()
        {
            Log(MethodBase.GetCurrentMethod().Name, String.Format("Starting MainOffsiteBackupOperations", new object[0]),
                null);

            if (backupSession == null)
            {
                Log(MethodBase.GetCurrentMethod().Name, "Cannot perform an offsite copy with a null Backup Session", null);
                throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_032");
            }

            var sessionVm = backupSession.Vms.FirstOrDefault();

            if (sessionVm == null)
            {
                Log(MethodBase.GetCurrentMethod().Name, "Cannot backup files of a null SessionVM", null);
                throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_033");
            }

            CheckControllerAbort();

            // Backup VM
            BackupVmFiles(sessionVm);

            Log(MethodBase.GetCurrentMethod().Name, String.Format("MainOffsiteBackupOperations Completed", new object[0]), null);
        }

        /// <summary>
        /// Only updates the progress display. Closing the session and writing history happen in
        /// FinaliseOffsiteBackup, which DoWork runs from its finally block.
        /// </summary>
        protected void PostOffsiteBackupOperations()
        {
            Log(MethodBase.GetCurrentMethod().Name, String.Format("Started PostOffsiteBackupOperations", new object[0]), null);

            ProgressObject.CurrentSubOperationCode = "COMPLETING";
            ProgressObject.ShowMarquee = true;
            ProgressObject.AllowAbort = false;
            ProgressObject.FileTotal = 0;
            SetProgressObject(ProgressObject, false);

            Log(MethodBase.GetCurrentMethod().Name, String.Format("PostOffsiteBackupOperations Completed", new object[0]), null);
        }

        /// <summary>
        /// Runs the whole job and turns every outcome into a result. Exceptions fall into three
        /// kinds: a ControllerException keeps its own message and result, a cancellation becomes a
        /// Cancelled result with a warning, and anything else becomes Failed with 036. The finally
        /// block then records errors, builds the reset flag to save, closes the session, rolls back
        /// when needed, and keeps the temporary folder unless the job succeeded.
        /// </summary>
        protected override BaseOperationResult DoWork()
        {
            ErrorMessage mainErrorMessage = null;
            BaseOperationResult returnResult = null;
            try
            {
                Logger.StartRegion(Logger.GetTypeMethodLabel(GetType().ToString(),
                        MethodBase.GetCurrentMethod().Name, null),
                    "Offsite Backup Controller: Virtual Machine = " + Job.VirtualMachineSystemId + " (" +
                    Job.VmName + ")");
                StartActiveTime();

                // A job cancelled before it starts still goes through the finally block. It gets a
                // result and a cancellation message, but no session close, history write or
                // rollback, because none of their flags were raised.
                if (Job.Cancelled)
                {
                    ProgressObject = new BaseProgressObject
                    {
                        AllowAbort = false,
                        AllowPause = false,
                        ShowMarquee = true,
                        CurrentOperationCode = "OFFSITEBACKUP",
                        CurrentSubOperationCode = "CANCELLING"
                    };
                    throw new OperationCanceledException();
                }

                // Both must exist before PreOffsiteBackupOperations, which hashes with hashTools
                // and passes the temporary folder path to the history manager.
                hashTools = new HashTools();
                temporaryFolderProvider =
                    ProviderFactory.GetIDisposableTempFolderProvider(Logger, "", "");
                Log(MethodBase.GetCurrentMethod().Name,
                    "Using temporary folder: " + temporaryFolderProvider.FolderPath, null);

                backupPathProvider = ProviderFactory.BackupPathProvider;

                InitialiseParameters();
                InitialiseLocations();
                // AllowOperation can refuse the job with its own error message. That path returns
                // Failed without contacting the server, so no session close, rollback or history
                // write follows.
                if (!AllowOperation(hostMachine, virtualMachine, localBackupLocation, serverBackupLocation, vmBackupFolder, out mainErrorMessage))
                {
                    returnResult = BuildOperationResult(BaseResult.Failed);
                }
                else
                {
                    PreOffsiteBackupOperations();

                    Logger.DebugLogFileList(vmBackupFolder, "Pre-offsite backup file list");

                    MainOffsiteBackupOperations();

                    PostOffsiteBackupOperations();

                    Log(MethodBase.GetCurrentMethod().Name,
                        String.Format("VM {0} has been successfully backed up", virtualMachine.VirtualMachineName),
                        null);

                    returnResult = BuildOperationResult(BaseResult.Success, WarningIcon);
                }
            }
            catch (ControllerException ex)
            {
                mainErrorMessage = ex.ErrorMessage;
                // The controller-level code 034 is added on top of the error message the exception
                // carried, and the result keeps the exception's own BaseResult.
                mainErrorMessage.AddTopLevelItem("ALTERR_OFFSITEBACKUPCONTROLLER_034",
                    ErrorMessageOperationType.None);
                returnResult = BuildOperationResult(ex.BaseResult);
            }
            catch (OperationCanceledException)
            {
                mainErrorMessage = ErrorMessageHandler
                    .BuildFromException(DateTime.Now,
                        new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_035"), Job.ID,
                        ErrorMessageOperationType.OffsiteBackupController, ErrorMessageSeverity.Warning, true);
                // Cancellation is reported as a warning-severity message, and the result shows the
                // warning icon.
                returnResult = BuildOperationResult(BaseResult.Cancelled, true);
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "MAIN EXCEPTION IN CONTROLLER:", ex);

                mainErrorMessage = ErrorMessageHandler
                    .BuildFromException(DateTime.Now,
                        new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_036", ex), Job.ID,
                        ErrorMessageOperationType.OffsiteBackupController, ErrorMessageSeverity.Cancelled);
                returnResult = BuildOperationResult(BaseResult.Failed);
            }
            finally
            {
                try
                {
                    // Host and VM identifiers are written onto the main error message once here,
                    // whichever catch built it. Null job values become empty strings.
                    if (mainErrorMessage != null)
                    {
                    mainErrorMessage.HostGuid = Job.HostId ?? "";
                    mainErrorMessage.HostName = Job.HostName ?? "";
                    mainErrorMessage.VmGuid = Job.VirtualMachineSystemId ?? "";
                    mainErrorMessage.VmName = Job.VmName ?? "";

                    Log(MethodBase.GetCurrentMethod().Name,
                        "MAIN EXCEPTION: Adding main error message object:", null);
                    AddErrorMessage(mainErrorMessage);
                    }

                    try
                    {
                        var operationResult = returnResult as OffsiteCopyOperationResult;
                        if (operationResult != null)
                        {
                            // The reported locations are the unshared originals, matching how
                            // reset flags are looked up. A success stores a flag saying a backup
                            // exists and no reset is pending. A failure keeps BackupTaken,
                            // permission and force from the flag read at the start, and takes
                            // ResetRequired and its reason from what PreOffsiteBackupOperations
                            // found.
                            operationResult.UpdatedResetFlags.Clear();
                            operationResult.LocalLocationUsed = backupLocationsUnshared.ContainsKey(localBackupLocation) ? backupLocationsUnshared[localBackupLocation] : localBackupLocation;
                            operationResult.OffsiteLocationUsed = backupLocationsUnshared.ContainsKey(serverBackupLocationUnprocessed) ? backupLocationsUnshared[serverBackupLocationUnprocessed] : serverBackupLocationUnprocessed;
                            if (returnResult.JobResult == BaseResult.Success)
                            {
                                var successFLag =
                                    CreateResetFlag(hostMachine.ClusterId, virtualMachine.VirtualMachineSystemId,
                                        operationResult.OffsiteLocationUsed,
                                        true, false,
                                        ResetBackupReason.NoBackupOrResetsFound, false, false);

                                Log(MethodBase.GetCurrentMethod().Name,
                                    "Updated Reset Flag for successful backup:", null);
                                Log(MethodBase.GetCurrentMethod().Name, successFLag.GetLogInformation(),
                                    null);

                                operationResult.UpdatedResetFlags.Add(successFLag);
                            }
                            else
                            {
                                var unsuccessFlag =
                                    CreateResetFlag(hostMachine.ClusterId, virtualMachine.VirtualMachineSystemId,
                                        operationResult.OffsiteLocationUsed,
                                        ResetFlag != null && ResetFlag.BackupTaken, ResetRequiredDuringNextBackup,
                                        ResetRequiredDuringNextBackupReason,
                                        ResetFlag != null && ResetFlag.ResetPermissionGranted,
                                        ResetFlag != null && ResetFlag.ForceReset);
                                Log(MethodBase.GetCurrentMethod().Name,
                                    "Updated Reset Flag for failed backup:",
                                    null);
                                Log(MethodBase.GetCurrentMethod().Name,
                                    unsuccessFlag.GetLogInformation(), null);
                                operationResult.UpdatedResetFlags.Add(unsuccessFlag);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Failing to build the flag is only logged, so finalisation and rollback
                        // below still run. For example, a job that stopped before
                        // localBackupLocation was set ends here, because Dictionary.ContainsKey
                        // throws on a null key.
                        Log(MethodBase.GetCurrentMethod().Name, "CANNOT BUILD RESET FLAG", ex);
                    }

                    // Finalise backup operation on server
                    FinaliseOffsiteBackup(returnResult, mainErrorMessage);

                    // Rollback comes after finalising because FinaliseOffsiteBackup can itself
                    // turn a success into Failed, which then triggers the rollback.
                    FollowUpOperations(returnResult);

                    ProgressObject.CurrentSubOperationCode = "COMPLETED";
                    SetProgressObject(ProgressObject, false);

                    // The temporary folder is disposed only on success; after a failure or
                    // cancellation it is left undisposed.
                    if (temporaryFolderProvider != null && returnResult != null &&
                        returnResult.JobResult == BaseResult.Success)
                    {
                        temporaryFolderProvider.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    Log(MethodBase.GetCurrentMethod().Name,
                        (returnResult != null && returnResult.JobResult == BaseResult.Success)
                            ? "MAIN EXCEPTION: Adding error message encountered in finally block:"
                            : "ADDITIONAL EXCEPTION: Adding error message encountered in finally block:", null);

                    var additionalErrorMessage = ErrorMessageHandler
                        .BuildFromException(DateTime.Now,
                            new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_037",
                                ex),
                            Job.ID,
                            ErrorMessageOperationType.OffsiteBackupController, ErrorMessageSeverity.Cancelled);
                    AddErrorMessage(additionalErrorMessage);

                    // An error in these finally steps replaces a success with a new Failed result
                    // built from scratch. A result that had already failed or been cancelled is
                    // kept and only gains the 037 message.
                    if (returnResult != null && returnResult.JobResult == BaseResult.Success)
                    {
                        returnResult = BuildOperationResult(BaseResult.Failed);
                    }
                }
                finally
                {
                    Logger.EndRegion(Logger.GetTypeMethodLabel(GetType().ToString(),
                        MethodBase.GetCurrentMethod().Name, null), "Offsite Backup Controller");
                    if (returnResult != null)
                    {
                        Log(MethodBase.GetCurrentMethod().Name,
                            "CONTROLLER RESULT = " + returnResult.JobResult, null);
                    }
                }
            }

            Log(MethodBase.GetCurrentMethod().Name, "Exiting DoWork", null);
            return returnResult;
        }

        /// <summary>
        /// Closes the server session and updates the in-progress job-history entry with the final
        /// figures. Errors here never propagate: they add a 039 message and change a successful
        /// result to Failed on the same object DoWork holds. Local backup data read earlier is
        /// written back in the finally block, which also runs on the early return when no session
        /// was opened.
        /// </summary>
        protected void FinaliseOffsiteBackup(BaseOperationResult returnResult, ErrorMessage mainErrorMessage = null)
        {
            var methodName = MethodBase.GetCurrentMethod().Name;
            Log(methodName, "Finalising Offsite Backup", null);

            try
            {
                // Call CloseBackupSession
                if (!sessionActive)
                {
                    Log(methodName, "No Backup Session to close", null);
                    return;
                }

                Log(methodName, "Closing Backup Session", null);
                var backupResult = serverProviderFactory.WanBackupOperationsProxy.CloseBackupSession(connectionDetails,
                    sessionId);
                
                if (backupResult.ReturnResult != RemoteReturnResult.Success)
                {
                    Log(MethodBase.GetCurrentMethod().Name,
                        String.Format(
                            "Failed to close backup session. Return Result: {0}, Return Code: {1}",
                            backupResult.ReturnResult, backupResult.ReturnCode), null);
                    throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_038" + "|^|" + backupResult.ReturnResult +
                                        "|^|" + backupResult.ReturnCode);
                }
                
                // The job-history update is best effort: a failed call or an exception is only
                // logged, and the close result above still stands.
                try
                {
                    // Job.OperationResult is assigned only after the session has closed, so a
                    // close failure leaves it unassigned.
                    Job.OperationResult = returnResult;
                    Log(methodName, "Calling UpdateJobInHistory", null);

                    sessionJob.JobResult = returnResult.JobResult;
                    sessionJob.ActiveDuration = returnResult.ActiveDuration;
                    sessionJob.TotalDuration = returnResult.TotalDuration;
                    sessionJob.TotalSize = returnResult.TotalSize;
                    sessionJob.TimeStarted = returnResult.TimeStarted;
                    sessionJob.TimeEnded = returnResult.TimeEnded;
                    sessionJob.TreatedSizeProcessed = returnResult.TreatedSizeProcessed;
                    sessionJob.OriginalSizeProcessed = returnResult.OriginalSizeProcessed;


                    var updateResult = serverProviderFactory.WanBackupOperationsProxy.UpdateJobInHistory(connectionDetails, sessionJob);
                    if (updateResult.ReturnResult != RemoteReturnResult.Success)
                    {
                        Log(methodName,
                            String.Format(
                                "Could not update Job in ABS Job History. Will continue since operation was successful. ReturnResult={0}, ReturnCode={1}",
                                updateResult.ReturnResult, updateResult.ReturnCode), null);
                    }
                }
                catch (Exception ex)
                {
                    Log(methodName, "ABS JobHistory could not be updated", ex);
                    if (jobHistoryWarningAdded == false)
                    {
                        jobHistoryWarningAdded = true;
                    }
                    else
                    {
                        Log(methodName, "Job History Warning already added", null);
                    }

                }

                Log(methodName, "Completed FinaliseOffsiteBackup", null);
            }
            catch (Exception ex)
            {
                var additionalErrorMessage = ErrorMessageHandler
                    .BuildFromException(DateTime.Now,
                        new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_039",
                            ex),
                        Job.ID,
                        ErrorMessageOperationType.OffsiteBackupController, ErrorMessageSeverity.Cancelled);

                Log(MethodBase.GetCurrentMethod().Name,
                    "ADDITIONAL EXCEPTION: Adding extra SetBackupData error message:", null);
                AddErrorMessage(additionalErrorMessage);

                if (returnResult != null && returnResult.JobResult == BaseResult.Success)
                {
                    Log(MethodBase.GetCurrentMethod().Name, "Changing result to FAILED", null);
                    returnResult.JobResult = BaseResult.Failed;
                }
                else
                {
                    Log(MethodBase.GetCurrentMethod().Name,
                        "Result already failed. Ignoring additional error further than to add an additional error message.",
                        null);
                }
            }
            finally
            {
                if (gotBackupData)
                {
                    Log(MethodBase.GetCurrentMethod().Name, "Setting backup data...", null);
                    backupHistoryManager.SetBackupData();
                }
            }
            Log(MethodBase.GetCurrentMethod().Name, "Offsite Backup Finalised", null);
        }

        /// <summary>
        /// Rolls the server back when the job did not succeed after StartVmBackup had been
        /// accepted; cancelled results also count as not successful. Here the close error is
        /// checked before the rollback flag, the reverse of the rollback in
        /// PreOffsiteBackupOperations. Any error, including a performed rollback reported as 056,
        /// is only added as a ResetFollowUp error message with an empty job ID and is never thrown.
        /// </summary>
        protected void FollowUpOperations(BaseOperationResult returnResult)
        {
            Log(MethodBase.GetCurrentMethod().Name, "Started FollowUp Operations", null);

            if (returnResult.JobResult != BaseResult.Success && rollbackTransactionStarted)
            {
                // Perform rollback
                try
                {
                    Log(MethodBase.GetCurrentMethod().Name, "Performing rollback on failed backup", null);
                    ProgressObject.CurrentSubOperationCode = "ROLLBACK";
                    ProgressObject.ShowMarquee = true;
                    ProgressObject.AllowAbort = false;
                    SetProgressObject(ProgressObject, false);

                    Log(MethodBase.GetCurrentMethod().Name, "Performing rollback now...", null);

                    bool rollbackPerformed;
                    string rollbackErrors, rollbackCloseError;
                    var lstMachineFileNames =
                        new List<KeyValuePair<string, string>>
                        {
                            new KeyValuePair<string, string>(virtualMachine.VirtualMachineSystemId, virtualMachine.VirtualMachineName)
                        };
                    Log(MethodBase.GetCurrentMethod().Name, "Performing Rollback", null);
                    // The rollback uses the same connection, authentication and repository details
                    // as the session, together with the job's operation time.
                    serverProviderFactory.OffsiteProvider.PerformRollback(virtualMachine.VirtualMachineSystemId, connectionDetails, authenticationResult,
                        Job.OperationTime, hostMachine.ClusterId, hostMachine.HostName, out rollbackPerformed,
                        out rollbackErrors, out rollbackCloseError, lstMachineFileNames, sessionRepositoryDetails);
                    Log(MethodBase.GetCurrentMethod().Name, "Rollback call ready", null);


                    if (!String.IsNullOrEmpty(rollbackCloseError))
                    {
                        Log(MethodBase.GetCurrentMethod().Name,
                            String.Format("Failed to close rollback session: {0}", rollbackCloseError), null);
                        throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_027", new Exception(rollbackCloseError));
                    }

                    if (rollbackPerformed)
                    {
                        Exception rollbackException = null;

                        var rollbackErrorMessages = ErrorMessageHandler.ConvertFromBase64String(rollbackErrors);
                        try
                        {
                            if (rollbackErrorMessages.Count > 0)
                            {
                                var rollbackError = rollbackErrorMessages[0];
                                for (var errorMessageCounter = rollbackError.Items.Count - 1;
                                    errorMessageCounter > -1;
                                    errorMessageCounter--)
                                {
                                    var s = rollbackError.Items[errorMessageCounter].ErrorCode;
                                    foreach (var parameter in
                                        rollbackError.Items[errorMessageCounter].ErrorParameters)
                                    {
                                        s = s + "|^|" + parameter;
                                    }

                                    rollbackException = rollbackException == null
                                        ? new Exception(s)
                                        : new Exception(s, rollbackException);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Log(MethodBase.GetCurrentMethod().Name, "Cannot rebuild rollback exception", ex);
                        }

                        Log(MethodBase.GetCurrentMethod().Name, "A rollback error has occured", rollbackException);
                        throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_056", rollbackException);
                    }

                    Log(MethodBase.GetCurrentMethod().Name, "Rollback completed successfully", null);
                }
                catch (Exception ex)
                {
                    Log(MethodBase.GetCurrentMethod().Name, "ADDITIONAL EXCEPTION: Adding extra rollback error message:",
                        ex);
                    AddErrorMessage(ErrorMessageHandler
                        .BuildFromException(DateTime.Now, ex, "", ErrorMessageOperationType.ResetFollowUp,
                            ErrorMessageSeverity.Cancelled));
                }

                // The progress display goes back to COMPLETING whether or not the rollback
                // succeeded.
                ProgressObject.CurrentSubOperationCode = "COMPLETING";
                ProgressObject.ShowMarquee = true;
                ProgressObject.AllowAbort = false;
                ProgressObject.FileTotal = 0;
                SetProgressObject(ProgressObject, false);
            }

            Log(MethodBase.GetCurrentMethod().Name, "FollowUp Operations Completed", null);
        }

        #endregion
    }
}
