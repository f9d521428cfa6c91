using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.DataStructures;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.Hardware;
using Lannoto.Contracts.Data.HyperV;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Jobs.OperationParameters;
using Lannoto.Contracts.Data.RemoteDataTransfer;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.Branding;
using Lannoto.Contracts.Interfaces.CentralMonitoringConsole;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Callbacks;
using Lannoto.Contracts.Interfaces.Controllers;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.DataTransfer;
using Lannoto.Contracts.Interfaces.HostManagement;
using Lannoto.Contracts.Interfaces.HyperV;
using Lannoto.Contracts.Interfaces.Licensing;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Managers;
using Lannoto.Contracts.Interfaces.Notifications;
using Lannoto.Contracts.Interfaces.History;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.Security;
using Lannoto.Contracts.Interfaces.BackupServer;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.Scheduling;
using Lannoto.Contracts.Interfaces.VSS;
using Lannoto.Contracts.Interfaces.Vmware;
using Lannoto.Contracts.Interfaces.FileLevelRestore;
using Lannoto.Contracts.Interfaces.RemoteDataTransfer;
using Lannoto.Contracts.Interfaces.InstantBoot;
using Lannoto.Contracts.Interfaces.Installers;
using Lannoto.Contracts.Interfaces.DriveManagement;
using Lannoto.Contracts.Interfaces.CmcRuleProvider;
using Lannoto.Contracts.Interfaces.CBT;
using Lannoto.Contracts.Interfaces.ConfigBackup;
using Lannoto.Contracts.Interfaces.ErrorReport;
using Lannoto.Contracts.Interfaces.MspClient;
using Lannoto.Contracts.Interfaces.MspConfigurationProvider;
using RenvaNor.Contracts.CloudStorage.Interfaces;
using Lannoto.Contracts.Interfaces.Azure;

namespace Lannoto.Contracts
{
    /// <summary>
    /// Provides the means to provide all the common objects that are used by the backup agent.
    /// </summary>
    /// <remarks>
    /// This needs to be the primary way that the backup agent creates all objects that are not 
    /// system objects, like List, Tuple, etc.
    /// 
    /// The reason for this is that we want to be able to use multiple DLL sets and be able to 
    /// reference them all fairly cleanly.
    /// </remarks>
    public interface IProviderFactory
    {
        /// <summary>
        /// Initialize and return ICloudStorageProvider instance for the given parameters
        /// </summary>
        /// <returns></returns>
        ICloudStorageProvider GetCloudStorageProvider(CloudBackupLocation location);

        /// <summary>
        /// Get a VHDx utils instance
        /// </summary>
        IVhdxUtils VhdxUtils { get; }

        /// <summary>
        /// Returns a new IVmwareGuestHelperProvider for the specified host and VM.
        /// </summary>
        /// <param name="host">Host that will be connected to.</param>
        /// <param name="virtualMachine">VM that will be backed up.</param>
        /// <param name="vmwareBackupProvider">Backup provider object to use.</param>
        /// <param name="tempFolder">Folder to use for temporary files.</param>
        /// <param name="logProvider">ILogProvider object to use for logging.</param>
        /// <returns>IVmwareGuestHelperProvider object for specified host and VM.</returns>
        IVmwareGuestHelperProvider GetVmwareGuestHelperProvider(Host host, VirtualMachine virtualMachine, IVmwareBackupProvider vmwareBackupProvider, string tempFolder, ILogProvider logProvider);

        /// <summary>
        /// Returns the product version
        /// </summary>
        string ProductVersion { get; }

        /// <summary>
        /// Replaces the logger that DefaultLogger returns for the rest of the process.
        /// </summary>
        void SetDefaultLogger(ILogProvider logProvider);

        /// <summary>
        /// Returns the default logger.
        /// </summary>
        ILogProvider DefaultLogger { get; }

        /// <summary>
        /// Returns a new ILogProvider for the job provided.
        /// </summary>
        /// <param name="job">Job requesting object.</param>
        /// <param name="timestamp">The timestamp to use.</param>
        ILogProvider GetControllerLogger(Job job, DateTime timestamp);

        /// <summary>
        /// Returns a new ILogProvider for the job group provided.
        /// </summary>
        /// <param name="job">Job group requesting object.</param>
        /// <param name="timestamp">The timestamp to use.</param>
        ILogProvider GetControllerLogger(JobGroup job, DateTime timestamp);

