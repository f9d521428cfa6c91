/*
 * Builds the providers that the exchange restore service asks for through the factory interface.
 * Each provider it actually creates comes from one of two patterns. Some are lazy singletons: a
 * getter creates the object on first access, stores it in a private field, and returns that field
 * afterwards. Others are made fresh on every call by a Get method. Several lazy getters reach
 * other lazy getters, so one first access can create a chain of objects, with
 * AgentEnvironmentProvider creating the most. DefaultLogger starts as a blank logger, and objects
 * take whatever logger is current when they are created, so SetDefaultLogger should be called
 * before the first use of the logger-capturing members.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Lannoto.Contracts;
using Lannoto.Contracts.BackupServer;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.HyperV;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.RemoteDataTransfer;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.BackupServer;
using Lannoto.Contracts.Interfaces.Branding;
using Lannoto.Contracts.Interfaces.Callbacks;
using Lannoto.Contracts.Interfaces.CBT;
using Lannoto.Contracts.Interfaces.CentralMonitoringConsole;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Controllers;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.ConfigBackup;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.DataTransfer;
using Lannoto.Contracts.Interfaces.DriveManagement;
using Lannoto.Contracts.Interfaces.ErrorReport;
using Lannoto.Contracts.Interfaces.RemoteDataTransfer;
using Lannoto.Contracts.Interfaces.VSS;
using Lannoto.Contracts.Interfaces.History;
using Lannoto.Contracts.Interfaces.HostManagement;
using Lannoto.Contracts.Interfaces.HyperV;
using Lannoto.Contracts.Interfaces.Installers;
using Lannoto.Contracts.Interfaces.Licensing;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Managers;
using Lannoto.Contracts.Interfaces.MspClient;
using Lannoto.Contracts.Interfaces.Notifications;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.Security;
using Lannoto.Contracts.Interfaces.Vmware;
using Lannoto.Resources.Strings;
using Lannoto.Providers.BackupData.Managers;
using Lannoto.Providers.Branding;
using Lannoto.Providers.Controllers.Helpers;
using Lannoto.Providers.DataTransfer;
using Lannoto.Providers.DataTransfer.Rollback;
using Lannoto.Providers.HostManagement;
using Lannoto.Providers.HyperV;
using Lannoto.Providers.HyperV.Utilities;
using Lannoto.Providers.RemoteDataTransfer;
using Lannoto.Providers.PathBuilders;
using Lannoto.Providers.SqliteManagement;
using Lannoto.Providers.Vmware.HostEnvironment;
using Lannoto.Providers.Vss;
using Lannoto.Contracts.Interfaces.FileLevelRestore;
using Lannoto.Contracts.Interfaces.Scheduling;
using Lannoto.Providers.FileLevelRestore;
using Lannoto.Providers.DriveManagement;
using Lannoto.Providers.RemoteDataTransfer.RemoteFileTransfer;

namespace ExchangeRestoreService
{
    /// <summary>
    /// Enables the creation of Providers needed by Lannoto to fulfil functionality.
    /// For additional information @see IProviderFactory.cs
    /// </summary>
    public class ProviderFactory : IProviderFactory
    {
        #region IProviderFactory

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

        public IDatabase GetIDatabaseInstance()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Created on first read and cached in _remoteFileTransferClient, so every later read
        /// returns the same client; AgentEnvironmentProvider also receives this cached instance.
        /// </summary>
        public IRemoteFileTransferClient RemoteFileTransferClient
        {
            get { return _remoteFileTransferClient ?? (_remoteFileTransferClient = new RemoteFileTransfer()); }
        }

        public IRemoteFileTransferServer RemoteFileTransferServer { get; private set; }

        /// <summary>
        /// Lazily created and cached like RemoteFileTransferClient, and handed to
        /// AgentEnvironmentProvider, so both share one tester.
        /// </summary>
        public IRemoteTransferTester RemoteTransferTester
        {
            get { return _remoteTransferTester ?? (_remoteTransferTester = new RemoteTransferTester()); }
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

        public IHostEnvironmentProvider GetHyperVRemoteEnvironmentProvider(ILogProvider logProvider)
        {
            throw new NotImplementedException();
        }

        public IBackupServerProvider BackupServerProvider { get; private set; }

        public IWindowsConnectionProvider WindowsConnectionProvider { get; private set; }

        public IWindowsServiceProvider WindowsServiceProvider { get; private set; }

        public IVirtualMachineLocatorProvider VirtualMachineLocatorProvider { get; private set; }

        public IConfig Config { get; private set; }

        public IJobScheduler JobScheduler { get; private set; }

        public IScheduleSearcher ScheduleSearcher { get; private set; }

        public ISandboxRestoreManager SandboxRestoreManager { get; private set; }

        public IArchivedJobProvider ArchivedJobProvider { get; private set; }
        public IArchivedJobProvider2 ArchivedJobProvider2 { get; private set; }

        public ISuccessfulSandboxRestoreProvider SuccessfulSandboxRestoreProvider { get; private set; }

        public IEmailProvider EmailProvider { get; private set; }

        public INotificationProvider NotificationProvider { get; private set; }

        public IErrorRepositoryProvider GetIErrorRepositoryProviderInstance()
        {
            throw new NotImplementedException();
        }

        public IVirtualMachineSummaryProvider VirtualMachineSummaryProvider { get; private set; }

        /// <summary>
        /// Each call creates a new rollback provider with its own persistent temporary folder and
        /// directory-mappings manager, while reusing the cached BackupPathProvider and
        /// PathTimestampProvider. The mappings database is opened with the temporary folder as its
        /// working directory.
        /// </summary>
        public IRollbackProvider GetIRollbackProvider(IBackupHistoryManager backupHistoryManager, string vmBackupFolder, ILogProvider logProvider, bool offsiteServer = false)
        {
            // The temp-folder prefix is FileAndFolderNames.DataTransferTemp, with "ABS" appended
            // when offsiteServer is true. Rollbacks run for an offsite server therefore get a
            // differently prefixed folder from local ones.
            IPersistentTemporaryFolderProvider rollbackTemp = GetIPersistentTempFolderProvider(logProvider, FileAndFolderNames.DataTransferTemp + (offsiteServer ? "ABS" : ""));
            // Reading BackupPathProvider here can trigger creation of the BackupPathProvider and
            // ProductBrandManager on first use; the mappings file name comes from that provider's
            // FoldersDbFileName.
            IDirectoryMappingsManager directoryMappingsManager = GetDirectoryMappingsManager(vmBackupFolder, rollbackTemp.FolderPath, BackupPathProvider.FoldersDbFileName, logProvider);
            return new RollbackProvider(vmBackupFolder, backupHistoryManager, BackupPathProvider, directoryMappingsManager, PathTimestampProvider, rollbackTemp, logProvider);
        }

        public IRetentionProvider GetIRetentionProvider(string backupFolderPath, string workingDirectory, string fileName, ILogProvider logProvider)
        {
            throw new NotImplementedException();
        }

        public IAllowedUsersManager GetIAllowedUsersManagerInstance()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// A new SqliteProvider is made on every call, so managers returned by separate calls share
        /// no database provider object even when given the same folder and file name.
        /// </summary>
        public IDirectoryMappingsManager GetDirectoryMappingsManager(string backupFolderPath, string workingDirectory, string fileName, ILogProvider logProvider)
        {
            return new DirectoryMappingsManager(new SqliteProvider(), backupFolderPath, workingDirectory, fileName, logProvider);
        }

        public IVmwareBackupProvider GetVmwareBackupProvider(ILogProvider logProvider, Host host, VirtualMachine virtualMachine)
        {
            throw new NotImplementedException();
        }

        public IVmwareRestoreProvider GetVmwareRestoreProvider(ILogProvider logProvider, Host host, string vmName, MemoryStream virtualMachineConfig, bool isNicDisabled, string datastoreName = null, List<string> includedDisks = null)
        {
            throw new NotImplementedException();
        }

        public IVmwareConfigurationProvider GetVmwareConfigurationProvider()
        {
            throw new NotImplementedException();
        }

        public IOperationControllerManager OperationControllerManager { get; private set; }

        public IRestoreableBackupDataLocator RestoreableBackupDataLocator { get; private set; }

        public IDataTransferProvider GetDataTransferProviderInstance(DataTransferDescriptor dataTransferDescriptor)
        {
            throw new NotImplementedException();
        }

        public ISeedingDataTransferProvider SeedingDataTransferProvider { get; private set; }

        public IExchangeRestoreProvider ExchangeRestoreProvider { get; private set; }

        public IRemoteDataTransferClient GetRemoteDataTransferClient(ILogProvider logProvider, Func<RemoteDataTransferUploadEventArgs, bool> dataUploadedFunc, Func<RemoteDataTransferDownloadEventArgs, bool> dataDownloadedFunc)
        {
            throw new NotImplementedException();
        }

        public IRemoteDataTransferServer GetRemoteDataTransferServer(ILogProvider logProvider, Func<byte[], RemoteDataTransferResult> dataReceivedFunc)
        {
            throw new NotImplementedException();
        }

        public ICbtChangesProvider GetCbtChangesProviderInstance()
        {
            throw new NotImplementedException();
        }

        public IVssBackupProvider GetVssBackupProviderInstance(List<VirtualMachine> virtualMachines, ILogProvider logProvider, string vssLogFile, string writerOverrideFile = "", string enableProvidersFile = "", string providerOverrideFile = "")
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


        public IHyperVRestoreConfigParser HyperVConfigParser { get; private set; }

        public IAllowedOperationProvider AllowedOperationProvider { get; private set; }

        public IShareableLocationProvider ShareableLocationProvider { get; private set; }

        public ISubAgentInstallerProvider SubAgentInstallerProvider { get; private set; }

        public IDatabaseConversionProvider GetDatabaseConversionTool(string path)
        {
            throw new NotImplementedException();
        }

        public ISnapshotJobManager SnapshotJobManager { get; private set; }

        public IJobBatcher JobBatcher { get; private set; }
        public ILannotoUsersProvider LannotoUsersProvider { get; private set; }


        public ILogProvider GetCbtLogProvider()
        {
            throw new NotImplementedException();
        }

        public void GetCbtProviders(string trackingPath, out ICbtCoreProvider cbtCoreProvider, out ICbtChangesetProvider cbtChangeSetProvider)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Passes the factory itself, so the returned provider can obtain other providers from it.
        /// A new instance is returned on every call, unlike the cached AllowedOperationProvider
        /// property.
        /// </summary>
        public IAllowedOperationProvider GetAllowedOperationProviderInstance(ILogProvider logProvider)
        {
            return new AllowedOperationProvider(this, logProvider);
        }

        /// <summary>
        /// Returns the readonly vhdUtilities field, which is built when the factory is constructed,
        /// so every read gives the same instance.
        /// </summary>
        public IVhdUtilities VhdUtilities
        {
            get { return vhdUtilities; }
        }

        /// <summary>
        /// Built on first read with this factory and the DefaultLogger current at that moment. A
        /// later SetDefaultLogger does not reach this cached instance.
        /// </summary>
        public IFileLevelRestoreProvider ItemLevelRestoreProvider
        {
            get { return itemLevelRestoreProvider ?? (itemLevelRestoreProvider = new LocalFileLevelRestoreProvider( this, DefaultLogger)); }
        }


        /// <summary>
        /// Unlike most getters here, this one is not cached: every read constructs and returns a
        /// new VhdxUtils.
        /// </summary>
        public IVhdxUtils VhdxUtils
        {
            get { return new VhdxUtils(); }
        }

        public IVmwareGuestHelperProvider GetVmwareGuestHelperProvider(Host host, VirtualMachine virtualMachine, IVmwareBackupProvider vmwareBackupProvider, string tempFolder, ILogProvider logProvider)
        {
            throw new NotImplementedException();
        }

        public string ProductVersion { get; private set; }

        /// <summary>
        /// A null argument is ignored. Because the constructor sets a blank logger, DefaultLogger
        /// therefore never becomes null.
        /// </summary>
        public void SetDefaultLogger(ILogProvider logger)
        {
            if (logger != null)
            {
                DefaultLogger = logger;
            }
        }

        /// <summary>
        /// This is read at creation time by ItemLevelRestoreProvider, AgentEnvironmentProvider and
        /// GetHyperVLocalHostEnvironmentProvider. Replacing it afterwards only affects objects
        /// created later.
        /// </summary>
        public ILogProvider DefaultLogger { get; private set; }

        #endregion IProviderFactory

        #region IProviderFactory2

        /// <summary>
        /// The single brand manager that ProfileFolderProvider and BackupPathProvider are built on.
        /// It is created on the first read of any of the three.
        /// </summary>
        public IProductBrandManager ProductBrandManager
        {
            get { return productBrandManager ?? (productBrandManager = new ProductBrandManager("")); }
        }

        /// <summary>
        /// Reading this first forces ProductBrandManager to be created, then caches a profile
        /// folder provider bound to that brand manager.
        /// </summary>
        public IProfileFolderProvider ProfileFolderProvider
        {
            get { return profileFolderProvider ?? (profileFolderProvider = new ProfileFolderProvider(ProductBrandManager)); }
        }

        /// <summary>
        /// A new temp-folder provider is made on every call; all of them share the cached
        /// ProfileFolderProvider. prefix and overrideGuid are passed through unchanged, and the
        /// empty-string defaults are used when callers omit them.
        /// </summary>
        public IDisposableTemporaryFolderProvider GetIDisposableTempFolderProvider(ILogProvider logProvider = null, string prefix = "", string overrideGuid = "")
        {
            return new DisposableTempFolderProvider(ProfileFolderProvider, logProvider, prefix, overrideGuid);
        }

        /// <summary>
        /// Same construction as the disposable variant, but it returns a persistent provider.
        /// GetIRollbackProvider uses this to place its rollback working folder.
        /// </summary>
        public IPersistentTemporaryFolderProvider GetIPersistentTempFolderProvider(ILogProvider logProvider = null, string prefix = "", string overrideGuid = "")
        {
            return new PersistentTempFolderProvider(ProfileFolderProvider, logProvider, prefix, overrideGuid);
        }

        public IRotationManager GetIRotationManager()
        {
            throw new NotImplementedException();
        }

        public IVssMetadataProvider VssMetadataProvider
        {
            // Created once on first read and cached in vssMetadataProvider.
            get { return vssMetadataProvider ?? (vssMetadataProvider = new VssMetadataProvider()); }
        }

        public IPathTimestampProvider PathTimestampProvider
        {
            // The cached instance passed to every RollbackProvider built by GetIRollbackProvider.
            get { return pathTimestampProvider ?? (pathTimestampProvider = new PathTimestampProvider()); }
        }

        public IVSphereEnvironmentProvider VSphereEnvironmentProvider { get; private set; }

        /// <summary>
        /// Every call builds its own SqliteProvider and its own PathTimestampProvider, rather than
        /// reusing the cached PathTimestampProvider property. Each history manager therefore owns
        /// its helpers.
        /// </summary>
        public IBackupHistoryManager GetIBackupHistoryManagerInstance(string backupFolderPath, string workingDirectory, string fileName, ILogProvider logger)
        {
            return new BackupHistoryManager(new SqliteProvider(), new PathTimestampProvider(), backupFolderPath, workingDirectory, fileName, logger);
        }

        public IExpressTransferProvider ExpressDataTransferProvider
        {
            // Created once on first read and cached in expressTransferProvider.
            get { return expressTransferProvider ?? (expressTransferProvider = new ExpressTransferProvider()); }
        }

        /// <summary>
        /// A new Hyper-V host environment provider is made on every call. Reading
        /// AgentEnvironmentProvider here may create the whole agent environment chain on the first
        /// call, and the DefaultLogger current at call time is passed in.
        /// </summary>
        public IHostEnvironmentProvider GetHyperVLocalHostEnvironmentProvider()
        {
            return new LocalHyperVHostEnvironmentProvider(AgentEnvironmentProvider, DefaultLogger);
        }

        public ISmbProvider SmbProvider
        {
            // Cached SMB provider, also injected into AgentEnvironmentProvider when that is first
            // built.
            get { return smbProvider ?? (smbProvider = new SmbProvider()); }
        }

        public IActiveDirectory ActiveDirectoryProvider
        {
            // Cached Active Directory provider, shared with AgentEnvironmentProvider.
            get { return activeDirectoryProvider ?? (activeDirectoryProvider = new ActiveDirectoryProvider()); }
        }

        public IBackupPathProvider BackupPathProvider
        {
            // Cached on first read and built on ProductBrandManager. It supplies the folder
            // database file name and path rules for rollback and agent environment work.
            get { return backupPathProvider ?? (backupPathProvider = new BackupPathProvider(ProductBrandManager)); }
        }

        public IBackupLocationPoolManager BackupLocationPoolManager
        {
            // Cached pool manager, shared with AgentEnvironmentProvider.
            get { return backupLocationPoolManager ?? (backupLocationPoolManager = new BackupLocationPoolManager()); }
        }

        public IDriveProvider DriveProvider
        {
            // Cached drive provider, created as a DirectDriveProvider on first read.
            get { return driveProvider ?? (driveProvider = new DirectDriveProvider()); }
        }

        public IHostEnvironmentProvider GetVmwareHostEnvironmentProvider(ILogProvider logProvider)
        {
            // Not cached: every call returns a new VMware host environment provider bound to the
            // logger given, not to DefaultLogger.
            return new VmwareHostEnvironmentProvider(logProvider);
        }

        public IAgentEnvironmentProvider AgentEnvironmentProvider
        {
            // First read assembles the agent environment from the cached SMB, Active Directory,
            // pool, drive, backup path, remote file transfer client and tester instances. The WAN
            // handshake proxy and offsite provider come from the eagerly built
            // BackupServerProviderFactory. A new disposable temp-folder provider is also made,
            // which pulls in ProfileFolderProvider and ProductBrandManager. Both that temp-folder
            // provider and the environment itself capture the DefaultLogger current at this
            // moment.
            get { return agentEnvironmentProvider ?? (agentEnvironmentProvider = new AgentEnvironmentProvider(SmbProvider, ActiveDirectoryProvider, BackupLocationPoolManager, DriveProvider, BackupServerProviderFactory.WanHandshakeProxy, BackupServerProviderFactory.OffsiteProvider, BackupPathProvider, RemoteFileTransferClient, RemoteTransferTester, GetIDisposableTempFolderProvider(DefaultLogger), DefaultLogger)); }
        }

        public IFlrDataTransferProvider GetFlrDataTransferProviderInstance()
        {
            // Returns a new FlrProvider on every call; nothing is cached.
            return new FlrProvider();
        }

        /// <summary>
        /// Created together with the factory, unlike the lazily filled fields below, and never
        /// replaced because it is readonly.
        /// </summary>
        private readonly IVhdUtilities vhdUtilities = new VhdUtilities();

        #endregion

        public ProviderFactory()
        {
            // Gives DefaultLogger a non-null value from the start. Lazy members read before
            // SetDefaultLogger is called therefore receive this blank logger rather than null.
            DefaultLogger = new BlankLogProvider();
        }

        ILicensing IProviderFactory.LicensingProvider
        {
            get { throw new NotImplementedException(); }
        }

        #region Default init methods (no constructor dependencies)

        /// <summary>
        /// Backing fields for the lazy getters. Each stays null until its property is first read,
        /// and is then set once and reused for the rest of the factory's life.
        /// </summary>
        private IRemoteFileTransferClient _remoteFileTransferClient;
        private IRemoteTransferTester _remoteTransferTester;
        private IAgentEnvironmentProvider agentEnvironmentProvider;
        private IBackupLocationPoolManager backupLocationPoolManager;
        private IBackupPathProvider backupPathProvider;
        /// <summary>
        /// The only dependency here that is created eagerly at construction. It is readonly, and
        /// AgentEnvironmentProvider reads its WanHandshakeProxy and OffsiteProvider.
        /// </summary>
        private readonly IBackupServerProviderFactory BackupServerProviderFactory = new BackupServerProviderFactory();
        private IDriveProvider driveProvider;
        /// <summary>
        /// Backs ItemLevelRestoreProvider; once set, it keeps the logger that was current at its
        /// creation.
        /// </summary>
        private IFileLevelRestoreProvider itemLevelRestoreProvider;
        /// <summary>
        /// Filled by ProductBrandManager's first read, which may be triggered indirectly through
        /// ProfileFolderProvider or BackupPathProvider.
        /// </summary>
        private IProductBrandManager productBrandManager;
        private IProfileFolderProvider profileFolderProvider;
        private IVssMetadataProvider vssMetadataProvider;
        private IActiveDirectory activeDirectoryProvider;
        /// <summary>
        /// Backs the cached PathTimestampProvider. GetIBackupHistoryManagerInstance does not use
        /// this field and makes its own instance instead.
        /// </summary>
        private IPathTimestampProvider pathTimestampProvider;
        private IExpressTransferProvider expressTransferProvider;
        private ISmbProvider smbProvider;

        public ICbtDriverInstaller CbtDriverInstaller
        {
            get { throw new NotImplementedException(); }
        }

        public ILicensing LicensingProvider
        {
            get { throw new NotImplementedException(); }
        }

        public IJobWorkerSyncManager JobWorkerSyncManager { get; private set; }

        public IConfigBackupController ConfigBackupController { get; private set; }

        public IChartsProvider ChartsProvider { get; private set; }

        public IBackupDriveAttacherProvider BackupDriveAttacherProvider { get; private set; }

        public ILogRotationProvider LogRotationProvider
        {
            get { throw new NotImplementedException(); }
        }

        public ICentralMonitoringConsoleProvider CentralMonitoringConsoleProvider { get; private set; }

        public ISplaManager SplaManager { get; private set; }

        public IErrorReportProvider ErrorReportProvider
        {
            get { throw new NotImplementedException(); }
        }

        #endregion

        public IMspProvider MspProvider { get; private set; }

        public IErrorRepositoryProvider2 ErrorRepositoryProvider2
        {
            get { throw new NotImplementedException(); }
        }
    }
}
