/*
 * Builds and hands out the sub-agent's providers, so that callers ask one object for every service
 * instead of constructing them. Most properties create their instance on first read, keep it in a
 * private field and return that same object afterwards. Most Get methods build a fresh object on
 * each call. Constructors often receive the factory itself or other lazily built properties, so
 * reading one property can create a chain of dependencies on the spot. The constructor fixes the
 * product version, placeholder loggers and the SQLite connection descriptors that the config, job
 * history and error repositories use. The CBT section caches a core and changeset provider pair
 * and rebuilds it, reinstalling the driver, when sanity checks fail.
 */
using Lannoto.Base.IO;
using Lannoto.Base.IO.PathOperations;
using Lannoto.Base.Security;
using Lannoto.Contracts;
using Lannoto.Contracts.BackupServer;
using Lannoto.Contracts.Data.CBT;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.Database;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.FileLevelRestore;
using Lannoto.Contracts.Data.History;
using Lannoto.Contracts.Data.HyperV;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.RemoteDataTransfer;
using Lannoto.Contracts.Data.Scheduling;
using Lannoto.Contracts.Data.Vmware;
using Lannoto.Contracts.Data.WindowsServices;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.BackupServer;
using Lannoto.Contracts.Interfaces.Branding;
using Lannoto.Contracts.Interfaces.Callbacks;
using Lannoto.Contracts.Interfaces.CBT;
using Lannoto.Contracts.Interfaces.CentralMonitoringConsole;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Controllers;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.DataTransfer;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.DriveManagement;
using Lannoto.Contracts.Interfaces.ErrorReport;
using Lannoto.Contracts.Interfaces.FileLevelRestore;
using Lannoto.Contracts.Interfaces.History;
using Lannoto.Contracts.Interfaces.Hvf;
using Lannoto.Contracts.Interfaces.HyperV;
using Lannoto.Contracts.Interfaces.ConfigBackup;
using Lannoto.Contracts.Interfaces.HostManagement;
using Lannoto.Contracts.Interfaces.Installers;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Managers;
using Lannoto.Contracts.Interfaces.Manifest;
using Lannoto.Contracts.Interfaces.MspClient;
using Lannoto.Contracts.Interfaces.Notifications;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.RemoteDataTransfer;
using Lannoto.Contracts.Interfaces.Scheduling;
using Lannoto.Contracts.Interfaces.Security;
using Lannoto.Contracts.Interfaces.Vmware;
using Lannoto.Contracts.Interfaces.VSS;
using Lannoto.Contracts.Interfaces.Licensing;
using Lannoto.Contracts.LegacyInterfaces.Config;
using Lannoto.Providers.BackupData.Managers;
using Lannoto.Providers.BackupServer;
using Lannoto.Providers.BackupServer.Proxy;
using Lannoto.Providers.Branding;
using Lannoto.Providers.CentralMonitoringConsole;
using Lannoto.Providers.Config;
using Lannoto.Providers.Config.Helpers;
using Lannoto.Providers.ConfigBackup;
using Lannoto.Providers.Controllers;
using Lannoto.Providers.Controllers.Helpers;
using Lannoto.Providers.DataTransfer;
using Lannoto.Providers.DataTransfer.Rollback;
using Lannoto.Providers.DriveManagement;
using Lannoto.Providers.ErrorReport;
using Lannoto.Providers.FileLevelRestore;
using Lannoto.Providers.History;
using Lannoto.Providers.History.Errors;
using Lannoto.Providers.History.Jobs;
using Lannoto.Providers.HostManagement;
using Lannoto.Providers.HyperCbt;
using Lannoto.Providers.HyperCbt.Helpers;
using Lannoto.Providers.HyperV;
using Lannoto.Providers.HyperV.HyperVConfigParser;
using Lannoto.Providers.HyperV.HyperVUtils;
using Lannoto.Providers.HyperV.Utilities;
using Lannoto.Providers.Licensing;
using Lannoto.Providers.Logging;
using Lannoto.Providers.Managers;
using Lannoto.Providers.Managers.JobManagement;
using Lannoto.Providers.Managers.RunningJob;
using Lannoto.Providers.Mapping;
using Lannoto.Providers.Mapping.Factories;
using Lannoto.Providers.Mapping.MappingProviders.Config;
using Lannoto.Providers.Mapping.MappingProviders.DataTransfer;
using Lannoto.Providers.Mapping.MappingProviders.Jobs;
using Lannoto.Providers.Msp;
using Lannoto.Providers.PathBuilders;
using Lannoto.Providers.RemoteDataTransfer;
using Lannoto.Providers.RemoteDataTransfer.RemoteFileTransfer;
using Lannoto.Providers.Scheduling;
using Lannoto.Providers.Scheduling.Splay;
using Lannoto.Providers.Security;
using Lannoto.Providers.SqliteManagement;
using Lannoto.Providers.Vmware;
using Lannoto.Providers.Vmware.BackupRestore;
using Lannoto.Providers.Vmware.Guest;
using Lannoto.Providers.Vmware.HostEnvironment;
using Lannoto.Providers.Vmware.VDDK;
using Lannoto.Providers.Vss;
using Lannoto.Resources.Strings.ConfigConstants;
using Lannoto.SubAgent.Interface;
using System;
using System.Collections.Generic;
using System.IO;

namespace Lannoto.SubAgent
{
    /// <summary>
    /// Implements IProviderFactory and acts as the single owner of the shared provider instances
    /// that its lazy properties cache.
    /// </summary>
    public class ProviderFactory : IProviderFactory
    {
        /// <summary>
        /// Created once in the constructor and passed on to the agent environment, backup server,
        /// operation controller, restoreable data locator and data transfer providers, so they all
        /// share one backup server provider factory.
        /// </summary>
        public readonly IBackupServerProviderFactory BackupServerProviderFactory;

