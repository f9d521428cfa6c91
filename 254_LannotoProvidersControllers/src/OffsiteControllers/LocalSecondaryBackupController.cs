/*
 * Copies the newest successful backup of one virtual machine from its primary backup location to
 * the active secondary target. That target is either a local, network, cloud or S3 location, or a
 * remote server reached through a session and job API. DoWork runs the steps in a fixed order:
 * read parameters and preloaded config, resolve source and target locations, derive the encryption
 * key, find the newest successful history entry across the source realms, check the operation is
 * allowed, then run the pre, main and post steps and build a result. Each step fills instance
 * fields that later steps read, so reordering the calls breaks them. For a server target, a
 * keep-alive timer runs beside the transfer and can abort the job if the server stays unreachable.
 */
using Lannoto.Base.Errors;
using Lannoto.Base.IO;
using Lannoto.Base.Utilities.DataSerializers;
using Lannoto.Base.Utilities.SourceFileTypes;
using Lannoto.Base.VirtualDisks;
using Lannoto.Common.Backup;
using Lannoto.Common.Castle;
using Lannoto.Common.Core;
using Lannoto.Common.Encryption;
using Lannoto.Common.Error;
using Lannoto.Common.Tracing;
using Lannoto.Common.Utils.Serialization;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.DataTransfer.Dedup;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.Exceptions;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.OptionSupport;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Mappers.BackupData;
using Lannoto.Contracts.OffsiteServer;
using Lannoto.Contracts.OffsiteServer.Interfaces;
using Lannoto.Contracts.OffsiteServer.Service;
using Lannoto.Providers.Controllers.Common;
using Lannoto.Providers.Controllers.Common.Contracts;
using Lannoto.Providers.Controllers.Common.OffsiteProviders;
using Lannoto.Providers.Controllers.Common.SecondaryOperationHelpers;
using Lannoto.Providers.Controllers.Helpers;
using Lannoto.Providers.Deduplication.Operations;
using Lannoto.Providers.Deduplication.Providers;
using Lannoto.Providers.Deduplication.Utils;
using Lannoto.Providers.OffsiteServer.Client.ClientProxies;
using Lannoto.Obs.SharedContracts.Service.Data.Connection;
using Lannoto.Obs.SharedContracts.Service.Data.PostArguments;
using Lannoto.Obs.SharedContracts.Service.Data.Responses;
using Lannoto.Obs.SharedContracts.Data.SecondaryTargetParameters;
using Lannoto.Providers.SblStore;
using Lannoto.Providers.SblStore.Mappers;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Foundation.Providers.Common;
using Lannoto.Store.Foundation.Providers.Common.Extensions;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Cdp;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.DataTransfer.Dedup;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationResults;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationRetrospective;
using Lannoto.Vmb.SharedContracts.Data.Jobs.PreloadedConfig;
using Lannoto.WindowsAgent.Providers.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.ServiceModel;
using System.ServiceModel.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using BackupLocationMapper = Lannoto.Providers.SblStore.Mappers.BackupLocationMapper;
using SessionType = Lannoto.Store.Contracts.SessionType;
using Timer = System.Timers.Timer;
using BaseResult = Lannoto.Vmb.SharedContracts.Data.Controllers.BaseResult;
using BaseOperationResult = Lannoto.Vmb.SharedContracts.Data.Controllers.BaseOperationResult;
using BaseProgressObject = Lannoto.Vmb.SharedContracts.Data.Controllers.BaseProgressObject;
using RemoteSecondaryBackupState = Lannoto.Vmb.SharedContracts.Data.Controllers.RemoteSecondaryBackupState;
using RemoteSecondaryBackupStateReturn = Lannoto.Vmb.SharedContracts.Data.Controllers.RemoteSecondaryBackupStateReturn;
using SnapshotResult = Lannoto.Vmb.SharedContracts.Data.Controllers.SnapshotResult;
using EncryptionKey = Lannoto.Common.Encryption.EncryptionKey;
using EncryptionAlgorithm = Lannoto.Common.Encryption.EncryptionAlgorithm;
using RealmSelector = Lannoto.Store.Contracts.RealmSelector;
using RealmDetails = Lannoto.Store.Contracts.RealmDetails;
using Telemetry = Lannoto.Common.DataTransfer.Tubes.Telemetry;

namespace Lannoto.Providers.Controllers.OffsiteControllers
{
    public partial class LocalSecondaryBackupController : BaseOperationController
    {
        /// <summary>
        /// Supplies the active target location (read through TargetBackupLocation), picks the
        /// active source from the primary pool, and maps shared locations to their unshared form
        /// for results and reset flags.
        /// </summary>
        private readonly ActiveBackupLocationProvider activeBackupLocationProvider;
        private HostBase hostMachine;
        private VirtualMachineBase virtualMachine;

        private bool splaLicense;
        private string licenseKey;

        protected VirtualMachineIdentifier vmEntity;
        private IDisposableTemporaryFolderProvider temporaryFolderProvider;
        /// <summary>
        /// Newest successful history entry found across all source realms by GetLatestBackupEntry.
        /// It stays null until that search runs, and encKeySourceBackupLocation depends on it.
        /// </summary>
        private BackupHistory latestBackupHistoryEntry;
        /// <summary>
        /// Read only when no server result exists, to count processed files and to sum their delta
        /// and transmitted sizes for a successful run.
        /// </summary>
        private BackupHistory updatedBackupHistoryEntry;
        /// <summary>
        /// Built in PreOffsiteBackupOperations from the source realm's settings, but with the
        /// target installation id and the target key's check value. RemoteOffsite later changes its
        /// partition to mark a remote secondary target.
        /// </summary>
        private RealmSelector partialTargetRealmSelector;
        private readonly JsonSerializer jsonSerializer = new JsonSerializer();
        private readonly Telemetry telemetry = new Telemetry();

        private BackupLocation sourceBackupLocation;
        private Store.Contracts.Locations.BackupLocation sblSourceBackupLocation;
        private ServerBackupLocation serverBackupLocation;
        private CloudBackupLocation cloudBackupLocation;
        private S3BackupLocation s3BackupLocation;

        /// <summary>
        /// Realm of the source installation that holds latestBackupHistoryEntry. It is used to open
        /// the restore and query sessions on the source.
        /// </summary>
        private Guid realmId;
        private RealmSelector sourceRealmSelector;
        private Guid targetInstallationId;
        private string password;
        private EncryptionKey encKeyTargetBackupLocation;
        /// <summary>
        /// Cast from Job.PreloadedConfig. Holds the host, VM, encryption password, license, store
        /// service details and reset flags that the other steps read.
        /// </summary>
        private OffsiteCopyPreloadedConfig offsiteCopyPreloadedConfig;
        private OffsiteCopyParameters offsiteCopyParameters;
        /// <summary>
        /// Reset flag from the preloaded config whose location id matches the target's unshared
        /// location, or an empty flag when none matches. A failed run copies its BackupTaken,
        /// permission and force values into the updated flag.
        /// </summary>
        private ResetFlag resetFlag;

        /// <summary>
        /// Assigned only by BuiledResetDetails from a ResetException. DoWork builds a failure reset
        /// flag only when this is no longer ResetBackupReason.Unknown.
        /// </summary>
        private ResetBackupReason resetRequiredDuringNextBackupReason;

        /// <summary>
        /// Differs from realmId only by case. It holds the target realm id, taken from the server's
        /// end-job result or from a ResetException's detail, and is written into every reset flag
        /// DoWork creates. When parsing fails it is Guid.Empty.
        /// </summary>
        private Guid RealmId;
        private string sessionId;
        /// <summary>
        /// Session and job proxy for a server target. It is created in RemoteOffsite, and the
        /// keep-alive handler and the wait and retry helpers also use it.
        /// </summary>
        private Proxy clientProxy;
        private SecondaryTargetLogicProvider secondaryTargetLogic;
        /// <summary>
        /// Connection settings for the server. After StartSession they also carry the session's JWT
        /// through SetAuthenticatedDetails, so every later proxy call must pass this same object.
        /// </summary>
        private ControlConnectionDetails connectionDetails;
        private StartBusTransferResponse startBusTransferResponse;
        /// <summary>
        /// Fires every 20 seconds while a remote transfer runs. It is started and disposed only
        /// inside RemoteOffsite.
        /// </summary>
        private Timer sessionKeepAliveTimer;
        /// <summary>
        /// Set on the timer thread once the keep-alive timeout is exceeded. RemoteOffsite and
        /// DoWork read it to report a lost connection instead of an ordinary cancellation.
        /// </summary>
        private bool keepAliveFailed;
        /// <summary>
        /// UTC time of the first keep-alive failure in the current run of failures. It is reset to
        /// null by any successful keep-alive.
        /// </summary>
        private DateTime? keepAliveFirstFailure;
        /// <summary>
        /// Temporary folder under the controller's temp folder. History data for the source is read
        /// into it.
        /// </summary>
        private string sourceWorkingDirectory;
        private string targetWorkingDirectory;
        private bool resetRequiredDuringNextBackup;
        /// <summary>
        /// Result returned by the server's EndJob. When it is set, BuildOperationResult copies the
        /// server's statistics instead of computing them locally.
        /// </summary>
        private BaseOperationResult serverBaseOperationResult;
        protected readonly Lannoto.Store.Operation.Genesis.Inception inception;

        /// <summary>
        /// These option properties query optionsManager again on every access instead of caching
        /// the value.
        /// </summary>
        private IBackupControllerOptions BackupControllerOptions => optionsManager.GetOption<IBackupControllerOptions>();
        private IConcurrencyOptionsResolver ConcurrencyOptionsResolver =>  optionsManager.GetOption<IConcurrencyOptionsResolver>();
        private ITubeControllerOptions TubeControllerOptions => optionsManager.GetOption<ITubeControllerOptions>();
        private IOBSCommonOptions ObsCommonOptions => optionsManager.GetOption<IOBSCommonOptions>();
        private IOBSClientOptions ObsClientOptions => optionsManager.GetOption<IOBSClientOptions>();
        private ControlEvents controlEvents;
        private ProductProtocolVersion ServerProductProtocolVersion;
        /// <summary>
        /// The source is read with the target key only when the latest source entry records an
        /// encryption check hash; otherwise this is null and the source is treated as unencrypted.
        /// Because it is evaluated on each access, its value changes once latestBackupHistoryEntry
        /// is set.
        /// </summary>
        private EncryptionKey encKeySourceBackupLocation => !string.IsNullOrEmpty(latestBackupHistoryEntry?.ECHash) ? encKeyTargetBackupLocation : null;
        private BlockSizeParameters blockSizeParameters;
        private DateTime? _immutableExpiryDate;
        private IList<Store.Contracts.AffectedEntity> _affectedEntities;

