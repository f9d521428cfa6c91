/*
 * Supplies the deduplication service with the few providers it builds itself: a SQLite database
 * handle, a lazily built config provider, a product-brand and profile-folder pair, the shared
 * dedup provider, and per-call data-verification and RDF-optimization providers. The constructor
 * reads profile-folder database paths, and that read builds the brand manager and profile folder
 * provider, so both exist as soon as an instance does. Config, ProductBrandManager and
 * ProfileFolderProvider keep what they build in private fields and hand back the same object on
 * later reads. Nearly every other IProviderFactory member either throws NotSupportedException or
 * is an auto-property this class never assigns, so callers get null.
 */
using Lannoto.Contracts;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Database;
using Lannoto.Contracts.Data.DataStructures;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.HyperV;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Jobs.OperationParameters;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.BackupAgents;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.CBT;
using Lannoto.Contracts.Interfaces.Callbacks;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Branding;
using Lannoto.Contracts.Interfaces.CentralMonitoringConsole;
using Lannoto.Contracts.Interfaces.CmcRuleProvider;
using Lannoto.Contracts.Interfaces.ConfigBackup;
using Lannoto.Contracts.Interfaces.MspConfigurationProvider;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.DataTransfer;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.DriveManagement;
using Lannoto.Contracts.Interfaces.ErrorReport;
using Lannoto.Contracts.Interfaces.FileLevelRestore;
using Lannoto.Contracts.Interfaces.HostManagement;
using Lannoto.Contracts.Interfaces.HyperV;
using Lannoto.Contracts.Interfaces.Installers;
using Lannoto.Contracts.Interfaces.InstantBoot;
using Lannoto.Contracts.Interfaces.Licensing;
using Lannoto.Contracts.Interfaces.MspClient;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.Replication;
using Lannoto.Contracts.Interfaces.ReplicationSummary;
using Lannoto.Contracts.Interfaces.Scheduler;
using Lannoto.Contracts.Interfaces.Scheduling;
using Lannoto.Contracts.Interfaces.Security;
using Lannoto.Contracts.Interfaces.VSS;
using Lannoto.Contracts.Interfaces.Vmware;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.History;
using Lannoto.Contracts.Interfaces.Notifications;
using Lannoto.Contracts.Interfaces.Config.Helpers;
using Lannoto.Contracts.Interfaces.Azure;
using Lannoto.Providers.Config;
using Lannoto.Providers.Config.Helpers;
using RenvaNor.Contracts.CloudStorage.Interfaces;
using System;
using System.Collections.Generic;
using System.IdentityModel.Selectors;
using System.IO;
using IProviderFactory = Lannoto.Contracts.IProviderFactory;
using IScheduleSearcher = Lannoto.Contracts.Interfaces.Scheduling.IScheduleSearcher;

namespace Lannoto.Services.Dedup
{
    /// <summary>
    /// Implements IProviderFactory but only builds database, config, path and dedup pieces.
    /// Requests for host, backup, restore, VMware, Hyper-V, VSS, CBT or job components get
    /// NotSupportedException or a null property.
    /// </summary>
    public class ProviderFactory : IProviderFactory
    {
        private string productVersion;
        /// <summary>
        /// Cache for the Config getter. It stays null until a read of Config runs to completion
        /// without throwing.
        /// </summary>
        private IConfig config;
        /// <summary>
        /// Cache for ProductBrandManager, filled on the first read of that property.
        /// </summary>
        private IProductBrandManager productBrandManager;
        /// <summary>
        /// Cache for ProfileFolderProvider. The constructor already reads the property, so this
        /// field is set by the time construction finishes.
        /// </summary>
        private IProfileFolderProvider profileFolderProvider;
        /// <summary>
        /// Connection settings for the job history SQLite database. They are built once in the
        /// constructor and, being readonly, cannot be replaced afterwards.
        /// </summary>
        private readonly ConnectionStringDetails _jobSqliteConnectionObject;
        /// <summary>
        /// Connection settings for the successful sandbox restores database, built in the
        /// constructor alongside the other two.
        /// </summary>
        private readonly ConnectionStringDetails successfulSandboxRestoresSqliteConnectionObject;
        /// <summary>
        /// Connection settings for the error history database, built in the constructor like the
        /// two above.
        /// </summary>
        private readonly ConnectionStringDetails errorSqliteConnectionObject;