        private readonly string agentId;
        /// <summary>
        /// The four connection descriptors are built once in the constructor, each with foreign
        /// keys off. The config descriptor feeds Config and is exposed through
        /// ConfigSqliteConnectionObject. The job descriptor serves both archived job providers, and
        /// the error descriptor serves both error repository providers.
        /// </summary>
        private readonly ConnectionStringDetails configSqliteConnectionObject;
        private readonly ConnectionStringDetails jobSqliteConnectionObject;
        private readonly ConnectionStringDetails errorSqliteConnectionObject;
        private readonly ConnectionStringDetails summarySqliteConnectionObject;
        /// <summary>
        /// Replaced with a new object each time CreateCbtProviders gets past the faulted check,
        /// carrying only the product version into the changeset provider.
        /// </summary>
        private CbtProductDetailsCallHomeInfo cbtProductDetailsCallHomeInfo;

        private string productVersion;

        /// <summary>
        /// Starts as a blank provider and can only be swapped for a non-null logger, so it is never
        /// null. Providers that are already cached keep whichever logger they received when they
        /// were built.
        /// </summary>
        private ILogProvider defaultLogger;
        /// <summary>
        /// Read only when ItemLevelRestoreProvider is first built, so it must be set before that
        /// first read to reach the restore provider.
        /// </summary>
        private ILogProvider itemLevelRestoreLogger;

        /// <summary>
        /// Created eagerly by the field initializer, unlike the lazily built fields. VhdUtilities
        /// returns this one instance.
        /// </summary>
        private IVhdUtilities vhdUtilities = new VhdUtilities();

        private IDataProtector dataProtector;
        private IPasswordSecurity passwordSecurity;

        private IDriveProvider driveProvider;
        private IActiveDirectory activeDirectoryProvider;
        private IBackupLocationPoolManager backupLocationPoolManager;
        private ISmbProvider smbProvider;

        private IProductBrandManager productBrandManager;

        private IProfileFolderProvider profileFolderProvider;
        private IBackupPathProvider backupPathProvider;
        private IPathTimestampProvider pathTimestampProvider;
        private IOperationControllerManager operationControllerManager;
        private IRestoreableBackupDataLocator restoreableBackupDataLocator;

        private IConfig config;
        private IArchivedJobProvider archivedJobProvider;
        private IArchivedJobProvider2 archivedJobProvider2;
        private IVirtualMachineSummaryProvider virtualMachineSummaryProvider;


        private IRemoteFileTransferClient remoteFileTransferClient;
        private IRemoteFileTransferServer remoteFileTransferServer;
        private IRemoteTransferTester remoteTransferTester;

        private IExpressTransferProvider expressTransferProvider;

        private IVssMetadataProvider vssMetadataProvider;

        private IAgentEnvironmentProvider agentEnvironmentProvider;
        private IWindowsServiceProvider windowsServiceProvider;

        private IVirtualMachineLocatorProvider virtualMachineLocatorProvider;

        private IFileLevelRestoreProvider itemLevelRestoreProvider;

        private IAllowedOperationProvider allowedOperationProvider;
        private IShareableLocationProvider shareableLocationProvider;

        private IHyperVRestoreConfigParser hyperVRestoreConfigParser;

        private ISubAgentInstallerProvider subAgentInstallerProvider;


        private IJobBatcher jobBatcher;

        private ILannotoUsersProvider lannotoUsersProvider;

        private ISnapshotJobManager snapshotJobManager;

        private IWindowsConnectionProvider windowsConnectionProvider;

        private IBackupServerProvider backupServerProvider;

        private ILicensing licensingProvider;
        private IErrorReportProvider errorReportProvider;

        private IJobScheduler jobScheduler;

        /// <summary>
        /// Cached CBT pair plus its log. GetCbtProviders hands these back on later calls and
        /// replaces them when it rebuilds. Either provider may be null after a failed build.
        /// </summary>
        private ICbtCoreProvider coreProviderCbt;
        private ICbtChangesetProvider changeSetProviderCbt;
        private ILogProvider cbtLogProvider;

        private IRotationManager rotationManager;

        private IConfigBackupController configBackupController;

        private IBackupDriveAttacherProvider backupDriveAttacherProvider;

        private ILogRotationProvider logRotationProvider;

        private ICbtDriverInstaller cbtDriverInstaller;

        private IVSphereEnvironmentProvider vSphereEnvironmentProvider;

        /// <summary>
        /// Not cached: each read returns a new VhdxUtils.
        /// </summary>
        public IVhdxUtils VhdxUtils => new VhdxUtils();

        /// <summary>
        /// Reads the profile folder provider property while building the descriptors, so
        /// construction already creates the product brand manager and the profile folder provider.
        /// </summary>
        public ProviderFactory(string agentId, string productVersion)
        {
            this.agentId = agentId;
            this.productVersion = productVersion;
            // Blank loggers keep DefaultLogger and the item-level restore logger usable before the
            // host sets real ones.
            this.defaultLogger = new BlankLogProvider();
            this.itemLevelRestoreLogger = new BlankLogProvider();

            this.BackupServerProviderFactory = new BackupServerProviderFactory();


            // Each descriptor takes its DataSource from a database path exposed by the profile
            // folder provider. The paths are fixed here, and later brand changes do not move them.
            configSqliteConnectionObject = new ConnectionStringDetails()
            {
                DataSource = ProfileFolderProvider.ConfigDatabasePath,
                ForeignKeySupport = false,
                Password = String.Empty
            };
            jobSqliteConnectionObject = new ConnectionStringDetails()
            {
                DataSource = ProfileFolderProvider.JobHistoryDatabasePath,
                ForeignKeySupport = false,
                Password = String.Empty
            };
            errorSqliteConnectionObject = new ConnectionStringDetails()
            {
                DataSource = ProfileFolderProvider.ErrorHistoryDatabasePath,
                ForeignKeySupport = false,
                Password = String.Empty
            };
            summarySqliteConnectionObject = new ConnectionStringDetails()
            {
                DataSource = ProfileFolderProvider.VirtualMachineSummaryDatabasePath,
                ForeignKeySupport = false,
                Password = String.Empty
            };
        }

        /// <summary>
        /// Builds a new guest helper on each call. Passing Config means the config database
        /// provider is created on the first such call if nothing else has created it.
        /// </summary>
        public IVmwareGuestHelperProvider GetVmwareGuestHelperProvider(Host host, VirtualMachine virtualMachine, IVmwareBackupProvider vmwareBackupProvider,
            string tempFolder, ILogProvider logProvider)
        {
            return new VmwareGuestHelperProvider(host, virtualMachine, Config, vmwareBackupProvider, tempFolder, logProvider);
        }

