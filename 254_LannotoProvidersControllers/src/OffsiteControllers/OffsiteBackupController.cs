/*
 * Runs one offsite copy job for one virtual machine, sending the files of its newest successful
 * local backup to a backup server, or to a localhost server that writes to a local or network
 * folder. DoWork runs InitialiseParameters, InitialiseLocations, PreOffsiteBackupOperations,
 * MainOffsiteBackupOperations and PostOffsiteBackupOperations in that order, then calls
 * FinaliseOffsiteBackup and FollowUpOperations from a finally block. Each step leaves its output
 * in instance fields that later steps read. The flags sessionActive, rollbackTransactionStarted
 * and gotBackupData tell cleanup which remote and local steps actually ran. The static methods
 * load, share and save configuration for a job outside a running controller.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Threading;
using Lannoto.Base.Errors;
using Lannoto.Base.IO;
using Lannoto.Base.Licensing;
using Lannoto.Base.Licensing.Checks.LicenseDatesCheck;
using Lannoto.Base.Utilities.DataSerializers;
using Lannoto.Base.Utilities.Hashes;
using Lannoto.Base.Utilities.String;
using Lannoto.Contracts;
using Lannoto.Contracts.BackupServer;
using Lannoto.Contracts.BackupServer.Data.Config;
using Lannoto.Contracts.BackupServer.Data.Protocol;
using Lannoto.Contracts.BackupServer.HandshakeService;
using Lannoto.Contracts.BackupServer.OffsiteBackupService;
using Lannoto.Contracts.BackupServer.RepositoryManagementService;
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
using Lannoto.Contracts.Interfaces.Restore;
using Lannoto.Resources.Resources;
using Lannoto.Resources.Strings;
using TreatmentType = Lannoto.Contracts.Data.DataTransfer.Treatment.TreatmentType;
using WcfOptions = Lannoto.Contracts.Data.DataTransfer.DataTransferProperties.WcfOptions;

namespace Lannoto.Providers.Controllers.OffsiteControllers
{
    /// <summary>
    /// Controller for a single offsite copy job, built on BaseOperationController, which supplies
    /// Job, ProviderFactory, Logger, Remote, progress reporting and error collection; DoWork is the
    /// only override. An instance keeps the state of one run in its fields: locations, connection,
    /// session and reset flags. It is therefore meant to run one job once, because fields such as
    /// backupLocationsUnshared and RetentionResults are filled as the run goes and are never
    /// cleared.
    /// </summary>
    public class OffsiteBackupController : BaseOperationController
    {
        #region Protected Members

        /// <summary>
        /// Set by InitialiseLocations, either from Job.PreloadedConfig or by calling
        /// GetConfigurationData when that is null. It supplies the host, the VM, the license
        /// details, the encryption key and the non-primary reset flags that
        /// GetResetFlagBasedOnLocation searches.
        /// </summary>
        protected OffsiteCopyPreloadedConfig OffsiteCopyPreloadedConfig;
        /// <summary>
        /// Set by InitialiseParameters from Job.OperationParameters. When running remotely,
        /// ConvertLocalSharedLocationsToNetworkLocations may replace its OffsiteLocationOverride
        /// with a shared network form, so anything reading the override after initialisation may
        /// get that converted location rather than the original.
        /// </summary>
        protected OffsiteCopyParameters OffsiteCopyParameters;

        /// <summary>
        /// Collects retention results reported by the server: one entry from StartVmBackup and one
        /// from EndVmBackup, each added only when it carries maintained history entries. The list
        /// is handed unchanged to every OffsiteCopyOperationResult built by BuildOperationResult.
        /// </summary>
        protected List<Contracts.Data.Controllers.Retention.RetentionResults> RetentionResults;

        #endregion

        #region Private Members

        // Specific Backup Session Members
        private Dictionary<BackupLocation, BackupLocation> backupLocationsUnshared = new Dictionary<BackupLocation, BackupLocation>();
        /// <summary>
        /// Newest completed entry in the local backup history, chosen in
        /// PreOffsiteBackupOperations. PrepareBackupSession takes the VM version timestamp,
        /// friendly name, OS details and the list of files to send from it, so it must be set
        /// before a session is prepared.
        /// </summary>
        private BackupHistory latestBackupHistoryEntry;

        /// <summary>
        /// Created at the start of DoWork. Its folder path is scratch space for the backup history
        /// manager and the directory mappings manager. DoWork disposes it only when the final
        /// result is Completed, so the folder is left in place after a failed or stopped run.
        /// </summary>
        private IDisposableTemporaryFolderProvider temporaryFolderProvider;
        /// <summary>
        /// Opened in PreOffsiteBackupOperations over the VM backup folder. It supplies the restore
        /// file list and first-backup times for PrepareBackupSession, and it writes the history
        /// back in FinaliseOffsiteBackup once gotBackupData is set.
        /// </summary>
        private IBackupHistoryManager backupHistoryManager;
        private IBackupPathProvider backupPathProvider;

        /// <summary>
        /// Passed into the descriptor of every real transfer in BackupVmFiles. The size-only
        /// estimate in GetSizeRequired passes null in that position instead.
        /// </summary>
        protected IBackupProvider BackupProvider;

        /// <summary>
        /// Source of every proxy used to reach the server: offsite provider, handshake proxy and
        /// backup operations proxy. The constructor rejects null because no step after
        /// initialisation can run without it.
        /// </summary>
        private readonly IBackupServerProviderFactory serverProviderFactory;

        // Backup job member vars
        private string vmBackupFolder;

        /// <summary>
        /// The server the controller talks to. It is either the configured server destination or,
        /// for a local or network destination, a LOCALHOST location with the "LocalUser" credential
        /// built in SetServerActiveBackupLocation. Later checks use that username to decide whether
        /// to wait for another session.
        /// </summary>
        private ServerBackupLocation serverBackupLocation;
        /// <summary>
        /// The destination exactly as chosen from the override or the secondary pool, before any
        /// LOCALHOST location is built for it. Reset flags are looked up and written against this
        /// location, mapped back through backupLocationsUnshared, because a built localhost server
        /// location would never match a stored flag.
        /// </summary>
        private BackupLocation serverBackupLocationUnprocessed;
        /// <summary>
        /// Active location from the primary pool, which is the source of the copy. When running
        /// remotely it may be the network form of a shared local drive, and its unshared original
        /// is found through backupLocationsUnshared.
        /// </summary>
        private BackupLocation localBackupLocation;
        /// <summary>
        /// Set only when the destination is a local or network folder, and stays null for a real
        /// server destination. It tells the localhost server where to write and goes with
        /// StartBackupSession and both PerformRollback calls.
        /// </summary>
        private SessionRepositoryDetails sessionRepositoryDetails;
        private Host hostMachine;
        private VirtualMachine virtualMachine;

        /// <summary>
        /// Copied from the preloaded config, which resolves it as the VM override first, then the
        /// host override, then the master key. InitialiseLocations refuses to continue when it is
        /// empty. It is also hashed with the VM system id to detect changed encryption settings.
        /// </summary>
        private string encryptionKey;

        /// <summary>
        /// Built from serverBackupLocation in PreOffsiteBackupOperations and passed to every later
        /// server call, including the closing and rollback calls made during cleanup.
        /// </summary>
        private ConnectionDetail connectionDetails;
        /// <summary>
        /// Result of OpenConnection. Its token and user account id go into the Session, and it is
        /// passed again to both rollback calls.
        /// </summary>
        private AuthenticationResult authenticationResult;
        private string sessionId;
        private HashTools hashTools;
        /// <summary>
        /// First built locally in PrepareBackupSession, then replaced by the session the server
        /// returns. Later checks read that returned copy: the VM's previous hash, the last offsite
        /// times and FreeSpaceAvailable.
        /// </summary>
        private Session backupSession;

        /// <summary>
        /// Copied from the license details only when they exist, otherwise left at their defaults.
        /// They are passed through to the operation result.
        /// </summary>
        private bool splaLicense;
        private string licenseKey;

        /// <summary>
        /// Description of this job sent to the server's job history when the session opens.
        /// FinaliseOffsiteBackup fills in the result, durations and sizes and sends it again as an
        /// update. It stays null if building it failed.
        /// </summary>
        private SessionJob sessionJob;

        // Other
        private bool sessionActive;
        /// <summary>
        /// Set as the file transfer phase of BackupVmFiles begins. FollowUpOperations runs a remote
        /// rollback only when this is true and the result is not Completed, so failures before that
        /// point do not trigger a rollback.
        /// </summary>
        private bool rollbackTransactionStarted;
        /// <summary>
        /// Set once the local history has been read. FinaliseOffsiteBackup calls SetBackupData only
        /// when it is true, so the history is never written back unless it was first loaded.
        /// </summary>
        private bool gotBackupData;
        /// <summary>
        /// Set when the in-progress job could not be added to the server's job history. A warning
        /// message has already been added in that case, and FinaliseOffsiteBackup only sets it
        /// again when the update fails.
        /// </summary>
        private bool jobHistoryWarningAdded;
        /// <summary>
        /// Stored reset flag matching the destination, looked up once in InitialiseLocations. When
        /// ResetRequired and ResetPermissionGranted are both true, the server is asked to delete
        /// the VM's offsite copy and start from scratch. On failure its other values are carried
        /// into the rewritten flag.
        /// </summary>
        protected ResetFlag ResetFlag;
        /// <summary>
        /// Set together with the reason below when the encryption hash check fails without reset
        /// permission. DoWork copies both into the reset flag saved for a failed run, so the next
        /// attempt knows a reset is needed.
        /// </summary>
        protected bool ResetRequiredDuringNextBackup;
        protected ResetBackupReason ResetRequiredDuringNextBackupReason = ResetBackupReason.NoResetRequired;

        #endregion

        #region Constructor

        /// <summary>
        /// Only stores dependencies and clears the run flags; all loading of configuration and
        /// locations waits until DoWork.
        /// </summary>
        public OffsiteBackupController(Job job,
            IProviderFactory providerFactory,
            IBackupServerProviderFactory serverProviderFactory,
            ILogProvider logProvider,
            bool remote,
            string remoteInvokerAddress = "")
            : base(job, providerFactory, logProvider, remote, remoteInvokerAddress)
        {
            this.serverProviderFactory = serverProviderFactory;
            // The field is assigned before the null check, so the exception is what stops
            // construction. Every server call later in the run goes through this factory.
            if (this.serverProviderFactory == null)
            {
                throw new ArgumentNullException("serverProviderFactory");
            }
           
            // The log provider is optional here, so construction works without one.
            if (logProvider != null)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), "ctor"),
                    "Instantiating OffsiteBackupController");
            }
            // Other
            sessionActive = false;
            rollbackTransactionStarted = false;
            gotBackupData = false;
        }

        #endregion

        private void InitialiseParameters()
        {
            // Parameters must exist and be exactly OffsiteCopyParameters before any location work,
            // because later steps read the seed-to-disk flag and the override from them.
            if (Job.OperationParameters == null)
            {
                throw new ArgumentNullException("Job", "BaseOperationParameters are not not set to an instance");
            }
            // This compares the runtime type exactly, so a subclass of OffsiteCopyParameters is
            // rejected with InvalidCastException even though the `as` cast below would accept it.
            if (Job.OperationParameters.GetType() != typeof(OffsiteCopyParameters))
            {
                throw new InvalidCastException(
                    "BaseOperationParameters are not of type OffsiteCopyParameters");
            }
            OffsiteCopyParameters = Job.OperationParameters as OffsiteCopyParameters;

            if (OffsiteCopyParameters != null && Logger != null)
            {
                Log(MethodBase.GetCurrentMethod().Name,
                    "OffsiteCopyParameters: SeedToDisk: " + OffsiteCopyParameters.SeedToDisk);
                if (OffsiteCopyParameters.OffsiteLocationOverride != null)
                {
                    Log(MethodBase.GetCurrentMethod().Name, "OffsiteCopyParameters: BackupLocationOverride: true");
                    Log(MethodBase.GetCurrentMethod().Name,
                        "OffsiteCopyParameters: BackupLocationOverride: " +
                        OffsiteCopyParameters.OffsiteLocationOverride);
                }
            }

            // A fresh list is created for each run before any retention results can be added in
            // BackupVmFiles.
            RetentionResults = new List<Contracts.Data.Controllers.Retention.RetentionResults>();

            // Initial progress shows a marquee with abort and pause both disabled. Later steps
            // change the sub-operation code and enable abort only while waiting for another
            // session.
            ProgressObject = new BaseProgressObject
            {
                AllowAbort = false,
                AllowPause = false,
                ShowMarquee = true,
                CurrentOperationCode = "OFFSITEBACKUP",
                CurrentSubOperationCode = "PREPARING"
            };
            SetProgressObject(ProgressObject);
        }

        /// <summary>
        /// Makes every location the host can reach when this controller runs remotely, for the
        /// offsite override and for both repository pools of the VM. A local location is passed to
        /// GetSharedLocalBackupLocationIfNecessary. When that returns a network location, the
        /// network form is recorded in backupLocationsUnshared with the original as its value, so
        /// reset flags and job history can still use the original. The pools are rewritten in place
        /// with the converted entries.
        /// </summary>
        private void ConvertLocalSharedLocationsToNetworkLocations()
        {
            // When running on the same machine, nothing is converted and backupLocationsUnshared
            // stays empty. Every later lookup in it then falls back to the location itself.
            if (!Remote)
            {
                Logger.Trace(MethodBase.GetCurrentMethod().Name,
                    "Controller is not running remotely.  No need to use shared path");
                return;
            }

            // Override locations
            if (OffsiteCopyParameters.OffsiteLocationOverride != null && Remote &&
                OffsiteCopyParameters.OffsiteLocationOverride is LocalBackupLocation)
            {
                // The override is converted first, so SetServerActiveBackupLocation later picks up
                // the shared form when it prefers the override.
                var tempLocation = ProviderFactory.BackupLocationPoolManager.GetSharedLocalBackupLocationIfNecessary(
                    ProviderFactory.DriveProvider, ProviderFactory.ShareableLocationProvider, 
                    Logger,
                    (LocalBackupLocation) OffsiteCopyParameters.OffsiteLocationOverride, hostMachine, RemoteInvokerAddress);

                // Only a conversion that actually produced a network location is recorded. The
                // ContainsKey guard avoids the exception Dictionary.Add throws on a duplicate key,
                // for example when the override and a pool entry are the same drive.
                if (tempLocation is NetworkBackupLocation &&
                    !backupLocationsUnshared.ContainsKey(tempLocation))
                {
                    backupLocationsUnshared.Add(tempLocation, OffsiteCopyParameters.OffsiteLocationOverride);
                }
                OffsiteCopyParameters.OffsiteLocationOverride = tempLocation;
            }

            // Primary location pool
            if (virtualMachine.PrimaryRepositoryPool == null)
            {
                throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_065");
            }
            // The primary pool is shared the same way. A missing pool is an error, since the
            // source location is chosen from it.
            var primaryLocations = new List<BackupLocation>();
            foreach (var location in virtualMachine.PrimaryRepositoryPool.BackupLocations)
            {
                if (Remote && location is LocalBackupLocation)
                {
                    var tempLocation = ProviderFactory.BackupLocationPoolManager.GetSharedLocalBackupLocationIfNecessary(
                        ProviderFactory.DriveProvider,  ProviderFactory.ShareableLocationProvider, 
                        Logger, 
                        (LocalBackupLocation) location, hostMachine, this.RemoteInvokerAddress);

                    if (tempLocation is NetworkBackupLocation && !backupLocationsUnshared.ContainsKey(tempLocation))
                    {
                        backupLocationsUnshared.Add(tempLocation, location);
                    }

                    primaryLocations.Add(tempLocation);
                }
                else
                {
                    primaryLocations.Add(location);
                }
            }
            // The list is cleared and refilled rather than replaced, so the pool keeps the same
            // list instance and only its entries change.
            virtualMachine.PrimaryRepositoryPool.BackupLocations.Clear();
            virtualMachine.PrimaryRepositoryPool.BackupLocations.AddRange(primaryLocations);

            // Secondary/Offsite location pool
            if (virtualMachine.SecondaryRepositoryPool == null)
            {
                throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_064");
            }

            var secondaryLocations = new List<BackupLocation>();
            foreach (var location in virtualMachine.SecondaryRepositoryPool.BackupLocations)
            {
                // Each secondary location is converted in its own try, so one drive in a rotation
                // that cannot be shared is logged and left out while the rest are kept.
                try
                {
                    if (Remote && location is LocalBackupLocation)
                    {
                        var tempLocation = ProviderFactory.BackupLocationPoolManager.GetSharedLocalBackupLocationIfNecessary(
                            ProviderFactory.DriveProvider,  ProviderFactory.ShareableLocationProvider, 
                            Logger, 
                            (LocalBackupLocation) location, hostMachine, RemoteInvokerAddress);

                        if (tempLocation is NetworkBackupLocation &&
                            !backupLocationsUnshared.ContainsKey(tempLocation))
                        {
                            backupLocationsUnshared.Add(tempLocation, location);
                        }
                        secondaryLocations.Add(tempLocation);
                    }
                    else
                    {
                        secondaryLocations.Add(location);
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
            virtualMachine.SecondaryRepositoryPool.BackupLocations.AddRange(secondaryLocations);

            // Example: a rotation of three drives where one fails to share keeps two entries and
            // continues. A single drive that fails leaves zero entries, which stops the job here.
            // An empty secondary pool also ends here when running remotely.
            if (virtualMachine.SecondaryRepositoryPool.BackupLocations.Count == 0)
            {
                Log(MethodBase.GetCurrentMethod().Name,
                    "Drive must be shared in order for the host to access it");
                throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_001");
            }
        }

        /// <summary>
        /// The source must be a local or network location; any server location in the primary pool
        /// stops the job. The active location is then chosen by the pool manager, for example the
        /// connected drive of a rotation.
        /// </summary>
        private void SetLocalActiveBackupLocation()
        {
            // Cannot take offsite backup when one of the reposities in the primary repository pool is a ServerBackupLocation
            if (virtualMachine.PrimaryRepositoryPool.BackupLocations
                .OfType<ServerBackupLocation>().Any())
            {
                Log(MethodBase.GetCurrentMethod().Name,
                    "ServerBackupLocation detected as a source location for offsite copy - this is not supported as a primary location.  Abort.");
                throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_002");
            }

            localBackupLocation = ProviderFactory.BackupLocationPoolManager.GetActiveLocation(
                ProviderFactory.DriveProvider,  Logger, virtualMachine.PrimaryRepositoryPool);

            Log(MethodBase.GetCurrentMethod().Name, String.Format("Active backup location set to: {0}",
                localBackupLocation));
        }

        /// <summary>
        /// Reads optional port settings for the localhost server from a JSON file under the common
        /// application data profile folder. A missing file returns an empty
        /// ServerConfigurationData, whose null ports leave the defaults of the built location
        /// untouched.
        /// </summary>
        private ServerConfigurationData GetLocalServerLocationPorts()
        {
            var fileLocation = Paths.CombineMultiple(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                ProviderFactory.ProfileFolderProvider.ProfileFolderParent,
                "LannotoHyperVWANProfile", "Config", "wanconfig.dat");

            // blank files config
            if (!FileOp.Exists(fileLocation))
            {
                return new ServerConfigurationData();
            }

            var serializer = new JsonSerializer();
            var agentConfiguration = serializer.DeserializeFromDisk<ServerConfigurationData>(fileLocation);
            return agentConfiguration;
        }

        /// <summary>
        /// Chooses the destination and from it derives serverBackupLocation,
        /// sessionRepositoryDetails and the retrospective's CopiedToLocation. A server destination
        /// is used directly and must carry a user account credential. A local or network
        /// destination is reached through a LOCALHOST server location, with the folder details sent
        /// separately in sessionRepositoryDetails. It must run after InitialiseLocations has
        /// created the OffsiteCopyRetrospective, because it casts Job.OperationRetrospective and
        /// writes into it.
        /// </summary>
        private void SetServerActiveBackupLocation()
        {
            // Get override if available        
            BackupLocation tempLocation;

            // An override wins over the pool and skips the rotation check below.
            if (OffsiteCopyParameters.OffsiteLocationOverride != null)
            {
                tempLocation = OffsiteCopyParameters.OffsiteLocationOverride;
            }
            else
            {
                // Server locations cannot be rotated. A pool that holds just one server location
                // passes, but any pool with more than one entry that includes a server location is
                // rejected, for example [server, local drive].
                if (virtualMachine.SecondaryRepositoryPool.BackupLocations.Count > 1 &&
                    virtualMachine.SecondaryRepositoryPool.BackupLocations
                        .OfType<ServerBackupLocation>().Any())
                {
                    Log(MethodBase.GetCurrentMethod().Name,
                        "Multiple ServerBackupLocations detected (drive rotation) - drive rotation of Server Locations is not supported.  Abort.");
                    throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_003");
                }
                tempLocation = ProviderFactory.BackupLocationPoolManager.GetActiveLocation(
                    ProviderFactory.DriveProvider,        Logger, virtualMachine.SecondaryRepositoryPool);
            }

            // Kept before any LOCALHOST location is built, so reset flags and the location
            // reported in results refer to the real destination.
            serverBackupLocationUnprocessed = tempLocation;

            // Server Location
            if (tempLocation.LocationType == LocationType.Server)
            {
                Log(MethodBase.GetCurrentMethod().Name,
                    String.Format(
                        "Backup Location ID: {0} is a Server Backup Location so it is valid",
                        tempLocation.ID));

                serverBackupLocation = (ServerBackupLocation) tempLocation;

                // For Job History
                ((OffsiteCopyRetrospective) Job.OperationRetrospective).CopiedToLocation = serverBackupLocation;
                Log(MethodBase.GetCurrentMethod().Name,
                        String.Format("Server backup location has been set to : {0}", serverBackupLocation));

                // Only user account credentials are accepted. Their id and username are written to
                // the retrospective, and PrepareBackupSession later copies the username into
                // SessionJob.UserName. For local and network destinations these fields are not set
                // here.
                if (serverBackupLocation.Credential.CredentialType == CredentialTypes.UserAccount)
                {
                    // For Job History
                    ((OffsiteCopyRetrospective) Job.OperationRetrospective).UserId =
                        serverBackupLocation.Credential.ID;
                    ((OffsiteCopyRetrospective) Job.OperationRetrospective).UserName = 
                        serverBackupLocation.Credential.Username;

                    Log(MethodBase.GetCurrentMethod().Name,
                        String.Format(
                            "Credential: {0} is a User Account so it is valid",
                            serverBackupLocation.Credential.Username));
                }
                else
                {
                    Log(MethodBase.GetCurrentMethod().Name,
                        String.Format("Credential ID: {0} is not a User Account",
                            serverBackupLocation.Credential.ID));
                    throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_004" + "|^|" +
                                        serverBackupLocation.Credential.ID);
                }
            }
            else // Local or Network Location (Handshake Server)
            {
                // For a folder destination the controller talks to a server on LOCALHOST as
                // "LocalUser". PrepareBackupSession and PreOffsiteBackupOperations check that
                // username to decide whether to wait for a busy session instead of failing.
                ServerConfigurationData serverConfigurationData;
                try
                {
                    serverConfigurationData = GetLocalServerLocationPorts();
                }
                catch (Exception ex)
                {
                    // An unreadable config file does not stop the job; the built location keeps
                    // its default ports.
                    serverConfigurationData = new ServerConfigurationData();
                    Log(MethodBase.GetCurrentMethod().Name,
                            "Unable to deserialize ABS Config file.  We will use default ports.", ex);
                }

                serverBackupLocation = new ServerBackupLocation
                {
                    ServerAddress = "LOCALHOST",
                    Credential = new UserAccountCredential("", "LocalUser", "local")
                };
                // Each port overrides the default only when the config file supplied a value, so a
                // partial file changes only the ports it names.
                if (serverConfigurationData.ControlPort != null) serverBackupLocation.ControlPort = (int)serverConfigurationData.ControlPort;
                if (serverConfigurationData.DataPortV5 != null) serverBackupLocation.DataPort = (int)serverConfigurationData.DataPortV5;
                if (serverConfigurationData.FilePortV5 != null) serverBackupLocation.FileTransferControlPort = (int)serverConfigurationData.FilePortV5;
                if (serverConfigurationData.FileDataPortV5 != null) serverBackupLocation.FileTransferDataPort = (int)serverConfigurationData.FileDataPortV5;

                // A local folder is identified to the server by volume serial number and
                // directory. CopiedToLocation records the folder itself, not the LOCALHOST server
                // location.
                if (tempLocation is LocalBackupLocation)
                {
                    var localLocation = (LocalBackupLocation) tempLocation;
                    sessionRepositoryDetails =
                        new SessionRepositoryDetails
                        {
                            VolumeSerialNumber = localLocation.VolumeSerialNumber,
                            CustomFolderPath = localLocation.Directory
                        };

                    ((OffsiteCopyRetrospective) Job.OperationRetrospective).CopiedToLocation = localLocation;
                    return;
                }
                // A network folder is identified by UNC path plus the share credential, which the
                // localhost server needs in order to write there.
                if (tempLocation is NetworkBackupLocation)
                {
                    var networkLocation = (NetworkBackupLocation) tempLocation;
                    sessionRepositoryDetails =
                        new SessionRepositoryDetails
                        {
                            UncNetworkPath = networkLocation.UncPath,
                            Domain = networkLocation.Credential.Domain,
                            UserName = networkLocation.Credential.Username,
                            Password = networkLocation.Credential.Password
                        };

                    ((OffsiteCopyRetrospective)Job.OperationRetrospective).CopiedToLocation = networkLocation;
                    return;
                }

                // Any other location type cannot be served through the localhost path, and the
                // location id is appended after the "|^|" separator of the error code.
                Log(MethodBase.GetCurrentMethod().Name,
                    String.Format(
                        "Unexpected Server Backup Location Type.  At this point we are expecting a Local or Network location. LocationID: {0}",
                        tempLocation.ID));
                throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_005" + "|^|" +
                                    tempLocation.ID);
            }
        }

        /// <summary>
        /// Describes the VM and each file of the newest local backup to the server, then opens a
        /// backup session, waiting for up to about a day while another "LocalUser" session is
        /// active. Once the server returns the session, it builds a SessionJob and adds it to the
        /// server's job history. A failure there becomes only a warning, while every other failure
        /// is wrapped in one exception carrying the cause as inner exception. The flag
        /// deleteVmOffsiteCopyAndStartFromScratch is passed to the server as
        /// DeleteAndStartFromScratch.
        /// </summary>
        private void PrepareBackupSession(DateTime operationTimestamp, bool deleteVmOffsiteCopyAndStartFromScratch)
        {
            const string METHOD_NAME = "PrepareBackupSession";

            try
            {
                // The VM entry takes its id, name, this run's timestamp and the local version
                // timestamp. The properties set below add host, hash, retention and seeding
                // details.
                var sessionVm = new SessionVm(
                    virtualMachine.VirtualMachineSystemId,
                    virtualMachine.VirtualMachineName,
                    operationTimestamp,
                    latestBackupHistoryEntry.VersionTimestamp);

                Log(METHOD_NAME, "Preparing backup session");

                // Generate id
                sessionId = Guid.NewGuid().ToString();

                // Create Session object 
                backupSession = new Session(authenticationResult.Token,
                    Session.SessionTypes.BackupOperation,
                    DateTime.MaxValue,
                    SessionStatus.Active,
                    sessionId,
                    authenticationResult.UserAccountId,
                    hostMachine.ClusterId,
                    Session.ClientTypes.BackupAgent);

                Log(METHOD_NAME, String.Format("Processing VM: {0}", virtualMachine.VirtualMachineSystemId));

                // The hash of the upper-cased VM system id with the current key is what
                // PreOffsiteBackupOperations compares with the server's PreviousEcHash to detect
                // changed encryption settings.
                sessionVm.LatestEcHash = hashTools.HashPassword(virtualMachine.VirtualMachineSystemId.ToUpper(), encryptionKey);
                sessionVm.HostType = hostMachine.HostType;
                sessionVm.ClusterID = Job.ClusterId;
                sessionVm.ClusterName = ""; // Never gets used in this scenario
                sessionVm.ActualHostId = hostMachine.ID;
                sessionVm.HostName = hostMachine.HostName;
                sessionVm.OperationTimeStamp = operationTimestamp;
                sessionVm.VersionTimeStamp = latestBackupHistoryEntry.VersionTimestamp;
                sessionVm.FriendlyName = latestBackupHistoryEntry.VirtualMachineName;
                sessionVm.SeedToDisk = OffsiteCopyParameters.SeedToDisk;
                sessionVm.DeleteAndStartFromScratch = deleteVmOffsiteCopyAndStartFromScratch;
                sessionVm.GuestOsRestoreExtraInfo = latestBackupHistoryEntry.GuestOsRestoreExtraInfo;
                // Retention sent to the server comes from the VM's secondary retention days, not
                // the primary setting.
                sessionVm.RetentionThresholdDays = virtualMachine.BackupSettings.SecondaryRetentionDays;
                sessionVm.HostOperatingSystem = latestBackupHistoryEntry.HostOperatingSystem;
                sessionVm.VirtualMachineHardwareVersion = latestBackupHistoryEntry.VirtualMachineHardwareVersion;

                // Assign files to the VM    
                foreach (var backupFile in backupHistoryManager.GetRestoreFileList(latestBackupHistoryEntry))
                {
                    Log(METHOD_NAME,
                        String.Format("Initialising session VM File: {0}", backupFile.BackupFileName));

                    // Files marked excluded in the history are left out of the session entirely,
                    // so they are neither sized nor transferred.
                    if (backupFile.Excluded)
                    {
                        Log(METHOD_NAME, String.Format("Skipping excluded file"));
                        continue;
                    }

                    // Time of the file's first backup, sent as LastLocalFirst. If the override
                    // file exists in the override folder, the value is sent as null instead.
                    DateTime? lastBackupOutsideStart = backupHistoryManager.GetTimeOfFirstBackup(
                        latestBackupHistoryEntry, backupFile.SourceFilePath);

                    var disableOffsiteReseedOverridePath = Paths.Combine(ProviderFactory.ProfileFolderProvider.OverrideFolderParent,
                        FileAndFolderNames.OverrideDisableOffsiteReseed);
                    if (FileOp.Exists(disableOffsiteReseedOverridePath))
                    {
                        lastBackupOutsideStart = null;
                    }

                    // Extra treatment is requested only for what the default offsite treatment has
                    // and the file lacks. Example: a file stored plain locally, with a default of
                    // compressed plus encrypted, gets both added. A file already encrypted but not
                    // compressed gets only compression. A file that already has both gets None.
                    var treatmentOptions = TreatmentType.None;

                    if (DefaultTreatments.DefaultOffsiteTreatment(backupFile.SourceFilePath).IsCompressed()
                        && !backupFile.Treatment.IsCompressed())
                    {
                        treatmentOptions = treatmentOptions.AddCompression();
                    }

                    if (DefaultTreatments.DefaultOffsiteTreatment(backupFile.SourceFilePath).IsEncrypted()
                        && !backupFile.Treatment.IsEncrypted())
                    {
                        treatmentOptions = treatmentOptions.AddEncryption();
                    }

                    Log(METHOD_NAME, "Translating Destination");

                    // A directory mappings manager is created for each file over the VM backup
                    // folder and the temporary folder. TranslateDestination uses it to map the
                    // source path to the backup file path on this machine.
                    var directoryMappingsProvider = ProviderFactory.GetDirectoryMappingsManager(vmBackupFolder,
                        temporaryFolderProvider.FolderPath,
                        ProviderFactory.BackupPathProvider.FoldersDbFileName,
                        Logger);

                    // The destination path on the local offsite machine
                    string localOffsiteFilePath = backupPathProvider.TranslateDestination(directoryMappingsProvider, backupFile.SourceFilePath);

                    Log(METHOD_NAME, String.Format("Local backup file translated to: {0}", localOffsiteFilePath));

                    // The sessionVmFile
                    var sessionVmFile = new SessionVmFile(Guid.NewGuid().ToString(),
                                                          backupFile.SourceFilePath,
                                                          treatmentOptions,
                                                          backupFile.Treatment,
                                                          backupFile.OriginalSize,
                                                          operationTimestamp,
                                                          backupFile.VersionTimestamp,
                                                          SessionVmFileStatus.Idle,
                                                          DateTime.MinValue,
                                                          false)
                    {
                        PlatformFilePath = backupFile.PlatformFilePath,
                        LocalBackupFilePath = localOffsiteFilePath,
                        FinalSize = backupFile.FinalSize,
                        Key = backupFile.Key,
                        BackupCbtStatus = backupFile.CbtStatus,
                        LastLocalFirst = lastBackupOutsideStart,
                        AutoRecoveryFile = backupFile.AutoRecoverFile
                    };
                    // Each SessionVmFile gets a new GUID id, Idle status and the file's sizes and
                    // key from the history. BackupVmFiles later uses that id to address the file
                    // on the server.
                    sessionVm.Files.Add(sessionVmFile);
                    Log(METHOD_NAME,
                        String.Format("Added Session VM File: {0} to the Session VM",
                            sessionVmFile.LocalBackupFilePath));
                }

                // Assign sessionVm to the backupSession
                backupSession.Vms.Add(sessionVm);

                // Set before the server is asked to start the session. FinaliseOffsiteBackup will
                // therefore try CloseBackupSession even when starting the session fails.
                sessionActive = true;

                // Ask the Server to start the Backup Session
                var sessionIsValid = false;

                // Only one failure is retried: the localhost "LocalUser" credential combined with
                // the reason UserHasExistingSession, meaning another agent holds the single
                // allowed session. Every other failed start throws at once with its return result
                // and code.
                var waitingCount = 0;
                while (sessionIsValid == false)
                {
                    // The count grows by one per 60-second wait and the check throws once it
                    // passes 1440. That allows 1441 waits, about 24 hours, before giving up.
                    if (waitingCount > 1440)
                    {
                        throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_236");
                    }
                    ProgressObject.CurrentSubOperationCode = "STARTINGBACKUPSESSION";
                    ProgressObject.ShowMarquee = true;
                    ProgressObject.AllowAbort = false;

                    SetProgressObject(ProgressObject);

                    Log(METHOD_NAME, "Calling StartBackupSession");

                    Session startedSession;
                    DisallowStartSessionReason disallowStartSessionReason;

                    var result = serverProviderFactory.WanBackupOperationsProxy.StartBackupSession(connectionDetails, backupSession,
                        out startedSession, out disallowStartSessionReason, sessionRepositoryDetails);
                    
                    // A null session counts as a failure even when the return result is Success,
                    // because the returned session replaces the local one.
                    if (result.ReturnResult != RemoteReturnResult.Success || startedSession == null)
                    {
                        if (serverBackupLocation != null
                            && serverBackupLocation.Credential != null
                            && serverBackupLocation.Credential.Username.Equals("LocalUser", StringComparison.OrdinalIgnoreCase) 
                                && disallowStartSessionReason == DisallowStartSessionReason.UserHasExistingSession)
                        {
                            Log(METHOD_NAME, string.Format("Cannot start backup session since the user already has an existing session"));

                            ProgressObject.CurrentSubOperationCode = "WAITINGFORACTIVESESSION";
                            ProgressObject.ShowMarquee = true;
                            ProgressObject.AllowAbort = true;
                            ProgressObject.FileTotal = 0;

                            SetProgressObject(ProgressObject);

                            waitingCount++;
                            // The wait is 60 sleeps of one second each, with an abort check every
                            // second. Abort is allowed only during this wait, so a user can cancel
                            // a long queue.
                            for (int i = 0; i < 60; i++)
                            {
                                CheckControllerAbort();
                                Thread.Sleep(1000);
                            }
                        }
                        else
                        {
                            Log(METHOD_NAME,
                                string.Format(
                                    "Failed to remotely start backup session. ReturnResult = {0}, ReturnCode = {1}",
                                    result.ReturnResult,
                                    result.ReturnCode));

                            throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_008" + "|^|" +
                                                result.ReturnResult + "|^|" +
                                                result.ReturnCode);
                        }
                    }
                    else
                    {
                        // The server's session replaces the locally built one, so later checks
                        // read server-filled values such as FreeSpaceAvailable and the VM's
                        // previous hash.
                        backupSession = startedSession;
                        sessionIsValid = true;
                    }
                }
                Log(METHOD_NAME, "Opened Session");

                // Build the sessionJob
                try
                {
                    // Source, destination and host details come from Job and from the
                    // retrospective filled in InitialiseLocations and
                    // SetServerActiveBackupLocation. This block therefore cannot run before those
                    // have set CopiedFromLocation, CopiedToLocation and Host.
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

                    // Directory holds the folder for a local source, the UNC path for a network
                    // source, and the server address for a server source. DeviceId and the
                    // connected host name are filled only for local sources.
                    if (((OffsiteCopyRetrospective) Job.OperationRetrospective).CopiedFromLocation.LocationType == LocationType.Local)
                    {
                        var copiedFromLocation = (LocalBackupLocation) ((OffsiteCopyRetrospective) Job.OperationRetrospective).CopiedFromLocation;
                        sessionJob.Directory = copiedFromLocation.Directory;
                        sessionJob.DeviceId = copiedFromLocation.DeviceId;
                        var host = copiedFromLocation.ConnectedToHost;
                        if (host != null) sessionJob.ConnectedToHostName = host.HostName;
                    }
                    else if (((OffsiteCopyRetrospective) Job.OperationRetrospective).CopiedFromLocation.LocationType ==
                             LocationType.Network)
                    {
                        var copiedFromLocation = (NetworkBackupLocation) ((OffsiteCopyRetrospective) Job.OperationRetrospective).CopiedFromLocation;
                        sessionJob.Directory = copiedFromLocation.UncPath;
                    }
                    else if (((OffsiteCopyRetrospective) Job.OperationRetrospective).CopiedFromLocation.LocationType ==
                             LocationType.Server)
                    {
                        var copiedFromLocation =
                            (ServerBackupLocation) ((OffsiteCopyRetrospective) Job.OperationRetrospective).CopiedFromLocation;
                        sessionJob.Directory = copiedFromLocation.ServerAddress;
                    }

                    // A failed AddJobToHistory throws into the catch just below, so it ends as a
                    // warning rather than failing the job.
                    var retAddToHistory = serverProviderFactory.WanBackupOperationsProxy.AddJobToHistory(connectionDetails, sessionJob);
                    if (retAddToHistory.ReturnResult != RemoteReturnResult.Success)
                    {
                        Log(METHOD_NAME,
                            string.Format(
                                "Could not add InProgress job to ABS Job History. ReturnResult={0}, ReturnCode={1}",
                                retAddToHistory.ReturnResult,
                                retAddToHistory.ReturnCode));
                        throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_040" + "|^|" +
                                            retAddToHistory.ReturnResult + "|^|" +
                                            retAddToHistory.ReturnCode);
                    }
                    Log(METHOD_NAME, "InProgress Job Added in ABS History");
                }
                catch (Exception ex)
                {
                    // Any failure while recording the job, including a null reference while
                    // building SessionJob, adds a warning-severity message. jobHistoryWarningAdded
                    // is set, and the session stays open for the transfer.
                    Log(METHOD_NAME, "InProgress Job coult no be added to ABS History", ex);
                    var errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_234", ex),
                    Job.ID, ErrorMessageOperationType.LocationAndVm, ErrorMessageSeverity.Warning);
                    AddErrorMessage(errorMessage);
                    jobHistoryWarningAdded = true;
                }
                
            }
            catch (Exception ex)
            {
                // Everything else, including running out of wait time or a refused start, is
                // wrapped into one exception with the original as InnerException.
                Log(METHOD_NAME, "Failed to prepare backup session");
                throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_009", ex);
            }
        }

        /// <summary>
        /// Finds the stored reset flag for a destination. A converted network location is first
        /// mapped back to its unshared original, because flags are stored against original
        /// locations. Matching uses the identity fields for each type: volume serial plus directory
        /// for local, UNC path for network, address plus username for server. All comparisons
        /// ignore case. No match returns a new default ResetFlag rather than null.
        /// </summary>
        private ResetFlag GetResetFlagBasedOnLocation(BackupLocation location)
        {
            var currentFlags = new List<ResetFlag>();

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

            // Only use the original Local or Network Locations.  If the original was a LocalBackup type that we converted,
            // we need to revert back before trying to find associated flags.
            var locationForMatching = backupLocationsUnshared.ContainsKey(location)
                ? backupLocationsUnshared[location]
                : location;

            // Only flags preloaded by GetConfigurationData are searched, which are already limited
            // to this cluster and VM and to non-primary flags. This loop then narrows them to the
            // one location.
            foreach (var resetFlag in OffsiteCopyPreloadedConfig.ResetFlags)
            {
                if (locationForMatching is LocalBackupLocation)
                {
                    var localLocation = locationForMatching as LocalBackupLocation;
                    Log(MethodBase.GetCurrentMethod().Name, "localLocation.VolumeSerialNumber: " + localLocation.VolumeSerialNumber);
                    Log(MethodBase.GetCurrentMethod().Name, "localLocation.Directory: " + localLocation.Directory);
                    if (resetFlag.LocalLocationVolumeSerialNumber.Equals(localLocation.VolumeSerialNumber,
                        StringComparison.OrdinalIgnoreCase) &&
                        resetFlag.LocalLocationDirectory.Equals(localLocation.Directory, StringComparison.OrdinalIgnoreCase))
                    {
                        currentFlags.Add(resetFlag);
                        Log(MethodBase.GetCurrentMethod().Name, "Matching Reset Flag found");
                    }
                }
                else if (locationForMatching is NetworkBackupLocation)
                {
                    var networkLocation = locationForMatching as NetworkBackupLocation;
                    Log(MethodBase.GetCurrentMethod().Name, "networkLocation.UncPath: " + networkLocation.UncPath);
                    if (resetFlag.NetworkLocationUncPath.Equals(networkLocation.UncPath, StringComparison.OrdinalIgnoreCase))
                    {
                        currentFlags.Add(resetFlag);
                        Log(MethodBase.GetCurrentMethod().Name, "Matching Reset Flag found");
                    }
                }
                else if (locationForMatching is ServerBackupLocation)
                {
                    var serverLocation = locationForMatching as ServerBackupLocation;
                    Log(MethodBase.GetCurrentMethod().Name, "serverLocation.ServerAddress: " + serverLocation.ServerAddress);
                    if (serverLocation.Credential != null)
                    {
                        Log(MethodBase.GetCurrentMethod().Name, "serverLocation.UserName: " + serverLocation.Credential.Username);
                    }
                    else
                    {
                        Log(MethodBase.GetCurrentMethod().Name, "serverLocation.Credential: NULL");
                    }
                    if (resetFlag.ServerLocationAddress.Equals(serverLocation.ServerAddress, StringComparison.OrdinalIgnoreCase) &&
                        resetFlag.ServerLocationUserName.Equals(serverLocation.Credential.Username, StringComparison.OrdinalIgnoreCase))
                    {
                        currentFlags.Add(resetFlag);
                        Log(MethodBase.GetCurrentMethod().Name, "Matching Reset Flag found");
                    }
                }
            }

            // First check if we have a flag or not
            if (currentFlags.Count == 0)
            {
                // A fresh ResetFlag is returned so that callers such as PreOffsiteBackupOperations
                // and DoWork can read its properties without a null check.
                Log(MethodBase.GetCurrentMethod().Name,
                    "No reset flags found for this vm, cluster, location combination.");
                return new ResetFlag();
            }

            // Then check if we have more than one
            if (currentFlags.Count > 1)
            {
                // When several match, the first one in the preloaded order is used.
                Log(MethodBase.GetCurrentMethod().Name,
                    "Multiple reset flags found for the same location, vm, cluster combination.  Using first reset flag.");
                // This should never happen if delete is done properly but at least we recover
                return currentFlags.First();
            }

            // One flag then
            Log(MethodBase.GetCurrentMethod().Name,
                "One reset flag found for this vm, cluster, location combination.");
            return currentFlags.First();
        }

        /// <summary>
        /// Builds the flag DoWork saves after a run, keyed by cluster, VM and the destination's
        /// identity fields. IsPrimaryLocation is always false here, which puts it in the set
        /// GetConfigurationData loads for the next offsite run. The identity fields set per type
        /// mirror those GetResetFlagBasedOnLocation matches on, so a saved flag is found again next
        /// time.
        /// </summary>
        private ResetFlag CreateResetFlag(string cluserId, string vmId, BackupLocation location, bool backupTaken,
            bool resetRequired, ResetBackupReason resetRequiredReason, bool resetPermissionGranted,
            bool forceResetOnNextBackup)
        {
            var currentFlag = new ResetFlag()
            {
                BackupTaken = backupTaken,
                ClusterId = cluserId,
                VirtualMachineSystemId = vmId,
                ForceReset = forceResetOnNextBackup,
                ResetPermissionGranted = resetPermissionGranted,
                ResetRequired = resetRequired,
                ResetRequiredReason = resetRequiredReason,
                IsPrimaryLocation = false
            };

            if (location == null)
            {
                throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_063");
            }
            // Only the fields for the location's own type are filled; the others keep their
            // defaults.
            if (location is LocalBackupLocation)
            {
                var localLocation = location as LocalBackupLocation;
                Log(MethodBase.GetCurrentMethod().Name, "localLocation.VolumeSerialNumber: " + localLocation.VolumeSerialNumber);
                Log(MethodBase.GetCurrentMethod().Name, "localLocation.Directory: " + localLocation.Directory);
                currentFlag.LocationType = LocationType.Local;
                currentFlag.LocalLocationVolumeSerialNumber = localLocation.VolumeSerialNumber;
                currentFlag.LocalLocationDirectory = localLocation.Directory;
            }
            else if (location is Contracts.Data.Config.NetworkBackupLocation)
            {
                var networkLocation = location as Contracts.Data.Config.NetworkBackupLocation;
                Log(MethodBase.GetCurrentMethod().Name, "networkLocation.UncPath: " + networkLocation.UncPath);
                currentFlag.LocationType = LocationType.Network;
                currentFlag.NetworkLocationUncPath = networkLocation.UncPath;
            }
            else if (location is ServerBackupLocation)
            {
                var serverLocation = location as ServerBackupLocation;
                Log(MethodBase.GetCurrentMethod().Name, "serverLocation.ServerAddress: " + serverLocation.ServerAddress);
                if (serverLocation.Credential != null)
                {
                    Log(MethodBase.GetCurrentMethod().Name, "serverLocation.UserName: " + serverLocation.Credential.Username);
                }
                else
                {
                    Log(MethodBase.GetCurrentMethod().Name, "serverLocation.Credential: NULL");
                }
                currentFlag.LocationType = LocationType.Server;
                currentFlag.ServerLocationAddress = serverLocation.ServerAddress;
                currentFlag.ServerLocationUserName = serverLocation.Credential.Username; 
            }
            return currentFlag;
        }

        /// <summary>
        /// Takes an offsite backup
        /// </summary>
        private void BackupVmFiles(SessionVm sessionVm) 
        {
            // Transfers every file of the session VM that needs an update. It calls StartVmBackup
            // on the server, collects any retention result it returns, checks seeding threshold
            // and free space unless seeding to disk, then runs one data transfer per file.
            // EndVmBackup follows in a finally once the transfer phase has been entered. A failed
            // transfer is wrapped in one exception, except a user stop, which is rethrown as is.
            const string METHOD_NAME = "BackupVmFiles";

            Log(METHOD_NAME, string.Format("Started VM backup for {0} ({1})", sessionVm.FriendlyName, sessionVm.ID));

            RetentionResults staleRetentionResult;  // This will not be processed on the remote machine for Offsite copies

            // If the server refuses to start the VM backup, the method throws before
            // rollbackTransactionStarted is set and before the finally that calls EndVmBackup. No
            // remote rollback follows for this case.
            var svmResult = serverProviderFactory.WanBackupOperationsProxy.StartVmBackup(connectionDetails, sessionId, sessionVm.ID,
                out staleRetentionResult);

            // If error - stop executing
            if (svmResult.ReturnResult != RemoteReturnResult.Success)
            {
                Log(METHOD_NAME,
                    string.Format("Failed to remotely start VM backup. Return Code: {0}, Return Result: {1}",
                        svmResult.ReturnCode, svmResult.ReturnResult));

                throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_010" + "|^|" +
                                    svmResult.ReturnResult + "|^|" +
                                    svmResult.ReturnCode);
            }
            // This is the first and only call to offsite retention
            // Handle maintained backup history entries if they exist
            if (staleRetentionResult != null
                && staleRetentionResult.MaintainedBackupHistoryEntries != null 
                && staleRetentionResult.MaintainedBackupHistoryEntries.Any())
            {
                // If we are doing a start from scratch (which means that the remote machine had nothing for offsite copy to re-seed from),
                // the staleRetentionResult.MaintainedBackupHistoryEntries will have one entry with a DateTime.MaxValue as a
                // OperationTimestamp.  We are saving this as a backup history entry in order to preserve backup search
                // functionality so that we can display the correct secondary location when required instead of displaying
                // UNKNOWN (which it would do for an offsite only restore point).
                // Obviously, as we cannot write empty restore points, we need to override the
                // VersionTimestamp in this specific case and add that to the history.

                var backupHistoryEntryToOverride =
                    staleRetentionResult.MaintainedBackupHistoryEntries.FirstOrDefault(
                        x => x.OperationTimestamp.Date == DateTime.MaxValue.Date);

                if (backupHistoryEntryToOverride != null)
                {
                    Log(METHOD_NAME,
                        String.Format(
                            "Start From Scratch backup history entry has been found. Overriding VersionTimestamp with the Job OperationTime: {0}",
                            Job.OperationTime));
                    // After this override, the maintained history is replaced by a single entry
                    // stamped with the job's operation time, so the local history can record where
                    // this VM's offsite copy lives.
                    backupHistoryEntryToOverride.VersionTimestamp = Job.OperationTime;

                    // Replace it with the same thing but the version now (overrides DateTime.MaxValue entry)
                    List<BackupHistory> newMaintainedBackupHistoryEntry = new List<BackupHistory>()
                    {
                       new BackupHistory(DateTime.MaxValue, Job.OperationTime)
                    };

                    // Recreate RetentionResults
                    staleRetentionResult = new Contracts.Data.Controllers.Retention.RetentionResults(null,
                        newMaintainedBackupHistoryEntry);
                }

                Log(MethodBase.GetCurrentMethod().Name,
                    "Adding Maintained Backup History Entries to RetentionResults before starting Offsite Backup");
                // Added before any file is sent, so the retention result reaches the operation
                // result even if the transfer fails later.
                RetentionResults.Add(staleRetentionResult);
            }

            bool backupPerformedOk = false;
            WcfOptions wcfOptions;
            IPersistentTemporaryFolderProvider folderProvider = null;
            DataTransferDescriptor dataTransferDescriptor;
            IDataTransferProvider dataTransferProvider;
            BaseResult dataTransferResult;
            long discarded = 0, sourceFinalSize = 0, sourceDeltaSize = 0, changeSizeTransmitted = 0, changeSizeDelta = 0, changeSizeFinal = 0;

            RetentionResults retentionResult = null;

            try
            {
                // Set at the start of the transfer phase, before the size checks. A failed seeding
                // or free-space check therefore also triggers a remote rollback in
                // FollowUpOperations.
                rollbackTransactionStarted = true;

                // Seeding to disk skips both checks. Otherwise the required size is estimated once
                // and used for the threshold check and the free-space check.
                if (sessionVm.SeedToDisk == false)
                {
                    // MUST CHECK SEEDING THRESHOLD
                    Log(MethodBase.GetCurrentMethod().Name, String.Format("Session VM is not a Seed to Disk - Must check Seeding Threshold and Session Free Space"));
                    var sizeRequired = GetSizeRequired(sessionVm);
                    CheckSeedingThreshold(sizeRequired);
                    var disablFreeSpaceOverridePath = Paths.Combine(ProviderFactory.ProfileFolderProvider.OverrideFolderParent,
                        FileAndFolderNames.OverrideFreeSpaceFile);
                    // If the override file exists in the override folder, the free-space check is
                    // skipped but the seeding threshold still applies.
                    if (!FileOp.Exists(disablFreeSpaceOverridePath))
                    {
                        CheckSessionFreeSpace(sizeRequired);
                    }
                    else
                    {
                        Log(METHOD_NAME, "OVERRIDING FREE SPACE CHECK");
                    }
                }

                // Backup Start
                ProgressObject.Current = 0;
                ProgressObject.Total = 0;
                ProgressObject.CurrentSubOperationCode = "TRANSFERRING";
                // FileTotal counts only files needing an update, matching the FileCurrent
                // increments made in the loop below.
                ProgressObject.FileTotal = sessionVm.Files.Count(file => file.RequiresUpdate);
                SetProgressObject(ProgressObject);

                foreach (var file in sessionVm.Files)
                {
                    if (!file.RequiresUpdate)
                    {
                        Log(METHOD_NAME,
                            String.Format("File: {0} does not require update", file.OriginalFilePath));
                        continue;
                    }

                    ProgressObject.FileCurrent += 1;
                    ProgressObject.ShowMarquee = true;
                    ProgressObject.AllowAbort = false;
                    ProgressObject.CurrentFilePath = file.OriginalFilePath;
                    ProgressObject.ShowingCurrentInBytes = false;
                    SetProgressObject(ProgressObject);

                    Log(METHOD_NAME, String.Format("Backing up file: {0}", file.OriginalFilePath));
                    Log(METHOD_NAME, String.Format("Destination: {0}", file.LocalBackupFilePath));

                    CheckControllerAbort();

                    // Checked again per file, in case a file's treatment needs encryption and no
                    // key is present.
                    if (file.TreatmentOptions.IsEncrypted() && string.IsNullOrEmpty(encryptionKey))
                    {
                        Log(METHOD_NAME, String.Format("Offsite backup must be encrypted"));
                        throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_011");
                    }
                    Logger.StartRegion(
                        Logger.GetTypeMethodLabel(GetType().ToString(), METHOD_NAME),
                        "Processing offsite data transfer for: " + file.OriginalFilePath);

                    try
                    {
                        // The options carry the session, VM and file ids so the server can place
                        // the incoming data. ServerSide false and PushToClient null mark this as
                        // the sending end.
                        wcfOptions = new WcfOptions
                        {
                            ServerSide = false,
                            ServerBackupLocation = serverBackupLocation,
                            PushToClient = null,
                            WanConnectionDetails = connectionDetails,
                            SessionId = sessionId,
                            VmId = sessionVm.ID,
                            FileId = file.ID
                        };

                        // A persistent temporary folder is created only for delta-type files. It
                        // is deleted only after a completed transfer, so it stays on disk after a
                        // failure.
                        folderProvider = SourceFileTypes.IsFileDeltaType(file.OriginalFilePath) ? ProviderFactory.GetIPersistentTempFolderProvider(Logger, FileAndFolderNames.DataTransferTemp, "") : null;
                        
                        // The descriptor sends the original file to the translated local backup
                        // path, using the file's TakeFullBackup flag and delta type, the session's
                        // operation timestamp, the requested treatment, the key and the
                        // verification database in the VM backup folder.
                        dataTransferDescriptor = DataTransferDescriptor.GetBackupDescriptor(file.OriginalFilePath,
                            file.OriginalFilePath,
                            file.LocalBackupFilePath,
                            file.TakeFullBackup, 
                            file.TakeFullBackup, 
                            SourceFileTypes.IsFileDeltaType(file.OriginalFilePath), 
                            false, 
                            sessionVm.OperationTimeStamp,
                            file.VersionTimeStamp, 
                            DateTime.MinValue,
                            DateTime.MinValue, 
                            DateTime.MinValue, 
                            file.TreatmentOptions, 
                            folderProvider == null ? "" : folderProvider.FolderPath, 
                            encryptionKey,
                            Paths.Combine(vmBackupFolder, FileAndFolderNames.VerificationDatabase), 
                            false, "", false, wcfOptions, ProviderFactory.PathTimestampProvider, 
                            BackupProvider, ProviderFactory.ProfileFolderProvider, Logger);

                        dataTransferProvider = ProviderFactory.GetDataTransferProviderInstance(dataTransferDescriptor);
                        // Progress arrives two ways: pushed through this event and polled once a
                        // second in the loop below. Both feed CommonDtProgressHandler.
                        dataTransferProvider.DataTransferProgressEvent += dtProvider_DataTransferProgressEvent;
                        dataTransferProvider.ProcessFile(METHOD_NAME);
                        // ProcessFile returns while the transfer is still running. The loop polls
                        // once a second, forwarding progress and letting CheckAbortPauseThrottle
                        // act, until the result is no longer Processing.
                        while (true)
                        {
                            Thread.Sleep(1000);
                            CommonDtProgressHandler(dataTransferProvider.GetProgress());

                            dataTransferResult = dataTransferProvider.GetResult();
                            CheckAbortPauseThrottle(dataTransferProvider);

                            if (dataTransferResult != BaseResult.Processing)
                            {
                                break;
                            }
                        }
                        // Unsubscribed before the result is examined, so a failed file does not
                        // leave a handler attached.
                        dataTransferProvider.DataTransferProgressEvent -= dtProvider_DataTransferProgressEvent;

                        switch (dataTransferResult)
                        {
                            case BaseResult.Completed:
                                dataTransferProvider.GetFileSizes(
                                    ref discarded,
                                    ref changeSizeTransmitted,
                                    ref changeSizeDelta,
                                    ref changeSizeFinal,
                                    ref sourceDeltaSize,
                                    ref sourceFinalSize,
                                    false,
                                    true);
                                // Full backups and non-delta files count their whole source size
                                // as delta and transmitted size. An incremental delta file counts
                                // the discarded figure as delta and changeSizeTransmitted as
                                // transmitted. FinalSize is always the source final size.
                                // BuildOperationResult sums these values.
                                file.DeltaSize = file.TakeFullBackup || !SourceFileTypes.IsFileDeltaType(file.OriginalFilePath) ? sourceDeltaSize : discarded;
                                file.FinalSize = sourceFinalSize; // If reseeding this must be the source size no matter compression/encryption
                                file.TransmittedSize = file.TakeFullBackup || !SourceFileTypes.IsFileDeltaType(file.OriginalFilePath) ? sourceFinalSize : changeSizeTransmitted;
                                if (folderProvider != null) folderProvider.Delete();
                                break;
                            // The provider's own exception is rethrown and then wrapped by the
                            // catch below, so the cause stays available as InnerException.
                            case BaseResult.Failed:
                                throw dataTransferProvider.GetException();

                            case BaseResult.UserStopped:
                                throw new OperationCanceledException();

                            // Any other terminal result, such as one not handled above, is treated
                            // as an error.
                            default:
                                throw new ArgumentOutOfRangeException();
                        }
                    }
                    finally
                    {
                        // The log region closes for every file, whether its transfer succeeded or
                        // threw.
                        Logger.EndRegion(
                            Logger.GetTypeMethodLabel(GetType().ToString(), METHOD_NAME),
                            "Finished processing data transfer: " + file.OriginalFilePath);
                    }
                }


                Log(METHOD_NAME, "All files have been backed up");
                backupPerformedOk = true;
            }
            catch (OperationCanceledException)
            {
                // A user stop is rethrown unwrapped so DoWork's OperationCanceledException handler
                // turns it into a UserStopped result with a warning.
                Log(METHOD_NAME, string.Format("User aborted while backing up a VM file"));
                throw;
            }
            catch (Exception ex)
            {
                Log(METHOD_NAME, string.Format("An exception has occured while backing up a VM file"));
                throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_012", ex);
            }
            finally
            {
                // EndVmBackup is called whether the transfer phase succeeded or threw, so the
                // server can close out the VM. Its retention result is gathered in both cases.
                Log(METHOD_NAME, "Calling EndVMBackup...");

                svmResult = serverProviderFactory.WanBackupOperationsProxy.EndVmBackup(connectionDetails, sessionId, sessionVm.ID, out retentionResult);
                // A failed EndVmBackup throws only after a successful transfer, because throwing
                // here during a failure would replace the exception already in flight.
                if (svmResult.ReturnResult != RemoteReturnResult.Success)
                {
                    // If the backup succeeded, we do message just log because we cannot communicate to the server
                    // if we are in the Exception clause.  However, if the backup was a failure in it's own right
                    // we need to log additional message explaining why the end operation also failed.
                    if (backupPerformedOk)
                    {
                        Log(METHOD_NAME,
                            String.Format(
                                "Failed to remotely end the VM backup. Error code: {0}. Return Result: {1}",
                                svmResult.ReturnCode, svmResult.ReturnResult));
                        throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_013" + "|^|" +
                                            svmResult.ReturnResult + "|^|" +
                                            svmResult.ReturnCode);
                    }
                }
                Log(METHOD_NAME, "EndVmBackup returned OK");

                // A second retention result, produced when the VM backup ends, is appended after
                // the one from StartVmBackup.
                if (retentionResult != null &&
                    retentionResult.MaintainedBackupHistoryEntries != null
                    && retentionResult.MaintainedBackupHistoryEntries.Any())
                {
                    Log(MethodBase.GetCurrentMethod().Name,
                        "Adding Maintained Backup History Entries to RetentionResults after Offsite Backup completion");
                    RetentionResults.Add(retentionResult);
                }
            }
        }

        /// <summary>
        /// Forwards pushed progress to the same handler the polling loop uses. Events without
        /// progress data are ignored.
        /// </summary>
        private void dtProvider_DataTransferProgressEvent(object sender, DataTransferProgressEventArgs e)
        {
            // To get around specifically for the re-base operation which runs a progress event loop off this thread
            if (e.DataTransferProgress != null)
            {
                CommonDtProgressHandler(e.DataTransferProgress);
            }
        }

        /// <summary>
        /// Estimates the bytes the destination must receive, counting only files that need an
        /// update. Incremental delta files get a size-only transfer (SizeCheckOnly) and add its
        /// changeSizeFinal. Every other file adds OriginalSize when its previous treatment was
        /// plain text, otherwise FinalSize. Example: a plain 40 GB file, a compressed file with
        /// FinalSize 10 GB and a delta estimate of 2 GB give 52 GB.
        /// </summary>
        private long GetSizeRequired(SessionVm sessionVm)
        {
            const string METHOD_NAME = "GetSizeRequired";

            var requiredSize = 0L;
            WcfOptions wcfOptions;
            IPersistentTemporaryFolderProvider folderProvider = null;
            DataTransferDescriptor dataTransferDescriptor;
            IDataTransferProvider dataTransferProvider;
            BaseResult dataTransferResult;
            long discarded = 0;
            long changeSizeFinal = 0;

            foreach (var file in sessionVm.Files)
            {
                Log(METHOD_NAME, "Checking: " + file.OriginalFilePath);

                if (!file.RequiresUpdate)
                {
                    // Not required if no change
                    Log(METHOD_NAME, "File does not require update");
                    continue;
                }

                Log(METHOD_NAME, "File requires update");
                // Only incremental delta files need the size-only pass, because their size depends
                // on the change set. Full or non-delta files are known from the history sizes.
                if (SourceFileTypes.IsFileDeltaType(file.OriginalFilePath) &&
                    file.TakeFullBackup == false)
                {
                    // Check the compression estimate of the delta from local to remote
                    wcfOptions = new WcfOptions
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

                    folderProvider = SourceFileTypes.IsFileDeltaType(file.OriginalFilePath) ? ProviderFactory.GetIPersistentTempFolderProvider(Logger, FileAndFolderNames.DataTransferTemp, "") : null;

                    dataTransferDescriptor =
                        DataTransferDescriptor.GetBackupDescriptor(file.OriginalFilePath,
                            file.OriginalFilePath,
                            file.LocalBackupFilePath,
                            file.TakeFullBackup, 
                            file.TakeFullBackup,
                            SourceFileTypes.IsFileDeltaType(file.OriginalFilePath),
                            false,
                            file.OperationTimeStamp,
                            file.VersionTimeStamp,
                            DateTime.MinValue, 
                            DateTime.MinValue, 
                            DateTime.MinValue, 
                            file.TreatmentOptions, 
                            folderProvider == null ? "" : folderProvider.FolderPath, 
                            encryptionKey,
                            Paths.Combine(vmBackupFolder, FileAndFolderNames.VerificationDatabase), false, "", false, wcfOptions, 
                            ProviderFactory.PathTimestampProvider, null, ProviderFactory.ProfileFolderProvider, Logger);

                    // No progress event is attached and no abort check is made while estimating;
                    // the loop just polls every 500 ms until the estimate finishes.
                    dataTransferProvider = ProviderFactory.GetDataTransferProviderInstance(dataTransferDescriptor);
                    dataTransferProvider.ProcessFile(METHOD_NAME);

                    // Just wait until it completes since we only need it's estimator
                    while (true)
                    {
                        Thread.Sleep(500);
                        dataTransferResult = dataTransferProvider.GetResult();

                        // Stop waiting if the transfer completes
                        if (dataTransferResult != BaseResult.Processing)
                        {
                            break;
                        }
                    }

                    switch (dataTransferResult)
                    {
                        case BaseResult.Completed:
                           // Only changeSizeFinal is added. The temporary folder is deleted after
                           // a completed estimate, and a failure propagates to BackupVmFiles,
                           // where it is wrapped.
                           dataTransferProvider.GetChangeSizes(true, out discarded, out changeSizeFinal);
                            requiredSize += changeSizeFinal;
                            if (folderProvider != null) folderProvider.Delete();
                            break;
                        case BaseResult.Failed:
                            throw dataTransferProvider.GetException();

                        case BaseResult.UserStopped:
                            throw new OperationCanceledException();

                        default:
                            throw new ArgumentOutOfRangeException();
                    }
                }
                else
                {
                    // This branch covers full backups and non-delta files. A treated file cannot
                    // be unpacked while streaming, so its treated size is what lands on the
                    // destination.
                    Log(METHOD_NAME, "File is not delta file or full backup required");
                    
                    // We need the sizes.  If the final file is plain text, there will be no final size (only original size).
                    // If the file is compressed or encrypted, these will have to be considered in the final size
                    // as it will not be possible to decompress while streaming unless the final result is written to disk.
                    if (file.PreviousTreatmentOptions.IsPlaintext())
                    {
                        Log(METHOD_NAME, "File is plain text");
                        requiredSize += file.OriginalSize;
                        Log(METHOD_NAME, "Added: " + file.OriginalSize);
                    }
                    else
                    {
                        Log(METHOD_NAME, "File is previously treated as: " + file.PreviousTreatmentOptions);
                        requiredSize += file.FinalSize;
                        Log(METHOD_NAME, "Added: " + file.FinalSize);
                    }
                    Log(METHOD_NAME, "Size required now = " + requiredSize);
                }
            }

            return requiredSize;
        }

        /// <summary>
        /// The threshold on the server location is in gigabytes, and zero or a negative value
        /// disables the check. When exceeded, only a manually triggered job may continue; any other
        /// trigger throws with the required size and the threshold in the message.
        /// </summary>
        private void CheckSeedingThreshold(long sizeRequired)
        {
            const string METHOD_NAME = "CheckSeedingThreshold";
            Log(METHOD_NAME, "Starting seeding threshold check");
            Log(METHOD_NAME, "Total size required = " + sizeRequired);
            Log(METHOD_NAME, "Allowed seed threshold = " + serverBackupLocation.SeedingThreshold);

            var seedThresholdBytes = serverBackupLocation.SeedingThreshold;

            // The value is multiplied by 1024 three times, GB to bytes. Example: 50 becomes
            // 53,687,091,200 bytes. A 60 GB requirement then exceeds it, so a scheduled job throws
            // while a manual one continues.
            if (seedThresholdBytes > 0)
            {
                //Convert to bytes
                seedThresholdBytes *= 1024;
                seedThresholdBytes *= 1024;
                seedThresholdBytes *= 1024;
                Log(METHOD_NAME, "Seeding threshold in bytes = " + seedThresholdBytes);

                if (sizeRequired > seedThresholdBytes)
                {
                    Log(METHOD_NAME, "Threshold exceeded - trigger type = " + Job.TriggerType);
                    // only allow manual seeding if threshold is exceeded
                    // Scheduled seeding is not allowed as an exception
                    if (Job.TriggerType != TriggerType.Manual)
                    {
                        // throw an exception otherwise
                        Log(MethodBase.GetCurrentMethod().Name,
                            String.Format("Non manual trigger type not supported. Size Required: {0}, Seeding Threshold: {1}", sizeRequired, serverBackupLocation.SeedingThreshold));
                        throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_015" + "|^|" +
                                            StringUtilities.ConvertToSizeString(sizeRequired) + "|^|" +
                                            serverBackupLocation.SeedingThreshold + "GB");
                    }
                }
            }
        }

        /// <summary>
        /// Adds 5 GB of headroom to the required size and compares the sum with the free space the
        /// server reported in the session. The check fails only when the padded size is larger and
        /// the reported free space is above zero, so a server reporting zero or less skips it.
        /// </summary>
        private void CheckSessionFreeSpace(long sizeRequired)
        {
            const string METHOD_NAME = "CheckSessionFreeSpace";

            Log(METHOD_NAME, "Starting free space check");
            Log(METHOD_NAME, "Total size required = " + sizeRequired);

            //Add 5Gb for safety.  There are temporary files that don't get deleted between operations and we don't know what size they might end up because of Delta.
            const long bytesInGB = 1024 * 1024 * 1024;
            // Example: 5 × 1,073,741,824 = 5,368,709,120 bytes. With 20 GB required the padded
            // size is 26,843,545,600, which fails against 25 GB free and passes against 30 GB
            // free.
            var extraSpace = bytesInGB * 5;
            extraSpace += sizeRequired;
            // The parameter is overwritten, so the error message below reports the padded figure,
            // not the raw estimate.
            sizeRequired = extraSpace;
            Log(METHOD_NAME, "Checked safe size required as: " + extraSpace);

            Log(METHOD_NAME, "Free space on server from session = " + backupSession.FreeSpaceAvailable);

            if (extraSpace > backupSession.FreeSpaceAvailable && backupSession.FreeSpaceAvailable > 0)
            {
                Log(MethodBase.GetCurrentMethod().Name,
                    String.Format("Safe Size Required ({0}) is greater than the Free Space Available ({1}) and Free Space Available is greater than 0", extraSpace, backupSession.FreeSpaceAvailable));
                throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_016" + "|^|" +
                                    StringUtilities.ConvertToSizeString(sizeRequired) + "|^|" +
                                    StringUtilities.ConvertToSizeString(backupSession.FreeSpaceAvailable));
            }
        }

        #region Base Controller methods

        /// <summary>
        /// Builds an OffsiteCopyOperationResult
        /// </summary>
        protected BaseOperationResult BuildOperationResult(BaseResult result, bool warningIcon = false)
        {
            // Stops the active timer, so the active duration in the result is measured to this
            // call.
            Log(MethodBase.GetCurrentMethod().Name, "Building offsite backup result: " + result);
            StopActiveTime();

            var finishTime = DateTime.Now;
            SessionVm sessionVm = null;
            // File figures are filled only for a Completed result, taken from the first VM of the
            // session. Any other result reports zero files and zero sizes.
            if (result == BaseResult.Completed)
            {
                sessionVm = backupSession.Vms.FirstOrDefault();
            }
            // The file count includes files that did not need an update. Processed sizes sum
            // DeltaSize and TransmittedSize of non-config files only, while TotalSize sums
            // FinalSize over all files, config files included.
            var operationResult = new OffsiteCopyOperationResult
            {
                TimeEnded = finishTime,
                TimeStarted = Job.OperationTime,
                ActiveDuration = (long) ActiveTime.TotalSeconds,
                JobResult = result,
                TotalDuration = (long) finishTime.Subtract(Job.OperationTime).TotalSeconds,
                VssResult = SnapshotResult.Completed,
                FilesProcessedCount = (result == BaseResult.Completed && sessionVm != null)
                    ? sessionVm.Files.Count : 0,
                OriginalSizeProcessed =
                    (result == BaseResult.Completed && sessionVm != null)
                        ? sessionVm.Files.Where(file => !SourceFileTypes.IsConfigFile(file.OriginalFilePath)).Sum(file => file.DeltaSize)
                        : 0,
                TreatedSizeProcessed =
                    (result == BaseResult.Completed && sessionVm != null)
                        ? sessionVm.Files.Where(file => !SourceFileTypes.IsConfigFile(file.OriginalFilePath)).Sum(file => file.TransmittedSize)
                        : 0,
                TotalSize =
                    (result == BaseResult.Completed && sessionVm != null)
                        ? sessionVm.Files.Sum(file => file.FinalSize)
                        : 0,
                HasWarnings = warningIcon,
                RetentionResults = RetentionResults,
                SplaLicense = splaLicense,
                LicenseKey = licenseKey
            };

            return operationResult;
        }

        #endregion

        #region Static Methods

        /// <summary>
        /// Loads everything the controller needs from the configuration database in one read unit
        /// of work: host, license details, VM, encryption key and reset flags. A missing host or VM
        /// throws with its id after the "|^|" separator. License problems only null the license
        /// details. The result is what InitialiseLocations expects in Job.PreloadedConfig.
        /// </summary>
        public static BasePreloadedConfig GetConfigurationData(Job job, IConfig config,
                                                               ILicensing licensingProvider, ILogProvider logProvider)
        {
            var preloadedConfig = new OffsiteCopyPreloadedConfig();
            using (var dbContext = config.DbContext)
            {
                using (var uow = dbContext.CreateUnitOfWork(true))
                {
                    // Get Host
                    preloadedConfig.HostMachine = uow.Hosts.Get(job.HostId, false);

                    if (preloadedConfig.HostMachine == null)
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                            String.Format("HostID: {0} does not exist", job.HostId));
                        throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_017" + "|^|" +
                                            job.HostId);
                    }
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                        String.Format("Host {0} found from config db",
                            preloadedConfig.HostMachine.HostLabel));

                    try
                    {
                        preloadedConfig.LicenseDetails = uow.Licenses.Get(preloadedConfig.HostMachine.LicenseKeyId);

                        // Non-starter licenses are verified and replaced by the verified details.
                        // Starter edition details are kept as stored.
                        if (preloadedConfig.LicenseDetails != null && preloadedConfig.LicenseDetails.Edition !=
                            LicenseKeyEdition.StarterEdition)
                        {
                            LicenseDetails outLicenseDetails;
                            CannotUseLicenseKeyReason outReason;

                            licensingProvider.VerifyLicenseKey(preloadedConfig.LicenseDetails.SignedLicenseKey,
                                preloadedConfig.LicenseDetails.Deactivated,
                                preloadedConfig.LicenseDetails.DeactivationDate,
                                out outLicenseDetails, out outReason);

                            // Better to change it to match the server
                            preloadedConfig.LicenseDetails = outLicenseDetails;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any license failure leaves LicenseDetails null and continues, so
                        // splaLicense and licenseKey keep their defaults in InitialiseLocations.
                        preloadedConfig.LicenseDetails = null;
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                            "Failed to get license details.  For now we will NULL the key only.", ex);
                    }

                    // Get VirtualMachine
                    preloadedConfig.VirtualMachine = uow.VirtualMachines.Get(job.VirtualMachineDbId, false);

                    if (preloadedConfig.VirtualMachine == null)
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                            String.Format("VirtualMachineSystemID: {0} does not exist",
                                job.VirtualMachineSystemId));
                        throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_018" + "|^|" +
                                            job.VirtualMachineSystemId);
                    }
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                        String.Format("VM {0} found from config db",
                            preloadedConfig.VirtualMachine.VirtualMachineName));

                    // Get encryption key
                    if (!string.IsNullOrEmpty(preloadedConfig.VirtualMachine.EncryptionKeyOverride))
                    {
                        // Key precedence: the VM's override, then the host's override, then the
                        // master key from the database.
                        preloadedConfig.EncryptionKey = preloadedConfig.VirtualMachine.EncryptionKeyOverride;
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                            "Retrieved VM Encryption Key Override");
                    }
                    else if (!string.IsNullOrEmpty(preloadedConfig.HostMachine.EncryptionKeyOverride))
                    {
                        preloadedConfig.EncryptionKey = preloadedConfig.HostMachine.EncryptionKeyOverride;
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                            "Retrieved Host Encryption Key Override");
                    }
                    else
                    {
                        preloadedConfig.EncryptionKey = uow.MasterEncryptionKeys.Get().Key;
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Retrieved master encryption key");
                    }

                    //Get reset flags
                    var currentFlagsList = uow.ResetFlags.Get(
                        new ClusterVmIdentifier
                        {
                            ClusterId = preloadedConfig.HostMachine.ClusterId,
                            VirtualMachineSystemId = job.VirtualMachineSystemId,
                        });

                    // Flags are fetched by cluster and VM, and only non-primary ones are kept.
                    // These are the kind CreateResetFlag writes for offsite destinations.
                    preloadedConfig.ResetFlags = new List<ResetFlag>();
                    foreach (var resetFlag in currentFlagsList.Where(resetFlag => resetFlag.IsPrimaryLocation == false))
                    {
                        preloadedConfig.ResetFlags.Add(resetFlag);
                    }

                    logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                        "Retrieved ResetFlags");
                }
            }
            return preloadedConfig;
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope",
            Justification = "Dispose is called in method")]
        public static IEnumerable<LocalBackupLocation> GetShareableBackupLocations(Job job, IConfig config,
            IShareableLocationProvider shareableLocationProvider,
            ILogProvider logProvider)
        {
            // Lists the local locations that must be shared with the host before a remote run: the
            // override when it is local, then every local location in the primary and secondary
            // pools for which MustShare is true. Host and VM are read in two separate units of
            // work.
            const string METHOD_NAME = "GetShareableBackupLocations";

            logProvider.Trace(METHOD_NAME, "Getting local backup locations to check for required sharing");
            Host hostMachine;
            using (var dbContext = config.DbContext)
            {
                using (var uow = dbContext.CreateUnitOfWork(true))
                {
                    hostMachine = uow.Hosts.Get(job.HostId, false);
                }
            }

            var results = new List<LocalBackupLocation>();

            // Overide location check
            var operationParameters = (OffsiteCopyParameters) job.OperationParameters;
            if (operationParameters.OffsiteLocationOverride != null &&
                operationParameters.OffsiteLocationOverride is LocalBackupLocation)
            {
                var location = (LocalBackupLocation) operationParameters.OffsiteLocationOverride;
                if(shareableLocationProvider.MustShare(hostMachine, location))
                {
                    results.Add(location);
                }
            }

            using (var dbContext = config.DbContext)
            {
                using (var uow = dbContext.CreateUnitOfWork(true))
                {
                    var vm = uow.VirtualMachines.Get(job.VirtualMachineDbId, false);

                    var allLocations = new List<LocalBackupLocation>();
                    allLocations.AddRange(vm.PrimaryRepositoryPool.BackupLocations
                        .OfType<LocalBackupLocation>());
                    allLocations.AddRange(vm.SecondaryRepositoryPool.BackupLocations
                        .OfType<LocalBackupLocation>());

                    foreach (var location in allLocations)
                    {
                        if(shareableLocationProvider.MustShare(hostMachine, location))
                        {
                            results.Add(location);
                        }
                    }
                }
            }
            return results;
        }

        public static void SetShareableBackupLocations(Job job, IConfig config,
            IEnumerable<LocalBackupLocation> updatedBackupLocations,
            ILogProvider logProvider)
        {
            // Writes back locations that now carry sharing details. Each updated location
            // replaces, by case-insensitive id, the override and the first matching entry in each
            // pool of the preloaded config. Every replaced location is then saved with
            // SetSharingDetails in a single writable unit of work.
            const string METHOD_NAME = "SetShareableBackupLocations";

            logProvider.Trace(METHOD_NAME, "Updating local locations with shared details and saving them to config");

            var tempList = new List<LocalBackupLocation>();
            var offsiteCopyParameters = (OffsiteCopyParameters)job.OperationParameters;
            var offsiteCopyPreloadedConfig = (OffsiteCopyPreloadedConfig)job.PreloadedConfig;
            foreach (var location in updatedBackupLocations)
            {
                // We overide the updated location wherever the original exists
                var tempLocation = location;

                if (offsiteCopyParameters.OffsiteLocationOverride != null 
                    && offsiteCopyParameters.OffsiteLocationOverride.ID.Equals(tempLocation.ID, StringComparison.OrdinalIgnoreCase))
                {
                    offsiteCopyParameters.OffsiteLocationOverride = tempLocation;
                    tempList.Add(tempLocation);
                }

                // Only the first entry in each pool with the same id is replaced, because the loop
                // breaks after a match.
                for (var index = 0; index < offsiteCopyPreloadedConfig.VirtualMachine.PrimaryRepositoryPool.BackupLocations.Count; index++)
                {
                    if (tempLocation.ID.Equals(offsiteCopyPreloadedConfig.VirtualMachine.PrimaryRepositoryPool.BackupLocations[index].ID,
                        StringComparison.OrdinalIgnoreCase))
                    {
                        offsiteCopyPreloadedConfig.VirtualMachine.PrimaryRepositoryPool.BackupLocations[index] = tempLocation;
                        tempList.Add(tempLocation);
                        break;
                    }
                }

                for (var index = 0; index < offsiteCopyPreloadedConfig.VirtualMachine.SecondaryRepositoryPool.BackupLocations.Count; index++)
                {
                    if (tempLocation.ID.Equals(offsiteCopyPreloadedConfig.VirtualMachine.SecondaryRepositoryPool.BackupLocations[index].ID,
                        StringComparison.OrdinalIgnoreCase))
                    {
                        offsiteCopyPreloadedConfig.VirtualMachine.SecondaryRepositoryPool.BackupLocations[index] = tempLocation;
                        tempList.Add(tempLocation);
                        break;
                    }
                }
            }

            using (var dbContext = config.DbContext)
            {
                using (var uow = dbContext.CreateUnitOfWork(false))
                {
                    // Save locations
                    uow.BackupLocations.SetSharingDetails(tempList);
                    uow.SaveChanges();
                }
            }
        }

        /// <summary>
        /// Upserts every given reset flag, such as those DoWork puts in UpdatedResetFlags, and
        /// commits them with a single SaveChanges.
        /// </summary>
        public static void SetConfigurationData(IConfig config, List<ResetFlag> resetFlags, ILogProvider logProvider)
        {
            const string METHOD_NAME = "SetConfigurationData";

            logProvider.Trace(METHOD_NAME, "Setting configuration data");

            using (var dbContext = config.DbContext)
            {
                using (var uow = dbContext.CreateUnitOfWork(false))
                {
                    foreach (var resetFlag in resetFlags)
                    {
                        uow.ResetFlags.Upsert(resetFlag);
                    }

                    // Save config to config db
                    uow.SaveChanges();
                }
            }
            logProvider.Trace(METHOD_NAME, "Configuration data saved to Config");
        }

        public static void ShareLocations(ISmbProvider smbProvider, BasePreloadedConfig preloadedConfig,
            ILogProvider logProvider)
        {
        }

        #endregion

        /// <summary>
        /// Resolves all locations and settings for the run. The order matters: shared forms are set
        /// first, then the source, then the retrospective, then the destination, which writes into
        /// the retrospective, then the reset flag and finally the key and VM folder. Each missing
        /// piece throws its own error code.
        /// </summary>
        protected void InitialiseLocations()
        {
            // Get config variables
            Log(MethodBase.GetCurrentMethod().Name, "Getting config from db");
            OffsiteCopyPreloadedConfig = Job.PreloadedConfig as OffsiteCopyPreloadedConfig;

            // When nothing was preloaded, the config is loaded now and stored on the Job, so later
            // readers of Job.PreloadedConfig see the same object.
            if (OffsiteCopyPreloadedConfig == null)
            {
                Log(MethodBase.GetCurrentMethod().Name, "PreloadedConfig is NULL. Must call GetConfigurationData");
                OffsiteCopyPreloadedConfig = (OffsiteCopyPreloadedConfig) GetConfigurationData(Job, ProviderFactory.Config,
                    ProviderFactory.LicensingProvider, Logger);

                Job.PreloadedConfig = OffsiteCopyPreloadedConfig;

                ShareLocations(ProviderFactory.SmbProvider, OffsiteCopyPreloadedConfig, Logger);
            }

            Log(MethodBase.GetCurrentMethod().Name,
                "This is a remote machine offsite copy. Setting config values from OffsiteCopyPreloadedConfig");
            hostMachine = OffsiteCopyPreloadedConfig.HostMachine;
            // A cluster id is required because it goes into the session, the reset flags and both
            // rollback calls.
            if (string.IsNullOrEmpty(hostMachine.ClusterId))
            {
                Log(MethodBase.GetCurrentMethod().Name,
                    String.Format("ClusterID does not exist"));
                throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_019");
            }

            virtualMachine = OffsiteCopyPreloadedConfig.VirtualMachine;

            if (OffsiteCopyPreloadedConfig.LicenseDetails != null)
            {
                splaLicense = OffsiteCopyPreloadedConfig.LicenseDetails.Spla;
                licenseKey = OffsiteCopyPreloadedConfig.LicenseDetails.LicenseKey;
            }
            
            Log(MethodBase.GetCurrentMethod().Name,
                String.Format("Remote Invoker Address: {0}", RemoteInvokerAddress));

            // Once this is done, all dest and source locations can be considered to be local so we avoid any cynchronisation
            // issues such as a startvmbackup from 1 computer being in effect when endvmbackup from another becomes effective etc.
            ConvertLocalSharedLocationsToNetworkLocations();

            // This will be a network path to a local directory (unshared)
            SetLocalActiveBackupLocation();

            // A null active source location stops the job.
            if (localBackupLocation == null)
            {
                Log(MethodBase.GetCurrentMethod().Name,
                    "LocalBackupLocation was not set. Offsite copy cannot be taken");
                throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_020");
            }

            // Set shared backup locations and Job history local location
            BackupLocation tempLocation;
            // Job history records the original unshared location, not the network form used for
            // access.
            if (backupLocationsUnshared.ContainsKey(localBackupLocation))
            {
                Log(MethodBase.GetCurrentMethod().Name,
                    string.Format("Shared backup location {0} found. Using unshared location {1} for JobHistory",
                        localBackupLocation.ToString(), backupLocationsUnshared[localBackupLocation].ToString()));
                tempLocation = backupLocationsUnshared[localBackupLocation];
            }
            else
            {
                Log(MethodBase.GetCurrentMethod().Name,
                    string.Format("{0} is not a shared backup location. Using it for JobHistory",
                        localBackupLocation.ToString()));
                tempLocation = localBackupLocation;
            }

            // The retrospective must exist before SetServerActiveBackupLocation, which casts it
            // and sets CopiedToLocation and user details on it.
            Job.OperationRetrospective = new OffsiteCopyRetrospective
                {
                    CopiedFromLocation = tempLocation,
                    Host = hostMachine,
                    VirtualMachine = virtualMachine
                };

            SetServerActiveBackupLocation();

            if (serverBackupLocation == null)
            {
                Log(MethodBase.GetCurrentMethod().Name,
                    "ServerBackupLocation was not set. Offsite copy cannot be taken");
                throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_021");
            }
            
            // Get reset flag but only once for this location
            ResetFlag = GetResetFlagBasedOnLocation(serverBackupLocationUnprocessed);

            // The lookup above uses the unprocessed destination rather than serverBackupLocation,
            // so a LOCALHOST location built for a folder destination still finds the flag stored
            // for that folder.
            Log(MethodBase.GetCurrentMethod().Name, "ResetFlag obtained");
            Log(MethodBase.GetCurrentMethod().Name, ResetFlag.GetLogInformation());

            Log(MethodBase.GetCurrentMethod().Name, "Job OperationRetrospective set");
            
            // An empty key stops the job, because offsite backups must be encrypted.
            encryptionKey = OffsiteCopyPreloadedConfig.EncryptionKey;
            if (string.IsNullOrEmpty(encryptionKey))
            {
                Log(MethodBase.GetCurrentMethod().Name, "Offsite backup must be encrypted");
                throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_111");
            }

            // The VM backup folder comes from the active source location. It feeds the history
            // manager, the directory mappings and the verification database path.
            vmBackupFolder = ProviderFactory.BackupPathProvider.GetBackupFolderPath(localBackupLocation, hostMachine,
                virtualMachine);
            Log(MethodBase.GetCurrentMethod().Name, "Calculated VM backup folder as: " + vmBackupFolder);
            if (vmBackupFolder == null)
            {
                Log(MethodBase.GetCurrentMethod().Name,
                    String.Format("Cannot perform an offsite copy without a VM Backup Folder"));
                throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_022");
            }
        }

        /// <summary>
        /// Prepares everything needed before files move. It loads local history and checks that the
        /// newest completed backup used the current encryption hash, then connects and
        /// authenticates. It rolls back any leftover server transaction, waiting while another
        /// "LocalUser" session is active, and opens the backup session stamped with the server's
        /// time. Finally it refuses to continue if the server's copy uses different encryption or
        /// is newer than this local version.
        /// </summary>
        protected void PreOffsiteBackupOperations()
        {
            
            Log(MethodBase.GetCurrentMethod().Name, "Started PreOffsiteBackupOperations");

            // Get local backup data
            backupHistoryManager = ProviderFactory.GetIBackupHistoryManagerInstance(vmBackupFolder,
                temporaryFolderProvider.FolderPath,
                ProviderFactory.BackupPathProvider.BackupDataDbFileName,
                Logger);

            

            Log(MethodBase.GetCurrentMethod().Name, "Getting local backup history");
            // Once the history is read, gotBackupData is set so FinaliseOffsiteBackup writes it
            // back even if a later step fails.
            backupHistoryManager.GetBackupData(true);
            gotBackupData = true;


            // Only the single newest Completed entry is used. Without one there is nothing to copy
            // and the job stops.
            latestBackupHistoryEntry =
                backupHistoryManager.GetLatestHistoryEntries(1, BaseResult.Completed, true).
                    FirstOrDefault();
            if (latestBackupHistoryEntry == null)
            {
                Log(MethodBase.GetCurrentMethod().Name,
                    "Cannot take an offsite copy since there aren't any recorded successful backups in the primary history");
                throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_023");
            }

            // Check encryption hash for source and destination backup

            string newEc = hashTools.HashPassword(virtualMachine.VirtualMachineSystemId.ToUpper(), encryptionKey);

            // A local backup without a stored hash skips the comparison. One with a different hash
            // stops the job, so the local backup has to be retaken first.
            if (!string.IsNullOrEmpty(latestBackupHistoryEntry.ECHash))
            {
                // compare against the last local backup
                if (!latestBackupHistoryEntry.ECHash.
                    Equals(newEc, StringComparison.OrdinalIgnoreCase))
                {
                    Log(MethodBase.GetCurrentMethod().Name, "START FROM SCRATCH: Detected change in Local EC hash.  We do not show a start from scratch message here but just show a normal error asking the user to retake the local backup first.");
                    throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_024");
                }
            }
            else
            {
                // we will ignore the EC hash because we have set master encryption and the local backup was not encrypted and there is nothing to check against
                Log(MethodBase.GetCurrentMethod().Name, "Local backup does not have encryption enabled but a master encryption key was found. Local EC mismatch check skipped");
            }

            Log(MethodBase.GetCurrentMethod().Name,
                OffsiteCopyParameters.SeedToDisk ? "Wan Location = Seed" : "Wan Location = Not Seed");

            // Prepare Session

            // Update progress box to show we are connecting
            ProgressObject.CurrentSubOperationCode = "CONNECTING";
            ProgressObject.ShowMarquee = true;
            ProgressObject.AllowAbort = false;

            SetProgressObject(ProgressObject);

            // Connection details come from the chosen server location, which may be the built
            // LOCALHOST one.
            connectionDetails =
                serverProviderFactory.OffsiteProvider.GetConnectionDetails(serverBackupLocation);

            Log(MethodBase.GetCurrentMethod().Name,
                "Connection Details retrieved. Authenticating");
            Log(MethodBase.GetCurrentMethod().Name,
                String.Format("Username: {0}", connectionDetails.UserName));

            // Check connection 
            var connectionTestResult = ProviderFactory.AgentEnvironmentProvider.GetServerLocationStatus(serverBackupLocation);
            // A status probe runs before connecting, so an unreachable server and a rejected login
            // fail with separate error codes.
            if (connectionTestResult.BackupLocationAvailablity == BackupLocationAvailablityStatus.NotAvailable)
            {
                Log(MethodBase.GetCurrentMethod().Name,
                    "Server Backup Location is not connected. Location can be down or not all ports are open");
                throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_233");
            }
            if (connectionTestResult.BackupLocationAvailablity == BackupLocationAvailablityStatus.Available_AuthenticationFailed)
            {
                Log(MethodBase.GetCurrentMethod().Name,
                    string.Format("Authentication for user {0} on server {1} failed", connectionDetails.UserName,
                        serverBackupLocation.ServerAddress));
                throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_232" + "|^|" +
                                    connectionDetails.UserName + "|^|" +
                                    serverBackupLocation.ServerAddress);
            }

            // Get the connection object


            authenticationResult = serverProviderFactory.OffsiteProvider.OpenConnection(connectionDetails);

            // Authentication is checked again after opening the connection, with its own error
            // code.
            if (!authenticationResult.Authenticated)
            {
                Log(MethodBase.GetCurrentMethod().Name,
                    string.Format("Authentication for user {0} on server {1} failed", connectionDetails.UserName,
                        serverBackupLocation.ServerAddress));
                throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_025" + "|^|" +
                                    connectionDetails.UserName + "|^|" +
                                    serverBackupLocation.ServerAddress);
            }

            // Rollback
            var errorOccurred = false;
            string errorMessage = null;
            string startRollbackError = null;

            Log(MethodBase.GetCurrentMethod().Name, "Performing rollback");

            // list of virtual machines in the backup session
            var virtualMachineList = new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>(virtualMachine.VirtualMachineSystemId, virtualMachine.VirtualMachineName)
                };

            // Perform the start of the rollback transaction and retry for 24 hours if it fails just because of the other agent (only 1 session at a time).  We cannot restructure this to 
            // start the session earlier and it is not worth doing it.  Note when we restructure controllers, agent operations are going to be serialised
            // anyway and we won't have to wait anyway.
            var keepWaiting = true;
            // Same wait pattern as PrepareBackupSession: it retries only for the "LocalUser"
            // credential when the inner exception message is the provider's session-busy code. It
            // sleeps 60 one-second steps with abort checks and gives up once the count passes
            // 1440, about 24 hours.
            var waitingCount = 0;
            while (keepWaiting)
            {
                try
                {

                    if (waitingCount > 1440)
                    {
                        throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_236");
                    }
                    ProgressObject.CurrentSubOperationCode = "CONNECTING";
                    ProgressObject.ShowMarquee = true;
                    ProgressObject.AllowAbort = false;

                    SetProgressObject(ProgressObject);

                    // If the StartRollbackTransaction fails because it cannot get a session, ignore this and retry for a max of 24 hours to allow the other agent session to complete.  We cannot restructure this to 
                    // start the session earlier and it is not worth doing it.  Note when we restructure controllers, agent operations are going to be serialised
                    // anyway and we won't have to wait anyway.
                    serverProviderFactory.OffsiteProvider.PerformRollback(virtualMachine.VirtualMachineSystemId, connectionDetails,
                        authenticationResult, Job.OperationTime, hostMachine.ClusterId,
                        hostMachine.HostName, out errorOccurred, out startRollbackError,
                        out errorMessage, virtualMachineList, sessionRepositoryDetails);
                    // Leaves the loop only after PerformRollback returns without throwing. Its out
                    // values are examined below.
                    keepWaiting = false;
                }
                catch (Exception ex)
                {
                    if (serverBackupLocation != null
                        && serverBackupLocation.Credential != null
                        && (serverBackupLocation.Credential.Username.Equals("LocalUser", StringComparison.OrdinalIgnoreCase)
                            && ex.InnerException != null
                            && ex.InnerException.Message == "ALTERR_OFFSITEPROVIDER_006"))
                    {
                        ProgressObject.CurrentSubOperationCode = "WAITINGFORACTIVESESSION";
                        ProgressObject.ShowMarquee = true;
                        ProgressObject.AllowAbort = true;
                        ProgressObject.FileTotal = 0;

                        SetProgressObject(ProgressObject);

                        waitingCount++;
                        for (int i = 0; i < 60; i++)
                        {
                            CheckControllerAbort();
                            Thread.Sleep(1000);
                        }
                        continue;
                    }
                    // Any other rollback exception ends the run with its original stack.
                    throw;
                }
            }

            // Update progress box to show we are connecting
            ProgressObject.CurrentSubOperationCode = "CONNECTING";
            ProgressObject.ShowMarquee = true;
            ProgressObject.AllowAbort = false;

            SetProgressObject(ProgressObject);

            if (errorOccurred)
            {
                Exception exceptionFromAgent = null;
                // The error list arrives as a base64 string. Only its first message is used, and
                // its items are turned into a chain of exceptions.
                List<ErrorMessage> errors = ErrorMessageHandler.ConvertFromBase64String(startRollbackError);

                try
                {
                    if (errors.Count > 0)
                    {
                        var errorMessageTooltip = errors[0];
                        // Items are walked from last to first, so the last item is innermost and
                        // the first is outermost. Example: items A, B, C become A with inner B,
                        // which has inner C. Each line is the error code followed by its
                        // parameters, each preceded by "|^|".
                        for (int index = errorMessageTooltip.Items.Count - 1; index > -1; index--)
                        {
                            var line = errorMessageTooltip.Items[index].ErrorCode;
                            foreach (var parameter in errorMessageTooltip.Items[index].ErrorParameters)
                            {
                                line += "|^|" + parameter;
                            }
                            exceptionFromAgent = exceptionFromAgent == null
                                ? new Exception(line)
                                : new Exception(line, exceptionFromAgent);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // If rebuilding the chain fails, the job still throws below, just without the
                    // agent's details as inner exception.
                    Log(MethodBase.GetCurrentMethod().Name,
                        "Cannot rebuild rollback exception", ex);
                }

                // If it failed due to no lock in the policy folder
                Log(MethodBase.GetCurrentMethod().Name,
                    "A rollback error has occured", exceptionFromAgent);
                throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_046", exceptionFromAgent);
            }

            Log(MethodBase.GetCurrentMethod().Name, "Rollback ready");

            // A non-empty errorMessage after a rollback that reported no error still stops the
            // job, with the message appended to the code.
            if (!string.IsNullOrEmpty(errorMessage))
            {
                Log(MethodBase.GetCurrentMethod().Name,
                    String.Format("Failed to close rollback session: {0}", errorMessage));
                throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_026" + "|^|" + errorMessage);
            }

            // Prepare backup session
            Log(MethodBase.GetCurrentMethod().Name,
                String.Format("Preparing backup session"));

            // Datetime from the server
            DateTime? serverDateTime;
            // The session timestamp comes from the server clock, and a missing value is treated as
            // a failed call.
            var preparePrepareBackupResult =
                serverProviderFactory.WanHandshakeProxy.GetServerDateTime(connectionDetails,
                    out serverDateTime);

            if (preparePrepareBackupResult.ReturnResult != RemoteReturnResult.Success ||
                !serverDateTime.HasValue)
            {
                Log(MethodBase.GetCurrentMethod().Name,
                    String.Format(
                        "Could not retrieve server time: ReturnResult = {0}, ReturnCode = {1}",
                        preparePrepareBackupResult.ReturnResult, preparePrepareBackupResult.ReturnCode));
                throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_030" + "|^|" +
                                    preparePrepareBackupResult.ReturnResult + "|^|" +
                                    preparePrepareBackupResult.ReturnCode);
            }

            // Strip fractions of a second to get a second accurate OperationTimeStamp - this is the equivalent of a job time
            var operationTimestamp = new DateTime(serverDateTime.Value.Year, serverDateTime.Value.Month,
                serverDateTime.Value.Day, serverDateTime.Value.Hour, serverDateTime.Value.Minute,
                serverDateTime.Value.Second);

            // Generate the Session from the server (files and versions are generated remotely)
            Log(MethodBase.GetCurrentMethod().Name, "Attempting to prepare backup session");
            // Fractions of a second are dropped from the server time, for example 10:15:42.873
            // becomes 10:15:42. The server is asked to delete and start from scratch only when the
            // stored flag requires a reset and permission was granted.
            PrepareBackupSession(operationTimestamp,
                (ResetFlag.ResetRequired && ResetFlag.ResetPermissionGranted));

            // Exactly one VM is expected back, because only one was sent.
            if (backupSession.Vms.Count != 1)
            {
                throw new NotSupportedException();
            }
            var sessionVm = backupSession.Vms[0];
            Log(MethodBase.GetCurrentMethod().Name,
                    String.Format("Session VM for {0} created", virtualMachine.VirtualMachineName));
            if (!OffsiteCopyParameters.SeedToDisk)
            {
                // Applies only when not seeding to disk: the server's previous hash is non-empty
                // and differs from the current one. Without reset permission, a reset is recorded
                // for the next run and the job stops. DoWork saves that as ResetRequired with
                // reason ChangeInEncryptionSettings.
                if (sessionVm.PreviousEcHash != sessionVm.LatestEcHash
                    && !string.IsNullOrEmpty(sessionVm.PreviousEcHash))
                {
                    if (!(ResetFlag.ResetRequired && ResetFlag.ResetPermissionGranted))
                    {
                        Log(MethodBase.GetCurrentMethod().Name,
                            String.Format("Encryption settings changed since last offsite backup"));
                        ResetRequiredDuringNextBackup = true;
                        ResetRequiredDuringNextBackupReason = ResetBackupReason.ChangeInEncryptionSettings;
                        throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_031");
                    }
                }
            }

            // Check if there was a more recent offsite operation than the current one
            if (sessionVm.ServerSideLastOffsiteVersionTime != null && sessionVm.ServerSideLastOffsiteVersionTime.Value.CompareTo(sessionVm.VersionTimeStamp) > 0)
            {
                // Reached when the server already holds an offsite copy with a later version time
                // than this local backup. For example, a server version of 12:00 against a local
                // version of 11:00 stops the job.
                Log(MethodBase.GetCurrentMethod().Name,
                String.Format("Local version time is older than last offsite version time: " + sessionVm.ServerSideLastOffsiteVersionTime + ", " + sessionVm.VersionTimeStamp));
                throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_231");
            }
            if (sessionVm.ServerSideLastOffsiteOperationTime != null && sessionVm.ServerSideLastOffsiteOperationTime.Value.CompareTo(sessionVm.OperationTimeStamp) > 0)
            {
                // Same guard on operation time: a server operation later than this run's
                // server-stamped timestamp stops the job with the same code.
                Log(MethodBase.GetCurrentMethod().Name,
                String.Format("Local operation time is older than last offsite version time: " + sessionVm.ServerSideLastOffsiteOperationTime + ", " + sessionVm.OperationTimeStamp));
                throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_231");
            }
            
            Log(MethodBase.GetCurrentMethod().Name, ("PreOffsiteBackupOperations Completed"));
        }

        /// <summary>
        /// Checks that a session with at least one VM exists, checks for abort, then transfers the
        /// first VM's files.
        /// </summary>
        protected void MainOffsiteBackupOperations()
        {
            Log(MethodBase.GetCurrentMethod().Name,
                    String.Format("Starting MainOffsiteBackupOperations"));

            if (backupSession == null)
            {
                Log(MethodBase.GetCurrentMethod().Name,
                    "Cannot perform an offsite copy with a null Backup Session");
                throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_032");
            }

            var sessionVm = backupSession.Vms.FirstOrDefault();
            if (sessionVm == null)
            {
                Log(MethodBase.GetCurrentMethod().Name,
                    String.Format("Cannot backup files of a null SessionVM"));
                throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_033");
            }

            CheckControllerAbort();
            BackupVmFiles(sessionVm);

            Log(MethodBase.GetCurrentMethod().Name,
                    String.Format("MainOffsiteBackupOperations Completed"));
        }

        /// <summary>
        /// Only switches progress to COMPLETING with no file counts; the session is closed later in
        /// FinaliseOffsiteBackup.
        /// </summary>
        protected void PostOffsiteBackupOperations()
        {
            // We use the PreLocalBackup OperationCode to setProgress back on the main UI.  Following is this is just a completion dialog.
            Log(MethodBase.GetCurrentMethod().Name,
                    String.Format("Started PostOffsiteBackupOperations"));

            ProgressObject.CurrentSubOperationCode = "COMPLETING";
            ProgressObject.ShowMarquee = true;
            ProgressObject.AllowAbort = false;
            ProgressObject.FileTotal = 0;

            SetProgressObject(ProgressObject);

            Log(MethodBase.GetCurrentMethod().Name,
                    String.Format("PostOffsiteBackupOperations Completed"));
        }

        /// <summary>
        /// Runs the whole job and always returns a result instead of throwing. Failures become
        /// error messages and a Failed or UserStopped result. The finally block then saves reset
        /// flags into the result, closes the session, writes history, rolls back when needed and
        /// cleans up. Any error in that cleanup also turns a Completed result into Failed.
        /// </summary>
        protected override BaseOperationResult DoWork()
        {
            ErrorMessage mainOperationErrorMessage = null;
            BaseOperationResult operationResult = null;
            try
            {
                try
                {
                    Logger.StartRegion(Logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                    "Offsite Backup Controller: Virtual Machine = " + 
                        Job.VirtualMachineSystemId + " (" 
                        + Job.VmName + ")");

                    StartActiveTime();

                    // A job cancelled before it starts goes straight to the cancel handler below
                    // and ends as UserStopped, without loading any configuration.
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

                    hashTools = new HashTools();

                    // The temporary folder is created before initialisation because the history
                    // manager and the directory mappings use it.
                    temporaryFolderProvider = ProviderFactory.GetIDisposableTempFolderProvider(Logger, "", "");
                    Log(MethodBase.GetCurrentMethod().Name,
                            "Using temporary folder: " + temporaryFolderProvider.FolderPath);

                    backupPathProvider = ProviderFactory.BackupPathProvider;

                    InitialiseParameters();

                    InitialiseLocations();

                    // Allow operation?
                    if (!AllowOperation(hostMachine, virtualMachine, localBackupLocation, serverBackupLocation, vmBackupFolder, out mainOperationErrorMessage))
                    {
                        // When AllowOperation refuses, its out message becomes the main error and
                        // no remote step runs, so FinaliseOffsiteBackup and FollowUpOperations
                        // find nothing to close or roll back.
                        operationResult = BuildOperationResult(BaseResult.Failed);
                    }
                    else
                    {
                        PreOffsiteBackupOperations();

                        // Remote output the backup file list
                        Logger.DebugLogFileList(vmBackupFolder, "Pre-offsite backup file list");

                        MainOffsiteBackupOperations();

                        PostOffsiteBackupOperations();

                        Log(MethodBase.GetCurrentMethod().Name,
                            String.Format("VM {0} has been successfully backed up", virtualMachine.VirtualMachineName));

                        operationResult = BuildOperationResult(BaseResult.Completed, WarningIcon);
                    }
                }
                catch (ControllerException ex)
                {
                    // A ControllerException brings its own message and result; a top-level code is
                    // added on top of that message.
                    mainOperationErrorMessage = ex.ErrorMessage;
                    mainOperationErrorMessage.AddTopLevelItem("ALTERR_OFFSITEBACKUPCONTROLLER_034", ErrorMessageOperationType.Vm);
                    operationResult = BuildOperationResult(ex.BaseResult);

                }
                catch (OperationCanceledException)
                {
                    // A user stop is reported with warning severity and the warning icon set, not
                    // as an error.
                    mainOperationErrorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now,
                        new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_035"), Job.ID,
                        ErrorMessageOperationType.LocationAndVm, ErrorMessageSeverity.Warning, true);
                    operationResult = BuildOperationResult(BaseResult.UserStopped, true);
                }
                catch (Exception ex)
                {
                    Log(MethodBase.GetCurrentMethod().Name, "MAIN EXCEPTION IN CONTROLLER:", ex);

                    mainOperationErrorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now,
                        new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_036", ex), Job.ID,
                        ErrorMessageOperationType.LocationAndVm, ErrorMessageSeverity.Error);
                    operationResult = BuildOperationResult(BaseResult.Failed);
                }
            }
            finally
            {
                try
                {
                    // Host and VM identity are stamped onto the main message, with empty strings
                    // in place of nulls.
                    if (mainOperationErrorMessage != null)
                    {
                        mainOperationErrorMessage.HostGuid = Job.HostId ?? "";
                        mainOperationErrorMessage.HostName = Job.HostName ?? "";
                        mainOperationErrorMessage.VmGuid = Job.VirtualMachineSystemId ?? "";
                        mainOperationErrorMessage.VmName = Job.VmName ?? "";
                        Log(MethodBase.GetCurrentMethod().Name, "MAIN EXCEPTION: Adding main error message object:");
                        AddErrorMessage(mainOperationErrorMessage);
                    }

                    // Reset flags - requires a result
                    try
                    {
                        var offsiteOperationResult = operationResult as OffsiteCopyOperationResult;

                        if (offsiteOperationResult != null)
                        {
                            // Reset flags are recomputed on every run. Any exception here, for
                            // example when the job failed before its locations were set and
                            // CreateResetFlag gets null, is only logged below.
                            offsiteOperationResult.UpdatedResetFlags.Clear();

                            // Update the reset flags
                            // The 'remote' locations are changed to locally used ones at this points.  Convert back
                            // in order to get the right reference in the database.
                            offsiteOperationResult.LocalLocationUsed = backupLocationsUnshared.ContainsKey(localBackupLocation)
                                ? backupLocationsUnshared[localBackupLocation]
                                : localBackupLocation;
                            // Both locations are mapped back to their unshared originals so the
                            // saved flag and the result refer to what is stored in the database.
                            offsiteOperationResult.OffsiteLocationUsed = backupLocationsUnshared.ContainsKey(serverBackupLocationUnprocessed)
                                ? backupLocationsUnshared[serverBackupLocationUnprocessed]
                                : serverBackupLocationUnprocessed;

                            // Handle the reset flags - only if operation succeeds - if operation results in failure, leave the flags alone!
                            if (operationResult.JobResult == BaseResult.Completed)
                            {

                                // After success the flag records a backup taken and clears
                                // ResetRequired, permission and ForceReset, so the next run starts
                                // without a reset.
                                var updateResetFlag = CreateResetFlag(
                                        hostMachine.ClusterId,
                                        virtualMachine.VirtualMachineSystemId,
                                        offsiteOperationResult.OffsiteLocationUsed,
                                        true,
                                        false,
                                        ResetBackupReason.NoResetRequired,
                                        false,
                                        false);

                                Log(MethodBase.GetCurrentMethod().Name, "Updated Reset Flag for successful backup:");
                                Log(MethodBase.GetCurrentMethod().Name, updateResetFlag.GetLogInformation());

                                offsiteOperationResult.UpdatedResetFlags.Add(updateResetFlag);
                            }
                            else
                            {
                                // After failure BackupTaken, permission and ForceReset are carried
                                // over from the loaded flag. ResetRequired and its reason come
                                // only from this run, so a stored required reset is written back
                                // as not required unless this run set it again.
                                var updateResetFlag = CreateResetFlag(
                                    hostMachine.ClusterId,
                                    virtualMachine.VirtualMachineSystemId,
                                    offsiteOperationResult.OffsiteLocationUsed,
                                    (ResetFlag != null && ResetFlag.BackupTaken),
                                    ResetRequiredDuringNextBackup,
                                    ResetRequiredDuringNextBackupReason,
                                    (ResetFlag != null && ResetFlag.ResetPermissionGranted),
                                    (ResetFlag != null && ResetFlag.ForceReset));
                                
                                Log(MethodBase.GetCurrentMethod().Name, "Updated Reset Flag for failed backup:");
                                Log(MethodBase.GetCurrentMethod().Name, updateResetFlag.GetLogInformation());

                                offsiteOperationResult.UpdatedResetFlags.Add(updateResetFlag);
                            }
                        }
                        
                    }
                    catch (Exception ex)
                    {
                        Log(MethodBase.GetCurrentMethod().Name, "CANNOT BUILD RESET FLAG", ex);
                    }

                    // Finalise runs before FollowUp, and can turn a Completed result into Failed
                    // on the same object. That change then makes FollowUpOperations perform a
                    // rollback.
                    FinaliseOffsiteBackup(operationResult, mainOperationErrorMessage);

                    FollowUpOperations(operationResult);

                    ProgressObject.CurrentSubOperationCode = "COMPLETED";
                    SetProgressObject(ProgressObject);

                    // The temporary folder is disposed only after success, so it is left on disk
                    // after a failure.
                    if (temporaryFolderProvider != null && operationResult != null &&
                        operationResult.JobResult == BaseResult.Completed)
                        ((IDisposable)temporaryFolderProvider).Dispose();
                }
                catch (Exception ex)
                {
                    // Any cleanup error adds an extra error message. If the result was Completed
                    // it is rebuilt as Failed, so a run whose cleanup failed is never reported as
                    // complete.
                    Log(MethodBase.GetCurrentMethod().Name,
                        operationResult != null && operationResult.JobResult == BaseResult.Completed ? 
                        "MAIN EXCEPTION: Adding error message encountered in finally block:" :
                            "ADDITIONAL EXCEPTION: Adding error message encountered in finally block:");


                    var eTemp = ErrorMessageHandler.BuildFromException(DateTime.Now,
                        new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_037", ex), Job.ID,
                        ErrorMessageOperationType.LocationAndVm, ErrorMessageSeverity.Error);
                    AddErrorMessage(eTemp);

                    if (operationResult != null && operationResult.JobResult == BaseResult.Completed)
                    {
                        // If we just errored here and we are trying to create a successful job well's and bounds, we need to mark it failed
                        operationResult = BuildOperationResult(BaseResult.Failed);
                    }
                }
                finally
                {
                    // The log region opened at the start of DoWork is always closed here, after
                    // cleanup.
                    Logger.EndRegion(Logger.GetTypeMethodLabel(GetType().ToString(),
                        MethodBase.GetCurrentMethod().Name),
                        "Offsite Backup Controller");

                    if (operationResult != null)
                    {
                        Log(MethodBase.GetCurrentMethod().Name,
                            "CONTROLLER RESULT = " + operationResult.JobResult);
                    }
                }
            }
            Log(MethodBase.GetCurrentMethod().Name, "Exiting DoWork");
            return operationResult;
        }

        /// <summary>
        /// Closes the server session when one was started, records the final result in the server's
        /// job history, and writes the local backup history back to disk if it was loaded. Closing
        /// failures add an error and change a Completed result to Failed in place. Job history
        /// update failures are only logged.
        /// </summary>
        protected void FinaliseOffsiteBackup(BaseOperationResult returnResult, ErrorMessage mainErrorMessage = null)
        {
            const string METHOD_NAME = "FinaliseOffsiteBackup";

            Log(METHOD_NAME, "Finalising Offsite Backup");

            try
            {
                // Without an active session nothing remote is closed. The return still passes
                // through the finally, so the local history is written whenever it was loaded.
                if (sessionActive)
                {
                    // Always close session and update relevant tables
                    Log(METHOD_NAME, "Closing Backup Session");
                    // A refused close throws to the outer catch, which adds an error and marks a
                    // Completed result as Failed.
                    var result = serverProviderFactory.WanBackupOperationsProxy.CloseBackupSession(connectionDetails, sessionId);
                    if (result.ReturnResult != RemoteReturnResult.Success)
                    {
                        Log(METHOD_NAME, string.Format("Failed to close backup session. Return Result: {0}, Return Code: {1}", result.ReturnResult, result.ReturnCode));
                        throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_038" + "|^|" +
                                            result.ReturnResult + "|^|" +
                                            result.ReturnCode);
                    }

                    // Update the job in ABS job history now that we are finishing.
                    try
                    {
                        // Final figures from the result are copied into the SessionJob built when
                        // the session opened. Any exception, including a null SessionJob when
                        // building it had failed, is caught below and only logged.
                        Job.OperationResult = returnResult;

                        Log(METHOD_NAME, "Calling UpdateJobInHistory");
                        sessionJob.JobResult = returnResult.JobResult;
                        sessionJob.ActiveDuration = returnResult.ActiveDuration;
                        sessionJob.TotalDuration = returnResult.TotalDuration;
                        sessionJob.TotalSize = returnResult.TotalSize;
                        sessionJob.TimeStarted = returnResult.TimeStarted;
                        sessionJob.TimeEnded = returnResult.TimeEnded;
                        sessionJob.TreatedSizeProcessed = returnResult.TreatedSizeProcessed;
                        sessionJob.OriginalSizeProcessed = returnResult.OriginalSizeProcessed;

                        var retUpdateJobInHistory =
                             serverProviderFactory.WanBackupOperationsProxy.UpdateJobInHistory(connectionDetails, sessionJob);
                        if (retUpdateJobInHistory.ReturnResult != RemoteReturnResult.Success)
                        {
                            Log(METHOD_NAME,
                                string.Format(
                                    "Could not update Job in ABS Job History. Will continue since operation was successful. ReturnResult={0}, ReturnCode={1}",
                                    retUpdateJobInHistory.ReturnResult,
                                    retUpdateJobInHistory.ReturnCode));
                        }
                    }
                    catch (Exception ex)
                    {
                        Log(METHOD_NAME, "ABS JobHistory could not be updated", ex);
                        if (!jobHistoryWarningAdded)
                        {
                            jobHistoryWarningAdded = true;
                        }
                        else
                        {
                            Log(METHOD_NAME, "Job History Warning already added");
                        }

                    }
                }
                else
                {
                    Log(METHOD_NAME, "No Backup Session to close");
                    return;
                }


                Log(METHOD_NAME, "Completed FinaliseOffsiteBackup");
            }
            catch (Exception ex)
            {
                // The error is added as an extra message, and the result object passed in is
                // changed directly, so DoWork and FollowUpOperations see Failed.
                var eTemp = ErrorMessageHandler.BuildFromException(DateTime.Now,
                    new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_039", ex), Job.ID,
                    ErrorMessageOperationType.LocationAndVm, ErrorMessageSeverity.Error);
                Log(MethodBase.GetCurrentMethod().Name, "ADDITIONAL EXCEPTION: Adding extra SetBackupData error message:");
                AddErrorMessage(eTemp);

                // Change the results too
                if (returnResult != null && returnResult.JobResult == BaseResult.Completed)
                {
                    // If we just errored here and we are trying to create a successful job well's and bounds, we need to mark it failed
                    Log(MethodBase.GetCurrentMethod().Name, "Changing result to FAILED");
                    returnResult.JobResult = BaseResult.Failed;
                }
                else
                {
                    Log(MethodBase.GetCurrentMethod().Name, "Result already failed. Ignoring additional error further than to add an additional error message.");
                }
            }
            finally
            {
                // History is written back only if it was loaded, even when closing the session
                // failed.
                if (gotBackupData)
                {
                    Log(MethodBase.GetCurrentMethod().Name, "Setting backup data...");
                    backupHistoryManager.SetBackupData();
                }
            }
            
            Log(METHOD_NAME, "Offsite Backup Finalised");
        }

        // This needs to be processed always
        protected void FollowUpOperations(BaseOperationResult returnResult)
        {
            const string METHOD_NAME = "FollowUpOperations";

            // A rollback runs only when the result is not Completed and the transfer phase of
            // BackupVmFiles had begun. Failures during setup, connection or session start skip it.
            Log(METHOD_NAME, "Started FollowUp Operations");
            
            // Only do rollback if we had actually touched files at any point.  If we've never touched anything, there is no
            // job policy folder and there is no possibility of the job failing since OK releases the lock when leaving.
            if (returnResult.JobResult != BaseResult.Completed && rollbackTransactionStarted)
            {
                // This rollback is from a failure or a cancel so we can't be sure that we have remote variables or haven't already performed a rollback
                try
                {
                    Log(METHOD_NAME, "Performing rollback on failed backup");

                    // Update the progress UI
                    ProgressObject.CurrentSubOperationCode = "ROLLBACK";
                    ProgressObject.ShowMarquee = true;
                    ProgressObject.AllowAbort = false;

                    SetProgressObject(ProgressObject);

                    Log(METHOD_NAME, "Performing rollback now...");
                    bool errorOccurred;
                    string errorMessage;

                    // list of virtual machines in the backup session
                    var virtualMachineList = new List<KeyValuePair<string, string>>
                    {
                        new KeyValuePair<string, string>(virtualMachine.VirtualMachineSystemId, virtualMachine.VirtualMachineName)
                    };

                    string startRollbackError;

                    Log(METHOD_NAME, "Performing Rollback");

                    // Same call and arguments as the rollback in PreOffsiteBackupOperations, made
                    // this time to undo the partial transfer.
                    serverProviderFactory.OffsiteProvider.PerformRollback(virtualMachine.VirtualMachineSystemId,
                        connectionDetails,
                        authenticationResult, Job.OperationTime, hostMachine.ClusterId,
                        hostMachine.HostName, out errorOccurred, out startRollbackError, out errorMessage,
                        virtualMachineList, sessionRepositoryDetails);

                    Log(METHOD_NAME, "Rollback call ready");


                    // A non-empty errorMessage stops the rollback step with that message as inner
                    // exception.
                    if (!string.IsNullOrEmpty(errorMessage))
                    {
                        Log(METHOD_NAME,
                            String.Format("Failed to close rollback session: {0}", errorMessage));
                        throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_027", new Exception(errorMessage));
                    }

                    // If, however, the rollback transaction failed, we need throw an exception ourselves.
                    if (errorOccurred)
                    {
                        // Builds the agent's error chain the same way as in
                        // PreOffsiteBackupOperations: the first item ends up outermost, and each
                        // line holds the error code and its parameters after "|^|".
                        Exception exceptionFromAgent = null;
                        List<ErrorMessage> errors = ErrorMessageHandler.ConvertFromBase64String(startRollbackError);
                        try
                        {
                            if (errors.Count > 0)
                            {
                                var errorMessageTooltip = errors[0];
                                for (int index = errorMessageTooltip.Items.Count - 1; index > -1; index--)
                                {
                                    var line = errorMessageTooltip.Items[index].ErrorCode;
                                    foreach (var parameter in errorMessageTooltip.Items[index].ErrorParameters)
                                    {
                                        line += "|^|" + parameter;
                                    }
                                    exceptionFromAgent = exceptionFromAgent == null
                                        ? new Exception(line)
                                        : new Exception(line, exceptionFromAgent);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Log(MethodBase.GetCurrentMethod().Name,
                                "Cannot rebuild rollback exception", ex);
                        }

                        // If it failed due to no lock in the policy folder
                        Log(MethodBase.GetCurrentMethod().Name,
                            "A rollback error has occured", exceptionFromAgent);
                        throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_056", exceptionFromAgent);
                    }

                    Log(METHOD_NAME, "Rollback completed successfully");
                }
                catch (Exception ex)
                {
                    // Rollback failures only add another error message; the result is not changed
                    // here.
                    Log(MethodBase.GetCurrentMethod().Name, "ADDITIONAL EXCEPTION: Adding extra rollback error message:", ex);
                    AddErrorMessage(ErrorMessageHandler.BuildFromException(DateTime.Now, ex, "", ErrorMessageOperationType.OperationLogic, ErrorMessageSeverity.Error));
                    
                }

                
                // Reset progress UI because the backup is completed and rollback if it ran, has already completed
                ProgressObject.CurrentSubOperationCode = "COMPLETING";
                // Progress returns to COMPLETING only when a rollback was attempted; otherwise
                // this method leaves the progress display as it was.
                ProgressObject.ShowMarquee = true;
                ProgressObject.AllowAbort = false;
                ProgressObject.FileTotal = 0;

                SetProgressObject(ProgressObject);
            }
            Log(METHOD_NAME, "FollowUp Operations Completed");
        }
    }
}