        public LocalSecondaryBackupController(Job job, IProviderFactory providerFactory, ActiveBackupLocationProvider activeBackupLocationProvider, ILogProvider logProvider) : base(job, providerFactory, logProvider)
        {
            this.activeBackupLocationProvider = activeBackupLocationProvider;
            // The inception object opens every store session and operation in this controller:
            // location management, realm queries, entity and restore sessions.
            inception = SblStoreHelper.GetInception();
        }

        /// <summary>
        /// Read through the provider on each access, so it always reflects the provider's current
        /// active target.
        /// </summary>
        private BackupLocation TargetBackupLocation => activeBackupLocationProvider.ActiveTargetBackupLocation;

        private void InitialiseParameters()
        {
            // The job's parameters must be an OffsiteCopyParameters.
            // CheckAndSetValueFromPreloadedConfig reads SeedToDisk from it, so the cast has to
            // come first.
            offsiteCopyParameters = (OffsiteCopyParameters)Job.OperationParameters;
            if (offsiteCopyParameters == null)
                throw new ArgumentNullException("offsiteCopyParameters");
            CheckAndSetValueFromPreloadedConfig();

            // First progress state: an indeterminate marquee with abort and pause disabled, under
            // the PREPARING sub-operation.
            ProgressObject = new BaseProgressObject()
            {
                AllowAbort = false,
                AllowPause = false,
                ShowMarquee = true,
                CurrentOperationCode = "OFFSITEBACKUP",
                CurrentSubOperationCode = "PREPARING"
            };
            SetProgressObject(ProgressObject);
            // The VM identity is used later to test whether each source realm contains the entity
            // and to open its backup history.
            vmEntity = Job.VirtualMachine;
        }

        /// <summary>
        /// Validates the preloaded config in order and copies its values into fields. Each failure
        /// throws an error code, with any argument added after the |^| separator.
        /// </summary>
        private void CheckAndSetValueFromPreloadedConfig()
        {
            Tracer.Info("Setting and checking controller variables from PreloadedConfig", this, "CheckAndSetValueFromPreloadedConfig");

            offsiteCopyPreloadedConfig = (OffsiteCopyPreloadedConfig)Job.PreloadedConfig;
            if (offsiteCopyPreloadedConfig == null)
                throw new ArgumentNullException("PreloadedConfig");

            hostMachine = offsiteCopyPreloadedConfig.HostMachine;
            if (offsiteCopyPreloadedConfig.HostMachine == null)
            {
                Tracer.Error("HostID: " + Job.HostId + " does not exist", this, "CheckAndSetValueFromPreloadedConfig");
                throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_017|^|" + Job.HostId);
            }
            Tracer.Info("Host " + offsiteCopyPreloadedConfig.HostMachine.HostLabel + " found from config db", this, "CheckAndSetValueFromPreloadedConfig");

            virtualMachine = offsiteCopyPreloadedConfig.VirtualMachine;
            if (offsiteCopyPreloadedConfig.VirtualMachine == null)
            {
                Tracer.Error("VirtualMachineSystemID: " + Job.VirtualMachineSystemId + " does not exist", this, "CheckAndSetValueFromPreloadedConfig");
                throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_018|^|" + Job.VirtualMachineSystemId);
            }
            Tracer.Info("VM " + offsiteCopyPreloadedConfig.VirtualMachine.VirtualMachineName + " found from config db", this, "CheckAndSetValueFromPreloadedConfig");

            // The cluster id is required because DoWork writes it into every reset flag it
            // creates.
            if (string.IsNullOrEmpty(hostMachine.ClusterId))
            {
                Tracer.Error("Cluster ID cannot be empty", this, "CheckAndSetValueFromPreloadedConfig");
                throw new Exception("ALTERR_BASEBACKUPCONTROLLER_003");
            }

            // The configured encryption key text is the password. InitialiseLocations derives the
            // AES-256 key from it, and a run without it is rejected.
            password = offsiteCopyPreloadedConfig.EncryptionKey;
            if (string.IsNullOrEmpty(password))
            {
                Tracer.Error("Offsite backup must be encrypted", this, "CheckAndSetValueFromPreloadedConfig");
                throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_011");
            }

            // License details are optional. Without them splaLicense stays false and licenseKey
            // stays null in the result.
            if (offsiteCopyPreloadedConfig.LicenseDetails != null)
            {
                splaLicense = offsiteCopyPreloadedConfig.LicenseDetails.Spla;
                licenseKey = offsiteCopyPreloadedConfig.LicenseDetails.LicenseKey;
            }

            // For seed to disk the target installation id is the fixed seeding id rather than the
            // store service's id. This value ends up in the target realm selector and in any reset
            // corruption detail.
            if (offsiteCopyParameters.SeedToDisk)
            {
                targetInstallationId = Lannoto.Constants.Controllers.General.SeedingInstallationId;
                Tracer.Info($"Using target installation id {targetInstallationId}", this, "CheckAndSetValueFromPreloadedConfig");
            }
            else
            {
                targetInstallationId = offsiteCopyPreloadedConfig.StoreServiceDetails.InstallationId;
            }
        }

        /// <summary>
        /// Searches every realm of the source installation that contains this VM and keeps the
        /// newest successful history entry found in any of them, along with its realm. It needs
        /// sblSourceBackupLocation and vmEntity to be set already, and it fails the job if no realm
        /// has a successful entry.
        /// </summary>
        private void SetSourceLocationDetails()
        {
            var locationDescriptor = new LocationOperationDescriptor(
                JobId,
                Job.StoreAuthToken,
                Job.OperationTimeUtc,
                SessionType.BackupLocationManagement,
                sblSourceBackupLocation,
                "VMB9",
                encKeySourceBackupLocation,
                false, // file logging disabled for ground level operations.
                false, // file logging disabled for ground level operations.
                offsiteCopyPreloadedConfig.StoreServiceDetails.Address);

            using (inception.StartBackupLocationManagementSession(locationDescriptor, cancellationTokenSource.Token))
            {
                using (var realmEnumerationProvider = inception.CreateRealmEnumerationProvider())
                {
                    var realmEnumerator = realmEnumerationProvider.Component;
                    // Realms are enumerated for the store service's own installation id, not
                    // targetInstallationId, which differs when seeding to disk.
                    var installationId = offsiteCopyPreloadedConfig.StoreServiceDetails.InstallationId;

                    var realmsDetails = realmEnumerator.GetRealmsDetails(installationId);

                    foreach (var realmDetails in realmsDetails)
                    {
                        var sessionDescriptor = new RealmSessionOperationDescriptor(
                            JobId,
                            Job.StoreAuthToken,
                            Job.OperationTimeUtc,
                            SessionType.RealmManagement,
                            sblSourceBackupLocation,
                            realmDetails.RealmId,
                            Lannoto.Store.Contracts.EntityIdentifier.EntityTypes.Unknown,
                            "VMB9", // the same operation name as the offsite backup controller.
                            encKeySourceBackupLocation,
                            false,
                            false, 
                            offsiteCopyPreloadedConfig.StoreServiceDetails.Address);

                        using (var storeQueryOperation = inception.CreateStoreQueryOperation(sessionDescriptor, cancellationTokenSource.Token))
                        {
                            var storeQueryInterface = storeQueryOperation.Component;

                            // Realms that do not contain the VM entity are skipped.
                            // GetLatestBackupEntry compares each remaining realm's newest entry
                            // with the best one found so far.
                            if (storeQueryInterface.EntityExists(vmEntity))
                            {
                                GetLatestBackupEntry(storeQueryInterface, realmDetails);
                            }
                        }
                    }

                    // Reached when no realm holding the VM had a successful entry of the accepted
                    // history types, so there is nothing to copy.
                    if (latestBackupHistoryEntry == null)
                    {
                        Tracer.Error("Cannot take an offsite copy since there aren't any recorded successful backups in the primary history", this, "SetSourceLocationDetails");
                        throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_067");
                    }

                    Tracer.Info($"Realm ID with latest local version: {realmId}", this, "SetSourceLocationDetails");
                    Tracer.Info($"Latest Local Version: {latestBackupHistoryEntry.VersionTimestamp}", this, "SetSourceLocationDetails");
                }
            }
        }



        /// <summary>
        /// Picks the active primary location as the copy source. The pool must hold at least one
        /// location, and server locations are rejected as a source.
        /// </summary>
        private void SetLocalActiveBackupLocation()
        {
            var preloadedConfig = Job.PreloadedConfig as OffsiteCopyPreloadedConfig;
            if (preloadedConfig.PrimaryRepositoryPool?.BackupLocations == null ||
                preloadedConfig.PrimaryRepositoryPool.BackupLocations.Count == 0)
            {
                Tracer.Error("No primary backup location configured.  Abort.", this, "SetLocalActiveBackupLocation");
                throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_240");
            }

            // Any server location in the primary pool fails the job, even one that would not be
            // chosen as the active location.
            if (preloadedConfig.PrimaryRepositoryPool.BackupLocations.OfType<ServerBackupLocation>().Any())
            {
                Tracer.Error("ServerBackupLocation detected as a source location for offsite copy - this is not supported as a primary location.  Abort.", this, "SetLocalActiveBackupLocation");
                throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_002");
            }

            if (preloadedConfig.PrimaryRepositoryPool == null)
                throw new ArgumentNullException("PrimaryRepositoryPool");

            // Both the contract form and its store-library mapping are kept. The store sessions
            // need the mapped form, while the retrospective and the result use the contract form.
            sourceBackupLocation = activeBackupLocationProvider.GetActiveLocation(preloadedConfig.PrimaryRepositoryPool);
            sblSourceBackupLocation = sourceBackupLocation.ToSblBackupLocation();
            Tracer.Info($"Active backup location set to: {sourceBackupLocation}", this, "SetLocalActiveBackupLocation");
        }