        public string ProductVersion { get { return this.productVersion; } }

        /// <summary>
        /// A null argument is ignored, leaving the current logger in place.
        /// </summary>
        public void SetDefaultLogger(ILogProvider logger)
        {
            if(logger != null)
                this.defaultLogger = logger;
        }

        public ILogProvider DefaultLogger { get { return this.defaultLogger; } }

        /// <summary>
        /// Same null rule as SetDefaultLogger. Has no effect on an item-level restore provider that
        /// was already built.
        /// </summary>
        public void SetItemLevelRestoreLogger(ILogProvider logger)
        {
            if (logger != null)
                this.itemLevelRestoreLogger = logger;
        }

        /// <summary>
        /// Ensures the VSS log folder exists, then builds a file name from the path timestamp
        /// extension without its first character, the first 8 characters of a new GUID, an
        /// underscore, the suffix and ".log". For example, with suffix "backup" it gives
        /// "&lt;stamp&gt;9f3c1e07_backup.log".
        /// </summary>
        public string GetVssLogPath(string suffix)
        {
            FolderOp.Create(Paths.Combine(ProfileFolderProvider.LogFolderParent, Resources.Strings.FileAndFolderNames.VssDllLogFolder));

            string filePath;
            // The loop retries with a new GUID fragment while a file of that name already exists,
            // so the returned path names a file that did not exist when it was checked.
            do
            {
                filePath = Paths.Combine(Paths.Combine(ProfileFolderProvider.LogFolderParent, Resources.Strings.FileAndFolderNames.VssDllLogFolder), PathTimestampProvider.GetDateTimeExtension(DateTime.Now).Substring(1) + Guid.NewGuid().ToString().Substring(0, 8) + '_' + suffix + ".log");
            } while (FileOp.Exists(filePath));

            return filePath;
        }

        public ICallbackProvider CallbackProvider { get; private set; }
        /// <summary>
        /// On first read this creates the SMB, Active Directory, pool manager, drive, backup path,
        /// remote transfer and tester providers it needs. It also creates a disposable temp folder
        /// provider that stays owned by the cached instance.
        /// </summary>
        public IAgentEnvironmentProvider AgentEnvironmentProvider
        {
            get
            {
                if (agentEnvironmentProvider == null)
                    agentEnvironmentProvider = new AgentEnvironmentProvider(this.SmbProvider, this.ActiveDirectoryProvider, this.BackupLocationPoolManager, this.DriveProvider,
                        this.BackupServerProviderFactory.WanHandshakeProxy, this.BackupServerProviderFactory.OffsiteProvider,
                        this.BackupPathProvider, this.RemoteFileTransferClient, this.RemoteTransferTester,
                        this.GetIDisposableTempFolderProvider(this.DefaultLogger), this.defaultLogger);

                return agentEnvironmentProvider;
            }
        }

        /// <summary>
        /// The backup server provider receives the factory itself, so it can pull other providers
        /// from here later.
        /// </summary>
        public IBackupServerProvider BackupServerProvider
        {
            get
            {
                if(backupServerProvider == null)
                    backupServerProvider = new BackupServerProvider(this, this.BackupServerProviderFactory, DefaultLogger);

                return backupServerProvider;
            }
        }

        /// <summary>
        /// Cached connection provider built with the product version and the logger current at
        /// first read.
        /// </summary>
        public IWindowsConnectionProvider WindowsConnectionProvider
        {
            get
            {
                if (windowsConnectionProvider == null)
                    windowsConnectionProvider = new WindowsConnectionProvider(this.profileFolderProvider, this.ProductVersion, defaultLogger);

                return windowsConnectionProvider;
            }
        }
        /// <summary>
        /// A new VMware host environment provider per call, logging to the caller's logger.
        /// </summary>
        public IHostEnvironmentProvider GetVmwareHostEnvironmentProvider(ILogProvider logProvider)
        {
            return new VmwareHostEnvironmentProvider(logProvider);
        }

        /// <summary>
        /// A new local Hyper-V environment provider per call. It shares the cached
        /// AgentEnvironmentProvider, which is built here if needed.
        /// </summary>
        public IHostEnvironmentProvider GetHyperVLocalHostEnvironmentProvider()
        {
            return new LocalHyperVHostEnvironmentProvider(AgentEnvironmentProvider, this.defaultLogger);
        }

        /// <summary>
        /// A new remote Hyper-V environment provider per call.
        /// </summary>
        public IHostEnvironmentProvider GetHyperVRemoteEnvironmentProvider(ILogProvider logProvider)
        {
            return new RemoteHyperVHostEnvironmentProvider(logProvider);
        }

        public IWindowsServiceProvider WindowsServiceProvider
        {
            get
            {
                if (this.windowsServiceProvider == null)
                    windowsServiceProvider =  new WindowsServiceProvider();

                return this.windowsServiceProvider;
            }
        }


        /// <summary>
        /// First read creates Config and a remote Hyper-V environment provider, and takes
        /// VirtualMachineSummaryProvider as it stands at that moment.
        /// </summary>
        public IVirtualMachineLocatorProvider VirtualMachineLocatorProvider
        {
            get
            {
                if(virtualMachineLocatorProvider == null)
                    virtualMachineLocatorProvider = new VirtualMachineLocatorProvider(this.Config, GetHyperVRemoteEnvironmentProvider(this.DefaultLogger), this.VirtualMachineSummaryProvider, DefaultLogger);

                return virtualMachineLocatorProvider;
            }
        }

        public IActiveDirectory ActiveDirectoryProvider
        {
            get
            {
                if (activeDirectoryProvider == null)
                    activeDirectoryProvider = new ActiveDirectoryProvider();

                return this.activeDirectoryProvider;
            }
        }

        /// <summary>
        /// Depends on ProductBrandManager, which is built on first use if needed. The constructor
        /// reads this property, so it exists from construction onward.
        /// </summary>
        public IProfileFolderProvider ProfileFolderProvider
        {
            get
            {
                if(profileFolderProvider == null)
                    profileFolderProvider = new ProfileFolderProvider(this.ProductBrandManager);

                return profileFolderProvider;
            }
        }