        /// <summary>
        /// This logger must be used only for Config provider, which we can't have directly in this provider.
        /// </summary>
        private ILogProvider configLogger;

        /// <summary>
        /// Cloud storage is not reachable through this factory. The overload further down without a
        /// log provider throws as well.
        /// </summary>
        public ICloudStorageProvider GetCloudStorageProvider(CloudBackupLocation location, ILogProvider logProvider)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Each DataSource below reads ProfileFolderProvider, which runs that lazy getter and,
        /// through it, ProductBrandManager. Both objects therefore exist before any other member is
        /// used. The three connection descriptions differ only in DataSource; foreign-key support
        /// is off and the password setting is the same for all of them.
        /// </summary>
        public ProviderFactory(string agentId, string productVersion)
        {
            this.productVersion = productVersion;
            // Starting with a BlankLogProvider means the config logger holds an object from
            // construction onward, before any call to SetDefaultLogger.
            configLogger = new BlankLogProvider();
            // This is the first of the three path reads, and it is the one that triggers creation
            // of the profile folder provider.
            _jobSqliteConnectionObject = new ConnectionStringDetails
            { DataSource = ProfileFolderProvider.JobHistoryDatabasePath, ForeignKeySupport = false, Password = "" };
            successfulSandboxRestoresSqliteConnectionObject = new ConnectionStringDetails
            { DataSource = ProfileFolderProvider.SuccessfulSandboxRestoresDatabasePath, ForeignKeySupport = false, Password = "" };
            errorSqliteConnectionObject = new ConnectionStringDetails
            { DataSource = ProfileFolderProvider.ErrorHistoryDatabasePath, ForeignKeySupport = false, Password = "" };
        }

        /// <summary>
        /// Because the property is expression-bodied, every read evaluates to null rather than a
        /// stored value.
        /// </summary>
        public IVhdxUtils VhdxUtils => null;


        /// <summary>
        /// Get-only and never assigned in this class, so it always reads as null.
        /// </summary>
        public ILogRotationProvider LogRotationProvider { get; }

        /// <summary>
        /// VMware guest helpers are not built here. The overload without credentials further down
        /// throws in the same way.
        /// </summary>
        public IVmwareGuestHelperProvider GetVmwareGuestHelperProvider(Host host, VirtualMachine virtualMachine, IVmwareBackupProvider vmwareBackupProvider, VmwareGuestCredential credential, string tempFolder, ILogProvider logProvider)
        {
            throw new NotSupportedException();
        }

        public IVmwareGuestServiceProvider GetVmwareGuestServiceProvider(Host host, VirtualMachine virtualMachine, IVmwareGuestHelperProvider vmwareGuestHelperProvider, Lannoto.Contracts.Interfaces.Config.IConfig configProvider, ILogProvider logProvider)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Get-only with no assignment in this class, so it reads as null.
        /// </summary>
        public IMspProvider MspProvider { get; }

        public string ProductVersion { get; private set; }

        /// <summary>
        /// A null argument is ignored, so the previously set logger stays in place. A non-null
        /// logger is written to both DefaultLogger and _defaultLogger, so either name returns the
        /// same instance.
        /// </summary>
        public void SetDefaultLogger(ILogProvider logger)
        {
            if (logger != null)
            {
                _defaultLogger = logger;
                DefaultLogger = logger;
            }
        }

        /// <summary>
        /// Null until SetDefaultLogger receives a non-null logger.
        /// </summary>
        public ILogProvider DefaultLogger { get; private set; }

