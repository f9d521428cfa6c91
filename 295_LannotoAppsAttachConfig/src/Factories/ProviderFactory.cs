/*
 * Supplies the service objects a configuration attach and restore tool needs. It implements the
 * broad provider factory interfaces but builds only a small set of providers; most other members
 * throw NotSupportedException. Built providers are cached in private fields on first access, so
 * later reads share one instance. They are wired to each other through these same properties:
 * ProfileFolderProvider feeds the path, agent, config and config-backup providers, and
 * DefaultLogger is passed to most of them. The aosConfig flag, fixed at construction, picks the
 * offsite-server brand manager instead of the standard one for folder and path resolution. Config
 * and ConfigProvider differ from the rest and return fresh database-backed objects on every read.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using RenvaNor.Contracts.CloudStorage.Interfaces;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Database;
using Lannoto.Contracts.Data.DataStructures;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.Jobs.OperationParameters;
using Lannoto.Contracts.Data.HyperV;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Callbacks;
using Lannoto.Contracts.Interfaces.CBT;
using Lannoto.Contracts.Interfaces.CmcRuleProvider;
using Lannoto.Contracts.Interfaces.Branding;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.DataTransfer;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.DriveManagement;
using Lannoto.Contracts.Interfaces.FileLevelRestore;
using Lannoto.Contracts.Interfaces.HostManagement;
using Lannoto.Contracts.Interfaces.History;
using Lannoto.Contracts.Interfaces.InstantBoot;
using Lannoto.Contracts.Interfaces.Installers;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Licensing;
using Lannoto.Contracts.Interfaces.Notifications;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.Scheduler;
using Lannoto.Contracts.Interfaces.Scheduling;
using Lannoto.Contracts.Interfaces.Security;
using Lannoto.Contracts.Interfaces.Vmware;
using Lannoto.Contracts.Interfaces.VSS;
using Lannoto.Contracts.Interfaces.ErrorReport;
using Lannoto.Contracts.Interfaces.HyperV;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Azure;
using Lannoto.Contracts.Interfaces.ConfigBackup;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.MspClient;
using Lannoto.Contracts.Interfaces.MspConfigurationProvider;
using Lannoto.Contracts.Interfaces.CentralMonitoringConsole;
using Lannoto.Contracts.Interfaces.ReplicationSummary;
using Lannoto.Contracts.Interfaces.Replication;
using Lannoto.Contracts.OffsiteServer.Interfaces.Config;
using Lannoto.Providers.Config;
using Lannoto.Providers.Config.Backup;
using Lannoto.Providers.Config.Helpers;
using Lannoto.Providers.DriveManagement;
using Lannoto.Providers.HostManagement;
using Lannoto.Providers.HyperV;
using Lannoto.Providers.Logging;
using Lannoto.Providers.PathBuilders;
using Lannoto.Providers.SqliteManagement;
using Lannoto.Providers.V6DT;
using Lannoto.Apps.AttachConfig;
using Lannoto.Apps.AttachConfig.Contracts;
using IScheduleSearcher = Lannoto.Contracts.Interfaces.Scheduler.IScheduleSearcher;

namespace Lannoto.Apps.AttachConfig.Factories
{
    public partial class ProviderFactory : IProviderFactory,IConfigRestoreProviderFactory
    {
        /// <summary>
        /// Set once by the constructor. When true, ProfileFolderProvider and BackupPathProviderV7
        /// are built over the offsite-server brand manager instead of the standard one.
        /// </summary>
        private bool aosConfig;
        /// <summary>
        /// Backing fields for the lazily built providers below. Each stays null until its property
        /// is first read, then holds the instance every later read returns.
        /// </summary>
        private IDriveProvider driveProvider;
        private IBackupLocationPoolManager backupLocationPoolManager;
        private ISmbProvider smbProvider;
        private IProductBrandManager productBrandManager;
        private IProductBrandManager offsiteServerProductBrandManager;
        private IProfileFolderProvider profileFolderProvider;
        private IAgentEnvironmentProvider agentEnvironmentProvider;
        private IWindowsServiceProvider windowsServiceProvider;
        private ILogProvider defaultLogger;
        private IBackupPathProviderV7 backupPathProviderV7;
        private IExpressTransferProvider expressDataTransferProvider;
        /// <summary>
        /// Cached single object that serves both the IConfigBackupProvider and
        /// IConfigRestoreProvider views of this factory.
        /// </summary>
        private ConfigBackupProvider configBackupAndRestoreProvider;

        /// <summary>
        /// Built on first access from the other lazy properties, which in turn create the profile
        /// folder, transfer, path, service, pool, drive and logging providers if they do not yet
        /// exist. GetIDatabaseInstance is called here once, so this provider keeps that one
        /// SqliteProvider with the default main trace source.
        /// </summary>
        private ConfigBackupProvider ConfigBackupAndRestoreProvider =>
            configBackupAndRestoreProvider ?? (configBackupAndRestoreProvider =
                new ConfigBackupProvider(
                    ProfileFolderProvider,
                    ExpressDataTransferProvider,
                    BackupPathProviderV7,
                    WindowsServiceProvider,
                    GetIDatabaseInstance(),
                    BackupLocationPoolManager,
                    DriveProvider,
                    DefaultLogger));

        /// <summary>
        /// Defaults to the standard brand; pass true to resolve profile folders and backup paths
        /// with the offsite-server brand manager.
        /// </summary>
        public ProviderFactory(bool aosConfig = false)
        {
            this.aosConfig = aosConfig;
        }

        /// <summary>
        /// Cloud storage is not offered by this factory. This and the other members that throw
        /// NotSupportedException make the caller fail at once rather than receive a provider.
        /// </summary>
        public ICloudStorageProvider GetCloudStorageProvider(CloudBackupLocation location, ILogProvider logProvider) =>
            throw new NotSupportedException();

        public string ProductVersion { get; }

        public string GetVssLogPath(string suffix) => throw new NotSupportedException();

        public ICallbackProvider CallbackProvider { get; }
        public IDataProtector DataProtector { get; }
        public IPasswordSecurity PasswordSecurity { get; }

        /// <summary>
        /// Unlike the cached properties, this returns a new SqliteProvider on each call. A null
        /// traceSource falls back to the default main source.
        /// </summary>
        public IDatabase GetIDatabaseInstance(Lannoto.Common.Tracing.Sources.ITraceSource traceSource = null) => new SqliteProvider(traceSource ?? Lannoto.Common.Tracing.Sources.DefaultSources.Main);

        /// <summary>
        /// DirectDriveProvider instance shared by the agent environment provider and the config
        /// backup provider.
        /// </summary>
        public IDriveProvider DriveProvider =>
            driveProvider ?? (driveProvider = new DirectDriveProvider());

        /// <summary>
        /// Pool manager that is also injected into the config backup provider.
        /// </summary>
        public IBackupLocationPoolManager BackupLocationPoolManager =>
            backupLocationPoolManager ?? (backupLocationPoolManager = new BackupLocationPoolManager());

        /// <summary>
        /// Among the members here, only AgentEnvironmentProvider uses this SMB provider.
        /// </summary>
        public ISmbProvider SmbProvider =>
            smbProvider ?? (smbProvider = new SmbProvider());

        /// <summary>
        /// Standard brand manager, used by ProfileFolderProvider and BackupPathProviderV7 when
        /// aosConfig is false.
        /// </summary>
        public IProductBrandManager ProductBrandManager =>
            productBrandManager ?? (productBrandManager = new ProductBrandManager(""));

        /// <summary>
        /// Brand manager chosen in place of ProductBrandManager when aosConfig is true.
        /// </summary>
        public IProductBrandManager OffsiteServerProductBrandManager =>
            offsiteServerProductBrandManager ??
            (offsiteServerProductBrandManager = new OffsiteServerProductBrandManager());

        /// <summary>
        /// Most other built providers depend on this one. Config and ConfigProvider read
        /// ConfigDatabasePath from it, so its brand choice decides which database file they open.
        /// Only the brand manager is supplied; the two other constructor arguments are passed as
        /// null.
        /// </summary>
        public IProfileFolderProvider ProfileFolderProvider =>
            profileFolderProvider ?? (profileFolderProvider =
                new ProfileFolderProvider(aosConfig ? OffsiteServerProductBrandManager : ProductBrandManager,
                    null, null));

        public IDisposableTemporaryFolderProvider GetIDisposableTempFolderProvider(ILogProvider logProvider = null, string prefix = "", string overrideGuid = "") =>
            throw new NotSupportedException();

        /// <summary>
        /// Not cached: each call wraps the shared ProfileFolderProvider in a new temp folder
        /// provider, using the caller's logger, prefix and override guid as given.
        /// </summary>
        public IPersistentTemporaryFolderProvider GetIPersistentTempFolderProvider(ILogProvider logProvider = null, string prefix = "", string overrideGuid = "") =>
            new PersistentTempFolderProvider(ProfileFolderProvider, logProvider, prefix, overrideGuid);

        public IRotationManager GetIRotationManager() =>
            throw new NotSupportedException();

        public IPathTimestampProvider PathTimestampProvider { get; }
        public IVSphereEnvironmentProvider VSphereEnvironmentProvider { get; }

        public IAgentEnvironmentProvider AgentEnvironmentProvider
        {
            get
            {
                // The first read also forces creation of the drive, SMB, profile folder and
                // logging providers this is built from.
                return agentEnvironmentProvider ??
                       (agentEnvironmentProvider = new AgentEnvironmentProvider(DriveProvider, SmbProvider,
                           ProfileFolderProvider, DefaultLogger));
            }
        }

        public IWindowsConnectionProvider WindowsConnectionProvider { get; }

        /// <summary>
        /// Windows service provider that is also handed to the config backup provider.
        /// </summary>
        public IWindowsServiceProvider WindowsServiceProvider =>
            windowsServiceProvider ?? (windowsServiceProvider = new WindowsServiceProvider());

        public IVirtualMachineLocatorProvider VirtualMachineLocatorProvider { get; }


        /// <summary>
        /// Returns a new ConfigProvider on every read, each with its own SqliteProvider and schema
        /// builder, rather than a cached instance. Callers that hold the result keep working with
        /// that one object. Foreign key support is turned off for the connection.
        /// </summary>
        public IConfig Config
        {
            get
            {
                var connectionDetails = new ConnectionStringDetails
                {
                    DataSource = ProfileFolderProvider.ConfigDatabasePath,
                    ForeignKeySupport = false,
                    Password = ""
                };
                // Created without a trace source, unlike the database that GetIDatabaseInstance
                // hands to the config backup provider.
                var database = new SqliteProvider();
                // The schema builder and the provider share the same database object and
                // connection details, so both act on the same file.
                var config = new DataDefinitionBuilder(database, connectionDetails);
                // If nothing else has touched DefaultLogger yet, this read creates it and writes
                // its header.
                return new ConfigProvider(database, config, connectionDetails, DefaultLogger);
            }
        }

        /// <summary>
        /// Same pattern as Config, against the same config database path, but with the
        /// offsite-server data definition builder and config provider types. It is also rebuilt on
        /// every read.
        /// </summary>
        public IConfigProvider ConfigProvider
        {
            get
            {
                var connectionDetails = new ConnectionStringDetails
                {
                    DataSource = ProfileFolderProvider.ConfigDatabasePath,
                    ForeignKeySupport = false,
                    Password = ""
                };
                var database = new SqliteProvider();
                var config =
                    new Lannoto.Providers.OffsiteServer.Config.Helpers.DataDefinitionBuilder(database,
                        connectionDetails);
                return new Lannoto.Providers.OffsiteServer.Config.ConfigProvider(database, config,
                    connectionDetails, DefaultLogger);
            }
        }

        public IScheduleSearcher ScheduleSearcher { get; }
        public IArchivedJobProvider ArchivedJobProvider { get; }
        public IErrorRepositoryProvider ErrorRepositoryProvider { get; }
        public ISuccessfulSandboxRestoreProvider SuccessfulSandboxRestoreProvider { get; }
        public IEmailProvider EmailProvider { get; }
        public INotificationProvider NotificationProvider { get; }
        public IVirtualMachineSummaryProvider VirtualMachineSummaryProvider { get; }

        public IRollbackProvider GetIRollbackProvider(IBackupHistoryManager backupHistoryManager, string vmBackupFolder, ILogProvider logProvider, bool offsiteServer = false) =>
            throw new NotSupportedException();

        public IAllowedUsersManager AllowedUsersManager { get; }

        public IDirectoryMappingsManager GetDirectoryMappingsManager(string backupFolderPath, string workingDirectory, string fileName, ILogProvider logProvider) =>
            throw new NotSupportedException();

        public IBackupAgentInstallerProvider BackupAgentInstallerProvider { get; }
        public IInstantBootManagerProvider InstantBootManagerProvider { get; }
        public IChartsProvider ChartsProvider { get; }
        public IStorageBillingProvider StorageBillingProvider { get; }
        public ILogRotationProvider LogRotationProvider { get; }

        public IVmwareGuestHelperProvider GetVmwareGuestHelperProvider(Host host, VirtualMachine virtualMachine, IVmwareBackupProvider vmwareBackupProvider,
            VmwareGuestCredential config, string tempFolder, ILogProvider logProvider) =>
            throw new NotSupportedException();

        public IVmwareGuestServiceProvider GetVmwareGuestServiceProvider(Host host, VirtualMachine virtualMachine,
            IVmwareGuestHelperProvider vmwareGuestHelperProvider, IConfig configProvider,
            ILogProvider logProvider) =>
            throw new NotSupportedException();

        public IMspProvider MspProvider { get; }
        public IMspConfigurationProvider MspConfigurationProvider { get; }
        public ILicensing LicensingProvider { get; }
        public IAzureClientProvider AzureClientProvider { get; }
        public IErrorReportProvider ErrorReportProvider { get; }
        public IFileLevelRestoreProvider ItemLevelRestoreProvider { get; }
        public IVhdxUtils VhdxUtils { get; }

        /// <summary>
        /// The logger cannot be replaced through this call; DefaultLogger always builds and keeps
        /// its own.
        /// </summary>
        public void SetDefaultLogger(ILogProvider logProvider) => throw new NotSupportedException();

        /// <summary>
        /// Created on first read and then reused by every provider built with it.
        /// </summary>
        public ILogProvider DefaultLogger
        {
            get
            {
                if (defaultLogger == null)
                {
                    // The file name is the executing assembly's name followed directly by today's
                    // local date in year-month-day form, then .log. For example, an assembly named
                    // Tool gives Tool, then the date, then .log, with no separator before the
                    // date.
                    var logFileName = $"{Assembly.GetExecutingAssembly().GetName().Name}{DateTime.Today:yyyy'-'MM'-'dd}.log";
                    defaultLogger = new LogProvider(logFileName);

                    // Header written once, when the logger is first created: a blank line, a rule,
                    // the assembly name and version, another rule, and the current time.
                    AssemblyName name = Assembly.GetExecutingAssembly().GetName();
                    MethodBase m = MethodBase.GetCurrentMethod();
                    defaultLogger.Trace(this, m, string.Empty);
                    defaultLogger.Trace(this, m, "-------------------------------------------------------------------------------------------");
                    defaultLogger.Trace(this, m, $"{name.Name} {name.Version}");
                    defaultLogger.Trace(this, m, "-------------------------------------------------------------------------------------------");
                    // Stamped in UTC with the K specifier, which appends Z for a UTC DateTime, so
                    // the header time does not depend on the machine's time zone.
                    defaultLogger.Trace(this, m, $"UTC: {$"{DateTime.UtcNow:yyyy'-'MM'-'dd'T'HH':'mm':'ssK}" }");
                }
                return defaultLogger;
            }
        }

        public IActiveDirectory ActiveDirectoryProvider { get; }

        /// <summary>
        /// Backup history, backup and restore providers all throw here, so this factory cannot
        /// drive VM backup or restore jobs.
        /// </summary>
        public IBackupHistoryManager GetIBackupHistoryManagerInstance(string backupFolderPath, string workingDirectory, string fileName, ILogProvider logger) =>
            throw new NotSupportedException();

        public IBackupProvider GetIBackupProviderV6(Host host, VirtualMachine virtualMachine, BackupLocation backupLocation, ILogProvider logProvider, string temporaryFolder) =>
            throw new NotSupportedException();

        public IBackupProvider GetIBackupProvider(Host host, VirtualMachine virtualMachine, BackupLocation backupLocation, ILogProvider logProvider, string temporaryFolder) =>
            throw new NotSupportedException();

        public IRestoreProvider GetIRestoreProvider(string vmBackupFolder, BackupLocation backupLocation, ILogProvider logProvider, string temporaryFolder) =>
            throw new NotSupportedException();

        /// <summary>
        /// Cached like ProfileFolderProvider and built over the same brand choice, so backup paths
        /// and profile folders follow one brand within a factory.
        /// </summary>
        public IBackupPathProviderV7 BackupPathProviderV7 =>
            backupPathProviderV7 ?? (backupPathProviderV7 =
                new BackupPathProviderV7(aosConfig ? OffsiteServerProductBrandManager : ProductBrandManager));

        public IBackupPathProvider BackupPathProvider { get; }

        public IHostEnvironmentProvider GetVmwareHostEnvironmentProvider(ILogProvider logProvider) => throw new NotSupportedException();

        /// <summary>
        /// Not cached: each call creates a new local Hyper-V environment provider over the shared
        /// profile folder, agent environment and default logger instances.
        /// </summary>
        public IHostEnvironmentProvider GetHyperVLocalHostEnvironmentProvider() =>
            new LocalHyperVHostEnvironmentProvider(ProfileFolderProvider,
                AgentEnvironmentProvider,
                DefaultLogger);

        public IHostEnvironmentProvider GetHyperVRemoteEnvironmentProvider(ILogProvider logProvider) =>
            throw new NotSupportedException();

        public ISandboxRestoreManager SandboxRestoreManager { get; }

        public IErrorRepositoryProvider GetIErrorRepositoryProviderInstance() =>
            throw new NotSupportedException();

        public IRollbackProvider GetIRollbackProviderDedup(IBackupHistoryManager backupHistoryManager, string vmBackupFolder, ILogProvider logProvider) =>
            throw new NotSupportedException();

        public IRetentionProvider GetIRetentionProvider(string backupFolderPath, string workingDirectory, string fileName, ILogProvider logProvider) =>
            throw new NotSupportedException();

        public IAllowedUsersManager GetIAllowedUsersManagerInstance() =>
            throw new NotSupportedException();

        public IVmwareBackupProvider GetVmwareBackupProvider(ILogProvider logProvider, Host host, VirtualMachine virtualMachine, IConfigurationProvider config) =>
            throw new NotSupportedException();

        public IVmwareRestoreProvider GetVmwareRestoreProvider(ILogProvider logProvider, Host host, string vmName, MemoryStream virtualMachineConfig,
            bool isNicDisabled, IConfigurationProvider config, string datastoreName = null, List<string> includedDisks = null, IDictionary<string, LannotoTuple<long, string, int>> diskRestoreSizes = null) =>
            throw new NotSupportedException();

        public IVmwareConfigurationProvider GetVmwareConfigurationProvider() =>
            throw new NotSupportedException();

        public IRestoreableBackupDataLocator RestoreableBackupDataLocator { get; }

        public IDataTransferProvider GetDataTransferProviderInstance(DataTransferDescriptor dataTransferDescriptor) =>
            throw new NotSupportedException();

        public IVssMetadataProvider VssMetadataProvider { get; }

        public IFlrDataTransferProvider GetFlrDataTransferProviderInstance() =>
            throw new NotSupportedException();

        public IVssRestoreProvider GetVssRestoreProviderInstance(string guid, string restorePath, string vssLogFile, ILogProvider logger = null) =>
            throw new NotSupportedException();

        /// <summary>
        /// All four GetHyperVConfig overloads throw, whichever form of identifier is passed.
        /// </summary>
        public IHyperVConfig GetHyperVConfig(string configFilePath, ILogProvider logger = null) =>
            throw new NotSupportedException();

        public IHyperVConfig GetHyperVConfig(string configFilePath, HyperVConfigUsageType reason, ILogProvider logger = null) =>
            throw new NotSupportedException();

        public IHyperVConfig GetHyperVConfig(string configFilePath, bool nameOnly, ILogProvider logger = null) =>
            throw new NotSupportedException();

        public IHyperVConfig GetHyperVConfig(string name, string guid, ILogProvider logger = null) =>
            throw new NotSupportedException();

        public IRctUtilities GetRctUtilities(ILogProvider logProvider) => throw new NotSupportedException();

        public IHyperVRestoreImport GetHyperVRestoreImportProvider(ILogProvider logProvider) =>
            throw new NotSupportedException();

        public IHyperVRestoreConfigParser HyperVConfigParser { get; }

        public ILannotoUsersProvider LannotoUsersProvider { get; }

        public ILogProvider GetCbtLogProvider() => throw new NotSupportedException();

        public void GetCbtProviders(string trackingPath, out ICbtCoreProvider cbtCoreProvider,
            out ICbtChangesetProvider cbtChangeSetProvider) => throw new NotSupportedException();

        public IAllowedOperationProvider GetAllowedOperationProviderInstance(ILogProvider logProvider) =>
            throw new NotSupportedException();

        public IVhdUtilities VhdUtilities { get; }
        public IDataVerificationDatabaseProvider DataVerificationDatabaseProvider { get; }

        /// <summary>
        /// Instant boot providers for both VMware and Hyper-V, including the V7 variants and iSCSI
        /// checks, are not supported here.
        /// </summary>
        public IVmwareBootFromBackupProvider VmwareBootFromBackupProvider(InstantBootParameters parameters,
            List<BackupFile> files, MemoryStream configMemoryStream, ILogProvider logger = null) =>
            throw new NotSupportedException();

        public IVmwareBootFromBackupProvider VmwareBootFromBackupProviderV7(InstantBootParameters parameters,
            ILogProvider logger = null) =>
            throw new NotSupportedException();

        public IBootFromBackupISCSICheck VmwareBootFromBackupIscsiCheck() =>
            throw new NotSupportedException();

        public IHyperVBootFromBackupProvider HyperVBootFromBackupProvider(InstantBootParameters parameters,
            BackupFile[] files, ILogProvider logger = null) =>
            throw new NotSupportedException();

        public IHyperVBootFromBackupProvider HyperVBootFromBackupProviderV7(InstantBootParameters parameters,
            IBackupHistoryManager manager, ILogProvider logger = null) =>
            throw new NotSupportedException();

        public IBootFromBackupISCSICheck HyperVBootFromBackupIscsiCheck() =>
            throw new NotSupportedException();

        public IDedupProvider DedupProvider { get; }

        public IEventLogQueryProvider EventLogQueryProvider { get; }

        public IDataVerificationProvider GetDataVerificationProvider(IDedupService dedupService, IConfigurationProvider configurationProvider, string tempFolder, ILogProvider logger) =>
            throw new NotSupportedException();

        public IRdfOptimizationProvider GetRdfOptimizationProvider(IDedupService dedupService, IConfigurationProvider config,
            string tempFolder, IDataVerificationProvider verProvider, IControlEvents controlEvents, ILogProvider logger, BackupLocation backupLocation, Guid realmId, string rootFolder) =>
            throw new NotSupportedException();

        public ICmcRuleProvider CmcRuleProvider { get; }

        /// <summary>
        /// Cached express transfer provider; the same instance is injected into the config backup
        /// provider.
        /// </summary>
        public IExpressTransferProvider ExpressDataTransferProvider =>
            expressDataTransferProvider ?? (expressDataTransferProvider = new ExpressTransferProvider());

        /// <summary>
        /// Both views return the same cached ConfigBackupProvider, so backup and restore share its
        /// state and dependencies.
        /// </summary>
        public IConfigBackupProvider ConfigBackupProvider => ConfigBackupAndRestoreProvider;
        public IConfigRestoreProvider ConfigRestoreProvider => ConfigBackupAndRestoreProvider;

        public ICentralMonitoringConsoleProvider CentralMonitoringConsoleProvider { get; }

        /// <summary>
        /// These properties throw on every read, so even inspecting them, for example in a debugger
        /// or by reflection, raises NotSupportedException.
        /// </summary>
        public IReplicationSummary ReplicationSummary => throw new NotSupportedException();
        public IReplicationClientStatusProvider ReplicationClientStatusProvider => throw new NotSupportedException();
        public IVmbAllowOperationClient GetVmbAllowOperationClient => throw new NotSupportedException();
    }
}