        /// <summary>
        /// Built on first read from one fresh SQLite database object, shared by the data definition
        /// builder and the config provider, both pointed at the config database descriptor.
        /// </summary>
        public IConfig Config
        {
            get
            {
                if(config == null)
                {
                    var database = GetIDatabaseInstance();

                    var dataDefinitionBuilder = new DataDefinitionBuilder(database, configSqliteConnectionObject);
                    config = new ConfigProvider(database, dataDefinitionBuilder, configSqliteConnectionObject, null);
                }


                return config;
            }
        }

        public IJobScheduler JobScheduler
        {
            get
            {
                return jobScheduler;
            }
        }

        public IScheduleSearcher ScheduleSearcher { get; private set; }

        public ISandboxRestoreManager SandboxRestoreManager { get; private set; }

        /// <summary>
        /// Uses its own SQLite database object, the job history descriptor and the VM summary
        /// provider value at first read.
        /// </summary>
        public IArchivedJobProvider ArchivedJobProvider
        {
            get
            {
                if (this.archivedJobProvider == null)
                {
                    IDatabase database = GetIDatabaseInstance();
                    this.archivedJobProvider = new ArchivedJobProvider(database, this.jobSqliteConnectionObject, this.VirtualMachineSummaryProvider);
                }

                return archivedJobProvider;
            }
        }

        /// <summary>
        /// Shares the job history descriptor with ArchivedJobProvider but gets a separate database
        /// object and the default logger.
        /// </summary>
        public IArchivedJobProvider2 ArchivedJobProvider2
        {
            get
            {
                if (this.archivedJobProvider2 == null)
                {
                    IDatabase database = GetIDatabaseInstance();
                    this.archivedJobProvider2 = new ArchivedJobProvider2(database, this.jobSqliteConnectionObject, this.defaultLogger);
                }

                return archivedJobProvider2;
            }
        }

        public ISuccessfulSandboxRestoreProvider SuccessfulSandboxRestoreProvider { get; private set; }

        public IEmailProvider EmailProvider { get; private set; }

        public INotificationProvider NotificationProvider { get; private set; }

        public IVirtualMachineSummaryProvider VirtualMachineSummaryProvider
        {
            get
            {
                return this.virtualMachineSummaryProvider;
            }
        }

        /// <summary>
        /// Returns a new SqliteProvider on every call, so no two callers share a database object.
        /// </summary>
        public IDatabase GetIDatabaseInstance()
        {
            return new SqliteProvider();
        }

        public IDataProtector DataProtector
        {
            get
            {
                if(dataProtector == null)
                    dataProtector = new DataProtector();

                return this.dataProtector;
            }
        }

        /// <summary>
        /// Password security is backed by the hash tools class and cached after first read.
        /// </summary>
        public IPasswordSecurity PasswordSecurity
        {
            get
            {
                if(passwordSecurity == null)
                    passwordSecurity = new Base.Utilities.Hashes.HashTools();

                return this.passwordSecurity;
            }
        }

        public IDriveProvider DriveProvider
        {
            get
            {
                if(driveProvider == null)
                    driveProvider = new DirectDriveProvider();

                return driveProvider;
            }
        }

        public IBackupLocationPoolManager BackupLocationPoolManager
        {
            get
            {
                if (backupLocationPoolManager == null)
                    backupLocationPoolManager = new BackupLocationPoolManager();

                return backupLocationPoolManager;
            }
        }

        public ISmbProvider SmbProvider
        {
            get
            {
                if (smbProvider == null)
                    smbProvider = new SmbProvider();

                return smbProvider;
            }
        }

        public IRemoteFileTransferClient RemoteFileTransferClient
        {
            get
            {
                if (remoteFileTransferClient == null)
                    remoteFileTransferClient = new RemoteFileTransfer();

                return remoteFileTransferClient;
            }
        }

        public IRemoteFileTransferServer RemoteFileTransferServer
        {
            get
            {
                // Obtained through the server class's GetInstance rather than a constructor. The
                // reference is then cached here.
                if (remoteFileTransferServer == null)
                    remoteFileTransferServer = Providers.RemoteDataTransfer.RemoteFileTransfer.RemoteFileTransferServer.GetInstance();

                return remoteFileTransferServer;
            }
        }

        public IRemoteTransferTester RemoteTransferTester
        {
            get
            {
                if (remoteTransferTester == null)
                    remoteTransferTester = new RemoteTransferTester();

                return remoteTransferTester;
            }
        }

        /// <summary>
        /// The single brand manager read by the profile folder provider, backup path provider and
        /// licensing provider, so all of them see the same branding.
        /// </summary>
        public IProductBrandManager ProductBrandManager
        {
            get
            {
                if (productBrandManager == null)
                    productBrandManager = new ProductBrandManager("");

                return productBrandManager;
            }
        }

        /// <summary>
        /// Receives the factory itself, so it can fetch further providers on demand.
        /// </summary>
        public IVSphereEnvironmentProvider VSphereEnvironmentProvider
        {
            get
            {
                if (vSphereEnvironmentProvider == null)
                    vSphereEnvironmentProvider = new VSphereEnvironmentProvider(this, defaultLogger);

                return vSphereEnvironmentProvider;
            }
        }

        /// <summary>
        /// A new disposable temp folder provider per call, rooted through ProfileFolderProvider.
        /// Prefix and overrideGuid default to empty strings.
        /// </summary>
        public IDisposableTemporaryFolderProvider GetIDisposableTempFolderProvider(ILogProvider logProvider = null, string prefix = "", string overrideGuid = "")
        {
            return new DisposableTempFolderProvider(this.ProfileFolderProvider, logProvider, prefix, overrideGuid);
        }

        /// <summary>
        /// Same as the disposable variant, but returns a persistent temp folder provider.
        /// </summary>
        public IPersistentTemporaryFolderProvider GetIPersistentTempFolderProvider(ILogProvider logProvider = null, string prefix = "", string overrideGuid = "")
        {
            return new PersistentTempFolderProvider(this.ProfileFolderProvider, logProvider, prefix, overrideGuid);
        }

        /// <summary>
        /// Despite the Get prefix, this caches: the first call creates the rotation manager and
        /// later calls return it.
        /// </summary>
        public IRotationManager GetIRotationManager()
        {
            if (rotationManager == null)
                rotationManager = new RotationManager();

            return rotationManager;
        }