        /// <summary>
        /// Records the active target in the job retrospective and caches the typed cloud, S3 or
        /// server location that later steps need. It assumes Job.OperationRetrospective already
        /// holds an OffsiteCopyRetrospective, which InitialiseLocations assigns just before calling
        /// it.
        /// </summary>
        private void SetDestinationActiveBackupLocation()
        {
            var location = TargetBackupLocation;
            if (location == null)
            {
                throw new InvalidOperationException("No active target backup location");
            }

            switch (location.LocationType)
            {
                case LocationType.Local:
                    ((OffsiteCopyRetrospective)Job.OperationRetrospective).CopiedToLocation = (LocalBackupLocation)location;
                    break;
                case LocationType.Network:
                    ((OffsiteCopyRetrospective)Job.OperationRetrospective).CopiedToLocation = (NetworkBackupLocation)location;
                    break;
                case LocationType.Cloud:
                    cloudBackupLocation = (CloudBackupLocation)location;
                    ((OffsiteCopyRetrospective)Job.OperationRetrospective).CopiedToLocation = cloudBackupLocation;
                    break;
                case LocationType.S3:
                    s3BackupLocation = (S3BackupLocation)location;
                    ((OffsiteCopyRetrospective)Job.OperationRetrospective).CopiedToLocation = s3BackupLocation;
                    break;
                // A server target must use a user-account credential, whose id and user name go
                // into the retrospective. RemoteOffsite depends on serverBackupLocation, which is
                // assigned only here.
                case LocationType.Server:
                    serverBackupLocation = (ServerBackupLocation)location;
                    if (serverBackupLocation.Credential.CredentialType == CredentialTypes.UserAccount)
                    {

                        ((OffsiteCopyRetrospective)Job.OperationRetrospective).UserId = serverBackupLocation.Credential.ID;
                        ((OffsiteCopyRetrospective)Job.OperationRetrospective).UserName = serverBackupLocation.Credential.Username;

                        Tracer.Trace($"Credential: {serverBackupLocation.Credential.Username} is a User Account so it is valid", this, "SetDestinationActiveBackupLocation");
                    }
                    else
                    {
                        Tracer.Error($"Credential ID: {serverBackupLocation.Credential.ID} is not a User Account", serverBackupLocation, this, "SetDestinationActiveBackupLocation");
                        throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_004|^|" + serverBackupLocation.Credential.ID);
                    }
                    break;
                default:
                    Tracer.Error("Unsupported active target LocationType",
                                    new Dictionary < string, object>
                                    {
                                        {"ActiveTargetBackupLocation", location },
                                        {"TargetBackupLocationPool", activeBackupLocationProvider.TargetBackupLocationPool }
                                    },
                                    this, "SetDestinationActiveBackupLocation");
                    throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_005|^|" + location.ID);
            }

            // A seed-to-disk target with no id gets a new GUID, so the reset flags and the
            // retrospective have a location id to record.
            if (Job.JobType.OperationType == JobOperationType.SeedToDisk && location.ID == null)
            {
                location.ID = Guid.NewGuid().ToString();
                Tracer.Info("Setting seed backup location Id to " + location.ID, this, "SetDestinationActiveBackupLocation");
            }

            Tracer.Info($"Active target Backup Location (Type {location.LocationType}, ID {location.ID}, Path '{location}')",
                        location, this, "SetDestinationActiveBackupLocation");
        }

        /// <summary>
        /// Resolves the target and source locations, records them in a new retrospective, selects
        /// the reset flag, derives the encryption key and finally finds the newest source version.
        /// Each step depends on fields the step before it set.
        /// </summary>
        private void InitialiseLocations()
        {
            Tracer.Info("Initializing locations...", this, "InitialiseLocations");

            ProgressObject.CurrentSubOperationCode = "PREPARING";
            ProgressObject.ShowMarquee = true;
            ProgressObject.AllowAbort = false;
            SetProgressObject(ProgressObject);

            // Seeding to disk from a Hyper-V host is rejected when the override is a local
            // location attached to a host.
            if (Job.HostType == HostType.HyperV && Job.JobType.OperationType == JobOperationType.SeedToDisk)
            {
                var localLocation = offsiteCopyParameters.OffsiteLocationOverride as LocalBackupLocation;
                if (localLocation != null && localLocation.ConnectedToHost != null)
                {
                    Tracer.Error("VMware Seed to disk to a HyperV host is not supported", this, "InitialiseLocations");
                    throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_238");
                }
            }

            // Shared local locations are turned into network locations before any active location
            // is resolved, so every lookup below sees the converted pool.
            activeBackupLocationProvider.ConvertLocalSharedLocationsToNetworkLocations();

            // A new retrospective replaces the previous one. SetDestinationActiveBackupLocation
            // casts it, so this assignment must run first.
            Job.OperationRetrospective = new OffsiteCopyRetrospective { Host = hostMachine, VirtualMachine = virtualMachine };

            SetDestinationActiveBackupLocation();
            SetLocalActiveBackupLocation();


            if (sourceBackupLocation == null)
            {
                Tracer.Error("LocalBackupLocation was not set. Offsite copy cannot be taken", this, "InitialiseLocations");
                throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_020");
            }
            Tracer.Info($"Source backup location: {sourceBackupLocation}", sourceBackupLocation, this, "InitialiseLocations");

            // The retrospective records the unshared form of the source when the provider can map
            // it, and the location itself otherwise. The target gets the same treatment below.
            BackupLocation tempSourceBackupLocation;
            if (activeBackupLocationProvider.TryGetUnsharedLocation(sourceBackupLocation, out tempSourceBackupLocation))
                Tracer.Info($"Unshared source backup location: {tempSourceBackupLocation}", tempSourceBackupLocation, this, "InitialiseLocations");
            else
                tempSourceBackupLocation = sourceBackupLocation;
            ((OffsiteCopyRetrospective)Job.OperationRetrospective).CopiedFromLocation = tempSourceBackupLocation;

            var activeBackupLocation = TargetBackupLocation;
            Tracer.Info($"Target backup location: {activeBackupLocation}", activeBackupLocation, this, "InitialiseLocations");
            BackupLocation tempBackupLocation;
            if (activeBackupLocationProvider.TryGetUnsharedLocation(activeBackupLocation, out tempBackupLocation))
                Tracer.Info($"Unshared target backup location: {tempBackupLocation}", tempBackupLocation, this, "InitialiseLocations");
            else
                tempBackupLocation = activeBackupLocation;
            ((OffsiteCopyRetrospective)Job.OperationRetrospective).CopiedToLocation = tempBackupLocation;

            // The reset flag is matched against the target as resolved before unsharing;
            // GetResetFlagBasedOnLocation does its own unsharing.
            resetFlag = GetResetFlagBasedOnLocation(activeBackupLocation);
            Tracer.Info("ResetFlag obtained", this, "InitialiseLocations");
            Tracer.Info(resetFlag.GetLogInformation(), this, "InitialiseLocations");

            if (string.IsNullOrEmpty(password))
            {
                throw new InvalidOperationException("Encryption key must be provided for offsite copies");
            }
            // The target key is derived from the password with a fixed pepper. Through
            // encKeySourceBackupLocation it also serves as the source key, so it must exist before
            // SetSourceLocationDetails runs.
            encKeyTargetBackupLocation = EncryptionKey.Create(EncryptionAlgorithm.Aes256, password, Lannoto.Contracts.Data.DataTransfer.Constants.DedupPwdPepper, 100000);
            ((OffsiteCopyRetrospective)Job.OperationRetrospective).MasterEncKeyPassword = password;
            Tracer.Info("Encryption Key Prepared", this, "InitialiseLocations");

            // This runs last because it needs the source location, the VM entity and the key, and
            // because the history search sets realmId, sourceRealmSelector and
            // latestBackupHistoryEntry.
            SetSourceLocationDetails();
        }

        /// <summary>
        /// Reads one realm's backup history into the source working folder and takes its newest
        /// successful entry. It replaces the controller's chosen entry and realm when this realm's
        /// entry is newer, then deletes the temporary history data.
        /// </summary>
        private void GetLatestBackupEntry(IStoreQueryOperation storeQueryOperation, RealmDetails realmDetails)
        {
            var backupHistoryManager = ProviderFactory.GetIBackupHistoryManagerInstanceSbl(
                storeQueryOperation, vmEntity, sourceWorkingDirectory,
                ProviderFactory.BackupPathProviderV7.BackupDataDbFileName, cancellationTokenSource.Token);

            // allowCreate is false, so missing history data is not created. Only existing history
            // is read.
            backupHistoryManager.GetOrCreateBackupData(cancellationTokenSource.Token, allowCreate: false);

            // The null entry in this filter also accepts history entries that have no CDP history
            // type.
            var cdpBackupHistoryTypes = new CdpBackupHistoryType?[]
              {
                    //To retain previous Logic(history type should be either normal or chained historytype) , we will skip copy for continuous-based backuphistorytype and CVM History type 
                      (CdpBackupHistoryType.Normal),
                      (CdpBackupHistoryType.ChainedMarkerHistoryType), // chained history with a snapshot marker(i.e. a run the virtual machine before this job).
                      (CdpBackupHistoryType.ChainedHistoryType), // chained history
                      null,
              };

            // Asks for a single entry: the most recent successful backup, with its file list,
            // sorted newest first.
            var latestVersion =
                        backupHistoryManager
                        .GetLatestHistoryEntries(topEntries: 1, backupResult: BaseResult.Success, includeBackupFiles: true, cdpBackupHistoryTypes, Lannoto.Contracts.Data.Database.Enums.Sorting.Descending)
                        .FirstOrDefault();

            if (latestVersion != null)
            {
                Tracer.Info("Latest backup for this realm: " + latestVersion.VersionTimestamp.ToLongDateString() + " " + latestVersion.VersionTimestamp.ToLongTimeString(), this, "GetLatestBackupEntry");
            }


            // Replaces the current choice when nothing is chosen yet or when this realm's entry is
            // strictly newer. For example, with realm A at 10:00 and realm B at 12:00, B wins
            // whatever the order; equal timestamps keep the first realm. On the first realm the
            // realm fields are taken even if it has no entry, and a later realm with an entry
            // replaces them.
            if (latestBackupHistoryEntry == null || latestVersion != null && latestBackupHistoryEntry != null && latestBackupHistoryEntry.VersionTimestamp.CompareTo(latestVersion.VersionTimestamp) < 0)
            {
                Tracer.Info("Setting as latest available", this, "GetLatestBackupEntry");
                latestBackupHistoryEntry = latestVersion;
                realmId = realmDetails.RealmId;
                sourceRealmSelector = realmDetails;
            }

            backupHistoryManager.DeleteBackupDataFromTemp();
        }

