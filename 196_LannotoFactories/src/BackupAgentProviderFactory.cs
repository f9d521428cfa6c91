/*
 * Builds and hands out the providers the backup agent needs for VMware, Hyper-V, Proxmox, VSS,
 * restore, history and storage work, as an implementation of IProviderFactory. The constructor
 * rejects a null for any of its arguments and keeps them in fields or get-only properties. Those
 * stored services are then passed into the objects created here. Some members return one stored
 * instance on every call. Some build a new object on each call or read. Others build their object
 * on the first read, keep it in a field and return that same object afterwards. The restore
 * locators, history managers and Proxmox provider get this factory, or its methods as delegates,
 * so they can request further providers from it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Lannoto.Base.IO;
using Lannoto.Base.Security;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts.Data.HyperV;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.Branding;
using Lannoto.Contracts.Interfaces.Callbacks;
using Lannoto.Contracts.Interfaces.CentralMonitoringConsole;
using Lannoto.Contracts.Interfaces.CmcRuleProvider;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.ConfigBackup;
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
using Lannoto.Contracts.Interfaces.Installers;
using Lannoto.Contracts.Interfaces.InstantBoot;
using Lannoto.Contracts.Interfaces.Licensing;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Managers;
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
using Lannoto.Contracts.Interfaces.VSS;
using Lannoto.Contracts.Interfaces.Vmware;
using Lannoto.Providers.BackupData.Managers;
using Lannoto.Providers.Config.Backup;
using Lannoto.Providers.Controllers.Helpers;
using Lannoto.Providers.Deduplication.Providers.FreeSpace;
using Lannoto.Providers.FileLevelRestore;
using Lannoto.Providers.HostManagement;
using Lannoto.Providers.HyperV;
using Lannoto.Providers.HyperV.Utilities;
using Lannoto.Providers.Logging;
using Lannoto.Providers.PathBuilders;
using Lannoto.Providers.Proxmox;
using Lannoto.Providers.Proxmox.Opera;
using Lannoto.Providers.SqliteManagement;
using Lannoto.Providers.TracingLogProvider;
using Lannoto.Providers.Vmware.BackupRestore;
using Lannoto.Providers.Vmware.Guest;
using Lannoto.Providers.Vmware.HostEnvironment;
using Lannoto.Providers.Vmware.InstantBoot;
using Lannoto.Providers.Vmware.VDDK;
using Lannoto.Providers.Vss;
using Lannoto.Resources.Strings;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Renci.SshNet;
using Lannoto.Providers.MspClient.Configuration;
using Lannoto.Store.Contracts;
using Lannoto.Store.Services.Contracts;
using IScheduleSearcher = Lannoto.Contracts.Interfaces.Scheduler.IScheduleSearcher;

namespace Lannoto.Factories
{
    public partial class BackupAgentProviderFactory : IProviderFactory
    {
        readonly IConnectionManager connectionManager;
        readonly IRotationManager rotationManager;
        readonly IAuthTokenManager authTokenManager;
        /// <summary>
        /// Created once in the constructor from DriveProvider, then used by GetFreeSpaceProvider
        /// for every backup location.
        /// </summary>
        readonly FreeSpaceProviderFactory freeSpaceProviderFactory;
        /// <summary>
        /// Stays null until VSphereEnvironmentProvider is first read, which fills it.
        /// </summary>
        IVSphereEnvironmentProvider vSphereEnvironmentProvider;
        readonly ILogProvider InstantBootLogger;
        readonly BackupAgentTraceManager traceManager;
        /// <summary>
        /// One instance per factory, which the VhdUtilities property returns on every read.
        /// </summary>
        readonly IVhdUtilities vhdUtilities = new VhdUtilities();
        /// <summary>
        /// Filled on the first read of ConfiguredRestoreLocator and reused after that;
        /// _unconfiguredRestoreLocator works the same way for UnconfiguredRestoreLocator.
        /// </summary>
        IRestoreLocator _configuredRestoreLocator;
        IRestoreLocator _unconfiguredRestoreLocator;
        /// <summary>
        /// Filled on the first read of ConfigBackupProvider and reused after that.
        /// </summary>
        IConfigBackupProvider configBackupProvider;
        /// <summary>
        /// Filled on the first read of GetVmbAllowOperationClient and reused after that.
        /// </summary>
        IVmbAllowOperationClient vmbAllowOperationClient;

        /// <summary>
        /// Each of the 27 arguments is checked against null in the order assigned below. The first
        /// null one raises ArgumentNullException with its parameter name, so no partly built
        /// factory is ever returned.
        /// </summary>
        public BackupAgentProviderFactory(
            string productVersion,
            ICallbackProvider callbackProvider,
            IDataProtector dataProtector,
            IPasswordSecurity passwordSecurity,
            IProductBrandManager productBrandManager,
            IProfileFolderProvider profileFolderProvider,
            IPathTimestampProvider pathTimestampProvider,
            IDriveProvider driveProvider,
            ISmbProvider smbProvider,
            IAgentEnvironmentProvider agentEnvironmentProvider,
            IWindowsServiceProvider windowsServiceProvider,
            IWindowsConnectionProvider windowsConnectionProvider,
            IAllowedUsersManager allowedUsersManager,
            IConnectionManager connectionManager,
            IBackupPathProviderV7 backupPathProviderV7,
            IBackupLocationPoolManager backupLocationPoolManager,
            IEmailProvider emailProvider,
            ILogProvider defaultLogger,
            ILogProvider instantBootLogger,
            IErrorReportProvider errorReportProvider,
            IActiveDirectory activeDirectoryProvider,
            IVssMetadataProvider vssMetadataProvider,
            IHyperVRestoreConfigParser hyperVRestoreConfigParser,
            ILicensing licensingProvider,
            IRotationManager rotationManager,
            IAuthTokenManager authTokenManager,
            BackupAgentTraceManager traceManager
            )
        {
            this.connectionManager = connectionManager ?? throw new ArgumentNullException(nameof(connectionManager));
            this.rotationManager = rotationManager ?? throw new ArgumentNullException(nameof(rotationManager));
            this.authTokenManager = authTokenManager ?? throw new ArgumentNullException(nameof(authTokenManager));
            this.traceManager = traceManager ?? throw new ArgumentNullException(nameof(traceManager));

            this.CallbackProvider = callbackProvider ?? throw new ArgumentNullException(nameof(callbackProvider));
            this.ProductVersion = productVersion ?? throw new ArgumentNullException(nameof(productVersion));
            this.DataProtector = dataProtector ?? throw new ArgumentNullException(nameof(dataProtector));
            this.PasswordSecurity = passwordSecurity ?? throw new ArgumentNullException(nameof(passwordSecurity));
            this.ProductBrandManager = productBrandManager ?? throw new ArgumentNullException(nameof(productBrandManager));
            this.ProfileFolderProvider = profileFolderProvider ?? throw new ArgumentNullException(nameof(profileFolderProvider));
            this.PathTimestampProvider = pathTimestampProvider ?? throw new ArgumentNullException(nameof(pathTimestampProvider));
            this.DriveProvider = driveProvider ?? throw new ArgumentNullException(nameof(driveProvider));
            this.SmbProvider = smbProvider ?? throw new ArgumentNullException(nameof(smbProvider));
            this.AgentEnvironmentProvider = agentEnvironmentProvider ?? throw new ArgumentNullException(nameof(agentEnvironmentProvider));
            this.WindowsServiceProvider = windowsServiceProvider ?? throw new ArgumentNullException(nameof(windowsServiceProvider));
            this.WindowsConnectionProvider = windowsConnectionProvider ?? throw new ArgumentNullException(nameof(windowsConnectionProvider));
            this.AllowedUsersManager = allowedUsersManager ?? throw new ArgumentNullException(nameof(allowedUsersManager));
            this.BackupPathProviderV7 = backupPathProviderV7 ?? throw new ArgumentNullException(nameof(backupPathProviderV7));
            this.BackupLocationPoolManager = backupLocationPoolManager ?? throw new ArgumentNullException(nameof(backupLocationPoolManager));
            this.EmailProvider = emailProvider ?? throw new ArgumentNullException(nameof(emailProvider));
            this.DefaultLogger = defaultLogger ?? throw new ArgumentNullException(nameof(defaultLogger));
            this.InstantBootLogger = instantBootLogger ?? throw new ArgumentNullException(nameof(instantBootLogger));
            this.ErrorReportProvider = errorReportProvider ?? throw new ArgumentNullException(nameof(errorReportProvider));
            this.ActiveDirectoryProvider = activeDirectoryProvider ?? throw new ArgumentNullException(nameof(activeDirectoryProvider));
            this.VssMetadataProvider = vssMetadataProvider ?? throw new ArgumentNullException(nameof(vssMetadataProvider));
            this.HyperVConfigParser = hyperVRestoreConfigParser ?? throw new ArgumentNullException(nameof(hyperVRestoreConfigParser));
            this.LicensingProvider = licensingProvider ?? throw new ArgumentNullException(nameof(licensingProvider));
            // DriveProvider is assigned above, so the free space factory gets the real drive
            // provider. If this line moved before that assignment, the factory would receive null.
            this.freeSpaceProviderFactory = new FreeSpaceProviderFactory(this.DriveProvider);
        }

        /// <summary>
        /// The constructor guarantees this value is never null.
        /// </summary>
        public string ProductVersion { get; }

        /// <summary>
        /// Returns a log file path for one VSS run that did not exist when it was checked. It first
        /// makes sure the VSS log folder under LogFolderParent exists.
        /// </summary>
        public string GetVssLogPath(string suffix)
        {
            FolderOp.Create(Paths.Combine(ProfileFolderProvider.LogFolderParent, FileAndFolderNames.VssDllLogFolder));
            string vssLogPath;
            do
            {
                // The name is built from the local-time timestamp extension with its first
                // character dropped, then the first 8 characters of a new GUID, then "_", the
                // suffix and ".log". In the default GUID format those 8 characters are hex digits.
                // For suffix "restore" this gives "<timestamp><8 hex>_restore.log". A new GUID is
                // drawn on every pass, so a name that already exists leads to a different name on
                // the next loop.
                vssLogPath = Paths.Combine(Paths.Combine(ProfileFolderProvider.LogFolderParent, FileAndFolderNames.VssDllLogFolder), PathTimestampProvider.GetDateTimeExtension(System.DateTime.Now).Substring(1) + Guid.NewGuid().ToString().Substring(0, 8) + "_" + suffix + ".log");
            } while (FileOp.Exists(vssLogPath));
            return vssLogPath;
        }

        public ICallbackProvider CallbackProvider { get; }

        public IDataProtector DataProtector { get; }

        public IPasswordSecurity PasswordSecurity { get; }

        /// <summary>
        /// Each call opens a separate SqliteProvider that traces to the given source. Callers do
        /// not share one database object.
        /// </summary>
        public IDatabase GetIDatabaseInstance(ITraceSource traceSource)
        {
            return new SqliteProvider(traceSource);
        }

        public IDriveProvider DriveProvider { get; }

        public IBackupLocationPoolManager BackupLocationPoolManager { get; }

        public ISmbProvider SmbProvider { get; }

        public IProductBrandManager ProductBrandManager { get; }

        public IProfileFolderProvider ProfileFolderProvider { get; }

        /// <summary>
        /// Each call creates a new temp folder provider under the profile folder. The defaults mean
        /// no logger, no prefix and no override GUID.
        /// </summary>
        public IDisposableTemporaryFolderProvider GetIDisposableTempFolderProvider(ILogProvider logProvider = null, string prefix = "", string overrideGuid = "")
        {
            return new DisposableTempFolderProvider(this.ProfileFolderProvider, logProvider, prefix, overrideGuid);
        }

        /// <summary>
        /// Same arguments as the disposable variant, but returns the persistent kind of temp folder
        /// provider.
        /// </summary>
        public IPersistentTemporaryFolderProvider GetIPersistentTempFolderProvider(ILogProvider logProvider = null, string prefix = "", string overrideGuid = "")
        {
            return new PersistentTempFolderProvider(this.ProfileFolderProvider, logProvider, prefix, overrideGuid);
        }

        /// <summary>
        /// Returns the rotation manager given to the constructor, the same instance on every call.
        /// </summary>
        public IRotationManager GetIRotationManager()
        {
            return this.rotationManager;
        }
        public IPathTimestampProvider PathTimestampProvider { get; }
        /// <summary>
        /// Built on first read with this factory and DefaultLogger, then kept in
        /// vSphereEnvironmentProvider. Every later read returns that same object.
        /// </summary>
        public IVSphereEnvironmentProvider VSphereEnvironmentProvider => this.vSphereEnvironmentProvider ?? (this.vSphereEnvironmentProvider = new VSphereEnvironmentProvider(this, DefaultLogger));

        public IAgentEnvironmentProvider AgentEnvironmentProvider { get; }

        public IWindowsConnectionProvider WindowsConnectionProvider { get; }
        public IWindowsServiceProvider WindowsServiceProvider { get; }
        public IEmailProvider EmailProvider { get; }

        public IAllowedUsersManager AllowedUsersManager { get; }

        public IVmwareGuestHelperProvider GetVmwareGuestHelperProvider(HostBase host, VirtualMachineBase virtualMachine, IVmwareBackupProvider vmwareBackupProvider, VmwareGuestCredential credential, string tempFolder, ILogProvider logProvider)
        {
            return new VmwareGuestHelperProvider(host, virtualMachine, vmwareBackupProvider, credential, tempFolder, logProvider);
        }
        public ILicensing LicensingProvider { get; }

        public IErrorReportProvider ErrorReportProvider { get; }
        /// <summary>
        /// A new restore provider is built on every read. It logs to InstantBootLogger rather than
        /// DefaultLogger.
        /// </summary>
        public IFileLevelRestoreProvider ItemLevelRestoreProvider => new LocalFileLevelRestoreProvider(this, InstantBootLogger);
        /// <summary>
        /// A new VhdxUtils is created on every read.
        /// </summary>
        public IVhdxUtils VhdxUtils => new VhdxUtils();

        public ILogProvider DefaultLogger { get; private set; }
        /// <summary>
        /// Asks the trace manager for the Default trace source on every access. SQLite objects
        /// created for history managers and config backup log through it.
        /// </summary>
        ITraceSource defaultTraceSource => this.traceManager.GetTraceSource(BackupAgentTraceManager.Variety.Default);

        public IActiveDirectory ActiveDirectoryProvider { get; }

        public IBackupPathProviderV7 BackupPathProviderV7 { get; }
        public IHostEnvironmentProvider GetVmwareHostEnvironmentProvider(ILogProvider logProvider)
        {
            return new VmwareHostEnvironmentProvider(logProvider);
        }

        public IHostEnvironmentProvider GetHyperVLocalHostEnvironmentProvider()
        {
            // Built from the profile folder, the agent environment and DefaultLogger.
            return new LocalHyperVHostEnvironmentProvider(this.ProfileFolderProvider, this.AgentEnvironmentProvider, DefaultLogger);
        }

        public IHostEnvironmentProvider GetHyperVRemoteEnvironmentProvider(ILogProvider logProvider)
        {
            // The remote Hyper-V provider works through the connection manager from the
            // constructor and logs to DefaultLogger.
            return new RemoteHyperVHostEnvironmentProvider(this.connectionManager, DefaultLogger);
        }

        public ISandboxRestoreManager SandboxRestoreManager { get; }

        /// <summary>
        /// Builds a new AllowedUsersManager from the profile folder on each call. It is separate
        /// from the AllowedUsersManager instance passed to the constructor.
        /// </summary>
        public IAllowedUsersManager GetIAllowedUsersManagerInstance()
        {
            return new AllowedUsersManager(this.ProfileFolderProvider);
        }

        public IVmwareBackupProvider GetVmwareBackupProvider(ILogProvider logProvider, HostBase host, VirtualMachineBase virtualMachine, IVmwareControllerOptions vmwareControllerOptions)
        {
            return new VmwareBackupProvider(logProvider, host, virtualMachine, vmwareControllerOptions);
        }

        /// <summary>
        /// The optional arguments default to all datastores and disks, with no size overrides and
        /// destroyVm true. All of them are forwarded unchanged to the restore provider.
        /// </summary>
        public IVmwareRestoreProvider GetVmwareRestoreProvider(ILogProvider logProvider, HostBase host, string vmName, MemoryStream virtualMachineConfig, bool isNicDisabled, IVmwareControllerOptions vmwareControllerOptions, string datastoreName = null, List<string> includedDisks = null, IDictionary<string, Contracts.Data.DataStructures.LannotoTuple<long, string, int>> diskRestoreSizes = null, bool destroyVm = true)
        {
            return new VmwareRestoreProvider(logProvider, host, vmName, virtualMachineConfig, isNicDisabled, vmwareControllerOptions, datastoreName, includedDisks, diskRestoreSizes, destroyVm);
        }

        public IVmwareConfigurationProvider GetVmwareConfigurationProvider()
        {
            // Gives the configuration provider its own disposable temp folder provider with the
            // "VDDK" prefix and no override GUID, logging to DefaultLogger.
            return new VmwareConfigurationProvider(GetIDisposableTempFolderProvider(DefaultLogger, "VDDK", ""));
        }

        public IRestoreLocator ConfiguredRestoreLocator
        {
            get
            {
                // The locator is built once. Any installation id read here is fixed for the life
                // of this factory.
                if (this._configuredRestoreLocator == null)
                {
                    // Needs the store service to be reachable on first read, because its
                    // InstallationId is fetched here. GetIBackupHistoryManagerInstanceSbl is
                    // passed as a method group, so the locator can create a history manager
                    // whenever it needs one.
                    this._configuredRestoreLocator = new RestoreLocator("VMB9", this.StoreServiceProvider.GetStoreServiceDetails().InstallationId, this.ProfileFolderProvider.TempFolder, this.GetIBackupHistoryManagerInstanceSbl, this.BackupLocationPoolManager, null);
                }
                return this._configuredRestoreLocator;
            }
        }

        public IRestoreLocator UnconfiguredRestoreLocator
        {
            get
            {
                if (this._unconfiguredRestoreLocator == null)
                {
                    // Same as ConfiguredRestoreLocator, except a null installation id is passed in
                    // place of the store's id.
                    this._unconfiguredRestoreLocator = new RestoreLocator("VMB9", null, this.ProfileFolderProvider.TempFolder, this.GetIBackupHistoryManagerInstanceSbl, this.BackupLocationPoolManager, null);
                }
                return this._unconfiguredRestoreLocator;
            }
        }
        public IVssMetadataProvider VssMetadataProvider { get; }

        public IVssRestoreProvider GetVssRestoreProviderInstance(string guid, string restorePath, string vssLogFile, ILogProvider logger = null)
        {
            return new VssRestoreProvider(guid, restorePath, vssLogFile, logger);
        }

        /// <summary>
        /// Each overload builds a HyperVConfig from either a config file path or a name and GUID.
        /// The extra argument in the path overloads selects a usage type or name-only reading.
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

        public IRctUtilities GetRctUtilities(ILogProvider logProvider)
        {
            return new RctUtilities(logProvider);
        }

        public IHyperVRestoreImport GetHyperVRestoreImportProvider(ILogProvider logProvider)
        {
            return new HyperVRestoreImport(logProvider);
        }

        public IHyperVRestoreConfigParser HyperVConfigParser { get; }

        public ILannotoUsersProvider LannotoUsersProvider { get; }

        public IAllowedOperationProvider GetAllowedOperationProviderInstance(ILogProvider logProvider)
        {
            // Passes this factory in, so the allowed operation provider can request other
            // providers from it.
            return new AllowedOperationProvider(this, logProvider);
        }

        public IVhdUtilities VhdUtilities
        {
            get
            {
                return vhdUtilities;
            }
        }

        public IDataVerificationDatabaseProvider DataVerificationDatabaseProvider { get; }

        public IVmwareBootFromBackupProvider VmwareBootFromBackupProvider(Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters.InstantBootParameters parameters, IStoreRestoreSession storeRestoreSession, ILogProvider logger = null)
        {
            // ClusterId is read from parameters here, so a null parameters object throws a
            // NullReferenceException before any provider is created.
            return new VmwareBootFromBackupProvider(storeRestoreSession, this, parameters, parameters.ClusterId, logger);
        }

        public IBootFromBackupISCSICheck VmwareBootFromBackupIscsiCheck()
        {
            return new VmwareBootFromBackupISCSICheck();
        }

        public IBootFromBackupISCSICheck ProxmoxBootFromBackupIscsiCheck()
        {
            return new ProxmoxBootFromBackupISCSICheck();
        }

        public IHyperVBootFromBackupProvider HyperVBootFromBackupProvider(Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters.InstantBootParameters parameters, IStoreRestoreSession storeRestoreSession, IBackupHistoryManager manager, ILogProvider logger = null)

        {
            // Passes this factory together with the caller's restore session and history manager
            // into the Hyper-V boot provider.
            return new HyperVBootFromBackupProvider(this, parameters, storeRestoreSession, manager, logger);
        }

        public IBootFromBackupISCSICheck HyperVBootFromBackupIscsiCheck()
        {
            return new HyperVBootFromBackupISCSICheck();
        }

        /// <summary>
        /// Every read returns the process-wide StoreServiceProvider.Instance singleton, not a
        /// per-factory object.
        /// </summary>
        public IStoreServiceProvider StoreServiceProvider => Lannoto.Providers.Deduplication.Providers.StoreServiceProvider.Instance;
        /// <summary>
        /// Also a shared singleton, EventLogQueryProvider.Instance.
        /// </summary>
        public IEventLogQueryProvider EventLogQueryProvider => Providers.HostManagement.EventLogQueryProvider.Instance;
        public IBackupProvider GetIBackupProviderSbl(VirtualMachineBase virtualMachine, Lannoto.Vmb.SharedContracts.Data.Config.BackupLocation backupLocation, ILogProvider logProvider)
        {
            // The free space provider comes from GetFreeSpaceProvider, so it matches the kind of
            // backup location being written to.
            return new BackupProvider(this.GetFreeSpaceProvider(backupLocation), logProvider, virtualMachine);
        }

        public IBackupHistoryManager GetIBackupHistoryManagerInstanceSbl(IStoreQueryOperation storeQueryOperation, EntityIdentifier entity, string workingDirectory, string fileName, System.Threading.CancellationToken cancellationToken)
        {
            // Each history manager gets its own SqliteProvider on the Default trace source. The
            // query operation, entity, working directory, file name and cancellation token are
            // forwarded unchanged.
            return new BackupHistoryManager(new SqliteProvider(defaultTraceSource), storeQueryOperation, entity, workingDirectory, fileName, cancellationToken);
        }

        public IRestoreProvider GetIRestoreProvider()
        {
            return new RestoreProvider();
        }

        public IFreeSpaceProvider GetFreeSpaceProvider(Lannoto.Vmb.SharedContracts.Data.Config.BackupLocation backupLocation)
        {
            // Delegates to the factory built in the constructor, so the choice of provider depends
            // only on the backup location and DriveProvider.
            return this.freeSpaceProviderFactory.GetFreeSpaceProvider(backupLocation);
        }

        public IStartFromScratchProvider GetStartFromScratchProvider(LocationOperationDescriptor operationDescriptor, System.Threading.CancellationToken cancellationToken)
        {
            // The temp folder provider is passed as a lambda. A new one, with no logger or prefix,
            // is created each time the start-from-scratch provider calls it. The history manager
            // factory is passed as a method group, as in the restore locators.
            return new BackupStartFromScratchProvider(() => this.GetIDisposableTempFolderProvider(), this.GetIBackupHistoryManagerInstanceSbl, operationDescriptor, cancellationToken);
        }

        public IProxmoxBootFromBackupOpera ProxmoxBootFromBackupOpera(ConnectionInfo sshConnectionInfo, Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters.InstantBootParameters parameters, IStoreRestoreSession storeRestoreSession)
        {
            // Proxmox instant boot traces to its own ProxmoxOpera trace source instead of the
            // Default one.
            var logTraceSourceForProvider = this.traceManager.GetTraceSource(BackupAgentTraceManager.Variety.ProxmoxOpera);
            // The Proxmox options come from OperaHelper.ProxmoxOptions, not from the caller. This
            // factory is passed in so the provider can request more providers.
            return new ProxmoxInstantBootOpera(sshConnectionInfo, parameters, storeRestoreSession, OperaHelper.ProxmoxOptions, this, logTraceSourceForProvider);
        }

        public ICmcRuleProvider CmcRuleProvider { get; }
        public IConfigBackupProvider ConfigBackupProvider
        {
            get
            {
                // Built once, with its own database instance on the Default trace source and the
                // stored path, service, pool and logger providers. Later reads return the same
                // object.
                return this.configBackupProvider ?? (this.configBackupProvider = new ConfigBackupProvider(ProfileFolderProvider, BackupPathProviderV7, WindowsServiceProvider, GetIDatabaseInstance(defaultTraceSource), BackupLocationPoolManager, DefaultLogger));
            }
        }
        /// <summary>
        /// Although named like a method, this is a property. It creates the client with
        /// DefaultLogger on first read and returns that same client on every later read.
        /// </summary>
        public IVmbAllowOperationClient GetVmbAllowOperationClient => this.vmbAllowOperationClient ?? (this.vmbAllowOperationClient = new VmbAllowOperationClient(DefaultLogger));
    }
}