        /// <summary>
        /// Each call builds a history manager on its own SqliteProvider and its own
        /// PathTimestampProvider, not the cached timestamp provider.
        /// </summary>
        public IBackupHistoryManager GetIBackupHistoryManagerInstance(string backupFolderPath, string workingDirectory, string fileName, ILogProvider logger)
        {
            return new BackupHistoryManager(new SqliteProvider(), new PathTimestampProvider(), backupFolderPath, workingDirectory, fileName, logger);
        }

        /// <summary>
        /// The directory mappings manager targets the VM's backup folder, resolved from location,
        /// host and VM, and works inside the caller's temporary folder. The backupPathProvider
        /// field read inside the argument list is already set because this.BackupPathProvider was
        /// read earlier in the same argument list.
        /// </summary>
        public IBackupProvider GetIBackupProvider(Host host, VirtualMachine virtualMachine, BackupLocation backupLocation,
            ILogProvider logProvider, string temporaryFolder)
        {
            return new BackupProvider(this.BackupPathProvider,
                this.DriveProvider,
                this.GetDirectoryMappingsManager(this.BackupPathProvider.GetBackupFolderPath(backupLocation, host, virtualMachine),
                                                temporaryFolder,
                                                backupPathProvider.FoldersDbFileName,
                                                logProvider),
                this.PathTimestampProvider, this.ProfileFolderProvider,
                logProvider,
                virtualMachine,
                backupLocation);
        }



        /// <summary>
        /// Wraps a history manager freshly built for the given folder, working directory and file
        /// name, plus the shared timestamp provider.
        /// </summary>
        public IRetentionProvider GetIRetentionProvider(string backupFolderPath, string workingDirectory, string fileName, ILogProvider logProvider)
        {
            return new RetentionProvider(this.GetIBackupHistoryManagerInstance(backupFolderPath, workingDirectory, fileName, logProvider), this.PathTimestampProvider, logProvider);
        }

        /// <summary>
        /// Preloaded config is built over the shared Config provider.
        /// </summary>
        public IPreloadedConfigProvider GetIPreloadedConfigProvider(ILogProvider logProvider, string temporaryFolder)
        {
            return new PreloadedConfigProvider(this.Config, logProvider);
        }

        public IRestoreProvider GetIRestoreProvider(string vmBackupFolder, BackupLocation backupLocation, ILogProvider logProvider, string temporaryFolder)
        {
            return new RestoreProvider(logProvider);
        }

        /// <summary>
        /// Built from the shared brand manager and cached. It also supplies FoldersDbFileName for
        /// every directory mappings manager created here.
        /// </summary>
        public IBackupPathProvider BackupPathProvider
        {
            get
            {
                if(backupPathProvider == null)
                    backupPathProvider = new BackupPathProvider(this.ProductBrandManager);

                return backupPathProvider;
            }
        }

        public IPathTimestampProvider PathTimestampProvider
        {
            get
            {
                if(pathTimestampProvider == null)
                    pathTimestampProvider = new PathTimestampProvider();

                return pathTimestampProvider;
            }
        }

        /// <summary>
        /// A new error repository per call, each on its own SqliteProvider and the error history
        /// descriptor.
        /// </summary>
        public IErrorRepositoryProvider GetIErrorRepositoryProviderInstance()
        {
            SqliteProvider sqlProvider = new SqliteProvider();
            return new ErrorRepositoryProvider(sqlProvider, errorSqliteConnectionObject);
        }

        /// <summary>
        /// Rollback works in a persistent temp folder whose prefix is the data transfer temp name,
        /// with "ABS" appended when offsiteServer is true. Its FolderPath becomes the working
        /// directory of the directory mappings manager for vmBackupFolder.
        /// </summary>
        public IRollbackProvider GetIRollbackProvider(IBackupHistoryManager backupHistoryManager, string vmBackupFolder, ILogProvider logProvider, bool offsiteServer = false)
        {
            IPersistentTemporaryFolderProvider temporaryFolder =
                GetIPersistentTempFolderProvider(
                    logProvider,
                    Resources.Strings.FileAndFolderNames.DataTransferTemp + (offsiteServer ? "ABS" : ""));

            return new RollbackProvider(vmBackupFolder,
                backupHistoryManager,
                this.BackupPathProvider,
                this.GetDirectoryMappingsManager(vmBackupFolder, temporaryFolder.FolderPath, this.BackupPathProvider.FoldersDbFileName, logProvider),
                this.PathTimestampProvider,
                temporaryFolder,
                logProvider);
        }

        public IAllowedUsersManager GetIAllowedUsersManagerInstance()
        {
            return new AllowedUsersManager(this.ProfileFolderProvider);
        }

        /// <summary>
        /// Each mappings manager gets its own SqliteProvider over the folders database file in
        /// backupFolderPath.
        /// </summary>
        public IDirectoryMappingsManager GetDirectoryMappingsManager(string backupFolderPath, string workingDirectory, string fileName, ILogProvider logProvider)
        {
            return new DirectoryMappingsManager(new SqliteProvider(), backupFolderPath, workingDirectory, fileName, logProvider);
        }

        public IVmwareBackupProvider GetVmwareBackupProvider(ILogProvider logProvider, Host host, VirtualMachine virtualMachine)
        {
            return new VmwareBackupProvider(logProvider, host, virtualMachine);
        }

        /// <summary>
        /// Builds a new restore provider per call. The optional datastore and disk list pass
        /// straight through, null when omitted.
        /// </summary>
        public IVmwareRestoreProvider GetVmwareRestoreProvider(ILogProvider logProvider, Host host, string vmName, MemoryStream virtualMachineConfig, bool isNicDisabled, string datastoreName = null, List<string> includedDisks = null)
        {
            return new VmwareRestoreProvider(logProvider, host, vmName, virtualMachineConfig, isNicDisabled, datastoreName, includedDisks);
        }

        /// <summary>
        /// Each configuration provider gets its own disposable temp folder provider with the "VDDK"
        /// prefix.
        /// </summary>
        public IVmwareConfigurationProvider GetVmwareConfigurationProvider()
        {
            return new VmwareConfigurationProvider(this.DefaultLogger, this.GetIDisposableTempFolderProvider(this.DefaultLogger, "VDDK"));
        }