        /// <summary>
        /// Checks that the local backup's key matches the offsite key, then derives block sizes and
        /// the partial target realm selector from the source realm's settings.
        /// </summary>
        private void PreOffsiteBackupOperations()
        {
            Tracer.Info("Started PreOffsiteBackupOperations", this, "PreOffsiteBackupOperations");

            // The source's recorded check hash must match the target key's check value, compared
            // case-insensitively. A mismatch means the local backup was encrypted with another
            // key, and the job fails with a request to retake the local backup.
            if (!string.IsNullOrEmpty(latestBackupHistoryEntry.ECHash))
            {
                if (!latestBackupHistoryEntry.ECHash.Equals(encKeyTargetBackupLocation.GenerateKeyCheckValue().ToString(), StringComparison.OrdinalIgnoreCase))
                {
                    Tracer.Error("START FROM SCRATCH: Detected change in Local EC hash.  We do not show a start from scratch message here but just show a normal error asking the user to retake the local backup first.", this, "PreOffsiteBackupOperations");

                    throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_024");
                }
            }
            else
            {
                Tracer.Info("Local backup does not have encryption enabled but a master encryption key was found. Local EC mismatch check skipped", this, "PreOffsiteBackupOperations");
            }
            Tracer.Info(offsiteCopyParameters.SeedToDisk ? "Wan Location = Seed" : "Wan Location = Not Seed", this, "PreOffsiteBackupOperations");

            ProgressObject.CurrentSubOperationCode = "CONNECTING";
            ProgressObject.ShowMarquee = true;
            ProgressObject.AllowAbort = false;
            SetProgressObject(ProgressObject);

            // The target realm copies the source realm's entity type, compression, partition and
            // block size range, but uses the target installation and the offsite key. The block
            // size values are narrowed to int.
            var minMax = sourceRealmSelector.GetBaseRealmSelector();
            blockSizeParameters = new BlockSizeParameters
            {
                MinBlockSize = (int)minMax.MinBlockSize,
                MaxBlockSize = (int)minMax.MaxBlockSize,
            };

            partialTargetRealmSelector = new RealmSelector()
            {
                InstallationId = targetInstallationId,
                EntityType = minMax.EntityType,
                Compression = minMax.Compression,
                EncryptionAlgo = encKeyTargetBackupLocation.AlgorithmId,
                KeyCheckValue = encKeyTargetBackupLocation.GenerateKeyCheckValue(),
                EncodedPartition = minMax.EncodedPartition,
                MinBlockSize = minMax.MinBlockSize,
                MaxBlockSize = minMax.MaxBlockSize,
            };

            Tracer.Info("PreOffsiteBackupOperations Completed", this, "PreOffsiteBackupOperations");
        }

        /// <summary>
        /// Attaches progress reporting for the duration of the upload and removes it in finally, so
        /// the SecondaryBackup stops calling into this controller once the upload ends, whether it
        /// succeeded or failed.
        /// </summary>
        private bool UploadVm(BackupDescriptor backupDescriptor, SecondaryBackup secondaryBackup, ISecondaryTargetBackupProvider secondaryTargetBackupProvider, IAbortableSessionContext abortableSession)
        {
            secondaryBackup.Progress = ProgressObject;
            secondaryBackup.ProgressEvent += OnProgressEvent;
            try
            {
                return SecondaryControllerHelpers.UploadVm(backupDescriptor, controlEvents, abortableSession, secondaryBackup, secondaryTargetBackupProvider);
            }
            finally
            {
                secondaryBackup.ProgressEvent -= OnProgressEvent;
            }
        }

        /// <summary>
        /// Creates a history manager factory keyed by the target key's check value as a string.
        /// </summary>
        private IEntityHistoryManagerFactory GetEntityHistoryManagerFactory()
        {
            return new EntityHistoryManagerFactory(
                ProviderFactory,
                encKeyTargetBackupLocation.GenerateKeyCheckValue().ToString());
        }

        /// <summary>
        /// Takes the realm id from the single updated reset flag in the server's result and stores
        /// it in RealmId. With no result or no flag, TryParse fails and RealmId becomes Guid.Empty.
        /// SingleOrDefault throws if the server sends more than one flag.
        /// </summary>
        private void SetOffsiteCopyParametersRealmId(BaseOperationResult operationResult)
        {
            if (!Guid.TryParse((operationResult as OffsiteCopyOperationResult)?.UpdatedResetFlags?.SingleOrDefault()?.RealmId, out RealmId))
            {
                // Servers at protocol version 9.0 do not send the realm id, so its absence is
                // logged only at debug level for them.
                if (ServerProductProtocolVersion != null &&
                    ServerProductProtocolVersion.Major == 9 &&
                    ServerProductProtocolVersion.Minor == 0)
                {
                    Tracer.Debug("Ignoring realm id not transmitted as Obs 9.0 detected", this,
                        "SetOffsiteCopyParametersRealmId");
                }
                else
                {
                    Tracer.Error("Realm id was not transmitted", this, "SetOffsiteCopyParametersRealmId");
                }
            }
        }

        /// <summary>
        /// Ends the remote job, keeps the server's operation result, and turns a server-side reset
        /// or failure into an exception. It runs from RemoteOffsite's finally block, so an
        /// exception thrown here replaces any exception that is already propagating.
        /// </summary>
        private void EndRemoteJob(bool finalSuccess)
        {
            try
            {
                JobResultResponse endJobResponse = clientProxy.JobsProxy.EndJob(connectionDetails, sessionId, false);
                endJobResponse.ThrowIfError();
                serverBaseOperationResult = endJobResponse.Result;
            }
            catch (Exception ex)
            {
                Tracer.Error("Cannot send EndJob instruction to server", ex, this, "EndRemoteJob");
                // If the transfer succeeded but the EndJob call failed, the run is kept as a
                // success with a warning message and the warning icon set, and
                // serverBaseOperationResult stays unset.
                if (finalSuccess)
                {
                    AddErrorMessage(ErrorMessageHandler.BuildFromException(DateTime.Now,
                        new Exception("ALTERR_OFFSITE_BACKUPDATA_001"), Job.ID,
                        ErrorMessageOperationType.Default, ErrorMessageSeverity.Warning));
                    WarningIcon = true;
                }
            }

            SetOffsiteCopyParametersRealmId(serverBaseOperationResult);

            // A reset corruption detail from the server takes priority. The ResetException is
            // found later by DoWork's catch, which records the reset for the next backup.
            if (serverBaseOperationResult?.ResetCorruptionDetail != null)
            {
                Tracer.Error("Reset corruption detected on server", this, "EndRemoteJob");
                throw new ResetException(serverBaseOperationResult.ResetCorruptionDetail, null);
            }

            // A non-success server result fails a run that succeeded locally. After a local
            // failure it is only logged, so the original failure is not overwritten by this one.
            if (serverBaseOperationResult != null && serverBaseOperationResult.JobResult != BaseResult.Success)
            {
                if (finalSuccess)
                    throw new Exception("ALTERR_OFFSITE_BACKUPDATA_001");

                Tracer.Error("Server base operation result contains error", this, "EndRemoteJob");
            }
        }

        /// <summary>
        /// Runs the transfer to a server target. It starts a session and a job, starts the
        /// keep-alive timer and the data bus, waits for the server to initialise, then uploads. On
        /// every path it stops the timer, ends the job and ends the session, and it tells the
        /// server about any failure before rethrowing.
        /// </summary>
        private void RemoteOffsite(BackupDescriptor backupDescriptor, SecondaryBackup secondaryBackup, IAbortableSessionContext abortableSession)
        {
            Tracer.Info("Initializing Remote Secondary Target Provider", this, "RemoteOffsite");

            // The partition is decoded, marked as a remote secondary target and written back, so
            // the server creates the target realm in that partition.
            var location = partialTargetRealmSelector.GetDecodedPartition();
            location.TargetLocation = Store.Contracts.Partition.TargetLocations.SecondaryRemote;
            partialTargetRealmSelector.Partition = location;

            // The job details sent with StartJob carry everything the server needs to run its
            // side: target location, reset flag, corruption detail, target realm selector, the
            // source's latest history entry, key check value, dedup setting, seeding threshold and
            // retention days.
            var jobDetails = new JobDetails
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
                SecondaryTargetParameters = new SecondaryTargetBackupParameters
                {
                    BackupLocation = TargetBackupLocation,
                    ResetFlag = resetFlag,
                    ResetCorruptionDetail = offsiteCopyParameters.ResetCorruptionDetail,
                    PartialTargetRealmSelector = partialTargetRealmSelector,
                    LatestBackupHistory = latestBackupHistoryEntry,
                    EcHash = encKeyTargetBackupLocation.GenerateKeyCheckValue().ToString(),
                    DedupEnabled = virtualMachine.BackupSettings.DedupEnabled,
                    SeedingThreshold = serverBackupLocation.SeedingThreshold,
                    RetentionPolicySettings = new Lannoto.Vmb.SharedContracts.Data.DataTransfer.Dedup.Operations.RetentionSettings
                    {
                        BackupDaysToKeep = virtualMachine.BackupSettings.SecondaryRetentionDays
                    }
                },
            };

            var sessionDetails = new SessionDetails(Lannoto.Obs.SharedContracts.Service.Data.PostArguments.SessionType.BackupSession, serverBackupLocation.Credential.Username,
                serverBackupLocation.Credential.Password, ServiceVersions.Current.Vmb);

            // Control-channel settings for the server: address, control port and credentials,
            // using the API base path over plain HTTP.
            connectionDetails = new ControlConnectionDetails
            {
                ServerAddress = serverBackupLocation.ServerAddress,
                ServerPort = serverBackupLocation.ControlPort,
                UserName = serverBackupLocation.Credential.Username,
                Password = serverBackupLocation.Credential.Password,
                BaseUrl = "api",
                PasswordHash = "",
                UseHttps = false
            };

            Tracer.Info("Preparing to connect to server", this, "RemoteOffsite");

            clientProxy = new Proxy(ProviderFactory.ProfileFolderProvider, Logger);

            Tracer.Info("Starting session...", this, "RemoteOffsite");

            SessionResponse startSessionResponse;
            // A message security failure while starting the session is reported as its own error
            // code, wrapping the original exception.
            try
            {
                startSessionResponse = clientProxy.Sessions.StartSession(connectionDetails, sessionDetails);
                startSessionResponse.ThrowIfError();
            }
            catch (MessageSecurityException ex)
            {
                throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_091", ex);
            }