        /// <summary>
        /// Returns a new ILogProvider for the identifier provided.
        /// </summary>
        /// <param name="identifier">Guid of controller requesting object.</param>
        /// <param name="subfolderPath">Optional subfolder path override.</param>
        ILogProvider GetControllerLogger(string identifier, string subfolderPath = "");

        /// <summary>
        /// Builds the path of a VSS log file from the given suffix.
        /// </summary>
        string GetVssLogPath(string suffix);

        /// <summary>
        /// Variable to access the singleton instance for ICallbackProvider
        /// </summary>
        ICallbackProvider CallbackProvider { get; }

        /// <summary>
        /// Returns the IActiveDirectory provider
        /// </summary>
        IActiveDirectory ActiveDirectoryProvider { get; }

        /// <summary>
        /// Returns IDataProtector provider
        /// </summary>
        IDataProtector DataProtector { get; }

        /// <summary>
        /// Returns IPasswordSecurity provider
        /// </summary>
        IPasswordSecurity PasswordSecurity { get; }

        /// <summary>
        /// Generates IDatabase
        /// </summary>
        IDatabase GetIDatabaseInstance();

        /// <summary>
        /// Returns the IDriveProvider.
        /// </summary>
        IDriveProvider DriveProvider { get; }

        /// <summary>
        /// Returns IBackupLocationPoolManager.
        /// </summary>
        /// <returns></returns>
        IBackupLocationPoolManager BackupLocationPoolManager { get; }

        /// <summary>
        /// Returns Sambaprovider.
        /// </summary>
        ISmbProvider SmbProvider { get; }

        /// <summary>
        /// The client and server halves of remote file transfer come as two separate members.
        /// </summary>
        IRemoteFileTransferClient RemoteFileTransferClient { get; }
        IRemoteFileTransferServer RemoteFileTransferServer { get; }

        /// <summary>
        /// Returns the IRemoteTransferTester provider.
        /// </summary>
        IRemoteTransferTester RemoteTransferTester { get; }

        /// <summary>
        /// Provides functionality to return branding based info based on what product is running
        /// </summary>
        IProductBrandManager ProductBrandManager { get; }

        /// <summary>
        /// Provides functionality to retrieve the right profile folder
        /// </summary>
        IProfileFolderProvider ProfileFolderProvider { get; }

        /// <summary>
        /// Returns instance of temporary folder provider of IDisposable type
        /// </summary>
        /// <param name="logProvider">LogProvider instance</param>
        /// <param name="prefix">Optional prefix</param>
        IDisposableTemporaryFolderProvider GetIDisposableTempFolderProvider(
                    ILogProvider logProvider = null,
                    string prefix = "",
                    string overrideGuid = "");

        /// <summary>
        /// Returns instance of temporary folder provider of IPersistent type
        /// </summary>
        /// <param name="logProvider">LogProvider instance</param>
        /// <param name="prefix">Optional prefix</param>
        IPersistentTemporaryFolderProvider GetIPersistentTempFolderProvider(
                    ILogProvider logProvider = null,
                    string prefix = "",
                    string overrideGuid = "");

        /// <summary>
        /// Generates IRotationManager instance
        /// </summary>
        IRotationManager GetIRotationManager();

        /// <summary>
        /// Each call makes a new history manager bound to one backup folder, working directory and
        /// file name, so two managers for the same file are separate objects.
        /// </summary>
        IBackupHistoryManager GetIBackupHistoryManagerInstance(string backupFolderPath, string workingDirectory, string fileName, ILogProvider logger);

        /// <summary>
        /// Generates IJobManager instance
        /// </summary>
        IJobManager GetIJobManagerInstance(ILogProvider logger, bool autoRecovery = true);

        /// <summary>
        /// Generates IBackupProvider instance
        /// </summary>
        IBackupProvider GetIBackupProviderV5(Host host, VirtualMachine virtualMachine, BackupLocation backupLocation, ILogProvider logProvider, string temporaryFolder);

        /// <summary>
        /// Generates IBackupProvider instance
        /// </summary>
        IBackupProvider GetIBackupProviderV7(Host host, VirtualMachine virtualMachine, BackupLocation backupLocation, ILogProvider logProvider, string temporaryFolder);