        /// <summary>
        /// Created once, given the factory and the shared backup server provider factory.
        /// </summary>
        public IOperationControllerManager OperationControllerManager => operationControllerManager ?? (operationControllerManager = new OperationControllerManager(this, this.BackupServerProviderFactory));

        public IRestoreableBackupDataLocator RestoreableBackupDataLocator
        {
            get
            {
                if(restoreableBackupDataLocator == null)
                    restoreableBackupDataLocator = new RestoreableBackupDataLocator(this, this.BackupServerProviderFactory);

                return restoreableBackupDataLocator;
            }
        }

        /// <summary>
        /// A new data transfer provider per descriptor, sharing the backup server provider factory.
        /// </summary>
        public IDataTransferProvider GetDataTransferProviderInstance(DataTransferDescriptor dataTransferDescriptor)
        {
            return new DtProvider(dataTransferDescriptor, this.BackupServerProviderFactory);
        }

        public IExpressTransferProvider ExpressDataTransferProvider
        {
            get
            {
                return expressTransferProvider ?? (expressTransferProvider = new ExpressTransferProvider());
            }
        }

        public ISeedingDataTransferProvider SeedingDataTransferProvider { get; private set; }

        public IVssMetadataProvider VssMetadataProvider
        {
            get
            {
                return vssMetadataProvider ?? (vssMetadataProvider = new VssMetadataProvider());
            }
        }

        /// <summary>
        /// Captures the item-level restore logger at first read. Later calls to
        /// SetItemLevelRestoreLogger do not reach this cached instance.
        /// </summary>
        public IFileLevelRestoreProvider ItemLevelRestoreProvider
        {
            get
            {
                return itemLevelRestoreProvider ?? (itemLevelRestoreProvider = new LocalFileLevelRestoreProvider(this, itemLevelRestoreLogger));
            }
        }

        /// <summary>
        /// Exposes the same descriptor object that Config was built with, not a copy made here.
        /// </summary>
        public ConnectionStringDetails ConfigSqliteConnectionObject
        {
            get { return configSqliteConnectionObject; }
        }

        /// <summary>
        /// A new client per call, wired to the caller's upload and download callbacks.
        /// </summary>
        public IRemoteDataTransferClient GetRemoteDataTransferClient(ILogProvider logProvider,
            Func<RemoteDataTransferUploadEventArgs, bool> dataUploadedFunc,
            Func<RemoteDataTransferDownloadEventArgs, bool> dataDownloadedFunc)
        {
            return new RemoteTransferClient(logProvider, dataUploadedFunc, dataDownloadedFunc);
        }

        /// <summary>
        /// A new server per call. Incoming byte arrays are handed to dataReceivedFunc to produce
        /// each transfer result.
        /// </summary>
        public IRemoteDataTransferServer GetRemoteDataTransferServer(ILogProvider logProvider,
            Func<byte[], RemoteDataTransferResult> dataReceivedFunc)
        {
            return new RemoteTransferServer(logProvider, dataReceivedFunc);
        }

        public IFlrDataTransferProvider GetFlrDataTransferProviderInstance()
        {
            return new FlrProvider();
        }

        public ICbtChangesProvider GetCbtChangesProviderInstance()
        {
            return new CbtChangesProvider();
        }

        /// <summary>
        /// The VSS backup provider receives the factory. The three optional file names default to
        /// empty strings.
        /// </summary>
        public IVssBackupProvider GetVssBackupProviderInstance(List<VirtualMachine> virtualMachines, ILogProvider logProvider, string vssLogFile, string writerOverrideFile = "", string enableProvidersFile = "", string providerOverrideFile = "")
        {
            return new VssBackupProvider(virtualMachines, logProvider, this, vssLogFile, writerOverrideFile, enableProvidersFile, providerOverrideFile);
        }

        public IVssRestoreProvider GetVssRestoreProviderInstance(string guid, string restorePath, string vssLogFile, ILogProvider logger = null)
        {
            return new VssRestoreProvider(guid, restorePath, vssLogFile, logger);
        }

        /// <summary>
        /// Each overload picks a different HyperVConfig constructor: path only, path with usage
        /// type, path with name-only flag, or name with GUID.
        /// </summary>
        public IHyperVConfig GetHyperVConfig(string configFilePath, ILogProvider logger = null)
        {
            return new HyperVConfig(configFilePath);
        }

        public IHyperVConfig GetHyperVConfig(string configFilePath, HyperVConfigUsageType reason, ILogProvider logger = null)
        {
            return new HyperVConfig(configFilePath, reason);
        }

        public IHyperVConfig GetHyperVConfig(string configFilePath, bool nameOnly, ILogProvider logger = null)
        {
            return new HyperVConfig(configFilePath, nameOnly);
        }

        public IHyperVConfig GetHyperVConfig(string name, string guid, ILogProvider logger = null)
        {
            return new HyperVConfig(name, guid);
        }

        public IHyperVRestoreConfigParser HyperVConfigParser
        {
            get
            {
                return hyperVRestoreConfigParser ?? (hyperVRestoreConfigParser = new HyperVRestoreConfigParser());
            }
        }

        public IAllowedOperationProvider AllowedOperationProvider
        {
            get
            {
                return allowedOperationProvider ?? (allowedOperationProvider = new AllowedOperationProvider(this, DefaultLogger));
            }
        }

        public IShareableLocationProvider ShareableLocationProvider
        {
            get
            {
                return shareableLocationProvider ?? (shareableLocationProvider = new ShareableLocationProvider(DefaultLogger));
            }
        }

        /// <summary>
        /// Explicit interface implementation, so it can only be called through an IProviderFactory
        /// reference.
        /// </summary>
        IDatabaseConversionProvider IProviderFactory.GetDatabaseConversionTool(string path)
        {
            return new DatabaseConversionProvider(this.PathTimestampProvider);
        }

        public ISnapshotJobManager SnapshotJobManager
        {
            get
            {
                return snapshotJobManager ?? (snapshotJobManager = new SnapshotJobManager(DefaultLogger));
            }
        }

        public IJobBatcher JobBatcher
        {
            get
            {
                return jobBatcher ?? (jobBatcher = new JobBatcher(defaultLogger));
            }
        }

