/*
 * Supplies the disk extraction tool with the few Lannoto services it needs through the
 * IProviderFactory contract, building each one from concrete Lannoto provider classes. The product
 * brand manager is created with the factory and feeds two providers that are built on first read
 * and then reused: the profile folder provider and the version 7 backup path provider. Temporary
 * folder providers and backup history managers are built fresh on every call. The data
 * verification provider is given a delegate to the history manager method plus the shared path
 * provider. Every other member throws NotImplementedException, so only these paths yield objects.
 */
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.DataStructures;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.HyperV;
using Lannoto.Contracts.Data.Jobs.OperationParameters;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Azure;
using Lannoto.Contracts.Interfaces.BackupAgents;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.Branding;
using Lannoto.Contracts.Interfaces.Callbacks;
using Lannoto.Contracts.Interfaces.CBT;
using Lannoto.Contracts.Interfaces.CentralMonitoringConsole;
using Lannoto.Contracts.Interfaces.CmcRuleProvider;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.ConfigBackup;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.DataTransfer;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.DriveManagement;
using Lannoto.Contracts.Interfaces.ErrorReport;
using Lannoto.Contracts.Interfaces.FileLevelRestore;
using Lannoto.Contracts.Interfaces.History;
using Lannoto.Contracts.Interfaces.HostManagement;
using Lannoto.Contracts.Interfaces.HyperV;
using Lannoto.Contracts.Interfaces.Installers;
using Lannoto.Contracts.Interfaces.InstantBoot;
using Lannoto.Contracts.Interfaces.Licensing;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Notifications;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.Replication;
using Lannoto.Contracts.Interfaces.ReplicationSummary;
using Lannoto.Contracts.Interfaces.MspClient;
using Lannoto.Contracts.Interfaces.MspConfigurationProvider;
using Lannoto.Contracts.Interfaces.Scheduler;
using Lannoto.Contracts.Interfaces.Scheduling;
using Lannoto.Contracts.Interfaces.Security;
using Lannoto.Contracts.Interfaces.Vmware;
using Lannoto.Contracts.Interfaces.VSS;
using System;
using System.Collections.Generic;
using System.IO;

namespace DiskExtractorTool
{
    /// <summary>
    /// Implements IProviderFactory so code written against that interface can run inside this tool.
    /// A caller must stick to the members that return objects, because reaching any other one
    /// raises NotImplementedException at the point of the call.
    /// </summary>
    class Factory : IProviderFactory
    {
        /// <summary>
        /// Cache behind ProfileFolderProvider. It stays null until that property is first read.
        /// From then on every caller gets this one instance, including each disposable temp folder
        /// provider.
        /// </summary>
        private IProfileFolderProvider profileFolderProvider;
        /// <summary>
        /// Cache behind BackupPathProviderV7. It is filled on first read, either directly or when
        /// GetDataVerificationProvider reads the property. After that, all data verification
        /// providers share it.
        /// </summary>
        private IBackupPathProviderV7 backupPathProviderV7;

        public string ProductVersion
        {
            get { throw new NotImplementedException(); }
        }

        public string GetVssLogPath(string suffix)
        {
            throw new NotImplementedException();
        }

        public ICallbackProvider CallbackProvider
        {
            get { throw new NotImplementedException(); }
        }

        public IDataProtector DataProtector
        {
            get { throw new NotImplementedException(); }
        }

        public IPasswordSecurity PasswordSecurity
        {
            get { throw new NotImplementedException(); }
        }

        /// <summary>
        /// GetIDatabaseInstance throws. The SqliteProvider used by history managers is constructed
        /// directly in GetIBackupHistoryManagerInstance rather than coming from here.
        /// </summary>
        public IDatabase GetIDatabaseInstance()
        {
            throw new NotImplementedException();
        }

        public IDriveProvider DriveProvider
        {
            get { throw new NotImplementedException(); }
        }

        public IBackupLocationPoolManager BackupLocationPoolManager
        {
            get { throw new NotImplementedException(); }
        }

        public ISmbProvider SmbProvider
        {
            get { throw new NotImplementedException(); }
        }

