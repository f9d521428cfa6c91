/*
 * Builds and hands out the providers that configuration attach, backup and restore work depends
 * on. A few, such as drive, SMB, branding, profile folders, agent environment, Windows services,
 * backup paths and the config backup/restore provider, are created lazily on first access and
 * cached for the factory's lifetime. Others, including the database, both config views and the
 * local Hyper-V environment, are built fresh on every call. The flag passed to the constructor
 * picks the trace variety and the branding manager, and the branding in turn shapes profile-folder
 * and backup-path behaviour. The default logger should be set before first touching cached
 * providers that take it, because they receive whatever value it has at that moment. Most
 * remaining interface members either throw or are getter-only auto-properties left null.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Lannoto.Apps.AttachConfig.Factories;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.Database;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.Branding;
using Lannoto.Contracts.Interfaces.Callbacks;
using Lannoto.Contracts.Interfaces.CentralMonitoringConsole;
using Lannoto.Contracts.Interfaces.CmcRuleProvider;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.ConfigBackup;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.DataTransfer;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.DriveManagement;
using Lannoto.Contracts.Interfaces.ErrorReport;
using Lannoto.Contracts.Interfaces.FileLevelRestore;
using Lannoto.Contracts.Interfaces.HostManagement;
using Lannoto.Contracts.Interfaces.History;
using Lannoto.Contracts.Interfaces.HyperV;
using Lannoto.Contracts.Interfaces.InstantBoot;
using Lannoto.Contracts.Interfaces.Installers;
using Lannoto.Contracts.Interfaces.Licensing;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.MspClient;
using Lannoto.Contracts.Interfaces.MspConfigurationProvider;
using Lannoto.Contracts.Interfaces.Notifications;
using Lannoto.Contracts.Interfaces.OptionSupport;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.Replication;
using Lannoto.Contracts.Interfaces.ReplicationSummary;
using Lannoto.Contracts.Interfaces.Scheduler;
using Lannoto.Contracts.Interfaces.Scheduling;
using Lannoto.Contracts.Interfaces.Security;
using Lannoto.Contracts.Interfaces.Vmware;
using Lannoto.Contracts.Interfaces.VSS;
using Lannoto.Contracts.OffsiteServer.Interfaces.Config;
using Lannoto.Providers.Config;
using Lannoto.Providers.Config.Backup;
using Lannoto.Providers.Config.Helpers;
using Lannoto.Providers.DriveManagement;
using Lannoto.Providers.HostManagement;
using Lannoto.Providers.HyperV;
using Lannoto.Providers.OffsiteServer.Config;
using Lannoto.Providers.PathBuilders;
using Lannoto.Providers.SqliteManagement;
using Lannoto.Providers.TracingLogProvider;
using Lannoto.Store.Contracts;

using Renci.SshNet;

using LannotoConfig = Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Apps.AttachConfig.Factories
{
    /// <summary>
    /// Dependencies among the cached providers run in a chain. DriveProvider feeds
    /// BackupLocationPoolManager, and ProductBrandManager feeds ProfileFolderProvider and
    /// BackupPathProviderV7. AgentEnvironmentProvider pulls in the drive, SMB, profile-folder and
    /// pool providers plus the logger. The config backup/restore provider pulls in the profile
    /// folder, backup path, service provider, a database, the pool manager and the logger. Reading
    /// any of these properties builds whatever it depends on first.
    /// </summary>
    public class ProviderFactory : IProviderFactory, IConfigRestoreProviderFactory
    {
        /// <summary>
        /// Assigned only by the constructor. It decides both the trace variety returned by
        /// GetTraceSource and which brand manager class ProductBrandManager creates.
        /// </summary>
        private bool aosConfig;
        /// <summary>
        /// Owned by this factory and created once in the constructor; every trace source handed out
        /// comes from it.
        /// </summary>
        private readonly AttachConfigTraceManager traceManager;
        /// <summary>
        /// Cache fields for lazily created providers. Each stays null until its matching property
        /// is first read, and is then reused for every later read.
        /// </summary>
        private IDriveProvider driveProvider;
        private IBackupLocationPoolManager backupLocationPoolManager;
        private ISmbProvider smbProvider;
        private IProductBrandManager productBrandManager;
        private IProductBrandManager offsiteServerProductBrandManager;
        private IProfileFolderProvider profileFolderProvider;
        private IAgentEnvironmentProvider agentEnvironmentProvider;
        private IWindowsServiceProvider windowsServiceProvider;
        /// <summary>
        /// Null until SetDefaultLogger receives a non-null logger, so any provider built before
        /// that call gets null as its logger.
        /// </summary>
        private ILogProvider defaultLogger;

        /// <summary>
        /// With the default false, the factory uses the normal trace variety and a
        /// ProductBrandManager. Passing true switches to the aos variety and an
        /// OffsiteServerProductBrandManager.
        /// </summary>
        public ProviderFactory(bool aosConfig = false)
        {
            this.aosConfig = aosConfig;
            this.traceManager = new AttachConfigTraceManager();
        }

        public AttachConfigTraceManager TraceManager => this.traceManager;

        /// <summary>
        /// Asks the trace manager anew on every call. The variety is fixed by the constructor flag,
        /// so repeated calls always request the same variety.
        /// </summary>
        public ITraceSource GetTraceSource() => this.traceManager.GetTraceSource(this.aosConfig ? AttachConfigTraceManager.Variety.aos : AttachConfigTraceManager.Variety.normal);

        /// <summary>
        /// This and every other getter-only auto-property here without an initializer is never
        /// assigned in this class, so reading it yields null rather than an exception.
        /// </summary>
        public string ProductVersion { get; }
        /// <summary>
        /// Members that throw NotSupportedException or NotImplementedException are not served by
        /// this factory. The exception is raised when the method is called or the property is read.
        /// </summary>
        public string GetVssLogPath(string suffix) => throw new NotSupportedException();
        public ICallbackProvider CallbackProvider { get; }
        public IDataProtector DataProtector { get; }
        public IPasswordSecurity PasswordSecurity { get; }
        /// <summary>
        /// Not cached, so each call returns a separate SqliteProvider bound to the given trace
        /// source.
        /// </summary>
        public Lannoto.Contracts.Interfaces.Database.IDatabase GetIDatabaseInstance(ITraceSource traceSource) => new SqliteProvider(traceSource);

        /// <summary>
        /// Uses the null-coalescing pattern: the first read creates and stores the instance, and
        /// later reads return that same stored object.
        /// </summary>
        public IDriveProvider DriveProvider => this.driveProvider ?? (this.driveProvider = new DirectDriveProvider());

        /// <summary>
        /// Reading this also forces DriveProvider to be created if it does not yet exist, since the
        /// pool manager is built over it.
        /// </summary>
        public IBackupLocationPoolManager BackupLocationPoolManager => this.backupLocationPoolManager ?? (this.backupLocationPoolManager = new BackupLocationPoolManager(this.DriveProvider));

        public ISmbProvider SmbProvider => this.smbProvider ?? (this.smbProvider = new SmbProvider());

        /// <summary>
        /// The class chosen depends on the constructor flag; GetProductBrandManager runs only on
        /// the first read.
        /// </summary>
        public IProductBrandManager ProductBrandManager => this.productBrandManager ?? (this.productBrandManager = this.GetProductBrandManager());

        private IProductBrandManager GetProductBrandManager() => this.aosConfig ? new OffsiteServerProductBrandManager() : new ProductBrandManager(string.Empty);

        /// <summary>
        /// This cache is independent of the flag. When the flag is true, this and
        /// ProductBrandManager hold two distinct OffsiteServerProductBrandManager instances, not a
        /// shared one.
        /// </summary>
        public IProductBrandManager OffsiteServerProductBrandManager => this.offsiteServerProductBrandManager ?? (this.offsiteServerProductBrandManager = new OffsiteServerProductBrandManager());

        /// <summary>
        /// Built from ProductBrandManager, so the constructor flag decides which branding it sees.
        /// Its ConfigDatabasePath is the data source for both Config and ConfigProvider.
        /// </summary>
        public IProfileFolderProvider ProfileFolderProvider => this.profileFolderProvider ?? (this.profileFolderProvider = new ProfileFolderProvider(this.ProductBrandManager));

        public IDisposableTemporaryFolderProvider GetIDisposableTempFolderProvider(ILogProvider logProvider = null, string prefix = "", string overrideGuid = "") => throw new NotSupportedException();
        /// <summary>
        /// Creates a new provider on every call, passing the logger, prefix and override GUID
        /// through unchanged and sharing the cached ProfileFolderProvider.
        /// </summary>
        public IPersistentTemporaryFolderProvider GetIPersistentTempFolderProvider(ILogProvider logProvider = null, string prefix = "", string overrideGuid = "") => new PersistentTempFolderProvider(this.ProfileFolderProvider, logProvider, prefix, overrideGuid);
        public IRotationManager GetIRotationManager() => throw new NotSupportedException();
        public IPathTimestampProvider PathTimestampProvider { get; }
        public IVSphereEnvironmentProvider VSphereEnvironmentProvider { get; }
        /// <summary>
        /// Gets the value DefaultLogger has at its first read. A later SetDefaultLogger call does
        /// not rebuild this cached instance.
        /// </summary>
        public IAgentEnvironmentProvider AgentEnvironmentProvider => this.agentEnvironmentProvider ?? (this.agentEnvironmentProvider = new AgentEnvironmentProvider(this.DriveProvider, this.SmbProvider, this.ProfileFolderProvider, this.BackupLocationPoolManager, this.DefaultLogger));

        public IWindowsConnectionProvider WindowsConnectionProvider { get; }
        public IWindowsServiceProvider WindowsServiceProvider => this.windowsServiceProvider ?? (this.windowsServiceProvider = new WindowsServiceProvider());
        public IVirtualMachineLocatorProvider VirtualMachineLocatorProvider { get; }

        /// <summary>
        /// Not cached: each read builds a new SqliteProvider, data-definition builder and
        /// ConfigProvider, so two reads give two independent objects over the same database file.
        /// </summary>
        public IConfig Config
        {
            get
            {
                // Points the connection at the profile folder's config database with foreign-key
                // support turned off. ConfigProvider below builds an equivalent connection.
                var connectionString = new ConnectionStringDetails { DataSource = this.ProfileFolderProvider.ConfigDatabasePath, ForeignKeySupport = false, Password = string.Empty};
                var sqliteProvider = new SqliteProvider(this.GetTraceSource());
                var configDataDefinitionBuilder = new DataDefinitionBuilder(sqliteProvider, connectionString);
                return new Lannoto.Providers.Config.ConfigProvider(sqliteProvider, configDataDefinitionBuilder, connectionString);
            }
        }

        /// <summary>
        /// Opens the same database file as Config, but through the offsite-server config provider
        /// and data-definition builder. Those are fully qualified to tell them apart from the
        /// same-named types in the imported Lannoto.Providers.Config namespaces.
        /// </summary>
        public IConfigProvider ConfigProvider
        {
            get
            {
                var connectionString = new ConnectionStringDetails { DataSource = this.ProfileFolderProvider.ConfigDatabasePath, ForeignKeySupport = false, Password = string.Empty };
                var sqliteProvider = new SqliteProvider(this.GetTraceSource());
                var configDataDefinitionBuilder = new Lannoto.Providers.OffsiteServer.Config.Helpers.DataDefinitionBuilder(sqliteProvider, connectionString);
                // Reads DefaultLogger on every access, so unlike the cached providers it picks up
                // a logger set after construction.
                return new Lannoto.Providers.OffsiteServer.Config.ConfigProvider(sqliteProvider, configDataDefinitionBuilder, connectionString, this.DefaultLogger);
            }
        }
        public IScheduleSearcher ScheduleSearcher { get; }
        public IArchivedJobProvider ArchivedJobProvider { get; }
        public IErrorRepositoryProvider ErrorRepositoryProvider { get; }
        public ISuccessfulSandboxRestoreProvider SuccessfulSandboxRestoreProvider { get; }
        public IEmailProvider EmailProvider { get; }
        public INotificationProvider NotificationProvider { get; }
        public IVirtualMachineSummaryProvider VirtualMachineSummaryProvider { get; }
        public IAllowedUsersManager AllowedUsersManager { get; }
        public IBackupAgentInstallerProvider BackupAgentInstallerProvider { get; }
        public IInstantBootManagerProvider InstantBootManagerProvider { get; }
        public IChartsProvider ChartsProvider { get; }
        public IStorageBillingProvider StorageBillingProvider { get; }
        public ILogRotationProvider LogRotationProvider { get; }
        public IVmwareGuestHelperProvider GetVmwareGuestHelperProvider(LannotoConfig.HostBase host, LannotoConfig.VirtualMachine virtualMachine, IVmwareBackupProvider vmwareBackupProvider, LannotoConfig.VmwareGuestCredential config, string tempFolder, ILogProvider logProvider) => throw new NotSupportedException();
        public IVmwareGuestServiceProvider GetVmwareGuestServiceProvider(LannotoConfig.HostBase host, LannotoConfig.VirtualMachine virtualMachine, IVmwareGuestHelperProvider vmwareGuestHelperProvider, IConfig configProvider, ILogProvider logProvider) => throw new NotSupportedException();
        public IMspProvider MspProvider { get; }
        public IMspConfigurationProvider MspConfigurationProvider { get; }
        public ILicensing LicensingProvider { get; }
        public IErrorReportProvider ErrorReportProvider { get; }
        public IFileLevelRestoreProvider ItemLevelRestoreProvider { get; }
        public IVhdxUtils VhdxUtils { get; }

        /// <summary>
        /// A null argument is ignored, so once a logger is set it can be replaced but never
        /// cleared. Call this before first reading AgentEnvironmentProvider or
        /// ConfigBackupProvider/ConfigRestoreProvider so their cached instances receive it.
        /// </summary>
        public void SetDefaultLogger(ILogProvider logger)
        {
            if (logger != null)
                this.defaultLogger = logger;
        }

        /// <summary>
        /// Returns null until a non-null logger has been passed to SetDefaultLogger.
        /// </summary>
        public ILogProvider DefaultLogger => this.defaultLogger;

        public IActiveDirectory ActiveDirectoryProvider { get; }
        public IBackupHistoryManager GetIBackupHistoryManagerInstance(string backupFolderPath, string workingDirectory, string fileName, ILogProvider logger) => throw new NotSupportedException();
        public IBackupProvider GetIBackupProviderV6(LannotoConfig.Host host, LannotoConfig.VirtualMachine virtualMachine, LannotoConfig.BackupLocation backupLocation, ILogProvider logProvider, string temporaryFolder) => throw new NotSupportedException();
        public IBackupProvider GetIBackupProvider(LannotoConfig.Host host, LannotoConfig.VirtualMachine virtualMachine, LannotoConfig.BackupLocation backupLocation, ILogProvider logProvider, string temporaryFolder) => throw new NotSupportedException();
        public IRestoreProvider GetIRestoreProvider(string vmBackupFolder, LannotoConfig.BackupLocation backupLocation, ILogProvider logProvider, string temporaryFolder) => throw new NotSupportedException();

        /// <summary>
        /// Builds a new environment provider on each call from the cached ProfileFolderProvider and
        /// AgentEnvironmentProvider, plus whatever DefaultLogger holds at call time.
        /// </summary>
        public IHostEnvironmentProvider GetHyperVLocalHostEnvironmentProvider() => new LocalHyperVHostEnvironmentProvider(this.ProfileFolderProvider, this.AgentEnvironmentProvider, this.DefaultLogger);
        
        public IHostEnvironmentProvider GetHyperVRemoteEnvironmentProvider(ILogProvider logProvider) => throw new NotSupportedException();

        public ISandboxRestoreManager SandboxRestoreManager { get; }
        public IErrorRepositoryProvider GetIErrorRepositoryProviderInstance() => throw new NotSupportedException();
        public IAllowedUsersManager GetIAllowedUsersManagerInstance() => throw new NotSupportedException();
        public IVmwareBackupProvider GetVmwareBackupProvider(ILogProvider logProvider, LannotoConfig.HostBase host, LannotoConfig.VirtualMachine virtualMachine, IVmwareControllerOptions vmwareControllerOptions) => throw new NotSupportedException();
        public IVmwareRestoreProvider GetVmwareRestoreProvider(ILogProvider logProvider, LannotoConfig.HostBase host, string vmName, System.IO.MemoryStream virtualMachineConfig, bool isNicDisabled, IVmwareControllerOptions vmwareControllerOptions, string datastoreName = null, List<string> includedDisks = null, IDictionary<string, Lannoto.Contracts.Data.DataStructures.LannotoTuple<long, string, int>> diskRestoreSizes = null, bool destroyVm = true) => throw new NotSupportedException();
        public IVmwareConfigurationProvider GetVmwareConfigurationProvider() => throw new NotSupportedException();
        public IVssMetadataProvider VssMetadataProvider { get; }
        public IFlrDataTransferProvider GetFlrDataTransferProviderInstance() => throw new NotSupportedException();
        public IVssRestoreProvider GetVssRestoreProviderInstance(string guid, string restorePath, string vssLogFile, ILogProvider logger = null) => throw new NotSupportedException();
        public IHyperVConfig GetHyperVConfig(string configFilePath, ILogProvider logger = null) => throw new NotSupportedException();
        public IHyperVConfig GetHyperVConfig(string configFilePath, Lannoto.Contracts.Data.HyperV.HyperVConfigUsageType reason, ILogProvider logger = null) => throw new NotSupportedException();
        public IHyperVConfig GetHyperVConfig(string configFilePath, bool nameOnly, ILogProvider logger = null) => throw new NotSupportedException();
        public IHyperVConfig GetHyperVConfig(string name, string guid, ILogProvider logger = null) => throw new NotSupportedException();
        public IRctUtilities GetRctUtilities(ILogProvider logProvider) => throw new NotSupportedException();

        public IHyperVRestoreImport GetHyperVRestoreImportProvider(ILogProvider logProvider) => throw new NotSupportedException();

        public IHyperVRestoreConfigParser HyperVConfigParser { get; }
        public ILannotoUsersProvider LannotoUsersProvider { get; }
        public ILogProvider GetCbtLogProvider() => throw new NotSupportedException();

        public IAllowedOperationProvider GetAllowedOperationProviderInstance(ILogProvider logProvider) => throw new NotSupportedException();

        public IVhdUtilities VhdUtilities { get; }
        public IDataVerificationDatabaseProvider DataVerificationDatabaseProvider { get; }
        public IVmwareBootFromBackupProvider VmwareBootFromBackupProvider(Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters.InstantBootParameters parameters, List<Lannoto.Vmb.SharedContracts.Data.BackupData.BackupFile> files, System.IO.MemoryStream configMemoryStream, ILogProvider logger = null) => throw new NotSupportedException();
        public IVmwareBootFromBackupProvider VmwareBootFromBackupProviderV9(Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters.InstantBootParameters parameters, IStoreRestoreSession storeRestoreSession, ILogProvider logger = null) => throw new NotSupportedException();

        public Lannoto.Contracts.Interfaces.InstantBoot.IBootFromBackupISCSICheck VmwareBootFromBackupIscsiCheck() => throw new NotSupportedException();
        public Lannoto.Contracts.Interfaces.InstantBoot.IBootFromBackupISCSICheck ProxmoxBootFromBackupIscsiCheck() => throw new NotSupportedException();

        public IHyperVBootFromBackupProvider HyperVBootFromBackupProvider(Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters.InstantBootParameters parameters, Lannoto.Vmb.SharedContracts.Data.BackupData.BackupFile[] files, ILogProvider logger = null) => throw new NotSupportedException();
        public IHyperVBootFromBackupProvider HyperVBootFromBackupProviderV9(Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters.InstantBootParameters parameters, IStoreRestoreSession storeRestoreSession, IBackupHistoryManager manager, ILogProvider logger = null) => throw new NotSupportedException();
        public Lannoto.Contracts.Interfaces.InstantBoot.IBootFromBackupISCSICheck HyperVBootFromBackupIscsiCheck() => throw new NotSupportedException();
        public IStoreServiceProvider StoreServiceProvider { get; }
        public IEventLogQueryProvider EventLogQueryProvider { get; }
        /// <summary>
        /// These members throw NotImplementedException rather than NotSupportedException. To a
        /// caller the outcome is the same, an exception on use.
        /// </summary>
        public IHostEnvironmentProvider GetVmwareHostEnvironmentProvider(ILogProvider logProvider) => throw new NotImplementedException();
        public IBackupProvider GetIBackupProviderSbl(LannotoConfig.VirtualMachine virtualMachine, ILogProvider logProvider) => throw new NotImplementedException();
        public IBackupHistoryManager GetIBackupHistoryManagerInstanceSbl(IStoreQueryOperation storeQueryOperation, EntityIdentifier entity, string workingDirectory, string fileName, CancellationToken cancellationToken) => throw new NotImplementedException();
        public IRestoreProvider GetIRestoreProviderSbl() => throw new NotImplementedException();
        public IVmwareGuestHelperProvider GetVmwareGuestHelperProvider(LannotoConfig.HostBase host, LannotoConfig.VirtualMachineBase virtualMachine, IVmwareBackupProvider vmwareBackupProvider, LannotoConfig.VmwareGuestCredential config, string tempFolder, ILogProvider logProvider) => throw new NotImplementedException();
        public IVmwareGuestServiceProvider GetVmwareGuestServiceProvider(LannotoConfig.HostBase host, LannotoConfig.VirtualMachineBase virtualMachine, IVmwareGuestHelperProvider vmwareGuestHelperProvider, IConfig configProvider, ILogProvider logProvider) => throw new NotImplementedException();
        public IBackupProvider GetIBackupProviderSbl(LannotoConfig.VirtualMachineBase virtualMachine, LannotoConfig.BackupLocation backupLocation, ILogProvider logProvider) => throw new NotImplementedException();
        public IRestoreProvider GetIRestoreProvider() => throw new NotImplementedException();
        public IVmwareBackupProvider GetVmwareBackupProvider(ILogProvider logProvider, LannotoConfig.HostBase host, LannotoConfig.VirtualMachineBase virtualMachine, IVmwareControllerOptions vmwareControllerOptions) => throw new NotImplementedException();
        public Lannoto.Contracts.Interfaces.FreeSpace.IFreeSpaceProvider GetFreeSpaceProvider(LannotoConfig.BackupLocation backupLocation) => throw new NotImplementedException();
        public IVmwareBootFromBackupProvider VmwareBootFromBackupProvider(Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters.InstantBootParameters parameters, IStoreRestoreSession storeRestoreSession, ILogProvider logger = null) => throw new NotImplementedException();
        public IHyperVBootFromBackupProvider HyperVBootFromBackupProvider(Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters.InstantBootParameters parameters, IStoreRestoreSession restoreSession, IBackupHistoryManager manager, ILogProvider logger = null) => throw new NotImplementedException();
        public IStartFromScratchProvider GetStartFromScratchProvider(LocationOperationDescriptor operationDescriptor, CancellationToken cancellationToken) => throw new NotImplementedException();
        public IProxmoxBootFromBackupOpera ProxmoxBootFromBackupOpera(ConnectionInfo sshConnectionInfo, Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters.InstantBootParameters parameters, IStoreRestoreSession storeRestoreSession) => throw new NotImplementedException();
        public ICmcRuleProvider CmcRuleProvider { get; }

        /// <summary>
        /// Holds the single instance behind both ConfigBackupProvider and ConfigRestoreProvider; it
        /// stays null until either of those is first read.
        /// </summary>
        private ConfigBackupProvider configBackupAndRestoreProvider;

        /// <summary>
        /// Private so that callers reach it only through the two public interface views.
        /// </summary>
        private ConfigBackupProvider ConfigBackupAndRestoreProvider
        {
            get
            {
                if (this.configBackupAndRestoreProvider == null)
                {
                    // The database passed here is a fresh SqliteProvider made with the trace
                    // source current at build time. DefaultLogger is captured at that moment too,
                    // so later SetDefaultLogger calls do not reach this cached instance.
                    this.configBackupAndRestoreProvider = new ConfigBackupProvider(this.ProfileFolderProvider,
                        this.BackupPathProviderV7, this.WindowsServiceProvider, this.GetIDatabaseInstance(this.GetTraceSource()), this.BackupLocationPoolManager, this.DefaultLogger);
                }

                return this.configBackupAndRestoreProvider;
            }
        }

        /// <summary>
        /// Returns the same object as ConfigRestoreProvider, so backup and restore share one
        /// instance and whatever state it holds.
        /// </summary>
        public IConfigBackupProvider ConfigBackupProvider => this.ConfigBackupAndRestoreProvider;

        public IConfigRestoreProvider ConfigRestoreProvider => this.ConfigBackupAndRestoreProvider;

        public ICentralMonitoringConsoleProvider CentralMonitoringConsoleProvider { get; }

        /// <summary>
        /// Unlike the null auto-properties, reading these properties throws straight away, so even
        /// checking them for null raises an exception.
        /// </summary>
        public IReplicationSummary ReplicationSummary => throw new NotSupportedException();

        public IReplicationClientStatusProvider ReplicationClientStatusProvider => throw new NotSupportedException();

        /// <summary>
        /// Despite its name this is a property, so simply reading it throws
        /// NotImplementedException.
        /// </summary>
        public IVmbAllowOperationClient GetVmbAllowOperationClient => throw new NotImplementedException();

        private IBackupPathProviderV7 backupPathProviderV7;

        /// <summary>
        /// Cached like the others and built from ProductBrandManager.
        /// ConfigBackupAndRestoreProvider reads it during its own construction, so the brand
        /// manager and this provider are created then if they do not already exist.
        /// </summary>
        public IBackupPathProviderV7 BackupPathProviderV7 => this.backupPathProviderV7 ?? (this.backupPathProviderV7 = new BackupPathProviderV7(this.ProductBrandManager));

        /// <summary>
        /// Neither restore locator is served by this factory; reading either property throws.
        /// </summary>
        public IRestoreLocator ConfiguredRestoreLocator => throw new NotImplementedException();

        public IRestoreLocator UnconfiguredRestoreLocator => throw new NotImplementedException();
    }
}