        /// <summary>
        /// Controller loggers cannot be obtained here, whether keyed by job, job group or
        /// identifier string. All three overloads throw.
        /// </summary>
        public ILogProvider GetControllerLogger(Job job, DateTime timestamp)
        {
            throw new NotSupportedException();
        }

        public ILogProvider GetControllerLogger(JobGroup job, DateTime timestamp)
        {
            throw new NotSupportedException();
        }

        public ILogProvider GetControllerLogger(string identifier, string subfolderPath = "")
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// No VSS log path is produced here.
        /// </summary>
        public string GetVssLogPath(string suffix)
        {
            throw new NotSupportedException();
        }

        public ICallbackProvider CallbackProvider { get; }

        public IActiveDirectory ActiveDirectoryProvider { get; private set; }

        public IDataProtector DataProtector { get; private set; }
        public IPasswordSecurity PasswordSecurity { get; private set; }

        /// <summary>
        /// Returns a new SqliteProvider on every call, traced through the main default tracing
        /// source. Nothing is cached, so a caller that needs one shared handle must keep the
        /// instance it gets; Config keeps the one it creates.
        /// </summary>
        public IDatabase GetIDatabaseInstance()
        {
            return new Providers.SqliteManagement.SqliteProvider(Lannoto.Common.Tracing.Sources.DefaultSources.Main);
        }

        public IDriveProvider DriveProvider { get; private set; }
        public IBackupLocationPoolManager BackupLocationPoolManager { get; private set; }
        public ISmbProvider SmbProvider { get; private set; }

        /// <summary>
        /// Builds the brand manager once and returns it on every later read. There is no lock, so
        /// two threads that make the first read at the same time could each create one, and the
        /// later assignment is the one kept.
        /// </summary>
        public IProductBrandManager ProductBrandManager
        {
            get
            {
                if (productBrandManager == null)
                {
                    productBrandManager = new Providers.PathBuilders.ProductBrandManager("");
                }

                return productBrandManager;
            }
        }

        /// <summary>
        /// Depends on ProductBrandManager, so reading this property first also creates the brand
        /// manager.
        /// </summary>
        public IProfileFolderProvider ProfileFolderProvider
        {
            get
            {
                if (profileFolderProvider == null)
                {
                    // Passing the cached brand manager means the folder provider and
                    // ProductBrandManager share one object.
                    profileFolderProvider = new Providers.PathBuilders.ProfileFolderProvider(ProductBrandManager);
                }
                return profileFolderProvider;
            }
        }

        /// <summary>
        /// Neither disposable nor persistent temporary folder providers are built by this factory.
        /// </summary>
        public IDisposableTemporaryFolderProvider GetIDisposableTempFolderProvider(ILogProvider logProvider = null,
            string prefix = "", string overrideGuid = "")
        {
            throw new NotSupportedException();
        }

        public IPersistentTemporaryFolderProvider GetIPersistentTempFolderProvider(ILogProvider logProvider = null,
            string prefix = "", string overrideGuid = "")
        {
            throw new NotSupportedException();
        }

        public IRotationManager GetIRotationManager()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Throws when called. GetDataVerificationProvider still hands this method to the
        /// verification provider as a delegate, so any call through that delegate ends up here.
        /// </summary>
        public IBackupHistoryManager GetIBackupHistoryManagerInstance(string backupFolderPath, string workingDirectory,
            string fileName, ILogProvider logger)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// None of the backup provider versions (plain, V5, V6, V7) nor the restore provider are
        /// available. Each one throws.
        /// </summary>
        public IBackupProvider GetIBackupProviderV6(Host host, VirtualMachine virtualMachine, BackupLocation backupLocation, ILogProvider logProvider,
            string temporaryFolder)
        {
            throw new NotSupportedException();
        }
        public IBackupProvider GetIBackupProvider(Host host, VirtualMachine virtualMachine, BackupLocation backupLocation, ILogProvider logProvider,
            string temporaryFolder)
        {
            throw new NotSupportedException();
        }