        /// <summary>
        /// Generates the IPreloadedConfigProvider
        /// </summary>
        IPreloadedConfigProvider GetIPreloadedConfigProvider(ILogProvider logProvider, string temporaryFolder);

        /// <summary>
        /// Generates IRestoreProvider instance
        /// </summary>
        IRestoreProvider GetIRestoreProvider(string vmBackupFolder, BackupLocation backupLocation, ILogProvider logProvider, string temporaryFolder);

        /// <summary>
        /// The plain and V7 path providers sit side by side; pick the one that matches the backup
        /// format in use.
        /// </summary>
        IBackupPathProvider BackupPathProvider { get; }
        IBackupPathProviderV7 BackupPathProviderV7 { get; }
        IPathTimestampProvider PathTimestampProvider { get; }

        /// <summary>
        /// Gives access to the vSphere environment provider.
        /// </summary>
        IVSphereEnvironmentProvider VSphereEnvironmentProvider { get; }

        /// <summary>
        /// Returns IHostEnvironmentProvider for VMware hosts.
        /// </summary>
        /// <param name="logProvider">ILogProvider object to be used for logging.</param>
        /// <returns>IHostEnvironmentProvider for Vmware hosts.</returns>
        IHostEnvironmentProvider GetVmwareHostEnvironmentProvider(ILogProvider logProvider);

        /// <summary>
        /// Locates local IHostEnvironmentProvider for Hyper-V hosts.
        /// </summary>
        /// <returns>Local IHostEnvironmentProvider for Hyper-V hosts.</returns>
        IHostEnvironmentProvider GetHyperVLocalHostEnvironmentProvider();

        /// <summary>
        /// Locates remote IHostEnvironmentProvider for Hyper-V hosts.
        /// </summary>
        /// <returns>Remote IHostEnvironmentProvider for Hyper-V hosts.</returns>
        IHostEnvironmentProvider GetHyperVRemoteEnvironmentProvider(ILogProvider logProvider);

        /// <summary>
        /// Variable to access the singleton instance for IAgentEnvironmentProvider
        /// </summary>
        IAgentEnvironmentProvider AgentEnvironmentProvider { get; }

        /// <summary>
        /// Variable to access the singleton instance for IBackupServerProvider
        /// </summary>
        IBackupServerProvider BackupServerProvider { get; }

        /// <summary>
        /// Variable to access the singleton instance for IWindowsConnectionProvider
        /// </summary>
        IWindowsConnectionProvider WindowsConnectionProvider { get; }

        /// <summary>
        /// Variable to access the singleton instance for IWindowsServiceProvider
        /// </summary>
        IWindowsServiceProvider WindowsServiceProvider { get; }

        /// <summary>
        /// Variable to access the singleton instance for IVirtualMachineLocatorProvider
        /// </summary>
        IVirtualMachineLocatorProvider VirtualMachineLocatorProvider { get; }

        /// <summary>
        /// Variable to access the singleton instance for IConfig
        /// </summary>
        IConfig Config { get; }

        /// <summary>
        /// Variable to access the singleton instance for Scheduling for IJobScheduler
        /// </summary>
        IJobScheduler JobScheduler { get; }

        /// <summary>
        /// Variable to access the singleton instance for Scheduling for IScheduleSearcher
        /// </summary>
        IScheduleSearcher ScheduleSearcher { get; }

        /// <summary>
        /// Variable to access the instance of the SandboxRestoreManager.
        /// </summary>
        ISandboxRestoreManager SandboxRestoreManager { get; }

        /// <summary>
        /// The archived job provider
        /// </summary>
        IArchivedJobProvider ArchivedJobProvider { get; }

        /// <summary>
        /// The archived job provider
        /// </summary>
        IArchivedJobProvider2 ArchivedJobProvider2 { get; }

        /// <summary>
        /// The error repository provider
        /// </summary>
        IErrorRepositoryProvider2 ErrorRepositoryProvider2 { get; }

        /// <summary>
        /// Access to the successful sandbox restore provider.
        /// </summary>
        ISuccessfulSandboxRestoreProvider SuccessfulSandboxRestoreProvider { get; }

        /// <summary>
        /// Provide access to the email provider object.
        /// </summary>
        IEmailProvider EmailProvider { get; }