        public ILannotoUsersProvider LannotoUsersProvider
        {
            get
            {
                return lannotoUsersProvider ?? (lannotoUsersProvider = new LannotoUsersProvider(this.Config, this.DefaultLogger));
            }
        }

        /// <summary>
        /// Created once, writing to SubAgentService_Cbt.log under the log folder parent.
        /// GetCbtProviders relies on this call to fill the cbtLogProvider field.
        /// </summary>
        public ILogProvider GetCbtLogProvider()
        {
            if (null == cbtLogProvider)
            {
                string logPath = Path.Combine(ProfileFolderProvider.LogFolderParent,
                    "SubAgentService_Cbt.log");
                cbtLogProvider = new LogProvider(logPath);
            }

            return cbtLogProvider;
        }

        /// <summary>
        /// Both outputs start null. If the core provider ends up faulted after initialisation, the
        /// method returns the core provider with a null changeset. Any exception is logged and
        /// swallowed, leaving the outputs as they were when it struck, for example a core provider
        /// with a null changeset.
        /// </summary>
        void CreateCbtProviders(ILogProvider cbtLog, string trackingPath, out ICbtCoreProvider outCoreProvider, out ICbtChangesetProvider outChangeSetProvider)
        {
            // The label comes from the default logger, but every trace in this method goes to the
            // CBT log.
            string methodLabel = defaultLogger.GetTypeMethodLabel(GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name);

            outCoreProvider = null;
            outChangeSetProvider = null;

            try
            {
                cbtLog.Trace(methodLabel, "==================================================");
                cbtLog.Trace(methodLabel, "Starting CBT log provider");
                cbtLog.Trace(methodLabel, "Core provider is null - initialising...");
                cbtLog.Trace(methodLabel, "Core provider initialising - Stealth mode = " + CbtStealthMode.Enabled);
                // GetHyperVLocalHostEnvironmentProvider returns a new object per call, so the core
                // and changeset providers each get their own environment provider.
                outCoreProvider = new CbtCoreProvider(trackingPath, ProfileFolderProvider.OverrideFolderParent,
                    GetHyperVLocalHostEnvironmentProvider(), cbtLog);
                // Initialisation uses the shared cached driver installer, the same one
                // GetCbtProviders uses to uninstall and reinstall.
                outCoreProvider.InitialiseProvider(CbtDriverInstaller);

                if (outCoreProvider.FaultedState)
                {
                    cbtLog.Trace(methodLabel, "Core provider CBT is FAULTED after InitialiseProvider");
                    cbtLog.Trace(methodLabel, "Core provider initialised - NOT INITIALISING FILTER");
                    return;
                }

                cbtLog.Trace(methodLabel, "Filter initialised");

                cbtLog.Trace(methodLabel, "Instantiating CBT Changeset Provider");

                cbtProductDetailsCallHomeInfo = new CbtProductDetailsCallHomeInfo()
                {
                    ProductVersion = this.ProductVersion
                };

                // The changeset provider takes the drive index, customer email and driver version
                // from the initialised core provider, so it must be built after
                // InitialiseProvider. It logs to the cbtLogProvider field, which is the same
                // object as cbtLog when reached through GetCbtProviders.
                outChangeSetProvider = new CbtChangesetProvider(GetHyperVLocalHostEnvironmentProvider(),
                    LicensingProvider, outCoreProvider.DriveIndex, cbtProductDetailsCallHomeInfo,
                    cbtLogProvider, outCoreProvider.CustomerEmail, outCoreProvider.DriverVersionInfo);

                cbtLog.Trace(methodLabel, "Instantiated CBT Changeset Provider");
            }
            catch (Exception ex)
            {
                cbtLog.Trace(methodLabel, "Error while instantiating CBT changeset providers", ex);
            }

        }

        /// <summary>
        /// Has three paths. If the driver is not installed, it returns two nulls and leaves the
        /// cache alone. If nothing is cached yet, it builds and caches the pair. Otherwise it
        /// returns or rebuilds the cached pair. A failed first build caches a null core provider,
        /// so the next call tries to build again.
        /// </summary>
        public void GetCbtProviders(string trackingPath, out ICbtCoreProvider outCoreProvider, out ICbtChangesetProvider outChangeSetProvider)
        {
            string methodLabel = this.defaultLogger.GetTypeMethodLabel(GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name);
            var cbtLog = GetCbtLogProvider();

            string cbtFailureReason;
            // Checked on every call, so an uninstalled driver yields nulls even when a cached pair
            // exists.
            if (!CbtDriverInstaller.IsInstalled(out cbtFailureReason, cbtLog))
            {
                cbtLog.Trace(methodLabel, "Driver is not installed - returning");

                outCoreProvider = null;
                outChangeSetProvider = null;
            }
            else if (null == coreProviderCbt)
            {
                cbtLog.Trace(methodLabel, "Creating new CBT provider instances");
                CreateCbtProviders(cbtLog, trackingPath, out outCoreProvider, out outChangeSetProvider);

                coreProviderCbt = outCoreProvider;
                changeSetProviderCbt = outChangeSetProvider;
            }
            else
            {
                cbtLog.Trace(methodLabel, "Returning saved CBT provider instances");
            
                // If the core provider is FaultedState, just return what we have. Everything will be
                // busted anyway.
                if (coreProviderCbt.FaultedState  || null == changeSetProviderCbt || changeSetProviderCbt.FaultedState)
                {
                    cbtLog.Trace(methodLabel, "State of one provider already faulted... returning");
                    outCoreProvider = coreProviderCbt;
                    outChangeSetProvider = changeSetProviderCbt;
                }
                else
                {
                    // When sanity checks fail, it removes the driver, waits, uninstalls, waits,
                    // confirms removal, resets the installer state and installs again. Only after
                    // it confirms the reinstall does it rebuild the providers.
                    if (!coreProviderCbt.PerformSanityChecks(cbtLog))
                    {
                        cbtLog.Trace(methodLabel, "Cbt sanity checks failed, REINITIALISING CORE PROVIDER");
                        
                        // Only in the SubAgent, we need to do this here:
                        try
                        {
                            coreProviderCbt.UninitializeFilter();

                            // We have to wait for a bit due to driver quirks.
                            System.Threading.Thread.Sleep(2000);

                            CbtDriverInstaller.Uninstall(cbtLog);

                            // Another time delay to overcome error code 1070 which occurs when driver
                            // is not properly unloaded: https://msdn.microsoft.com/en-us/library/windows/desktop/ms681388.aspx
                            System.Threading.Thread.Sleep(2000);

                            string reinstallFailureReason;
                            if (CbtDriverInstaller.IsInstalled(out reinstallFailureReason, cbtLog))
                            {
                                // Thrown so the catch below returns the old cached pair unchanged
                                // instead of rebuilding.
                                throw new Exception("Did not manage to uninstall driver");
                            }

                            CbtDriverInstaller.ResetInstallationState();

                            CbtDriverInstaller.InstallIfRequired(ProfileFolderProvider.OverrideFolderParent, cbtLog);

                            if (!CbtDriverInstaller.IsInstalled(out reinstallFailureReason, cbtLog))
                            {
                                throw new Exception("Did not manage to reinstall driver");
                            }
                        }
                        catch(Exception ex)
                        {
                            // Any failure during uninstall or reinstall leaves the cache as it was
                            // and hands back the previous pair.
                            cbtLog.Trace(methodLabel, "Error while reinitialising CBT changeset providers", ex);
                            outCoreProvider = coreProviderCbt;
                            outChangeSetProvider = changeSetProviderCbt;
                            return;
                        }

                        // The rebuilt pair replaces the cache even when the rebuild produces null
                        // or faulted providers.
                        CreateCbtProviders(cbtLog, trackingPath, out outCoreProvider, out outChangeSetProvider);

                        coreProviderCbt = outCoreProvider;
                        changeSetProviderCbt = outChangeSetProvider;
                    }
                    else
                    {
                        outCoreProvider = coreProviderCbt;
                        outChangeSetProvider = changeSetProviderCbt;
                    }
                }
            }
            
            // Reached on every path except the early return from the reinstall catch.
            cbtLog.Trace(methodLabel, "Done");
        }