        /// <summary>
        /// Built on first read from the factory's brand manager, with no backup agent setting
        /// provider and a null last argument. Later reads return the cached object.
        /// </summary>
        public IProfileFolderProvider ProfileFolderProvider
        {
            get
            {
                // When the field is set, ?? returns it. Otherwise the assignment expression stores
                // the new provider and yields it, so the first read both creates and returns it.
                // The cast gives the null argument a static type, which fixes the constructor
                // overload the compiler binds to. ProductBrandManager is already non-null here
                // because its initializer runs when the factory is constructed.
                return profileFolderProvider ??
                       (profileFolderProvider =
                           new Lannoto.Providers.PathBuilders.ProfileFolderProvider(ProductBrandManager, (IBackupAgentSettingProvider)null, null));
            }
        }

        /// <summary>
        /// Returns a new provider on every call. For example, two calls with default arguments give
        /// two separate objects that both wrap the same cached ProfileFolderProvider. The null log
        /// provider and the prefix and guid defaults are passed through unchanged.
        /// </summary>
        public IDisposableTemporaryFolderProvider GetIDisposableTempFolderProvider(ILogProvider logProvider = null, string prefix = "",
            string overrideGuid = "")
        {
            return new Lannoto.Providers.PathBuilders.DisposableTempFolderProvider(ProfileFolderProvider,
                logProvider, prefix, overrideGuid);
        }

        /// <summary>
        /// Unlike the disposable variant above, this persistent variant throws
        /// NotImplementedException for any arguments. Temporary folders from this factory are
        /// therefore only available through GetIDisposableTempFolderProvider.
        /// </summary>
        public IPersistentTemporaryFolderProvider GetIPersistentTempFolderProvider(ILogProvider logProvider = null, string prefix = "",
            string overrideGuid = "")
        {
            throw new NotImplementedException();
        }

        public IRotationManager GetIRotationManager()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// This property throws. That is why GetIBackupHistoryManagerInstance constructs its own
        /// PathTimestampProvider instead of reading one from here.
        /// </summary>
        public IPathTimestampProvider PathTimestampProvider
        {
            get { throw new NotImplementedException(); }
        }

        public IVSphereEnvironmentProvider VSphereEnvironmentProvider
        {
            get { throw new NotImplementedException(); }
        }

        public IAgentEnvironmentProvider AgentEnvironmentProvider
        {
            get { throw new NotImplementedException(); }
        }

        public IWindowsConnectionProvider WindowsConnectionProvider
        {
            get { throw new NotImplementedException(); }
        }

        public IWindowsServiceProvider WindowsServiceProvider
        {
            get { throw new NotImplementedException(); }
        }

        public IVirtualMachineLocatorProvider VirtualMachineLocatorProvider
        {
            get { throw new NotImplementedException(); }
        }

        public IReplicationSummary ReplicationSummary
        {
            get { throw new NotImplementedException(); }
        }

        public IConfig Config
        {
            get { throw new NotImplementedException(); }
        }

        public IScheduleSearcher ScheduleSearcher
        {
            get { throw new NotImplementedException(); }
        }

        public IArchivedJobProvider ArchivedJobProvider
        {
            get { throw new NotImplementedException(); }
        }

        public IErrorRepositoryProvider ErrorRepositoryProvider
        {
            get { throw new NotImplementedException(); }
        }

        public ISuccessfulSandboxRestoreProvider SuccessfulSandboxRestoreProvider
        {
            get { throw new NotImplementedException(); }
        }

        public IEmailProvider EmailProvider
        {
            get { throw new NotImplementedException(); }
        }

        public INotificationProvider NotificationProvider
        {
            get { throw new NotImplementedException(); }
        }

        public IVirtualMachineSummaryProvider VirtualMachineSummaryProvider
        {
            get { throw new NotImplementedException(); }
        }

        public IRollbackProvider GetIRollbackProvider(IBackupHistoryManager backupHistoryManager, string vmBackupFolder, ILogProvider logProvider,
            bool offsiteServer = false)
        {
            throw new NotImplementedException();
        }

        public IAllowedUsersManager AllowedUsersManager
        {
            get { throw new NotImplementedException(); }
        }