        public IRestoreProvider GetIRestoreProvider(string vmBackupFolder, BackupLocation backupLocation, ILogProvider logProvider, string temporaryFolder)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Never assigned in this class, so GetDataVerificationProvider passes null for it.
        /// </summary>
        public IBackupPathProviderV7 BackupPathProviderV7 { get; private set; }
        public IBackupPathProvider BackupPathProvider { get; }
        public IPathTimestampProvider PathTimestampProvider { get; private set; }
        public IVSphereEnvironmentProvider VSphereEnvironmentProvider { get; private set; }

        /// <summary>
        /// Host environment providers for VMware and for local or remote Hyper-V are not created
        /// here.
        /// </summary>
        public IHostEnvironmentProvider GetVmwareHostEnvironmentProvider(ILogProvider logProvider)
        {
            throw new NotSupportedException();
        }

        public IHostEnvironmentProvider GetHyperVLocalHostEnvironmentProvider()
        {
            throw new NotSupportedException();
        }

        public IHostEnvironmentProvider GetHyperVRemoteEnvironmentProvider(ILogProvider logProvider)
        {
            throw new NotSupportedException();
        }

        public IAgentEnvironmentProvider AgentEnvironmentProvider { get; private set; }
        public IWindowsConnectionProvider WindowsConnectionProvider { get; private set; }
        public IWindowsServiceProvider WindowsServiceProvider { get; private set; }
        public IVirtualMachineLocatorProvider VirtualMachineLocatorProvider { get; private set; }

        /// <summary>
        /// Builds the config provider on first read and reuses it afterwards. The database and data
        /// definition builder are created only on that first read.
        /// </summary>
        public IConfig Config
        {
            get
            {
                if (config == null)
                {
                    // This SQLite provider exists only for the config instance, and Config keeps
                    // it alive through the provider built below.
                    var database = GetIDatabaseInstance();
                    // The definition builder and ConfigProvider both receive
                    // ConfigSqliteConnectionObject, so they point at the same database. That
                    // getter runs before config is assigned; if it throws, config stays null and
                    // the next read of Config starts over.
                    IDataDefinitionBuilder configDataDefinitionBuilder = new DataDefinitionBuilder(database, ConfigSqliteConnectionObject);
                    config = new ConfigProvider(database, configDataDefinitionBuilder, ConfigSqliteConnectionObject);
                }
                return config;
            }
        }

        public IScheduleSearcher ScheduleSearcher { get; }

        public ISandboxRestoreManager SandboxRestoreManager { get; private set; }

        /// <summary>
        /// Unlike the null auto-properties around it, reading this property throws
        /// NotSupportedException.
        /// </summary>
        public IArchivedJobProvider ArchivedJobProvider
        {
            get
            {
                throw new NotSupportedException();
            }
        }
        public IErrorRepositoryProvider ErrorRepositoryProvider { get; }
        public ISuccessfulSandboxRestoreProvider SuccessfulSandboxRestoreProvider { get; }

        public IEmailProvider EmailProvider { get; }

        public INotificationProvider NotificationProvider { get; }

        public IVirtualMachineSummaryProvider VirtualMachineSummaryProvider { get; }

        public IAllowedUsersManager AllowedUsersManager { get; }

        /// <summary>
        /// This method throws, while the ErrorRepositoryProvider property above returns null. The
        /// two ways of asking for an error repository therefore fail differently.
        /// </summary>
        public IErrorRepositoryProvider GetIErrorRepositoryProviderInstance()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Rollback providers, for both normal and dedup folders, are not created here.
        /// </summary>
        public IRollbackProvider GetIRollbackProvider(IBackupHistoryManager backupHistoryManager, string vmBackupFolder,
            ILogProvider logProvider, bool offsiteServer = false)
        {
            throw new NotSupportedException();
        }