        /// <summary>
        /// Provide access to the notification provider object.
        /// </summary>
        INotificationProvider NotificationProvider { get; }

        /// <summary>
        /// Generates IErrorRepositoryProvider instance
        /// </summary>
        IErrorRepositoryProvider GetIErrorRepositoryProviderInstance();

        /// <summary>
        /// The virtual machine summary report provider
        /// </summary>
        IVirtualMachineSummaryProvider VirtualMachineSummaryProvider { get; }

        /// <summary>
        /// Generates IRollbackProvider instance
        /// </summary>
        IRollbackProvider GetIRollbackProvider(IBackupHistoryManager backupHistoryManager, string vmBackupFolder, ILogProvider logProvider, bool offsiteServer = false);

        /// <summary>
        /// Generates IRollbackProvider instance for Dedup
        /// </summary>
        IRollbackProvider GetIRollbackProviderDedup(IBackupHistoryManager backupHistoryManager, string vmBackupFolder, ILogProvider logProvider);

        /// <summary>
        /// Generates IRetentionProvider instance
        /// </summary>
        IRetentionProvider GetIRetentionProvider(string backupFolderPath, string workingDirectory, string fileName, ILogProvider logProvider);

        /// <summary>
        /// Generates IAllowedUsersManager instance
        /// </summary>
        IAllowedUsersManager GetIAllowedUsersManagerInstance();

        /// <summary>
        /// Generates IDirectoryMappingsManager instance
        /// </summary>
        IDirectoryMappingsManager GetDirectoryMappingsManager(string backupFolderPath, string workingDirectory, string fileName, ILogProvider logProvider);

        /// <summary>
        /// Returns a new IVmwareBackupProvider for the specified host and VM.
        /// </summary>
        IVmwareBackupProvider GetVmwareBackupProvider(ILogProvider logProvider, Host host, VirtualMachine virtualMachine);

        /// <summary>
        /// Returns a new IVmwareRestoreProvider for the specified host and VM.
        /// </summary>
        /// <param name="logProvider">ILogProvider object to use for logging.</param>
        /// <param name="host">Host that will be worked with.</param>
        /// <param name="vmName">VM name that will be restored.</param>
        /// <param name="virtualMachineConfig">Configuration data to be restored.</param>
        /// <param name="isNicDisabled">Boolean flag to indicate whether NIC should be disabled after restore.</param>
        /// <param name="datastoreName">Name of datastore to restore into or null for the original location.</param>
        /// <param name="includedDisks">Specific disk drives to restore or null for all drives.</param>
        /// <param name="diskRestoreSizes">The disk restore sizes with its corresponding disk name and type</param>
        /// <returns>IVmwareRestoreProvider for specified host and VM.</returns>
        IVmwareRestoreProvider GetVmwareRestoreProvider(ILogProvider logProvider, Host host, string vmName, MemoryStream virtualMachineConfig, bool isNicDisabled, string datastoreName = null, List<string> includedDisks = null, IDictionary<string, LannotoTuple<long, string, int>> diskRestoreSizes = null);

        /// <summary>
        /// Returns a new IVmwareConfigurationProvider
        /// </summary>
        /// <returns></returns>
        IVmwareConfigurationProvider GetVmwareConfigurationProvider();

        /// <summary>
        /// Variable to access the singleton instance for IOperationControllerManager
        /// </summary>
        IOperationControllerManager OperationControllerManager { get; }

        /// <summary>
        /// Provides a means to locate restoreable backup data.
        /// </summary>
        IRestoreableBackupDataLocator RestoreableBackupDataLocator { get; }

        /// <summary>
        /// Generates IDataTransferProvider instance
        /// </summary>
        IDataTransferProvider GetDataTransferProviderInstance(DataTransferDescriptor dataTransferDescriptor);

        /// <summary>
        /// Variable to access the singleton instance for IExpressTransferProvider
        /// </summary>
        IExpressTransferProvider ExpressDataTransferProvider { get; }

        /// <summary>
        /// Variable to access the singleton instance for ISeedingDataTransferProvider
        /// </summary>
        ISeedingDataTransferProvider SeedingDataTransferProvider { get; }

        /// <summary>
        /// Returns IVssMetadataProvider provider.
        /// </summary>
        IVssMetadataProvider VssMetadataProvider { get; }