        /// <summary>
        /// Delegates to the shared helper, which combines the job, the timestamp, the timestamp
        /// provider and the profile folder provider.
        /// </summary>
        public Contracts.Interfaces.Logging.ILogProvider GetControllerLogger(Job job, DateTime timestamp)
        {
            return GetLogProviderCommon.GetControllerLogger(job, timestamp, PathTimestampProvider, ProfileFolderProvider);
        }

        public Contracts.Interfaces.Logging.ILogProvider GetControllerLogger(JobGroup jobGroup, DateTime timestamp)
        {
            return GetLogProviderCommon.GetControllerLogger(jobGroup, timestamp, PathTimestampProvider, ProfileFolderProvider);
        }
        /// <summary>
        /// Identifier-based variant with no timestamp. The subfolder defaults to an empty string.
        /// </summary>
        public Contracts.Interfaces.Logging.ILogProvider GetControllerLogger(string identifier, string subFolderPath = "")
        {
            return GetLogProviderCommon.GetControllerLogger(identifier, ProfileFolderProvider, subFolderPath);
        }

        /// <summary>
        /// Unlike the cached AllowedOperationProvider, this returns a new instance per call,
        /// logging to the given provider.
        /// </summary>
        public IAllowedOperationProvider GetAllowedOperationProviderInstance(ILogProvider logProvider)
        {
            return new AllowedOperationProvider(this, logProvider);
        }

        public IVhdUtilities VhdUtilities
        {
            get
            {
                return this.vhdUtilities;
            }
        }

        /// <summary>
        /// Licensing is built from the brand manager's public key and cached. CreateCbtProviders
        /// passes it to the changeset provider.
        /// </summary>
        public ILicensing LicensingProvider
        {
            get
            {
                return licensingProvider ?? (licensingProvider = new Licensing(this.ProductBrandManager.ProductPublicKey,this.DefaultLogger));
            }
        }

        public IJobWorkerSyncManager JobWorkerSyncManager { get; private set; }
        public IConfigBackupController ConfigBackupController { get; private set; }
        public IChartsProvider ChartsProvider { get; private set; }

        public IBackupDriveAttacherProvider BackupDriveAttacherProvider
        {
            get
            {
                return backupDriveAttacherProvider ?? (backupDriveAttacherProvider = new BackupDriveAttacherProvider(this, DefaultLogger));
            }
        }

        /// <summary>
        /// Only the first call's logProvider is used. Later calls return the cached controller
        /// whatever logger they pass.
        /// </summary>
        public IConfigBackupController GetConfigBackupController(ILogProvider logProvider)
        {
            if (configBackupController == null)
                configBackupController = new ConfigBackupController(this, ProfileFolderProvider, logProvider);

            return configBackupController;
        }

        /// <summary>
        /// One installer instance is kept for the factory's lifetime, so state reset during CBT
        /// reinstall applies to the object every later check uses.
        /// </summary>
        public ICbtDriverInstaller CbtDriverInstaller => cbtDriverInstaller ?? (cbtDriverInstaller = new EldosCbtDriverInstaller());

        public ILogRotationProvider LogRotationProvider
        {
            get
            {
                return logRotationProvider ?? (logRotationProvider = new LogRotationProvider());
            }
        }

        public ICentralMonitoringConsoleProvider CentralMonitoringConsoleProvider { get; private set; }
        public ISplaManager SplaManager { get; private set; }

        /// <summary>
        /// Cached after first read and built with the default logger current at that time and the
        /// shared Config.
        /// </summary>
        public IErrorReportProvider ErrorReportProvider
        {
            get
            {
                return errorReportProvider ?? (errorReportProvider = new ErrorReportProvider(defaultLogger, profileFolderProvider, Config));
            }
        }


        public IMspProvider MspProvider { get; private set; }

        /// <summary>
        /// Not cached: every read builds a new repository on its own SqliteProvider over the error
        /// history descriptor.
        /// </summary>
        public IErrorRepositoryProvider2 ErrorRepositoryProvider2
        {
            get
            {
                SqliteProvider sqlProvider = new SqliteProvider();
                return new ErrorRepositoryProvider2(sqlProvider, this.errorSqliteConnectionObject, this.DefaultLogger);
            }
        }
    }
}