        public IDirectoryMappingsManager GetDirectoryMappingsManager(string backupFolderPath, string workingDirectory, string fileName,
            ILogProvider logProvider)
        {
            throw new NotImplementedException();
        }

        public IBackupAgentInstallerProvider BackupAgentInstallerProvider
        {
            get { throw new NotImplementedException(); }
        }

        public IInstantBootManagerProvider InstantBootManagerProvider
        {
            get { throw new NotImplementedException(); }
        }

        public IChartsProvider ChartsProvider
        {
            get { throw new NotImplementedException(); }
        }

        public IStorageBillingProvider StorageBillingProvider
        {
            get { throw new NotImplementedException(); }
        }

        public ILogRotationProvider LogRotationProvider
        {
            get { throw new NotImplementedException(); }
        }

        public IVmwareGuestHelperProvider GetVmwareGuestHelperProvider(Host host, VirtualMachine virtualMachine,
            IVmwareBackupProvider vmwareBackupProvider, VmwareGuestCredential config, string tempFolder, ILogProvider logProvider)
        {
            throw new NotImplementedException();
        }

        public IVmwareGuestServiceProvider GetVmwareGuestServiceProvider(Host host, VirtualMachine virtualMachine,
            IVmwareGuestHelperProvider vmwareGuestHelperProvider, IConfig configProvider, ILogProvider logProvider)
        {
            throw new NotImplementedException();
        }

        public IMspProvider MspProvider
        {
            get { throw new NotImplementedException(); }
        }

        public IMspConfigurationProvider MspConfigurationProvider
        {
            get { throw new NotImplementedException(); }
        }

        public ILicensing LicensingProvider
        {
            get { throw new NotImplementedException(); }
        }

        public IAzureClientProvider AzureClientProvider
        {
            get { throw new NotImplementedException(); }
        }

        public IErrorReportProvider ErrorReportProvider
        {
            get { throw new NotImplementedException(); }
        }

        public IFileLevelRestoreProvider ItemLevelRestoreProvider
        {
            get { throw new NotImplementedException(); }
        }

        public IVhdxUtils VhdxUtils
        {
            get { throw new NotImplementedException(); }
        }

        public void SetDefaultLogger(ILogProvider logProvider)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// DefaultLogger and SetDefaultLogger both throw, so the factory offers no fallback logger.
        /// The methods that do build objects forward the logger they receive, including null,
        /// straight to the constructed provider.
        /// </summary>
        public ILogProvider DefaultLogger
        {
            get { throw new NotImplementedException(); }
        }

        public IActiveDirectory ActiveDirectoryProvider
        {
            get { throw new NotImplementedException(); }
        }

        /// <summary>
        /// Each call assembles a new BackupHistoryManager with its own new SqliteProvider and
        /// PathTimestampProvider, so no database or timestamp provider is shared between managers.
        /// The folder path, working directory, file name and logger go to the constructor in that
        /// order, unchanged.
        /// </summary>
        public IBackupHistoryManager GetIBackupHistoryManagerInstance(string backupFolderPath, string workingDirectory, string fileName,
            ILogProvider logger)
        {
            return new Lannoto.Providers.BackupData.Managers.BackupHistoryManager(
                new Lannoto.Providers.SqliteManagement.SqliteProvider(), new Lannoto.Providers.PathBuilders.PathTimestampProvider(),
                backupFolderPath, workingDirectory, fileName, logger);
        }

        public IBackupProvider GetIBackupProviderV6(Host host, VirtualMachine virtualMachine, BackupLocation backupLocation, ILogProvider logProvider,
            string temporaryFolder)
        {
            throw new NotImplementedException();
        }

        public IBackupProvider GetIBackupProvider(Host host, VirtualMachine virtualMachine, BackupLocation backupLocation, ILogProvider logProvider,
            string temporaryFolder)
        {
            throw new NotImplementedException();
        }

        public IRestoreProvider GetIRestoreProvider(string vmBackupFolder, BackupLocation backupLocation, ILogProvider logProvider,
            string temporaryFolder)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Uses the same lazy pattern as ProfileFolderProvider. The first read builds the version 7
        /// path provider from ProductBrandManager and stores it; later reads return that stored
        /// instance.
        /// </summary>
        public IBackupPathProviderV7 BackupPathProviderV7
        {
            get { return backupPathProviderV7 ?? (backupPathProviderV7 = new Lannoto.Providers.PathBuilders.BackupPathProviderV7(ProductBrandManager)); }
        }