        public IRollbackProvider GetIRollbackProviderDedup(IBackupHistoryManager backupHistoryManager, string vmBackupFolder,
            ILogProvider logProvider)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Retention, allowed-users and directory-mapping managers all throw when requested.
        /// </summary>
        public IRetentionProvider GetIRetentionProvider(string backupFolderPath, string workingDirectory,
            string fileName, ILogProvider logProvider)
        {
            throw new NotSupportedException();
        }

        public IAllowedUsersManager GetIAllowedUsersManagerInstance()
        {
            throw new NotSupportedException();
        }

        public IDirectoryMappingsManager GetDirectoryMappingsManager(string backupFolderPath, string workingDirectory, string fileName, ILogProvider logProvider)
        {
            throw new NotSupportedException();
        }

        public IBackupAgentInstallerProvider BackupAgentInstallerProvider { get; }
        public IInstantBootManagerProvider InstantBootManagerProvider { get; }
        public IChartsProvider ChartsProvider { get; }
        public IStorageBillingProvider StorageBillingProvider { get; }

        /// <summary>
        /// VMware backup, restore and configuration providers are not built here, whether or not a
        /// configuration provider is passed in.
        /// </summary>
        public IVmwareBackupProvider GetVmwareBackupProvider(ILogProvider logProvider, Host host, VirtualMachine virtualMachine, IConfigurationProvider config)
        {
            throw new NotSupportedException();
        }

        public IVmwareRestoreProvider GetVmwareRestoreProvider(ILogProvider logProvider, Host host, string vmName, MemoryStream virtualMachineConfig, bool isNicDisabled, IConfigurationProvider config, string datastoreName = null, List<string> includedDisks = null, IDictionary<string, LannotoTuple<long, string, int>> diskRestoreSizes = null)
        {
            throw new NotSupportedException();
        }

        public IVmwareConfigurationProvider GetVmwareConfigurationProvider()
        {
            throw new NotSupportedException();
        }
        public IRestoreableBackupDataLocator RestoreableBackupDataLocator { get; private set; }
        /// <summary>
        /// Generic data transfer is not available here; only the dedup-specific providers further
        /// down are constructed.
        /// </summary>
        public IDataTransferProvider GetDataTransferProviderInstance(DataTransferDescriptor dataTransferDescriptor)
        {
            throw new NotSupportedException();
        }

        public IVssMetadataProvider VssMetadataProvider { get; private set; }
        public IFileLevelRestoreProvider ItemLevelRestoreProvider { get; private set; }
        /// <summary>
        /// File-level restore transfer and VSS restore providers throw when requested.
        /// </summary>
        public IFlrDataTransferProvider GetFlrDataTransferProviderInstance()
        {
            throw new NotSupportedException();
        }

        public IVssRestoreProvider GetVssRestoreProviderInstance(string guid, string restorePath, string vssLogFile,
            ILogProvider logger = null)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Every GetHyperVConfig overload throws, whether it takes a path, a usage reason, a
        /// name-only flag or a name and guid.
        /// </summary>
        public IHyperVConfig GetHyperVConfig(string configFilePath, ILogProvider logger = null)
        {
            throw new NotSupportedException();
        }

        public IHyperVConfig GetHyperVConfig(string configFilePath, HyperVConfigUsageType reason, ILogProvider logger = null)
        {
            throw new NotSupportedException();
        }
        public IHyperVConfig GetHyperVConfig(string configFilePath, bool nameOnly, ILogProvider logger = null)
        {
            throw new NotSupportedException();
        }

        public IHyperVConfig GetHyperVConfig(string name, string guid, ILogProvider logger = null)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// RCT utilities and the Hyper-V restore import provider are not built here.
        /// </summary>
        public IRctUtilities GetRctUtilities(ILogProvider logProvider)
        {
            throw new NotSupportedException();
        }

        public IHyperVRestoreImport GetHyperVRestoreImportProvider(ILogProvider logProvider)
        {
            throw new NotSupportedException();
        }
        public IHyperVRestoreConfigParser HyperVConfigParser { get; private set; }
        public IAllowedOperationProvider AllowedOperationProvider { get; private set; }
        public ILannotoUsersProvider LannotoUsersProvider { get; }