        /// <summary>
        /// Provides access to the file level restore provider.
        /// </summary>
        /// <returns>IFileLevelRestore object.</returns>
        IFileLevelRestoreProvider ItemLevelRestoreProvider { get; }

        /// <summary>
        /// Gives access to the Exchange restore provider.
        /// </summary>
        IExchangeRestoreProvider ExchangeRestoreProvider { get; }

        /// <summary>
        /// Generates IRemoteDataTransferClient instance.
        /// </summary>
        IRemoteDataTransferClient GetRemoteDataTransferClient(ILogProvider logProvider, Func<RemoteDataTransferUploadEventArgs, bool> dataUploadedFunc, Func<RemoteDataTransferDownloadEventArgs, bool> dataDownloadedFunc);
        /// <summary>
        /// The server gets each block of received bytes through dataReceivedFunc and returns its
        /// result from that delegate's return value.
        /// </summary>
        IRemoteDataTransferServer GetRemoteDataTransferServer(ILogProvider logProvider, Func<byte[], RemoteDataTransferResult> dataReceivedFunc);

        /// <summary>
        /// Returns an instance of IFlrDataTransferProvider
        /// </summary>
        IFlrDataTransferProvider GetFlrDataTransferProviderInstance();

        /// <summary>
        /// Returns an instance of ICbtChangesProvider
        /// </summary>
        /// <returns></returns>
        ICbtChangesProvider GetCbtChangesProviderInstance();

        /// <summary>
        /// Generates a IVssBackupProvider instance for the specified parameters
        /// </summary>
        /// <param name="virtualMachines">Virtual machines for context creation and config retrieval</param>
        /// <param name="logProvider">Log provider for log recording</param>
        /// <param name="vssLogFile">Log file for vss logger</param>
        /// <param name="writerOverrideFile">File containing included and excluded writers</param>
        /// <param name="providerOverrideFile">File containing included and excluded providers</param>
        /// <param name="enableProvidersFile">File containing providers to enable manually</param>
        /// <returns></returns>
        IVssBackupProvider GetVssBackupProviderInstance(List<VirtualMachine> virtualMachines, ILogProvider logProvider, string vssLogFile, string writerOverrideFile = "", string enableProvidersFile = "", string providerOverrideFile = "");

        /// <summary>
        /// Generates a IVssRestoreProvider with the given guid and restore path
        /// </summary>
        /// <param name="guid">Guid for the backup to be restored</param>
        /// <param name="restorePath">Path for the data to be restored to</param>
        /// <param name="logger">Log provider for log recording</param>
        /// <param name="vssLogFile">Log file for vss logger</param>
        /// <returns></returns>
        IVssRestoreProvider GetVssRestoreProviderInstance(string guid, string restorePath, string vssLogFile, ILogProvider logger = null);

        /// <summary>
        /// Generates a IHyperVConfig with the given config file path and logProvider
        /// </summary>
        /// <param name="configFilePath">Path for the config file</param>
        /// <param name="logger">Log provider for log recording</param>
        /// <returns></returns>
        IHyperVConfig GetHyperVConfig(string configFilePath, ILogProvider logger = null);

        /// <summary>
        /// Generates a IHyperVConfig with the given config file path and logProvider
        /// </summary>
        /// <param name="configFilePath">Path for the config file</param>
        /// <param name="reason">Defines what the current HyperVConfig will be used for</param>
        /// <param name="logger">Log provider for log recording</param>
        /// <returns></returns>
        IHyperVConfig GetHyperVConfig(string configFilePath, HyperVConfigUsageType reason, ILogProvider logger = null);

        /// <summary>
        /// Generates a IHyperVConfig with the given config file path and logProvider
        /// </summary>
        /// <param name="configFilePath">Path for the config file</param>
        /// <param name="nameOnly">Boolean flag to indicate whether we should only validate Vm's based on their name or use additional data.</param>
        /// <param name="logger">Log provider for log recording</param>
        /// <returns></returns>
        IHyperVConfig GetHyperVConfig(string configFilePath, bool nameOnly, ILogProvider logger = null);

        /// <summary>
        /// Generates a IHyperVConfig with the given name and GUID
        /// </summary>
        /// <param name="name">Name of VM</param>
        /// <param name="guid">Guid of VM</param>
        /// <param name="logger">Log provider for log recording</param>
        /// <returns></returns>
        IHyperVConfig GetHyperVConfig(string name, string guid, ILogProvider logger = null);