        /// <summary>
        /// BackupPathProvider throws, so only the version 7 path provider can be obtained from this
        /// factory.
        /// </summary>
        public IBackupPathProvider BackupPathProvider
        {
            get { throw new NotImplementedException(); }
        }

        public IHostEnvironmentProvider GetVmwareHostEnvironmentProvider(ILogProvider logProvider)
        {
            throw new NotImplementedException();
        }

        public IHostEnvironmentProvider GetHyperVLocalHostEnvironmentProvider()
        {
            throw new NotImplementedException();
        }

        public IHostEnvironmentProvider GetHyperVRemoteEnvironmentProvider(ILogProvider logProvider)
        {
            throw new NotImplementedException();
        }

        public ISandboxRestoreManager SandboxRestoreManager
        {
            get { throw new NotImplementedException(); }
        }

        public IErrorRepositoryProvider GetIErrorRepositoryProviderInstance()
        {
            throw new NotImplementedException();
        }

        public IRollbackProvider GetIRollbackProviderDedup(IBackupHistoryManager backupHistoryManager, string vmBackupFolder, ILogProvider logProvider)
        {
            throw new NotImplementedException();
        }

        public IRetentionProvider GetIRetentionProvider(string backupFolderPath, string workingDirectory, string fileName,
            ILogProvider logProvider)
        {
            throw new NotImplementedException();
        }

        public IAllowedUsersManager GetIAllowedUsersManagerInstance()
        {
            throw new NotImplementedException();
        }

        public IVmwareBackupProvider GetVmwareBackupProvider(ILogProvider logProvider, Host host, VirtualMachine virtualMachine, IConfigurationProvider config)
        {
            throw new NotImplementedException();
        }

        public IVmwareRestoreProvider GetVmwareRestoreProvider(ILogProvider logProvider, Host host, string vmName, MemoryStream virtualMachineConfig, bool isNicDisabled,
            IConfigurationProvider config, string datastoreName = null, List<string> includedDisks = null,
            IDictionary<string, LannotoTuple<long, string, int>> diskRestoreSizes = null)
        {
            throw new NotImplementedException();
        }

        public IVmwareConfigurationProvider GetVmwareConfigurationProvider()
        {
            throw new NotImplementedException();
        }

        public IRestoreableBackupDataLocator RestoreableBackupDataLocator
        {
            get { throw new NotImplementedException(); }
        }

        public IDataTransferProvider GetDataTransferProviderInstance(DataTransferDescriptor dataTransferDescriptor)
        {
            throw new NotImplementedException();
        }

        public IVssMetadataProvider VssMetadataProvider
        {
            get { throw new NotImplementedException(); }
        }

        public IFlrDataTransferProvider GetFlrDataTransferProviderInstance()
        {
            throw new NotImplementedException();
        }

        public IVssRestoreProvider GetVssRestoreProviderInstance(string guid, string restorePath, string vssLogFile, ILogProvider logger = null)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// All four GetHyperVConfig overloads throw regardless of which one overload resolution
        /// picks. Passing or omitting the optional logger therefore changes nothing.
        /// </summary>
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

        public IHyperVRestoreConfigParser HyperVConfigParser
        {
            get { throw new NotImplementedException(); }
        }

        public ILannotoUsersProvider LannotoUsersProvider
        {
            get { throw new NotImplementedException(); }
        }

        public ILogProvider GetCbtLogProvider()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The method throws before assigning either out parameter. Callers get the exception
        /// rather than null CBT providers.
        /// </summary>
        public void GetCbtProviders(string trackingPath, out ICbtCoreProvider cbtCoreProvider, out ICbtChangesetProvider cbtChangeSetProvider)
        {
            throw new NotImplementedException();
        }

        public IAllowedOperationProvider GetAllowedOperationProviderInstance(ILogProvider logProvider)
        {
            throw new NotImplementedException();
        }

        public IVhdUtilities VhdUtilities
        {
            get { throw new NotImplementedException(); }
        }