        /// <summary>
        /// CBT logging is not provided.
        /// </summary>
        public ILogProvider GetCbtLogProvider()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Because the method throws before returning, neither out parameter is ever assigned.
        /// </summary>
        public void GetCbtProviders(string trackingPath, out ICbtCoreProvider cbtCoreProvider,
            out ICbtChangesetProvider cbtChangeSetProvider)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Unlike the AllowedOperationProvider property, which reads as null, this method throws.
        /// </summary>
        public IAllowedOperationProvider GetAllowedOperationProviderInstance(ILogProvider logProvider)
        {
            throw new NotSupportedException();
        }

        public IVhdUtilities VhdUtilities { get; private set; }
        public ILicensing LicensingProvider { get; private set; }
        public IAzureClientProvider AzureClientProvider { get; }
        public IDataVerificationDatabaseProvider DataVerificationDatabaseProvider { get; }
        public IBackupDriveAttacherProvider BackupDriveAttacherProvider { get; private set; }
        public IErrorReportProvider ErrorReportProvider { get; private set; }

        /// <summary>
        /// Instant boot is not supported for VMware or Hyper-V in any version. The matching iSCSI
        /// checks throw too.
        /// </summary>
        public IVmwareBootFromBackupProvider VmwareBootFromBackupProvider(InstantBootParameters parameters, List<BackupFile> files, MemoryStream configMemoryStream, ILogProvider logger = null)
        {
            throw new NotSupportedException();
        }

        public IVmwareBootFromBackupProvider VmwareBootFromBackupProviderV7(InstantBootParameters parameters, ILogProvider logger = null)
        {
            throw new NotSupportedException();
        }

        public IBootFromBackupISCSICheck VmwareBootFromBackupIscsiCheck()
        {
            throw new NotSupportedException();
        }

        public IHyperVBootFromBackupProvider HyperVBootFromBackupProvider(InstantBootParameters parameters,
            BackupFile[] files, ILogProvider logger = null)
        {
            throw new NotSupportedException();
        }

        public IHyperVBootFromBackupProvider HyperVBootFromBackupProviderV7(InstantBootParameters parameters, IBackupHistoryManager manager,
            ILogProvider logger = null)
        {
            throw new NotSupportedException();
        }

        public IBootFromBackupISCSICheck HyperVBootFromBackupIscsiCheck()
        {
            throw new NotSupportedException();
        }

        public IInstantBootSessionProvider InstantBootSessionProvider { get; }

        /// <summary>
        /// Returns the static DedupProvider.Instance on each read instead of an object owned by
        /// this factory, so every factory instance hands back that same object.
        /// </summary>
        public IDedupProvider DedupProvider
        {
            get { return Providers.Deduplication.Providers.DedupProvider.Instance; }
        }