        /// <summary>
        /// Generates a IRctUtilities with the given logProvider
        /// </summary>
        /// <param name="logProvider">Log provider for log recording</param>
        /// <returns></returns>
        IRctUtilities GetRctUtilities(ILogProvider logProvider);

        /// <summary>
        /// Each call makes a new Hyper-V restore import provider that logs to the given provider.
        /// </summary>
        IHyperVRestoreImport GetHyperVRestoreImportProvider(ILogProvider logProvider);

        /// <summary>
        /// Gives access to the Hyper-V restore config parser.
        /// </summary>
        IHyperVRestoreConfigParser HyperVConfigParser { get; }

        /// <summary>
        /// Returns IAllowedOperationProvider instance
        /// </summary>
        IAllowedOperationProvider AllowedOperationProvider { get; }

        /// <summary>
        /// Provides a means to locate information about shareable locations e.g. mapped drives.
        /// </summary>
        IShareableLocationProvider ShareableLocationProvider { get; }

        /// <summary>
        /// Access the Sub Agent installer provider.
        /// </summary>
        ISubAgentInstallerProvider SubAgentInstallerProvider { get; }

        /// <summary>
        /// Provides functionality to manage an Instant Boot manager.
        /// </summary>
        IInstantBootManagerProvider InstantBootManagerProvider { get; }

        /// <summary>
        /// Returns the database conversion tool for converting from VSS-400 to Lannoto Unified database.
        /// </summary>
        /// <param name="path">Path to get working directory from</param>
        IDatabaseConversionProvider GetDatabaseConversionTool(string path);

        /// <summary>
        /// Provides access to the ISnapshotJobManager.
        /// </summary>
        ISnapshotJobManager SnapshotJobManager { get; }

        /// <summary>
        /// Provides acces to the IJobBatcher
        /// </summary>
        IJobBatcher JobBatcher { get; }

        /// <summary>
        /// Provides access to the ILannotoUsersProvider
        /// </summary>
        ILannotoUsersProvider LannotoUsersProvider { get; }

        /// <summary>
        /// Provides access to the log provider for all CBT operations.
        /// </summary>
        /// <returns></returns>
        ILogProvider GetCbtLogProvider();

        /// <summary>
        /// Provides access to the CBT providers.
        /// </summary>
        /// <param name="trackingPath">Tracking directory for service connection and changeset location</param>
        /// <param name="cbtCoreProvider">Terminal value if no error occurred</param>
        /// <param name="cbtChangeSetProvider">Terminal value if no error occurred</param>
        void GetCbtProviders(string trackingPath, out ICbtCoreProvider cbtCoreProvider, out ICbtChangesetProvider cbtChangeSetProvider);

        /// <summary>
        /// Provides access to the IAllowedOperationProvider
        /// </summary>
        /// <param name="logProvider">Specific log provider object for attribution of operations.</param>
        /// <returns>IAllowedOperationProvider object</returns>
        IAllowedOperationProvider GetAllowedOperationProviderInstance(ILogProvider logProvider);

        /// <summary>
        /// Provides access to the IVhdUtilities
        /// </summary>
        IVhdUtilities VhdUtilities { get; }

        /// <summary>
        /// Provides access to the ILicensing
        /// </summary>
        ILicensing LicensingProvider { get; }

        /// <summary>
        /// Provides access to the Job worker sync manager (runs on worker).
        /// </summary>
        IJobWorkerSyncManager JobWorkerSyncManager { get; }

        /// <summary>
        /// Provides access to the config backup controller.
        /// </summary>
        IConfigBackupController ConfigBackupController { get; }

        /// <summary>
        /// Provides access to the charts provider.
        /// </summary>
        IChartsProvider ChartsProvider { get; }

        /// <summary>
        /// Provides access to charts provider for V7 database.
        /// </summary>
        IChartsV7Provider ChartsV7Provider { get; }

        /// <summary>
        /// Provides access to the data verification database provider.
        /// </summary>
        IDataVerificationDatabaseProvider DataVerificationDatabaseProvider { get; }

        /// <summary>
        /// Provides access to the the BackupDriveAttacher provider.
        /// </summary>
        IBackupDriveAttacherProvider BackupDriveAttacherProvider { get; }