            // The protocol version is kept for the later checks that treat 9.0 servers differently
            // when handling realm ids and resets.
            ServerProductProtocolVersion = startSessionResponse.ProductProtocolVersion;

            Tracer.Info("OBS Version: " + ServerProductProtocolVersion?.ToString(), this, "RemoteOffsite");

            ServiceVersions.CheckObsVersion(startSessionResponse.ProductProtocolVersion);

            // From here on a session exists, so the outer finally always attempts EndSession, and
            // a failure there is only logged.
            try
            {
                sessionId = startSessionResponse.SessionId;
                Tracer.Info("Session ID = " + sessionId, this, "RemoteOffsite");

                // The JWT returned by StartSession is stored in connectionDetails, so every later
                // call using this object is authenticated.
                connectionDetails.SetAuthenticatedDetails(startSessionResponse.Jwt);

                Tracer.Info("Starting job...", this, "RemoteOffsite");

                StartJobResponse jobResponse = clientProxy.JobsProxy.StartJob(connectionDetails, jobDetails, startSessionResponse.SessionId, true);
                jobResponse.ThrowIfError();

                Tracer.Info("Starting keepalive timer", this, "RemoteOffsite");

                // System.Timers.Timer counts in milliseconds, so keep-alives are sent every 20
                // seconds. The handler is attached before Start so that no tick is missed.
                sessionKeepAliveTimer = new Timer(20000) { Enabled = false };
                sessionKeepAliveTimer.Elapsed += SessionKeepAliveElapsedEvent;

                sessionKeepAliveTimer.Start();

                bool backupSucceed = false;
                RemoteSecondaryTargetClientBackupProvider remoteSecondaryTargetProvider = null;

                try
                {
                    Tracer.Info("Starting Bus...", this, "RemoteOffsite");

                    startBusTransferResponse =
                        clientProxy.BusTransferProxy.Start(connectionDetails, startSessionResponse.SessionId);
                    startBusTransferResponse.ThrowIfError();

                    // The data port the server is listening on must equal the port configured for
                    // the location; otherwise the job fails and both port numbers go into the
                    // error.
                    if (startBusTransferResponse.TcpPort != serverBackupLocation.DataPort)
                    {
                        Tracer.Error(string.Format("Listening data port is {0} which does not match with client configured port {1}",
                            startBusTransferResponse.TcpPort, serverBackupLocation.DataPort), this, "RemoteOffsite");

                        throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_080" +
                                "|^|" + startBusTransferResponse.TcpPort.ToString() + "|^|" + serverBackupLocation.DataPort);
                    }

                    Tracer.Info("Session details for remote connection set", this, "RemoteOffsite");

                    // Concurrency is resolved for a realm-connect session against the target,
                    // mapped to the store-library form.
                    var concurrencyOptions = ConcurrencyOptionsResolver.Resolve(SessionType.ConnectRealm, TargetBackupLocation.ToSblBackupLocation());

                    remoteSecondaryTargetProvider = new RemoteSecondaryTargetClientBackupProvider(connectionDetails.ServerAddress,
                        startBusTransferResponse, BackupControllerOptions, ObsCommonOptions, ObsClientOptions, concurrencyOptions);

                    // Upload starts only after the server reports InitialiseSuccess. Errors,
                    // timeouts and aborts while waiting throw into the catch below.
                    WaitForOffsiteInitialisation();

                    Tracer.Info("Remote Secondary Target Provider Initialized", this, "RemoteOffsite");
                    UploadVm(backupDescriptor, secondaryBackup, remoteSecondaryTargetProvider, abortableSession);
                    backupSucceed = true;
                }
                catch (Exception ex)
                {
                    Exception e = WrappedException.Unwrap(ex);
                    Tracer.Info("MAIN EXCEPTION IN CONTROLLER", e, this, "RemoteOffsite");

                    try
                    {
                        if (e is OperationCanceledException && keepAliveFailed)
                        {
                            e = new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_072");
                        }

                        var errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, e, Job.ID, ErrorMessageOperationType.Default, ErrorMessageSeverity.Error);
                        var errorMessages = ErrorMessageHandler.ConvertToBase64String(new List<ErrorMessage> { errorMessage });

                        var failedOperationInstruction = new Instruction(InstructionType.FailedOperation, errorMessages);
                        clientProxy.JobsProxy.SendInstruction(connectionDetails, failedOperationInstruction, sessionId, false);

                        Tracer.Info("Failed operation instruction sent to server to update result to Failed", this, "RemoteOffsite");
                    }
                    catch (Exception ex1)
                    {
                        Tracer.Warn("Failed to send failed operation instruction to server", ex1, this, "RemoteOffsite");
                    }

