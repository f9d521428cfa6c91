/*
 * Builds and hands out the providers that an IProviderFactory consumer asks for, around one shared
 * chain. ProductBrandManager feeds ProfileFolderProvider and BackupPathProviderV7. DriveProvider
 * feeds the free-space factory and BackupLocationPoolManager, and AgentEnvironmentProvider draws
 * on these plus DefaultLogger. Shared providers are created on first read through the ??
 * assignment pattern and then reused, while Get methods such as the temp-folder, backup and host
 * environment getters build a new object per call. The constructor must run first so DefaultLogger
 * is non-null and the free-space factory holds the drive provider. A later SetDefaultLogger call
 * changes only what providers built afterwards receive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts.Data.DataStructures;
using Lannoto.Contracts.Data.HyperV;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.Branding;
using Lannoto.Contracts.Interfaces.CBT;
using Lannoto.Contracts.Interfaces.Callbacks;
using Lannoto.Contracts.Interfaces.CentralMonitoringConsole;
using Lannoto.Contracts.Interfaces.CmcRuleProvider;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.ConfigBackup;
using Lannoto.Contracts.Interfaces.Controllers;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.DataTransfer;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.DriveManagement;
using Lannoto.Contracts.Interfaces.ErrorReport;
using Lannoto.Contracts.Interfaces.FileLevelRestore;
using Lannoto.Contracts.Interfaces.FreeSpace;
using Lannoto.Contracts.Interfaces.History;
using Lannoto.Contracts.Interfaces.HostManagement;
using Lannoto.Contracts.Interfaces.HyperV;
using Lannoto.Contracts.Interfaces.InstantBoot;
using Lannoto.Contracts.Interfaces.Installers;
using Lannoto.Contracts.Interfaces.Licensing;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Managers;
using Lannoto.Contracts.Interfaces.MspClient;
using Lannoto.Contracts.Interfaces.MspConfigurationProvider;
using Lannoto.Contracts.Interfaces.Notifications;
using Lannoto.Contracts.Interfaces.OptionSupport;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.ReplicationSummary;
using Lannoto.Contracts.Interfaces.Replication;
using Lannoto.Contracts.Interfaces.Scheduler;
using Lannoto.Contracts.Interfaces.Scheduling;
using Lannoto.Contracts.Interfaces.Security;
using Lannoto.Contracts.Interfaces.VSS;
using Lannoto.Contracts.Interfaces.Vmware;
using Lannoto.Providers.BackupData.Managers;
using Lannoto.Providers.Controllers.Helpers;
using Lannoto.Providers.Deduplication.Providers.FreeSpace;
using Lannoto.Providers.DriveManagement;
using Lannoto.Providers.FileLevelRestore;
using Lannoto.Providers.HostManagement;
using Lannoto.Providers.HyperV;
using Lannoto.Providers.HyperV.Utilities;
using Lannoto.Providers.PathBuilders;
using Lannoto.Providers.SqliteManagement;
using Lannoto.Providers.Vmware.HostEnvironment;
using Lannoto.Providers.Vss;
using Lannoto.Store.Contracts;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using Renci.SshNet;
using IScheduleSearcher = Lannoto.Contracts.Interfaces.Scheduler.IScheduleSearcher;
using IJobScheduler = Lannoto.Contracts.Interfaces.Scheduler.IJobScheduler;
using Job = Lannoto.Vmb.SharedContracts.Data.Jobs.Job;

namespace Lannoto.Factories
{
    /// <summary>
    /// Each shared provider is created at most once per factory through its backing field.
    /// Dependencies between them are resolved by reading the other lazy properties, so the order of
    /// first reads does not change which instances end up shared.
    /// </summary>
    public class ExchangeProviderFactory : IProviderFactory
    {
        public ILogProvider GetControllerLogger(Job job, DateTime timestamp)
        {
            throw new NotImplementedException();
        }

        public ILogProvider GetControllerLogger(JobGroup job, DateTime timestamp)
        {
            throw new NotImplementedException();
        }

        public ILogProvider GetControllerLogger(string identifier, string subfolderPath = "")
        {
            throw new NotImplementedException();
        }

        public string GetVssLogPath(string suffix)
        {
            throw new NotImplementedException();
        }
        
        public ICallbackProvider CallbackProvider { get; private set; }
        
        public IDataProtector DataProtector { get; private set; }

        public IPasswordSecurity PasswordSecurity { get; private set; }

        public IDatabase GetIDatabaseInstance(ITraceSource traceSource)
        {
            throw new NotImplementedException();
        }

        public IJobManager GetIJobManagerInstance(ILogProvider logger, bool autoRecovery = true)
        {
            throw new NotImplementedException();
        }

        public IBackupProvider GetIBackupProvider(Host host, VirtualMachine virtualMachine, BackupLocation backupLocation, ILogProvider logProvider, string temporaryFolder)
        {
            throw new NotImplementedException();
        }

        public IPreloadedConfigProvider GetIPreloadedConfigProvider(ILogProvider logProvider, string temporaryFolder)
        {
            throw new NotImplementedException();
        }

        public IRestoreProvider GetIRestoreProvider(string vmBackupFolder, BackupLocation backupLocation, ILogProvider logProvider, string temporaryFolder)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Resolved on first read. Reading it also forces ProductBrandManager into being if needed,
        /// so this provider and every later reader share the same brand manager instance.
        /// </summary>
        public IBackupPathProviderV7 BackupPathProviderV7 => this.backupPathProvider
                                                              ?? (this.backupPathProvider
                                                                  = new BackupPathProviderV7(this.ProductBrandManager));

        public IHostEnvironmentProvider GetHyperVRemoteEnvironmentProvider(ILogProvider logProvider)
        {
            throw new NotImplementedException();
        }

        public IWindowsConnectionProvider WindowsConnectionProvider { get; private set; }

        public IWindowsServiceProvider WindowsServiceProvider { get; private set; }

        public IVirtualMachineLocatorProvider VirtualMachineLocatorProvider { get; private set; }

        public IConfig Config { get; private set; }

        public IJobScheduler JobScheduler { get; private set; }

        public IScheduleSearcher ScheduleSearcher { get; private set; }

        public ISandboxRestoreManager SandboxRestoreManager { get; private set; }

        public IArchivedJobProvider ArchivedJobProvider { get; private set; }

        public IErrorRepositoryProvider ErrorRepositoryProvider { get; }

        public ISuccessfulSandboxRestoreProvider SuccessfulSandboxRestoreProvider { get; private set; }

        public IEmailProvider EmailProvider { get; private set; }

        public INotificationProvider NotificationProvider { get; private set; }

        public IErrorRepositoryProvider GetIErrorRepositoryProviderInstance()
        {
            throw new NotImplementedException();
        }

        public IVirtualMachineSummaryProvider VirtualMachineSummaryProvider { get; private set; }
        
        public IAllowedUsersManager AllowedUsersManager { get; }
        public IAllowedUsersManager GetIAllowedUsersManagerInstance()
        {
            throw new NotImplementedException();
        }

        public IBackupAgentInstallerProvider BackupAgentInstallerProvider { get; }

        public IVmwareBackupProvider GetVmwareBackupProvider(ILogProvider logProvider, HostBase host, VirtualMachineBase virtualMachine, IVmwareControllerOptions vmwareControllerOptions)
        {
            throw new NotImplementedException();
        }

        public IVmwareRestoreProvider GetVmwareRestoreProvider(ILogProvider logProvider, HostBase host, string vmName, MemoryStream virtualMachineConfig, bool isNicDisabled, IVmwareControllerOptions vmwareControllerOptions,
            string datastoreName = null, List<string> includedDisks = null, IDictionary<string, LannotoTuple<long, string, int>> diskRestoreSizes = null, bool destroyVm = true)
        {
            throw new NotImplementedException();
        }

        public IVmwareConfigurationProvider GetVmwareConfigurationProvider()
        {
            throw new NotImplementedException();
        }

        public IOperationControllerManager OperationControllerManager { get; private set; }

        public ISeedingDataTransferProvider SeedingDataTransferProvider { get; private set; }

        public IExchangeRestoreProvider ExchangeRestoreProvider { get; private set; }

        public IFlrDataTransferProvider GetFlrDataTransferProviderInstance()
        {
            throw new NotImplementedException();
        }

        public RenvaNor.Contracts.CloudStorage.Interfaces.ICloudStorageProvider GetCloudStorageProvider(CloudBackupLocation location, ILogProvider logProvider)
        {
            throw new NotImplementedException();
        }

        public ICbtChangesProvider GetCbtChangesProviderInstance()
        {
            throw new NotImplementedException();
        }

        public IVssBackupProvider GetVssBackupProviderInstance(List<VirtualMachine> virtualMachines, ILogProvider logProvider, string vssLogFile, string writerOverrideFile = "",
            string enableProvidersFile = "", string providerOverrideFile = "")
        {
            throw new NotImplementedException();
        }

        public IVssRestoreProvider GetVssRestoreProviderInstance(string guid, string restorePath, string vssLogFile, ILogProvider logger = null)
        {
            throw new NotImplementedException();
        }

        public IHyperVConfig GetHyperVConfig(string configFilePath, ILogProvider logger = null)
        {
            throw new NotImplementedException();
        }

        public IHyperVConfig GetHyperVConfig(string configFilePath, HyperVConfigUsageType reason, ILogProvider logger = null)
        {
            throw new NotImplementedException();
        }

        public IHyperVConfig GetHyperVConfig(string configFilePath, bool nameOnly, ILogProvider logger = null)
        {
            throw new NotImplementedException();
        }

        public IHyperVConfig GetHyperVConfig(string name, string guid, ILogProvider logger = null)
        {
            throw new NotImplementedException();
        }
        
        public IRctUtilities GetRctUtilities(ILogProvider logProvider)
        {
            throw new NotImplementedException();
        }

        public IHyperVRestoreImport GetHyperVRestoreImportProvider(ILogProvider logProvider)
        {
            throw new NotImplementedException();
        }

        public IHyperVRestoreConfigParser HyperVConfigParser { get; private set; }
        public IAllowedOperationProvider AllowedOperationProvider { get; private set; }
        public IInstantBootManagerProvider InstantBootManagerProvider { get; private set; }

        /// <summary>
        /// Returns a new provider on every call, bound to this factory and to the caller's logger
        /// rather than to DefaultLogger.
        /// </summary>
        public IAllowedOperationProvider GetAllowedOperationProviderInstance(ILogProvider logProvider)
        {
            return new AllowedOperationProvider(this, logProvider);
        }

        /// <summary>
        /// Returns the instance created together with the factory, unlike the lazily built
        /// providers around it.
        /// </summary>
        public IVhdUtilities VhdUtilities => this.vhdUtilities;

        /// <summary>
        /// Built on first read with whatever DefaultLogger holds at that moment; a later
        /// SetDefaultLogger call does not reach the cached provider.
        /// </summary>
        public IFileLevelRestoreProvider ItemLevelRestoreProvider => this.itemLevelRestoreProvider ?? (this.itemLevelRestoreProvider = new LocalFileLevelRestoreProvider(this, DefaultLogger));

        /// <summary>
        /// Creates a new VhdxUtils on every read, so a caller that needs the same instance across
        /// calls must keep its own reference.
        /// </summary>
        public IVhdxUtils VhdxUtils => new VhdxUtils();
        public IVmwareGuestHelperProvider GetVmwareGuestHelperProvider(HostBase host, VirtualMachineBase virtualMachine, IVmwareBackupProvider vmwareBackupProvider, VmwareGuestCredential credential, string tempFolder, ILogProvider logProvider)
        {
            throw new NotImplementedException();
        }

        public IVmwareGuestServiceProvider GetVmwareGuestServiceProvider(HostBase host, VirtualMachineBase virtualMachine, IVmwareGuestHelperProvider vmwareGuestHelperProvider, IConfig configProvider, ILogProvider logProvider)
        {
            throw new NotImplementedException();
        }

        public string ProductVersion { get; private set; }

        /// <summary>
        /// A null argument is ignored, so DefaultLogger keeps its previous value and, given the
        /// constructor's fallback, never becomes null.
        /// </summary>
        public void SetDefaultLogger(ILogProvider logger)
        {
            if (logger != null)
            {
                this.DefaultLogger = logger;
            }
        }

        public ILogProvider DefaultLogger { get; private set; }

        /// <summary>
        /// Root of the brand chain: ProfileFolderProvider, BackupPathProviderV7 and, through
        /// ProfileFolderProvider, the temp-folder and local Hyper-V host providers all use this one
        /// instance.
        /// </summary>
        public IProductBrandManager ProductBrandManager => this.productBrandManager ?? (this.productBrandManager = new ProductBrandManager(""));

        /// <summary>
        /// Depends on ProductBrandManager, which this read creates if it has not been read yet;
        /// afterwards both stay cached.
        /// </summary>
        public IProfileFolderProvider ProfileFolderProvider => this.profileFolderProvider ?? (this.profileFolderProvider = new ProfileFolderProvider(this.ProductBrandManager, null));

        /// <summary>
        /// Each call returns a new provider over the shared ProfileFolderProvider; prefix,
        /// overrideGuid and logProvider are passed through as given, including a null logger.
        /// </summary>
        public IDisposableTemporaryFolderProvider GetIDisposableTempFolderProvider(ILogProvider logProvider = null, string prefix = "", string overrideGuid = "")
        {
            return new DisposableTempFolderProvider(this.ProfileFolderProvider, logProvider, prefix, overrideGuid);
        }

        /// <summary>
        /// Same wiring as the disposable variant, with a new PersistentTempFolderProvider per call
        /// instead.
        /// </summary>
        public IPersistentTemporaryFolderProvider GetIPersistentTempFolderProvider(ILogProvider logProvider = null, string prefix = "", string overrideGuid = "")
        {
            return new PersistentTempFolderProvider(this.ProfileFolderProvider, logProvider, prefix, overrideGuid);
        }

        public IRotationManager GetIRotationManager()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Created on first read without dependencies and reused for the factory's lifetime, as is
        /// PathTimestampProvider below.
        /// </summary>
        public IVssMetadataProvider VssMetadataProvider => this.vssMetadataProvider ?? (this.vssMetadataProvider = new VssMetadataProvider());

        public IPathTimestampProvider PathTimestampProvider => this.pathTimestampProvider ?? (this.pathTimestampProvider = new PathTimestampProvider());

        public IVSphereEnvironmentProvider VSphereEnvironmentProvider { get; private set; }

        public IHostEnvironmentProvider VmwareHostEnvironmentProvider { get; }

        public IHostEnvironmentProvider HyperVLocalHostEnvironmentProvider { get; }

        public IHostEnvironmentProvider HyperVRemoteEnvironmentProvider { get; }

        /// <summary>
        /// Builds a new provider per call. Reading AgentEnvironmentProvider here can set off the
        /// whole lazy chain: on a fresh factory it creates SmbProvider, ProductBrandManager,
        /// ProfileFolderProvider, BackupLocationPoolManager and the agent provider itself, while
        /// DriveProvider already exists from the constructor.
        /// </summary>
        public IHostEnvironmentProvider GetHyperVLocalHostEnvironmentProvider()
        {
            return new LocalHyperVHostEnvironmentProvider(this.ProfileFolderProvider, this.AgentEnvironmentProvider, this.DefaultLogger);
        }

        public ISmbProvider SmbProvider => this.smbProvider ?? (this.smbProvider = new SmbProvider());

        public IActiveDirectory ActiveDirectoryProvider => this.activeDirectoryProvider ?? (this.activeDirectoryProvider = new ActiveDirectoryProvider());

        /// <summary>
        /// Receives the same DriveProvider instance that the free-space factory was given in the
        /// constructor.
        /// </summary>
        public IBackupLocationPoolManager BackupLocationPoolManager => this.backupLocationPoolManager ?? (this.backupLocationPoolManager = new BackupLocationPoolManager(this.DriveProvider));

        /// <summary>
        /// Its first read happens inside the constructor, so the backing field is already set once
        /// the factory exists.
        /// </summary>
        public IDriveProvider DriveProvider => this.driveProvider ?? (this.driveProvider = new DirectDriveProvider());

        /// <summary>
        /// Returns a new provider per call, wired only to the caller's logger.
        /// </summary>
        public IHostEnvironmentProvider GetVmwareHostEnvironmentProvider(ILogProvider logProvider)
        {
            return new VmwareHostEnvironmentProvider(logProvider);
        }

        /// <summary>
        /// Created eagerly with the factory and never replaced.
        /// </summary>
        private readonly IVhdUtilities vhdUtilities = new VhdUtilities();
        /// <summary>
        /// Backing fields for the lazy properties; each stays null until its property is first read
        /// and then keeps that instance for the factory's lifetime.
        /// </summary>
        private IFileLevelRestoreProvider itemLevelRestoreProvider;
        private IProductBrandManager productBrandManager;
        private IProfileFolderProvider profileFolderProvider;
        private IVssMetadataProvider vssMetadataProvider;
        private IPathTimestampProvider pathTimestampProvider;
        private IBackupPathProviderV7 backupPathProvider;
        private ISmbProvider smbProvider;
        private IActiveDirectory activeDirectoryProvider;
        private IBackupLocationPoolManager backupLocationPoolManager;
        private IDriveProvider driveProvider;
        private IAgentEnvironmentProvider agentEnvironmentProvider;
        /// <summary>
        /// Set once in the constructor; every GetFreeSpaceProvider call goes through it.
        /// </summary>
        private readonly FreeSpaceProviderFactory freeSpaceProviderFactory;
        
        /// <summary>
        /// DefaultLogger is set first so lazily built providers never receive null, and a null
        /// logger is replaced by a BlankLogProvider. Reading DriveProvider on the next line creates
        /// the drive provider, which BackupLocationPoolManager and AgentEnvironmentProvider later
        /// reuse.
        /// </summary>
        public ExchangeProviderFactory(ILogProvider logger)
        {
            this.DefaultLogger = logger ?? new BlankLogProvider();
            freeSpaceProviderFactory = new FreeSpaceProviderFactory(DriveProvider);
        }

        /// <summary>
        /// Calls made through an IProviderFactory reference resolve to this explicit
        /// implementation; the public LicensingProvider below is reached only through the class
        /// type.
        /// </summary>
        ILicensing IProviderFactory.LicensingProvider { get { throw new NotImplementedException(); } }
        
        /// <summary>
        /// Built on first read from five shared dependencies; the DefaultLogger it captures then
        /// stays with it even if SetDefaultLogger runs later.
        /// </summary>
        public IAgentEnvironmentProvider AgentEnvironmentProvider => this.agentEnvironmentProvider ?? (this.agentEnvironmentProvider = new AgentEnvironmentProvider(this.DriveProvider, this.SmbProvider, this.ProfileFolderProvider, this.BackupLocationPoolManager, this.DefaultLogger));
        public ILicensing LicensingProvider { get { throw new NotImplementedException(); } }

        public IChartsProvider ChartsProvider { get; private set; }
        
        public IStorageBillingProvider StorageBillingProvider { get; private set; }
        
        public IDataVerificationDatabaseProvider DataVerificationDatabaseProvider { get; }

        public ICbtDriverInstaller CbtDriverInstaller => throw new NotImplementedException();
        
        public ILogRotationProvider LogRotationProvider => throw new NotImplementedException();

        public IErrorReportProvider ErrorReportProvider => throw new NotImplementedException();

        public IMspProvider MspProvider { get; private set; }

        public IVmwareBootFromBackupProvider VmwareBootFromBackupProvider(InstantBootParameters parameters, List<BackupFile> files, MemoryStream configMemoryStream, ILogProvider logger = null)
        {
            throw new NotImplementedException();
        }

        public IVmwareBootFromBackupProvider VmwareBootFromBackupProvider(InstantBootParameters parameters, IStoreRestoreSession restoreSession, ILogProvider logger = null)
        {
            throw new NotImplementedException();
        }

        public IBootFromBackupISCSICheck VmwareBootFromBackupIscsiCheck()
        {
            throw new NotImplementedException();
        }

        public IBootFromBackupISCSICheck ProxmoxBootFromBackupIscsiCheck()
        {
            throw new NotSupportedException();
        }

        public IHyperVBootFromBackupProvider HyperVBootFromBackupProvider(InstantBootParameters parameters, IStoreRestoreSession storeRestoreSession, IBackupHistoryManager manager, ILogProvider logger = null)
        {
            throw new NotImplementedException();
        }

        public IBootFromBackupISCSICheck HyperVBootFromBackupIscsiCheck()
        {
            throw new NotImplementedException();
        }

        public IInstantBootSessionProvider InstantBootSessionProvider { get; private set; }

        /// <summary>
        /// Not cached here: each read returns the static StoreServiceProvider.Instance, so every
        /// factory shares whatever that member yields.
        /// </summary>
        public IStoreServiceProvider StoreServiceProvider => Providers.Deduplication.Providers.StoreServiceProvider.Instance;

        public IMspConfigurationProvider MspConfigurationProvider => throw new NotImplementedException();
        public IEventLogQueryProvider EventLogQueryProvider => throw new NotImplementedException();

        /// <summary>
        /// The free-space provider is chosen per call from backupLocation by the shared
        /// FreeSpaceProviderFactory. It is then handed to a new BackupProvider together with the
        /// caller's logger and virtual machine.
        /// </summary>
        public IBackupProvider GetIBackupProviderSbl(VirtualMachineBase virtualMachine, BackupLocation backupLocation, ILogProvider logProvider)
        {
            return new BackupProvider(GetFreeSpaceProvider(backupLocation), logProvider, virtualMachine);
        }

        /// <summary>
        /// Each call creates a new SqliteProvider traced through DefaultSources.Main and passes the
        /// remaining arguments, including the cancellation token, straight to a new
        /// BackupHistoryManager.
        /// </summary>
        public IBackupHistoryManager GetIBackupHistoryManagerInstanceSbl(IStoreQueryOperation storeQueryOperation, EntityIdentifier entity, string workingDirectory, string fileName,
            CancellationToken cancellationToken)
        {
            return new BackupHistoryManager(new SqliteProvider(DefaultSources.Main), storeQueryOperation, entity, workingDirectory, fileName, cancellationToken);
        }

        public IRestoreProvider GetIRestoreProvider()
        {
            throw new NotImplementedException();
        }

        public IBackupHistoryManager GetIBackupHistoryManagerInstance(string backupFolderPath, string workingDirectory, string fileName, ILogProvider logger)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Delegates to the factory created in the constructor, which holds this factory's
        /// DriveProvider.
        /// </summary>
        public IFreeSpaceProvider GetFreeSpaceProvider(BackupLocation backupLocation)
        {
            return freeSpaceProviderFactory.GetFreeSpaceProvider(backupLocation);
        }

        public IStartFromScratchProvider GetStartFromScratchProvider(LocationOperationDescriptor operationDescriptor, CancellationToken cancellationToken)
        {
            throw new NotImplementedException();
        }

        public IProxmoxBootFromBackupOpera ProxmoxBootFromBackupOpera(ConnectionInfo sshConnectionInfo, InstantBootParameters parameters, IStoreRestoreSession storeRestoreSession)
        {
            throw new NotImplementedException();
        }

        public ICmcRuleProvider CmcRuleProvider => throw new NotImplementedException();

        public ILannotoUsersProvider LannotoUsersProvider => throw new NotImplementedException();

        public IConfigBackupProvider ConfigBackupProvider => throw new NotImplementedException();

        public ICentralMonitoringConsoleProvider CentralMonitoringConsoleProvider => throw new NotImplementedException();
        
        public IReplicationSummary ReplicationSummary => throw new NotImplementedException();
        
        public IReplicationClientStatusProvider ReplicationClientStatusProvider => throw new NotImplementedException();

        /// <summary>
        /// Despite the Get prefix this is a property: the client is built on first read with the
        /// DefaultLogger current at that moment and reused afterwards.
        /// </summary>
        public IVmbAllowOperationClient GetVmbAllowOperationClient => this.vmbAllowOperationClient ?? (this.vmbAllowOperationClient = new VmbAllowOperationClient(DefaultLogger));
        private IVmbAllowOperationClient vmbAllowOperationClient;

        public IRestoreLocator ConfiguredRestoreLocator => throw new NotImplementedException();

        public IRestoreLocator UnconfiguredRestoreLocator => throw new NotImplementedException();
    }
}