        /// <summary>
        /// Cbt driver installer for trackers and filter components.
        /// </summary>
        ICbtDriverInstaller CbtDriverInstaller { get; }

        /// <summary>
        /// Provides access to the log rotation provider.
        /// </summary>
        ILogRotationProvider LogRotationProvider { get; }

        /// <summary>
        /// Provides access to the central monitoring console provider. 
        /// </summary>
        ICentralMonitoringConsoleProvider CentralMonitoringConsoleProvider { get; }

        /// <summary>
        /// Provides access to the SplaManager.
        /// </summary>
        ISplaManager SplaManager { get; }

        /// <summary>
        /// Variable to access the singleton instance for IErrorReportProvider
        /// </summary>
        IErrorReportProvider ErrorReportProvider { get; }

        /// <summary>
        /// Provides access to the MSP provider
        /// </summary>
        IMspProvider MspProvider { get; }

        /// <summary>
        /// Generates Vmware Boot from Backup provider instance
        /// </summary>
        IVmwareBootFromBackupProvider VmwareBootFromBackupProvider(InstantBootParameters parameters, List<BackupFile> files, MemoryStream configMemoryStream, ILogProvider logger = null);

        /// <summary>
        /// Unlike the older overload, the V7 version takes no file list or config stream, only the
        /// instant boot parameters.
        /// </summary>
        IVmwareBootFromBackupProvider VmwareBootFromBackupProviderV7(InstantBootParameters parameters, ILogProvider logger = null);

        /// <summary>
        /// Generates Vmware Boot from Backup ISCSI check instance
        /// </summary>
        IBootFromBackupISCSICheck VmwareBootFromBackupIscsiCheck();

        /// <summary>
        /// Generates HyperV Boot from Backup provider instance
        /// </summary>
        IHyperVBootFromBackupProvider HyperVBootFromBackupProvider(InstantBootParameters parameters, BackupFile[] files, ILogProvider logger = null);

        /// <summary>
        /// The V7 version takes a backup history manager where the older overload takes an array of
        /// backup files.
        /// </summary>
        IHyperVBootFromBackupProvider HyperVBootFromBackupProviderV7(InstantBootParameters parameters, IBackupHistoryManager manager, ILogProvider logger = null);

        /// <summary>
        /// Generates HyperV Boot from Backup ISCSI check instance
        /// </summary>
        IBootFromBackupISCSICheck HyperVBootFromBackupIscsiCheck();

        /// <summary>
        /// Provides access to the instant boot session provider.
        /// </summary>
        IInstantBootSessionProvider InstantBootSessionProvider { get; }

        /// <summary>
        /// Provides access to the provider methods for Dedup.
        /// </summary>
        IDedupProvider DedupProvider { get; }

        /// <summary>
        /// Provides access to the provider methods for MspConfigurationProvider.
        /// </summary>
        IMspConfigurationProvider MspConfigurationProvider { get; }

        /// <summary>
        /// Provides access to the provider methods for the vss release control.
        /// </summary>
        IVssReleaseSyncProvider VssReleaseSyncProvider { get; }

        /// <summary>
        /// Provides access to the functionality for parsing the the Windows event logs.
        /// </summary>
        IEventLogQueryProvider EventLogQueryProvider { get; }

        /// <summary>
        /// Each call makes a verification provider bound to one dedup service, configuration and
        /// temp folder.
        /// </summary>
        IDataVerificationProvider GetDataVerificationProvider(IDedupService dedupService, IConfigurationProvider configurationProvider, string tempFolder, ILogProvider logger);

        /// <summary>
        /// The optimization provider is tied to one backup location, realm and root folder, and
        /// also gets a verification provider and control events to work with.
        /// </summary>
        IRdfOptimizationProvider GetRdfOptimizationProvider(IDedupService dedupService, IConfigurationProvider config, string tempFolder, IDataVerificationProvider verProvider, IControlEvents controlEvents, ILogProvider logger, BackupLocation backupLocation, Guid realmId, string rootFolder);

        /// <summary>
        /// Gives access to the Azure client provider.
        /// </summary>
        IAzureClientProvider AzureClientProvider { get; }

        /// <summary>
        /// Gives access to the CMC rule provider.
        /// </summary>
        ICmcRuleProvider CmcRuleProvider { get; }
    }
}