                    ExceptionDispatchInfo.Capture(ex).Throw();
                }
                finally
                {
                    sessionKeepAliveTimer.Stop();
                    sessionKeepAliveTimer.Dispose();

                    remoteSecondaryTargetProvider?.End();

                    EndRemoteJob(backupSucceed);
                }
            }
            finally
            {
                try
                {
                    clientProxy.Sessions.EndSession(connectionDetails, sessionId).ThrowIfError();
                    Tracer.Info("Session closed", this, "RemoteOffsite");
                }
                catch (Exception ex)
                {
                    Tracer.Warn("Session could not be closed", ex, this, "RemoteOffsite");
                }
            }
        }

        /// <summary>
        /// Opens the source entity and restore sessions at the chosen version and builds a
        /// SecondaryBackup that reads the source and writes with the offsite key. Server targets go
        /// to RemoteOffsite; every other type goes to LocalOffsite.
        /// </summary>
        private void MainOffsiteBackupOperations()
        {
            Tracer.Info("Starting MainOffsiteBackupOperations", this, "MainOffsiteBackupOperations");
            CheckControllerAbort();

            // The descriptor fixes the source location, realm, version timestamp, entity and
            // working folder, and carries the source key, which is null for an unencrypted source.
            var backupDescriptor = new BackupDescriptor(
                                    sourceBackupLocation,
                                    realmId,
                                    latestBackupHistoryEntry.VersionTimestamp,
                                    vmEntity,
                                    sourceWorkingDirectory,
                                   encKeySourceBackupLocation.ToDedup(),
                                   Logger,
                                   JobOperationType.Backup)
            {
                CdpBackupType = Store.Contracts.CdpBackupType.Unknown,
            };

            Tracer.Info("BackupDescriptor", backupDescriptor, this, "MainOffsiteBackupOperations");

            // The entity session is opened for restore on the source realm, with the source key
            // converted back to the common type. It stays open until the restore and transfer
            // finish.
            var entityOpenSession = SecondaryControllerHelpers.CreateEntitySession(Job, backupDescriptor.EncKey.ToCommon(), sblSourceBackupLocation, realmId, inception, offsiteCopyPreloadedConfig.StoreServiceDetails.Address,
                SessionType.Restore, cancellationTokenSource.Token, null);

            using (entityOpenSession)
            {
                using (var abortableSessionContext = inception.GetAbortableSessionContext())
                {
                    using (var restoreSession = SecondaryControllerHelpers.CreateRestoreSession(Job, backupDescriptor.BackupTimestamp, inception))
                    {
                        var restoreSessionInstance = restoreSession.Component;
                        // Concurrency here is resolved for a local session against the source,
                        // unlike the connect-realm options RemoteOffsite resolves for the target.
                        var concurrencyOptions = ConcurrencyOptionsResolver.Resolve(SessionType.Local, sblSourceBackupLocation);

                        var secondaryBackup = new SecondaryBackup(
                            restoreSessionInstance, sourceRealmSelector, concurrencyOptions,
                            TubeControllerOptions, encKeyTargetBackupLocation.ToDedup(), sourceWorkingDirectory,
                            telemetry);

                        try
                        {
                            // ControlEvents forwards state changes to DataTransferProgressEvent
                            // for as long as the transfer runs, and is disposed in finally even
                            // when the transfer throws.
                            controlEvents = new ControlEvents(this, Logger);
                            controlEvents.StateChange += DataTransferProgressEvent;

                            if (TargetBackupLocation.LocationType == LocationType.Server)
                            {
                                RemoteOffsite(backupDescriptor, secondaryBackup, abortableSessionContext.Component);
                            }
                            else
                            {
                                LocalOffsite(backupDescriptor, secondaryBackup, abortableSessionContext.Component);
                            }
                        }
                        finally
                        {
                            if (controlEvents != null)
                            {
                                controlEvents.Dispose();
                                controlEvents.StateChange -= DataTransferProgressEvent;
                            }
                        }
                    }
                }
            }

            Tracer.Info("MainOffsiteBackupOperations Completed", this, "MainOffsiteBackupOperations");
        }

        /// <summary>
        /// Only updates progress to the COMPLETING stage with the file total reset to zero.
        /// </summary>
        private void PostOffsiteBackupOperations()
        {
            Tracer.Info("Started PostOffsiteBackupOperations", this, "PostOffsiteBackupOperations");

            ProgressObject.CurrentSubOperationCode = "COMPLETING";
            ProgressObject.ShowMarquee = true;
            ProgressObject.AllowAbort = false;
            ProgressObject.FileTotal = 0;
            SetProgressObject(ProgressObject);

            Tracer.Info("PostOffsiteBackupOperations Completed", this, "PostOffsiteBackupOperations");
        }

        /// <summary>
        /// Builds the offsite result from timings, license data and statistics. It uses the
        /// server's figures when a server result exists; otherwise it sums the updated history
        /// entry's files and queries the target's disk and size. It also stops the active-time
        /// clock, so it belongs at the end of a run.
        /// </summary>
        private BaseOperationResult BuildOperationResult(BaseResult result, bool warningIcon = false)
        {
            Tracer.Info($"Building offsite backup result: {result}", this, "BuildOperationResult");

            StopActiveTime();

            var timeEnded = DateTime.Now;
            // TimeStartedUtc holds the copied version's timestamp, not the job start.
            // TotalDuration counts whole seconds from Job.OperationTime to now.
            var operationResult = new OffsiteCopyOperationResult
            {
                TimeEnded = timeEnded,
                TimeStarted = Job.OperationTime,
                TimeStartedUtc = latestBackupHistoryEntry?.VersionTimestamp,
                ActiveDuration = (long)ActiveTime.TotalSeconds,
                JobResult = result,
                TotalDuration = (long)timeEnded.Subtract(Job.OperationTime).TotalSeconds,
                VssResult = SnapshotResult.None, // N/A for offsite - set as a neutral result.
                SplaLicense = splaLicense,
                LicenseKey = licenseKey,
                HasWarnings = warningIcon,
                BackupVersionFormat = Lannoto.Contracts.Mappers.BackupData.BackupVersionFormatMapper.LatestBackupVersionFormat,
                AffectedEntities = _affectedEntities
            };
            
            if (result == BaseResult.Success && latestBackupHistoryEntry != null)
            {
                operationResult.TotalVmSourceSize = latestBackupHistoryEntry.OriginalSize;
            }
            
            if (serverBaseOperationResult != null)
            {
                operationResult.FilesProcessedCount = serverBaseOperationResult.FilesProcessedCount;
                operationResult.OriginalSizeProcessed = serverBaseOperationResult.OriginalSizeProcessed;
                operationResult.TreatedSizeProcessed = serverBaseOperationResult.TreatedSizeProcessed;
                operationResult.UncompressedWrittenData = serverBaseOperationResult.UncompressedWrittenData;
                operationResult.TotalSize = serverBaseOperationResult.TotalSize;
                operationResult.DiskFreeSpace = serverBaseOperationResult.DiskFreeSpace;
                operationResult.DiskSize = serverBaseOperationResult.DiskSize;
                operationResult.TotalProtectedVmDataSize = serverBaseOperationResult.TotalProtectedVmDataSize;
            }
            else
            {
                // Without a server result the counts come from the updated history entry, and only
                // on success. Config files are left out of the sums: files with delta sizes 10, 20
                // and 5, where the 5 is a config file, give OriginalSizeProcessed 30.
                operationResult.FilesProcessedCount = result == BaseResult.Success && updatedBackupHistoryEntry != null ? updatedBackupHistoryEntry.Files.Count() : 0;
                operationResult.OriginalSizeProcessed = result == BaseResult.Success && updatedBackupHistoryEntry != null ? updatedBackupHistoryEntry.Files.Where(file => !SourceFileTypes.IsConfigFile(file.SourceFilePath)).Sum(file => file.DeltaSize) : 0;
                operationResult.TreatedSizeProcessed = result == BaseResult.Success && updatedBackupHistoryEntry != null ? updatedBackupHistoryEntry.Files.Where(file => !SourceFileTypes.IsConfigFile(file.SourceFilePath)).Sum(file => file.TransmittedSize) : 0;

                // Disk size and free space are read only for targets that are not server, cloud or
                // S3. A failure there is logged and the fields keep their defaults.
                if (TargetBackupLocation?.LocationType != LocationType.Server &&
                    TargetBackupLocation?.LocationType != LocationType.Cloud &&
                    TargetBackupLocation?.LocationType != LocationType.S3)
                {
                    try
                    {
                        operationResult.DiskFreeSpace = ProviderFactory.DriveProvider.GetFreeSpace(TargetBackupLocation, out long size);
                        operationResult.DiskSize = size;
                    }
                    catch (Exception e)
                    {
                        Tracer.Error("Failed getting disk size / free space", e, this, "BuildOperationResult");
                    }

                    // On success the total backup size is read inside a management session on the
                    // target with the offsite key. It is 0 when secondaryTargetLogic is null, and
                    // a failure leaves TotalSize unset and is logged as a warning.
                    if (operationResult.JobResult == BaseResult.Success)
                    {
                        try
                        {
                            var sourceLocationDescriptor = new LocationOperationDescriptor(
                                JobId,
                                Job.StoreAuthToken,
                                Job.OperationTimeUtc,
                                SessionType.BackupLocationManagement,
                                TargetBackupLocation.ToSblBackupLocation(),
                                "VMB9",
                                encKeyTargetBackupLocation,
                                false, // file logging disabled for ground level operations.
                                false, // file logging disabled for ground level operations.
                                offsiteCopyPreloadedConfig.StoreServiceDetails.Address);

                            using (inception.StartBackupLocationManagementSession(sourceLocationDescriptor, cancellationTokenSource.Token))
                            {
                                operationResult.TotalSize = secondaryTargetLogic?.GetSafeBackupLocationSize() ?? 0;
                            }
                        }
                        catch (Exception e)
                        {
                            Tracer.Warn("Failed getting backup location size", e, this, "BuildOperationResult");
                        }
                    }
                }
            }

            if (operationResult.JobResult == BaseResult.Success)
            {
                // The immutable expiry date is reported only for successful copies to S3 or cloud
                // targets.
                if (TargetBackupLocation.LocationType == LocationType.S3 || TargetBackupLocation.LocationType == LocationType.Cloud)
                {
                    Tracer.Info($"Immutable expiry date: {_immutableExpiryDate}", this, "BuildOperationResult");
                    operationResult.ImmutableExpiryDate = _immutableExpiryDate;
                }


                try
                {
                    operationResult.DedupEnabled = virtualMachine.BackupSettings.DedupEnabled;
                }
                catch (Exception e)
                {
                    Tracer.Error("Failed getting dedup enabled", e, this, "BuildOperationResult");
                }
            }

            return operationResult;
        }

        /// <summary>
        /// Ends the backup through the secondary target logic, if there is any. If that fails, a
        /// successful result is changed to Failed and gets an extra error message; a result that
        /// has already failed is only traced.
        /// </summary>
        private void SaveBackupData(BaseOperationResult returnResult, ErrorMessage mainErrorMessage)
        {
            try
            {
                secondaryTargetLogic?.EndBackup(returnResult, mainErrorMessage);
            }
            catch (Exception ex)
            {
                var ex2 = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_039", ex), Job.ID,
                    ErrorMessageOperationType.Default, ErrorMessageSeverity.Error);

                Tracer.Error("ADDITIONAL EXCEPTION: Adding extra SetBackupData error message:", ex, this, "SaveBackupData");
                if (returnResult != null && returnResult.JobResult == BaseResult.Success)
                {
                    Tracer.Error("Changing result to FAILED", this, "SaveBackupData");
                    returnResult.JobResult = BaseResult.Failed;
                    AddErrorMessage(ex2);
                }
                else
                {
                    Tracer.Error("Result already failed. Ignoring additional error further than to add an additional error message.", this, "SaveBackupData");
                }
            }
        }

        /// <summary>
        /// Entry point. It prepares temp folders, runs the initialisation and the three stages in
        /// order, and maps every exception to a result and a main error message. The finally block
        /// records the error, saves backup data, wipes the key, adds an updated reset flag and
        /// disposes the secondary target logic. It can return null only if an exception escapes
        /// before any result is built.
        /// </summary>
        protected override BaseOperationResult DoWork()
        {
            ErrorMessage mainErrorMessage = null;
            BaseOperationResult returnResult = null;
            temporaryFolderProvider = null;

            Tracer.Info("Start controller", this, "DoWork");

            try
            {
                StartActiveTime();

                // A job that is already cancelled goes straight to the cancellation branch of the
                // catch, which returns Aborted. The CANCELLING progress object is only published
                // when finally sets COMPLETED on it.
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

                // Source and Target subfolders are created under a fresh temporary folder. The
                // history search and the descriptors use the Source folder as their working
                // directory.
                temporaryFolderProvider = ProviderFactory.GetIDisposableTempFolderProvider(Logger, Lannoto.Resources.Strings.FileAndFolderNames.DataTransferTemp, "");
                Tracer.Info("Using temporary folder: " + temporaryFolderProvider.FolderPath, this, "DoWork");
                sourceWorkingDirectory = Paths.Combine(temporaryFolderProvider.FolderPath, "Source");
                if (!FolderOp.Exists(sourceWorkingDirectory))
                {
                    FolderOp.Create(sourceWorkingDirectory);
                }

                targetWorkingDirectory = Paths.Combine(temporaryFolderProvider.FolderPath, "Target");
                if (!FolderOp.Exists(targetWorkingDirectory))
                {
                    FolderOp.Create(targetWorkingDirectory);
                }

                // Parameters must be initialised before locations, because InitialiseLocations
                // reads offsiteCopyParameters, hostMachine, virtualMachine and password.
                InitialiseParameters();
                InitialiseLocations();

                // When the check refuses the operation, the result is Failed with the check's own
                // error message and the copy stages are skipped.
                if (!AllowOperation(out mainErrorMessage))
                {
                    returnResult = BuildOperationResult(BaseResult.Failed);
                }
                else
                {
                    PreOffsiteBackupOperations();
                    MainOffsiteBackupOperations();
                    PostOffsiteBackupOperations();
                    Tracer.Info("Entity " + virtualMachine.VirtualMachineName + " has been successfully backed up", this, "DoWork");
                    // WarningIcon may have been set by EndRemoteJob when the end-job call failed
                    // after a successful transfer.
                    returnResult = BuildOperationResult(BaseResult.Success, WarningIcon);
                }
            }
            catch (Exception e1)
            {
                Exception e = WrappedException.Unwrap(e1);
                Tracer.Error("MAIN EXCEPTION IN CONTROLLER", e, this, "DoWork");
                // A ResetException anywhere in the exception chain takes priority over every other
                // case, so a server-reported reset is always recorded as one.
                ResetException resetException = e.All().OfType<ResetException>().FirstOrDefault();
                if (resetException != null)
                {
                    mainErrorMessage = BuiledResetDetails(resetException);
                    returnResult = BuildOperationResult(BaseResult.Failed);
                }
                else
                {
                    // A ControllerException already carries its error message and result. The
                    // target location is added as a top-level item and its BaseResult becomes the
                    // job result.
                    var ce = e as Lannoto.Contracts.Data.Controllers.ControllerException;
                    if (ce != null)
                    {
                        mainErrorMessage = ce.ErrorMessage;
                        mainErrorMessage.AddTopLevelItem("ALTERR_OFFSITEBACKUPCONTROLLER_034", ErrorMessageOperationType.Default, new List<string> { TargetBackupLocation.ToString() });
                        returnResult = BuildOperationResult((BaseResult)ce.BaseResult);
                    }
                    else if (e is OperationCanceledException || IsAbortPending())
                    {
                        if (keepAliveFailed)
                        {
                            mainErrorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now,
                                new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_068"), Job.ID,
                                ErrorMessageOperationType.Default, ErrorMessageSeverity.Error);
                        }
                        else
                        {
                            mainErrorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now,
                            new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_035" +
                                $"|^|{TargetBackupLocation}"), Job.ID, ErrorMessageOperationType.Default,
                            ErrorMessageSeverity.Warning, true);
                        }
                        returnResult = BuildOperationResult(BaseResult.Aborted, true);
                    }
                    else if (e.All().Any(ex1 => ex1 is SharingException))
                    {
                        Tracer.Error("SHARING EXCEPTION:", e, this, "DoWork");
                        var se = (SharingException)e.All().First(ex1 => ex1 is SharingException);

                        mainErrorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now,
                        new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_090", se), Job.ID,
                        ErrorMessageOperationType.Default, ErrorMessageSeverity.Error);
                        mainErrorMessage.BackupLocationId = se.BackupLocationId;
                        mainErrorMessage.ShareUnavailable = true;
                        returnResult = BuildOperationResult(BaseResult.Failed);
                    }
                    else if (e is Store.Foundation.Providers.Common.StoreFoundationException sfe && sfe.Key == "InstallationDetailsUnsupportedTargetLocation")
                    {
                        Tracer.Error("InstallationDetailsUnsupportedTargetLocation Exception: ", sfe, this, "DoWork");

                        mainErrorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now,
                            new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_241" +
                                $"|^|{activeBackupLocationProvider.TargetBackupLocationPool.BackupLocations.FirstOrDefault()}", sfe), Job.ID,
                            ErrorMessageOperationType.Default, ErrorMessageSeverity.Error);

                        returnResult = BuildOperationResult(BaseResult.Failed);
                    }
                    else
                    {
                        mainErrorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now,
                        new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_036" +
                                $"|^|{activeBackupLocationProvider.TargetBackupLocationPool.BackupLocations.FirstOrDefault()}", e), Job.ID, ErrorMessageOperationType.Default,
                        ErrorMessageSeverity.Error);
                        returnResult = BuildOperationResult(BaseResult.Failed);
                    }
                }
            }
            finally
            {
                try
                {
                    if (mainErrorMessage != null)
                    {
                        // Null host and VM identifiers become empty strings before the message is
                        // added to the job.
                        mainErrorMessage.HostGuid = Job.HostId ?? "";
                        mainErrorMessage.HostName = Job.HostName ?? "";
                        mainErrorMessage.VmGuid = Job.VirtualMachineSystemId ?? "";
                        mainErrorMessage.VmName = Job.VmName ?? "";
                        Tracer.Error("MAIN EXCEPTION: Adding main error message object:", this, "DoWork");
                        AddErrorMessage(mainErrorMessage);
                    }

                    // Backup data is saved after the main error is added, so SaveBackupData can
                    // change a successful result to Failed and add its own message.
                    SaveBackupData(returnResult, mainErrorMessage);

                    // The derived key is wiped and dropped once the result is built and the backup
                    // data saved; nothing after this point in the method reads it.
                    if (encKeyTargetBackupLocation != null)
                    {
                        encKeyTargetBackupLocation.Clear();
                        encKeyTargetBackupLocation = null;
                    }

                    try
                    {
                        var offsiteCopyResult = returnResult as OffsiteCopyOperationResult;
                        if (offsiteCopyResult != null)
                        {
                            // The result carries at most one reset flag for the target. A success
                            // records BackupTaken with no reset required. A failure produces a
                            // flag only after a ResetException has set a reason, and it keeps the
                            // previous flag's BackupTaken, permission and force values. Both use
                            // RealmId.
                            offsiteCopyResult.UpdatedResetFlags.Clear();
                            offsiteCopyResult.LocalLocationUsed = activeBackupLocationProvider.TryGetUnsharedLocation(sourceBackupLocation);
                            offsiteCopyResult.OffsiteLocationUsed = activeBackupLocationProvider.TryGetUnsharedLocation(TargetBackupLocation);

                            ResetFlag newResetFlag = null;
                            if (returnResult.JobResult == BaseResult.Success)
                            {
                                newResetFlag = CreateResetFlag(hostMachine.ClusterId,
                                    virtualMachine.VirtualMachineSystemId,
                                    offsiteCopyResult.OffsiteLocationUsed, true, false, ResetBackupReason.Unknown, false, false, RealmId.ToString());
                            }
                            else if (resetFlag != null && resetRequiredDuringNextBackupReason != ResetBackupReason.Unknown)
                            {
                                newResetFlag = CreateResetFlag(hostMachine.ClusterId,
                                    virtualMachine.VirtualMachineSystemId,
                                    offsiteCopyResult.OffsiteLocationUsed, resetFlag.BackupTaken, resetRequiredDuringNextBackup,
                                   resetRequiredDuringNextBackupReason, resetFlag.ResetPermissionGranted, resetFlag.ForceReset, RealmId.ToString());
                            }

                            if (newResetFlag != null)
                            {
                                Tracer.Info($"Updated Reset Flag for {returnResult.JobResult} backup:", newResetFlag, this, "DoWork");
                                offsiteCopyResult.UpdatedResetFlags.Add(newResetFlag);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Tracer.Error("CANNOT BUILD RESET FLAG", e, this, "DoWork");
                    }

                    ProgressObject.CurrentSubOperationCode = "COMPLETED";
                    SetProgressObject(ProgressObject);

                    // The temporary folder is disposed only for a successful result; after any
                    // other outcome it is left on disk.
                    if (temporaryFolderProvider != null && returnResult != null && returnResult.JobResult == BaseResult.Success)
                        temporaryFolderProvider.Dispose();
                }
                catch (Exception e)
                {
                    Tracer.Error("ADDITIONAL EXCEPTION: Error message encountered in finally block", e, this, "DoWork");
                }
                finally
                {
                    if (returnResult != null)
                    {
                        Tracer.Info($"CONTROLLER RESULT = {returnResult.JobResult}", this, "DoWork");
                    }

                    // The secondary target logic is disposed and cleared in the innermost finally,
                    // so it happens even if recording the result throws.
                    secondaryTargetLogic?.Dispose();
                    secondaryTargetLogic = null;
                }
            }

            Tracer.Info("Exiting DoWork", this, "DoWork");
            return returnResult;
        }

        /// <summary>
        /// Turns a ResetException into the main error message. Against a 9.0 server no reset is
        /// scheduled and a not-supported error is returned. Otherwise the reset is recorded for the
        /// next backup: its reason, the corruption detail stamped with the target installation id,
        /// and the realm id that DoWork writes into the reset flag.
        /// </summary>
        private ErrorMessage BuiledResetDetails(ResetException resetException)
        {
            ErrorMessage errorMessage;

            if (ServerProductProtocolVersion != null &&
                ServerProductProtocolVersion.Major == 9 &&
                ServerProductProtocolVersion.Minor == 0)
            {
                Tracer.Error("OBS version 9.0 detected. Target Reset Exception is not supported", this,
                    "BuiledResetDetails");

                string message = "OBS version 9.0 detected. Target Reset Exception is not supported";
                resetRequiredDuringNextBackup = false;

                NotSupportedException notSupportedException = new NotSupportedException(message);
                errorMessage =
                    ErrorMessageHandler.BuildFromException(DateTime.Now,
                        new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_242" + $"|^|{TargetBackupLocation}",
                            notSupportedException), Job.ID, ErrorMessageOperationType.Default, ErrorMessageSeverity.Error);
            }
            else
            {
                Tracer.Error("Target Reset Exception", this, "BuiledResetDetails");

                resetRequiredDuringNextBackup = true;
                resetRequiredDuringNextBackupReason = resetException.Detail.Reason;
                offsiteCopyParameters.ResetCorruptionDetail = resetException.Detail;
                offsiteCopyParameters.ResetCorruptionDetail.InstallationId = targetInstallationId;
                RealmId = resetException.Detail.RealmId;

                errorMessage =
                    ErrorMessageHandler.BuildFromException(DateTime.Now,
                        new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_066" + $"|^|{TargetBackupLocation}",
                            resetException), Job.ID, ErrorMessageOperationType.Default, ErrorMessageSeverity.Error);
            }

            return errorMessage;
        }

        /// <summary>
        /// Opens a realm-management query on the source realm and passes it, with host, VM, entity
        /// and both locations, to the AllowOperation overload that takes them. The query session is
        /// opened with the offsite key rather than encKeySourceBackupLocation.
        /// </summary>
        private bool AllowOperation(out ErrorMessage mainErrorMessage)
        {
            var sessionDescriptor = new RealmSessionOperationDescriptor(
                JobId,
                Job.StoreAuthToken,
                Job.OperationTimeUtc,
                SessionType.RealmManagement,
                sblSourceBackupLocation,
                realmId,
                Lannoto.Store.Contracts.EntityIdentifier.EntityTypes.Unknown,
                "VMB9", // the same operation name as the offsite backup controller.
                encKeyTargetBackupLocation,
                false,
                false,
                offsiteCopyPreloadedConfig.StoreServiceDetails.Address);

            using (var storeQueryOperation = inception.CreateStoreQueryOperation(sessionDescriptor, cancellationTokenSource.Token))
            {
                var storeQueryInterface = storeQueryOperation.Component;
                return AllowOperation(hostMachine, virtualMachine, vmEntity, sourceBackupLocation, TargetBackupLocation, storeQueryInterface, out mainErrorMessage);
            }
        }

        /// <summary>
        /// Selects the configured reset flag for the given target, matching each flag's
        /// BackupLocationId against the location's unshared id. It throws when the location, the
        /// preloaded config or its flag list is missing, returns an empty flag when none matches,
        /// and returns the first when several match.
        /// </summary>
        private ResetFlag GetResetFlagBasedOnLocation(BackupLocation location)
        {
            var resetFlags = new List<ResetFlag>();

            if (location == null)
            {
                throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_060");
            }

            if (offsiteCopyPreloadedConfig == null)
            {
                throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_061");
            }

            if (offsiteCopyPreloadedConfig.ResetFlags == null)
            {
                throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_062");
            }

            var localLocation = activeBackupLocationProvider.TryGetUnsharedLocation(location);

            foreach (ResetFlag resetFlag in offsiteCopyPreloadedConfig.ResetFlags)
            {
                if (resetFlag.BackupLocationId.Equals(localLocation.ID))
                {
                    resetFlags.Add(resetFlag);
                    Tracer.Info("Matching Reset Flag found", this, "GetResetFlagBasedOnLocation");
                }
            }

            if (resetFlags.Count == 0)
            {
                Tracer.Info("No reset flags found for this vm, cluster, location combination.", this, "GetResetFlagBasedOnLocation");
                return new ResetFlag();
            }

            if (resetFlags.Count > 1)
            {
                Tracer.Info("Multiple reset flags found for the same location, vm, cluster combination.  Using first reset flag.", this, "GetResetFlagBasedOnLocation");
                return resetFlags.First();
            }

            Tracer.Info("One reset flag found for this vm, cluster, location combination.", this, "GetResetFlagBasedOnLocation");
            return resetFlags.First();
        }

        /// <summary>
        /// Builds a reset flag stamped with the location's id. The type checks below only trace
        /// details of the location, and every branch returns the same flag. A null location throws.
        /// </summary>
        private ResetFlag CreateResetFlag(string cluserId, string vmId, BackupLocation location, bool backupTaken, bool resetRequired, ResetBackupReason resetRequiredReason, bool resetPermissionGranted, bool forceResetOnNextBackup, string realmId)
        {
            if (location == null)
                throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_063");

            var resetFlag = new ResetFlag
            {
                BackupTaken = backupTaken,
                ClusterId = cluserId,
                VirtualMachineSystemId = vmId,
                ForceReset = forceResetOnNextBackup,
                ResetPermissionGranted = resetPermissionGranted,
                ResetRequired = resetRequired,
                ResetRequiredReason = resetRequiredReason,
                RealmId = realmId,
                BackupLocationId = location.ID
            };

            if (location is LocalBackupLocation)
            {
                var localLocation = location as LocalBackupLocation;
                Tracer.Info("localLocation.VolumeSerialNumber: " + localLocation.VolumeSerialNumber, this, "CreateResetFlag");
                Tracer.Info("localLocation.Directory: " + localLocation.Directory, this, "CreateResetFlag");
                return resetFlag;
            }

            if (location is NetworkBackupLocation)
            {
                var networkLocation = location as NetworkBackupLocation;
                Tracer.Info("networkLocation.UncPath: " + networkLocation.UncPath, this, "CreateResetFlag");
                return resetFlag;
            }

            if (location is ServerBackupLocation)
            {
                var serverLocation = location as ServerBackupLocation;
                Tracer.Info("serverLocation.ServerAddress: " + serverLocation.ServerAddress, this, "CreateResetFlag");
                Tracer.Info((serverLocation.Credential != null) ? "serverLocation.UserName: " + serverLocation.Credential.Username : "serverLocation.Credential: NULL", this, "CreateResetFlag");
                return resetFlag;
            }

            if (location is CloudBackupLocation)
            {
                var cloudLocation = location as CloudBackupLocation;
                Tracer.Info((cloudLocation.Credential != null) ? "cloudLocation.UserName: " + cloudLocation.Credential.Username : "cloudLocation.Credential: NULL", this, "CreateResetFlag");
                return resetFlag;
            }

            if (location is S3BackupLocation)
            {
                var s3Location = location as S3BackupLocation;
                Tracer.Info(!String.IsNullOrEmpty(s3Location.BucketName) ? "s3Location.BucketName:" + s3Location.BucketName : "s3Location.BucketName: NULL", this, "CreateResetFlag");
                return resetFlag;
            }

            return resetFlag;

        }

        /// <summary>
        /// Forwards each dedup progress update straight to the controller's progress object.
        /// </summary>
        private void OnProgressEvent(object sender, DedupProgressEventArgs args)
        {
            SetProgressObject(args.Progress);
        }

        /// <summary>
        /// Runs on a thread-pool thread each time the timer fires. A success clears the failure
        /// time, and the first failure records it. The job is aborted once failures last longer
        /// than KeepAliveDeafTimeout: with a timeout of 60 seconds, failures at 0, 20, 40 and 60
        /// seconds wait, and the one at 80 seconds aborts. keepAliveFailed ensures Abort is called
        /// only once.
        /// </summary>
        private void SessionKeepAliveElapsedEvent(object sender, ElapsedEventArgs args)
        {
            try
            {
                var keepAliveInstruction = new Instruction(InstructionType.KeepAlive, null);
                var keepAliveResponse =
                    clientProxy.JobsProxy.SendInstruction(connectionDetails, keepAliveInstruction, sessionId, false);
                keepAliveResponse.ThrowIfError();
                keepAliveFirstFailure = null;
            }
            catch (Exception e)
            {
                Tracer.Warn("Keep Alive failed", e, this, "SessionKeepAliveElapsedEvent");
                if (keepAliveFirstFailure != null)
                {
                    if (DateTime.UtcNow - keepAliveFirstFailure.Value > ObsCommonOptions.KeepAliveDeafTimeout)
                    {
                        if (!keepAliveFailed)
                        {
                            Tracer.Error("Aborting job", e, this, "SessionKeepAliveElapsedEvent");
                            keepAliveFailed = true;

                            sessionKeepAliveTimer?.Stop();

                            Abort();

                            Tracer.Info("Timer stopped", this, "SessionKeepAliveElapsedEvent");
                        }
                        else
                        {
                            Tracer.Info("Job is already being aborted", this, "SessionKeepAliveElapsedEvent");
                        }
                    }
                    else
                    {
                        Tracer.Info("Waiting for reconnect...", this, "SessionKeepAliveElapsedEvent");
                    }
                }
                else
                {
                    Tracer.Info("Recording time", this, "SessionKeepAliveElapsedEvent");
                    keepAliveFirstFailure = DateTime.UtcNow;
                }
            }
        }

        /// <summary>
        /// Asks the server repeatedly whether its side of the backup is initialised until the state
        /// leaves NotInitialised, the configured deadline passes, or an abort is pending. It
        /// returns only on InitialiseSuccess and throws a distinct error for an init error, a
        /// timeout or any other state.
        /// </summary>
        public void WaitForOffsiteInitialisation()
        {
            Tracer.Info("Starting wait for Offsite Initialisation", this, "WaitForOffsiteInitialisation");

            RemoteSecondaryBackupState state = RemoteSecondaryBackupState.NotInitialised;
            RemoteSecondaryBackupStateReturn ret = null;

            // Starting one second in the past makes the first pass log at once; after that,
            // waiting is logged at most once a minute.
            DateTime nextLogTime = DateTime.UtcNow.AddSeconds(-1);
            Deadline deadline = (Deadline)ObsClientOptions.SecondaryRemoteOffsiteInitTime;

            while (state == RemoteSecondaryBackupState.NotInitialised && !deadline.Expired)
            {
                if (DateTime.UtcNow > nextLogTime)
                {
                    Tracer.Info("Waiting for Offsite Initialisation", this, "WaitForOffsiteInitialisation");
                    nextLogTime = DateTime.UtcNow.AddMinutes(1);
                }

                if (IsAbortPending())
                {
                    throw new OperationCanceledException();
                }

                var instruction = new Instruction(InstructionType.IsBackupInitialisedState, null);
                var instructionResponse = clientProxy.JobsProxy.SendInstruction(connectionDetails, instruction, sessionId, false);
                instructionResponse.ThrowIfError();
                ret =
                    jsonSerializer.Deserialize<RemoteSecondaryBackupStateReturn>(
                        instructionResponse.InstructionResponseJsonPayload);

                state = ret.State;
            }

            // An init error without a message gets its own code. Otherwise the server's text
            // becomes the inner exception, rebuilt from serialized error info when flagged as
            // such. If that cannot be deserialized, the inner exception stays null.
            if (state == RemoteSecondaryBackupState.InitialiseError)
            {
                if (string.IsNullOrEmpty(ret?.ErrorMessage))
                {
                    throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_084");
                }

                Exception innerException = null;
                if (ret.IsErrorInfo)
                {
                    try
                    {
                        innerException = new LannotoError(JsonSerializerHelper.DeserializeFromString<ErrorInfo>(ret.ErrorMessage));
                    }
                    catch (Exception e)
                    {
                        Tracer.Warn("Failed to deserialize remote controller's exception " + ret.ErrorMessage, e, this, "WaitForOffsiteInitialisation");
                    }
                }
                else
                {
                    innerException = new Exception(ret.ErrorMessage);
                }
                

                throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_085", innerException);
            }
            else if (state == RemoteSecondaryBackupState.NotInitialised && deadline.Expired)
            {
                throw new TimeoutException("ALTERR_OFFSITEBACKUPCONTROLLER_086");
            }
            else if (state != RemoteSecondaryBackupState.InitialiseSuccess)
            {
                throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_087");
            }

            Tracer.Info($"Wait for Offsite Initialisation: {state}", this, "WaitForOffsiteInitialisation");
        }


        /// <summary>
        /// Invokes the send action up to maxRetries times in total, sleeping delayBetweenRetries
        /// milliseconds (60 seconds by default) between attempts and checking for an abort before
        /// and after each sleep. With maxRetries 3 and every call failing, it sleeps twice and
        /// rethrows the third failure. A maxRetries of 1 or less rethrows the first failure.
        /// </summary>
        private string SendProcessInstructionWithRetries(Func<InstructionResponse> sendInstructionAction, int maxRetries, int delayBetweenRetries = 60 * 1000)
        {
            int attemptCount = 1;

            TimeSpan delayTime = TimeSpan.FromMilliseconds(delayBetweenRetries);

            InstructionResponse instructionResponse = null;

            while (true)
            {
                try
                {
                    instructionResponse = null;
                    instructionResponse = sendInstructionAction.Invoke();
                }
                catch (Exception e)
                {
                    Tracer.Warn("Failed while sending instruction to remote controller", e, this, "SendProcessInstructionWithRetries");
                    if (attemptCount < maxRetries)
                    {
                        if (IsAbortPending())
                        {
                            throw new OperationCanceledException();
                        }

                        Tracer.Info($"Waiting for {delayTime} before retrying", this, "SendProcessInstructionWithRetries");
                        Thread.Sleep(delayTime);
                        if (IsAbortPending())
                        {
                            throw new OperationCanceledException();
                        }

                        attemptCount++;
                        Tracer.Info($"Retrying to send: {attemptCount}", this, "SendProcessInstructionWithRetries");
                    }
                    else
                    {
                        Tracer.Info("Retries exceeded: giving up", this, "SendProcessInstructionWithRetries");
                        // A bare throw rethrows the last failure with its original stack.
                        throw;
                    }

                    continue;
                }

                break;
            }

            // Error checking applies only to the response of the attempt that did not throw. A
            // null response returns null without any check.
            instructionResponse?.ThrowIfError();
            return instructionResponse?.InstructionResponseJsonPayload;
        }
    }
}