        public IDataVerificationDatabaseProvider DataVerificationDatabaseProvider
        {
            get { throw new NotImplementedException(); }
        }

        public IVmwareBootFromBackupProvider VmwareBootFromBackupProvider(InstantBootParameters parameters, List<Lannoto.Contracts.Data.BackupData.BackupFile> files,
            MemoryStream configMemoryStream,
            ILogProvider logger = null)
        {
            throw new NotImplementedException();
        }

        public IVmwareBootFromBackupProvider VmwareBootFromBackupProviderV7(InstantBootParameters parameters, ILogProvider logger = null)
        {
            throw new NotImplementedException();
        }

        public IBootFromBackupISCSICheck VmwareBootFromBackupIscsiCheck()
        {
            throw new NotImplementedException();
        }

        public IHyperVBootFromBackupProvider HyperVBootFromBackupProviderV7(InstantBootParameters parameters, IBackupHistoryManager manager,
            ILogProvider logger = null)
        {
            throw new NotImplementedException();
        }

        public IBootFromBackupISCSICheck HyperVBootFromBackupIscsiCheck()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// DedupProvider throws. GetDataVerificationProvider instead takes its IDedupService from
        /// the caller.
        /// </summary>
        public IDedupProvider DedupProvider
        {
            get { throw new NotImplementedException(); }
        }

        public IEventLogQueryProvider EventLogQueryProvider
        {
            get { throw new NotImplementedException(); }
        }

        /// <summary>
        /// Builds a new DataVerificationProvider on every call. The method group
        /// GetIBackupHistoryManagerInstance is converted to a delegate, so the verification
        /// provider can create history managers itself from a folder path, working directory, file
        /// name and logger, each call yielding a fresh manager. Reading BackupPathProviderV7 here
        /// creates the cached path provider if it does not exist yet, so all verification providers
        /// share it.
        /// </summary>
        public IDataVerificationProvider GetDataVerificationProvider(IDedupService dedupService, IConfigurationProvider configurationProvider, string tempFolder,
            ILogProvider logger)
        {
            return new Lannoto.Providers.Deduplication.Providers.DataVerificationProvider(dedupService, configurationProvider, tempFolder, logger,
                GetIBackupHistoryManagerInstance, BackupPathProviderV7);
        }

        public IRdfOptimizationProvider GetRdfOptimizationProvider(IDedupService dedupService, IConfigurationProvider config, string tempFolder,
            IDataVerificationProvider verProvider, IControlEvents controlEvents, ILogProvider logger, BackupLocation backupLocation,
            Guid realmId, string rootFolder)
        {
            throw new NotImplementedException();
        }

        public ICmcRuleProvider CmcRuleProvider
        {
            get { throw new NotImplementedException(); }
        }

        public IExpressTransferProvider ExpressDataTransferProvider
        {
            get { throw new NotImplementedException(); }
        }

        public IConfigBackupProvider ConfigBackupProvider
        {
            get { throw new NotImplementedException(); }
        }

        public ICentralMonitoringConsoleProvider CentralMonitoringConsoleProvider
        {
            get { throw new NotImplementedException(); }
        }

        public IReplicationClientStatusProvider ReplicationClientStatusProvider
        {
            get { throw new NotImplementedException(); }
        }

        public IVmbAllowOperationClient GetVmbAllowOperationClient
        {
            get { throw new NotImplementedException(); }
        }

        /// <summary>
        /// Returns a provider typed by the RenvaNor cloud storage contracts. Like the other members
        /// that build nothing here, it throws for every location and logger.
        /// </summary>
        public RenvaNor.Contracts.CloudStorage.Interfaces.ICloudStorageProvider GetCloudStorageProvider(CloudBackupLocation location, ILogProvider logProvider)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// A get-only auto-property with an initializer. The brand manager is created once, when
        /// the factory is constructed and before any constructor body runs, and it can never be
        /// replaced afterwards. The lazy ProfileFolderProvider and BackupPathProviderV7 getters
        /// both read it when they build their providers.
        /// </summary>
        public IProductBrandManager ProductBrandManager { get; } = new Lannoto.Providers.PathBuilders.ProductBrandManager("");
    }
}