        /// <summary>
        /// Reading this property throws. Config reads it while building its cache.
        /// </summary>
        public ConnectionStringDetails ConfigSqliteConnectionObject
        {
            get
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// These getters throw instead of returning null, so even reading the property fails.
        /// </summary>
        public IMspConfigurationProvider MspConfigurationProvider
        {
            get { throw new NotSupportedException(); }
        }

        public IEventLogQueryProvider EventLogQueryProvider
        {
            get { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Builds a new verification provider on every call, wiring the caller's dedup service,
        /// configuration, temp folder and logger to two values taken from this factory.
        /// </summary>
        public IDataVerificationProvider GetDataVerificationProvider(IDedupService dedupService,
            IConfigurationProvider configurationProvider, string tempFolder, ILogProvider logger)
        {
            // GetIBackupHistoryManagerInstance goes in as a method group, so the provider gets a
            // delegate it can call later. BackupPathProviderV7 is read now, and its current value
            // is what gets passed.
            return new Providers.Deduplication.Providers.DataVerificationProvider(dedupService, configurationProvider,
                tempFolder, logger, GetIBackupHistoryManagerInstance, BackupPathProviderV7);
        }

        /// <summary>
        /// Creates a new RdfOptimizationProvider for each call. Every argument is passed through
        /// unchanged and nothing is taken from the factory itself.
        /// </summary>
        public IRdfOptimizationProvider GetRdfOptimizationProvider(IDedupService dedupService, IConfigurationProvider config,
            string tempFolder, IDataVerificationProvider verProvider, IControlEvents controlEvents,
            ILogProvider logger, BackupLocation backupLocation, Guid realmId, string rootFolder)
        {
            return new Providers.Deduplication.Providers.RdfOptimizationProvider(dedupService, config, tempFolder,
                verProvider, controlEvents, logger, backupLocation, realmId, rootFolder);
        }

        public ICmcRuleProvider CmcRuleProvider
        {
            get { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Get-only and never assigned here, so it reads as null.
        /// </summary>
        public IExpressTransferProvider ExpressDataTransferProvider { get; }

        /// <summary>
        /// Mirrors DefaultLogger; SetDefaultLogger writes both together, and nothing else sets
        /// either one.
        /// </summary>
        public ILogProvider _defaultLogger { get; private set; }

        /// <summary>
        /// Config backup, the central monitoring console and the replication summary and status all
        /// throw when read.
        /// </summary>
        public IConfigBackupProvider ConfigBackupProvider
        {
            get { throw new NotSupportedException(); }
        }
        public ICentralMonitoringConsoleProvider CentralMonitoringConsoleProvider
        {
            get { throw new NotSupportedException(); }
        }
        public IReplicationSummary ReplicationSummary
        {
            get { throw new NotSupportedException(); }
        }
        public IReplicationClientStatusProvider ReplicationClientStatusProvider
        {
            get { throw new NotSupportedException(); }
        }
        /// <summary>
        /// Although the name reads like a method, this is a property getter, and reading it throws.
        /// </summary>
        public IVmbAllowOperationClient GetVmbAllowOperationClient
        {
            get { throw new NotSupportedException(); }
        }

        /// <summary>
        /// The rest of IProviderFactory: jobs, scheduling, remote transfer, CBT, VSS, VMware and
        /// the other host-side components are not created by this factory either. The properties
        /// stay null and the methods throw.
        /// </summary>
        public IArchivedJobProvider2 ArchivedJobProvider2 { get; }
        public Lannoto.Contracts.Interfaces.BackupServer.IBackupServerProvider BackupServerProvider { get; }
        public ICbtDriverInstaller CbtDriverInstaller { get; }
        public IChartsV7Provider ChartsV7Provider { get; }
        public IConfigBackupController ConfigBackupController { get; }
        public IErrorRepositoryProvider2 ErrorRepositoryProvider2 { get; }
        public IExchangeRestoreProvider ExchangeRestoreProvider { get; }
        public Lannoto.Contracts.Interfaces.Managers.IJobBatcher JobBatcher { get; }
        public Lannoto.Contracts.Interfaces.Scheduling.IJobScheduler JobScheduler { get; }
        public Lannoto.Contracts.Interfaces.Managers.IJobWorkerSyncManager JobWorkerSyncManager { get; }
        public Lannoto.Contracts.Interfaces.Controllers.IOperationControllerManager OperationControllerManager { get; }
        public Lannoto.Contracts.Interfaces.RemoteDataTransfer.IRemoteFileTransferClient RemoteFileTransferClient { get; }
        public Lannoto.Contracts.Interfaces.RemoteDataTransfer.IRemoteFileTransferServer RemoteFileTransferServer { get; }
        public Lannoto.Contracts.Interfaces.RemoteDataTransfer.IRemoteTransferTester RemoteTransferTester { get; }
        public ISeedingDataTransferProvider SeedingDataTransferProvider { get; }
        public IShareableLocationProvider ShareableLocationProvider { get; }
        public Lannoto.Contracts.Interfaces.Managers.ISnapshotJobManager SnapshotJobManager { get; }
        public ISplaManager SplaManager { get; }
        public ISubAgentInstallerProvider SubAgentInstallerProvider { get; }
        public IVssReleaseSyncProvider VssReleaseSyncProvider { get; }

        /// <summary>
        /// This overload has no log provider parameter and throws just like the one that takes a
        /// logger.
        /// </summary>
        public ICloudStorageProvider GetCloudStorageProvider(CloudBackupLocation location)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The CBT changes provider is not created here.
        /// </summary>
        public ICbtChangesProvider GetCbtChangesProviderInstance()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Database conversion is not available here, whatever path is given.
        /// </summary>
        public IDatabaseConversionProvider GetDatabaseConversionTool(string path)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Version-specific backup providers are refused here, just like the V6 and plain versions
        /// above.
        /// </summary>
        public IBackupProvider GetIBackupProviderV5(Host host, VirtualMachine virtualMachine, BackupLocation backupLocation, ILogProvider logProvider, string temporaryFolder)
        {
            throw new NotSupportedException();
        }

        public IBackupProvider GetIBackupProviderV7(Host host, VirtualMachine virtualMachine, BackupLocation backupLocation, ILogProvider logProvider, string temporaryFolder)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Job management is not part of this factory, whether or not auto-recovery is requested.
        /// </summary>
        public Lannoto.Contracts.Interfaces.Managers.IJobManager GetIJobManagerInstance(ILogProvider logger, bool autoRecovery = true)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Preloaded config providers are not built here.
        /// </summary>
        public IPreloadedConfigProvider GetIPreloadedConfigProvider(ILogProvider logProvider, string temporaryFolder)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The remote transfer client throws before either callback could be stored or invoked.
        /// </summary>
        public Lannoto.Contracts.Interfaces.RemoteDataTransfer.IRemoteDataTransferClient GetRemoteDataTransferClient(ILogProvider logProvider, Func<Lannoto.Contracts.Data.RemoteDataTransfer.RemoteDataTransferUploadEventArgs, bool> dataUploadedFunc, Func<Lannoto.Contracts.Data.RemoteDataTransfer.RemoteDataTransferDownloadEventArgs, bool> dataDownloadedFunc)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The remote transfer server is not created, so the receive callback is never used.
        /// </summary>
        public Lannoto.Contracts.Interfaces.RemoteDataTransfer.IRemoteDataTransferServer GetRemoteDataTransferServer(ILogProvider logProvider, Func<byte[], Lannoto.Contracts.Data.RemoteDataTransfer.RemoteDataTransferResult> dataReceivedFunc)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// This overload has no configuration provider parameter and throws the same as the one
        /// that takes a configuration provider.
        /// </summary>
        public IVmwareBackupProvider GetVmwareBackupProvider(ILogProvider logProvider, Host host, VirtualMachine virtualMachine)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// This overload has no credential parameter and is likewise unsupported.
        /// </summary>
        public IVmwareGuestHelperProvider GetVmwareGuestHelperProvider(Host host, VirtualMachine virtualMachine, IVmwareBackupProvider vmwareBackupProvider, string tempFolder, ILogProvider logProvider)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// This VMware restore overload has no configuration parameter; it throws regardless of the
        /// datastore, disk list or restore size values.
        /// </summary>
        public IVmwareRestoreProvider GetVmwareRestoreProvider(ILogProvider logProvider, Host host, string vmName, MemoryStream virtualMachineConfig, bool isNicDisabled, string datastoreName = null, List<string> includedDisks = null, IDictionary<string, LannotoTuple<long, string, int>> diskRestoreSizes = null)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// VSS backup is not created here for any set of virtual machines or override files.
        /// </summary>
        public IVssBackupProvider GetVssBackupProviderInstance(List<VirtualMachine> virtualMachines, ILogProvider logProvider, string vssLogFile, string writerOverrideFile = "", string enableProvidersFile = "", string providerOverrideFile = "")
        {
            throw new NotSupportedException();
        }
    }
}
