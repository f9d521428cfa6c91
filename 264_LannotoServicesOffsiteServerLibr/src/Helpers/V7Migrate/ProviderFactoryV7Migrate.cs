using System;
using System.Collections.Generic;
using System.IO;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Jobs.OperationParameters;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Azure;
using Lannoto.Contracts.Interfaces.Backups;
using Lannoto.Contracts.Interfaces.BackupAgents.Controllers;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.Branding;
using Lannoto.Contracts.Interfaces.Callbacks;
using Lannoto.Contracts.Interfaces.CentralMonitoringConsole;
using Lannoto.Contracts.Interfaces.CBT;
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
using Lannoto.Contracts.Interfaces.InstantBoot;
using Lannoto.Contracts.Interfaces.Installers;
using Lannoto.Contracts.Interfaces.Licensing;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.MspClient;
using Lannoto.Contracts.Interfaces.MspConfigurationProvider;
using Lannoto.Contracts.Interfaces.Notifications;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.Replication;
using Lannoto.Contracts.Interfaces.ReplicationSummary;
using Lannoto.Contracts.Interfaces.Scheduler;
using Lannoto.Contracts.Interfaces.Scheduling;
using Lannoto.Contracts.Interfaces.Security;
using Lannoto.Contracts.Interfaces.Serialization;
using Lannoto.Contracts.Interfaces.VSS;
using Lannoto.Contracts.Interfaces.Vmware;
using Lannoto.Contracts.OffsiteServer.Interfaces;
using RenvaNor.Contracts.CloudStorage.Interfaces;
using Lannoto.Providers.Deduplication.Providers.Dedup2;
using Lannoto.Providers.PathBuilders;
using Lannoto.Providers.V6DT;
using Lannoto.Common.Core.Operations.Controllers.Helpers;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data;
using Lannoto.Contracts.Data.DataStructures;
using Lannoto.Contracts.Data.HyperV;
using Lannoto.Contracts.Data.DataTransfer;
using System.Runtime.CompilerServices;

namespace Lannoto.Services.OffsiteServer.Library.Helpers.V7Migrate {
	/// <summary>
	/// Provider factory limited to what migration needs. Members not used by migration either throw
	/// or are auto-properties with no setter, which stay null for the life of the instance.
	/// </summary>
	public class ProviderFactoryV7Migrate : IProviderFactory {
		private IProductBrandManager productBrandManager;
		private IProfileFolderProvider profileFolderProvider;
		private IPathTimestampProvider pathTimestampProvider;

		/// <summary>
		///     Gets the virtual hard drives utility.
		/// </summary>
		public IVhdxUtils VhdxUtils { get; }

		/// <summary>
		/// Get the cloud storage provider.
		/// </summary>
		/// <param name="location">Location to using in the provider</param>
		/// <param name="logProvider"></param>
		/// <returns></returns>
		public ICloudStorageProvider GetCloudStorageProvider(CloudBackupLocation location, ILogProvider logProvider) {
			// This member throws NotSupportedException while the other unused members throw
			// NotImplementedException, so a caller catching only one of the two types will not
			// catch the other.
			throw new NotSupportedException();
		}

		/// <summary>
		/// Gets a vmware guest helper provider
		/// </summary>
		/// <param name="host"></param>
		/// <param name="virtualMachine"></param>
		/// <param name="vmwareBackupProvider"></param>
		/// <param name="credential"></param>
		/// <param name="tempFolder"></param>
		/// <param name="logProvider"></param>
		/// <returns></returns>
		public IVmwareGuestHelperProvider GetVmwareGuestHelperProvider(Host host, VirtualMachine virtualMachine,
			IVmwareBackupProvider vmwareBackupProvider, VmwareGuestCredential credential, string tempFolder,
			ILogProvider logProvider) {
			// Every factory method or property getter that throws ends the calling migration step,
			// so a new migration path must not reach these members.
			throw new NotImplementedException();
		}

		/// <summary>
		/// Gets a new vmware guest service provider
		/// </summary>
		/// <param name="host"></param>
		/// <param name="virtualMachine"></param>
		/// <param name="vmwareGuestHelperProvider"></param>
		/// <param name="configProvider"></param>
		/// <param name="logProvider"></param>
		/// <returns></returns>
		public IVmwareGuestServiceProvider GetVmwareGuestServiceProvider(Host host, VirtualMachine virtualMachine,
			IVmwareGuestHelperProvider vmwareGuestHelperProvider, IConfig configProvider, ILogProvider logProvider) {
			throw new NotImplementedException();
		}

		/// <summary>
		///     Gets the product version.
		/// </summary>
		public string ProductVersion { get; }

		/// <summary>
		/// Set the default logger for the providers created.
		/// </summary>
		/// <param name="logProvider"></param>
		public void SetDefaultLogger(ILogProvider logProvider) {
			// This method throws, so DefaultLogger is never assigned. Callers must pass their own
			// logger into each factory method.
			throw new NotImplementedException();
		}

		/// <summary>
		/// Gets the logger that was set prior to this invocation
		/// </summary>
		/// <returns></returns>
		public ILogProvider DefaultLogger { get; }

		public string GetVssLogPath(string suffix) {
			throw new NotImplementedException();
		}

		/// <summary>
		///     Gets the callback provider instance.
		/// </summary>
		public ICallbackProvider CallbackProvider { get; }

		/// <summary>
		///     Gets the active directory.
		/// </summary>
		public IActiveDirectory ActiveDirectoryProvider { get; }

		/// <summary>
		///     Gets the data protector instance.
		/// </summary>
		public IDataProtector DataProtector { get; }

		/// <summary>
		///     Gets the password security.
		/// </summary>
		public IPasswordSecurity PasswordSecurity { get; }

		/// <summary>
		/// This throws, so no IDatabase is ever available through this factory.
		/// </summary>
		public IDatabase GetIDatabaseInstance() {
			throw new NotImplementedException();
		}

		/// <summary>
		///     Gets the drive information provider.
		/// </summary>
		public IDriveProvider DriveProvider { get; }

		/// <summary>
		///     Gets the ibackup location pool manager provider.
		/// </summary>
		public IBackupLocationPoolManager BackupLocationPoolManager { get; }

		/// <summary>
		///     Gets the SMB provider instance.
		/// </summary>
		public ISmbProvider SmbProvider { get; }

		/// <summary>
		///     Gets the product brand manager provider.
		/// </summary>
		public IProductBrandManager ProductBrandManager {
			// Created on first access. The check-and-assign is not locked, so two threads reading
			// this at the same time can each build a separate instance.
			get {
				if (productBrandManager == null) {
					// The empty string argument is passed through unchanged; the result depends on
					// how ProductBrandManager handles it.
					productBrandManager = new ProductBrandManager("");
				}

				return productBrandManager;
			}
		}

		/// <summary>
		///     Gets the profile folder provider.
		/// </summary>
		public IProfileFolderProvider ProfileFolderProvider {
			// Depends on ProductBrandManager, so reading this property also creates the brand
			// manager if it does not exist yet. The same unlocked lazy pattern applies.
			get {
				if (profileFolderProvider == null) {
					// The second constructor argument is always null here.
					profileFolderProvider = new ProfileFolderProvider(ProductBrandManager, null);
				}

				return profileFolderProvider;
			}
		}

		/// <summary>
		/// Gets the disposable temporary folder provider
		/// </summary>
		/// <param name="logProvider"></param>
		/// <param name="prefix"></param>
		/// <returns></returns>
		public IDisposableTemporaryFolderProvider GetIDisposableTempFolderProvider(ILogProvider logProvider = null,
			string prefix = "", string overrideGuid = "") {
			// A new instance is returned on every call and is never cached. The caller owns it and
			// must dispose it to release its folder.
			return new DisposableTempFolderProvider(ProfileFolderProvider, logProvider, prefix, overrideGuid);
		}

		/// <summary>
		/// Get the persistent temporary folder provider
		/// </summary>
		/// <param name="logProvider"></param>
		/// <param name="prefix"></param>
		/// <param name="overrideGuid"></param>
		/// <returns></returns>
		public IPersistentTemporaryFolderProvider GetIPersistentTempFolderProvider(ILogProvider logProvider = null,
			string prefix = "", string overrideGuid = "") {
			// Only the disposable temporary folder provider is available. Persistent temporary
			// folders are not.
			throw new NotImplementedException();
		}

		/// <summary>
		/// Get the rotation manager for the Sqlite secret storage
		/// </summary>
		/// <returns></returns>
		public IRotationManager GetIRotationManager() {
			throw new NotImplementedException();
		}

		public IBackupHistoryManager GetIBackupHistoryManagerInstance(string backupFolderPath,
			string workingDirectory, string fileName, ILogProvider logger) {
			throw new NotImplementedException();
		}

		public IBackupProvider GetIBackupProviderV6(Host host, VirtualMachine virtualMachine,
			BackupLocation backupLocation, ILogProvider logProvider, string temporaryFolder) {
			throw new NotImplementedException();
		}

		/// <summary>
		///     Gets the backup provider instance.
		/// </summary>
		/// <param name="host">Host instance.</param>
		/// <param name="virtualMachine">Virtual machine instance.</param>
		/// <param name="backupLocation">Backup location instance.</param>
		/// <param name="logProvider">Logger provider instance.</param>
		/// <returns></returns>
		public IBackupProvider GetIBackupProvider(Host host, VirtualMachine virtualMachine,
			BackupLocation backupLocation, ILogProvider logProvider, string temporaryFolder) {
			throw new NotImplementedException();
		}

		public IRestoreProvider GetIRestoreProvider(string vmBackupFolder, BackupLocation backupLocation,
			ILogProvider logProvider, string temporaryFolder) {
			throw new NotImplementedException();
		}

		/// <summary>
		///     Gets the backup path provider.
		/// </summary>
		public IBackupPathProviderV7 BackupPathProviderV7 { get; }

		/// <summary>
		///     Gets the backup path provider.
		/// </summary>
		public IBackupPathProvider BackupPathProvider { get; }

		/// <summary>
		///     Gets the path timestamp provider.
		/// </summary>
		public IPathTimestampProvider PathTimestampProvider {
			// Uses the same unlocked lazy creation as the other cached providers in this factory.
			get {
				if (pathTimestampProvider == null) {
					pathTimestampProvider = new PathTimestampProvider();
				}

				return pathTimestampProvider;
			}
		}

		/// <summary>
		///     Gets the vSphere environment provider.
		/// </summary>
		public IVSphereEnvironmentProvider VSphereEnvironmentProvider { get; }

		/// <summary>
		///     Gets the vmware host environment provider.
		/// </summary>
		/// <param name="logProvider"></param>
		/// <returns></returns>
		public IHostEnvironmentProvider GetVmwareHostEnvironmentProvider(ILogProvider logProvider) {
			throw new NotImplementedException();
		}

		/// <summary>
		///     Gets the hyper v local host environment provider.
		/// </summary>
		/// <returns></returns>
		public IHostEnvironmentProvider GetHyperVLocalHostEnvironmentProvider() {
			throw new NotImplementedException();
		}

		public IHostEnvironmentProvider GetHyperVRemoteEnvironmentProvider(ILogProvider logProvider) {
			throw new NotImplementedException();
		}

		/// <summary>
		///     Gets the agent environment provider.
		/// </summary>
		public IAgentEnvironmentProvider AgentEnvironmentProvider { get; }

		/// <summary>
		///     Gets the windows connection provider.
		/// </summary>
		public IWindowsConnectionProvider WindowsConnectionProvider { get; }

		/// <summary>
		///     Gets the windows service related provider.
		/// </summary>
		public IWindowsServiceProvider WindowsServiceProvider { get; }

		/// <summary>
		///     Gets the virtual machine locator provider.
		/// </summary>
		public IVirtualMachineLocatorProvider VirtualMachineLocatorProvider { get; }

		/// <summary>
		///     Gets the configuration provider.
		/// </summary>
		public IConfig Config { get; }

		/// <summary>
		///     The job scheduler.
		/// </summary>
		public IJobScheduler JobScheduler { get; }

		/// <summary>
		///     Generates schedules.
		/// </summary>
		public IScheduleSearcher ScheduleSearcher { get; }

		/// <summary>
		///     Gets the sandbox restore manager.
		/// </summary>
		public ISandboxRestoreManager SandboxRestoreManager { get; }

		/// <summary>
		///     Gets the job type statistics provider
		/// </summary>
		public IArchivedJobProvider ArchivedJobProvider { get; }

		/// <summary>
		///     Gets the error repository provider
		/// </summary>
		public IErrorRepositoryProvider ErrorRepositoryProvider { get; }

		/// <summary>
		///     Gets the successful sandbox restore provider.
		/// </summary>
		public ISuccessfulSandboxRestoreProvider SuccessfulSandboxRestoreProvider { get; }

		/// <summary>
		///     Gets the email provider.
		/// </summary>
		public IEmailProvider EmailProvider { get; }

		public INotificationProvider NotificationProvider { get; }

		public IErrorRepositoryProvider GetIErrorRepositoryProviderInstance() {
			throw new NotImplementedException();
		}

		public IVirtualMachineSummaryProvider VirtualMachineSummaryProvider { get; }

		/// <summary>
		///     Gets the rollback provider.
		/// </summary>
		/// <param name="backupHistoryManager"></param>
		/// <param name="vmBackupFolder"></param>
		/// <param name="logProvider"></param>
		/// <param name="offsiteServer"></param>
		/// <returns></returns>
		public IRollbackProvider GetIRollbackProvider(IBackupHistoryManager backupHistoryManager,
			string vmBackupFolder, ILogProvider logProvider, bool offsiteServer = false) {
			throw new NotImplementedException();
		}

		/// <summary>
		///     Get the IAllowedUsersManager instance.
		/// </summary>
		public IAllowedUsersManager AllowedUsersManager { get; }

		public IRollbackProvider GetIRollbackProviderDedup(IBackupHistoryManager backupHistoryManager,
			string vmBackupFolder, ILogProvider logProvider) {
			throw new NotImplementedException();
		}

		public IRetentionProvider GetIRetentionProvider(string backupFolderPath, string workingDirectory,
			string fileName, ILogProvider logProvider) {
			throw new NotImplementedException();
		}

		/// <summary>
		///     Gets the IAllowedUsersManager instance.
		/// </summary>
		/// <returns></returns>
		public IAllowedUsersManager GetIAllowedUsersManagerInstance() {
			throw new NotImplementedException();
		}

		public IDirectoryMappingsManager GetDirectoryMappingsManager(string backupFolderPath, string workingDirectory,
			string fileName, ILogProvider logProvider) {
			throw new NotImplementedException();
		}

		public IBackupAgentInstallerProvider BackupAgentInstallerProvider { get; }

		public IVmwareBackupProvider GetVmwareBackupProvider(ILogProvider logProvider, Host host, VirtualMachine virtualMachine, IConfigurationProvider config) {
			throw new NotImplementedException();
		}

		public IVmwareRestoreProvider GetVmwareRestoreProvider(ILogProvider logProvider, Host host,
			string vmName, MemoryStream virtualMachineConfig, bool isNicDisabled, IConfigurationProvider config,
			string datastoreName = null, List<string> includedDisks = null, IDictionary<string, LannotoTuple<long, string, int>> diskRestoreSizes = null) {
			throw new NotImplementedException();
		}

		/// <summary>
		///     Gets the vmware configuration provider.
		/// </summary>
		/// <returns></returns>
		public IVmwareConfigurationProvider GetVmwareConfigurationProvider() {
			throw new NotImplementedException();
		}

		public IRestoreableBackupDataLocator RestoreableBackupDataLocator { get; }

		public IExpressTransferProvider ExpressDataTransferProvider { get; }

		public IDataTransferProvider GetDataTransferProviderInstance(DataTransferDescriptor dataTransferDescriptor) {
			throw new NotImplementedException();
		}

		public IVssMetadataProvider VssMetadataProvider { get; }

		public IFileLevelRestoreProvider ItemLevelRestoreProvider { get; }

		/// <summary>
		/// A new FlrProvider is returned on every call, with no shared state between callers.
		/// </summary>
		public IFlrDataTransferProvider GetFlrDataTransferProviderInstance() {
			return new FlrProvider();
		}

		/// <summary>
		///     Gets the VSS restore provider instance.
		/// </summary>
		/// <param name="guid"></param>
		/// <param name="restorePath"></param>
		/// <param name="vssLogFile"></param>
		/// <param name="logger"></param>
		/// <returns></returns>
		public IVssRestoreProvider GetVssRestoreProviderInstance(string guid, string restorePath,
			string vssLogFile, ILogProvider logger = null) {
			throw new NotImplementedException();
		}

		public IHyperVConfig GetHyperVConfig(string configFilePath, ILogProvider logger = null) {
			throw new NotImplementedException();
		}

		public IHyperVConfig GetHyperVConfig(string configFilePath, HyperVConfigUsageType reason,
			ILogProvider logger = null) {
			throw new NotImplementedException();
		}

		public IHyperVConfig GetHyperVConfig(string configFilePath, bool nameOnly, ILogProvider logger = null) {
			throw new NotImplementedException();
		}

		public IHyperVConfig GetHyperVConfig(string name, string guid, ILogProvider logger = null) {
			throw new NotImplementedException();
		}

		public IRctUtilities GetRctUtilities(ILogProvider logProvider) {
			throw new NotImplementedException();
		}

		public IHyperVRestoreImport GetHyperVRestoreImportProvider(ILogProvider logProvider) {
			throw new NotImplementedException();
		}

		/// <summary>
		///     Gets the HyperV config parser instance
		/// </summary>
		public IHyperVRestoreConfigParser HyperVConfigParser { get; }

		public IAllowedOperationProvider AllowedOperationProvider { get; }

		/// <summary>
		///     Gets the instant boot manager provider.
		/// </summary>
		public IInstantBootManagerProvider InstantBootManagerProvider { get; }

		public ILogProvider GetCbtLogProvider() {
			throw new NotImplementedException();
		}

		/// <summary>
		///     Gets the core provider for CBT
		/// </summary>
		/// <param name="trackingPath"></param>
		/// <param name="cbtCoreProvider"></param>
		/// <param name="cbtChangeSetProvider"></param>
		public void GetCbtProviders(string trackingPath, out ICbtCoreProvider cbtCoreProvider,
			out ICbtChangesetProvider cbtChangeSetProvider) {
			throw new NotImplementedException();
		}

		public IAllowedOperationProvider GetAllowedOperationProviderInstance(ILogProvider logProvider) {
			throw new NotImplementedException();
		}

		/// <summary>
		///     Provides access to useful VHD utilities.
		/// </summary>
		public IVhdUtilities VhdUtilities { get; }

		/// <summary>
		///     Provides access to licensing (non standalone)
		/// </summary>
		public ILicensing LicensingProvider { get; }

		/// <summary>
		///     Provides methods to interact with worker instances
		/// </summary>
		public IJobWorkerSyncManager JobWorkerSyncManager { get; }

		/// <summary>
		///     Provides access to the charts provider, frequently used by the portal.
		/// </summary>
		public IChartsProvider ChartsProvider { get; }

		/// <summary>
		///     Gets the storage billing provider
		/// </summary>
		public IStorageBillingProvider StorageBillingProvider { get; }

		/// <summary>
		///     Gets the data verification database provider
		/// </summary>
		public IDataVerificationDatabaseProvider DataVerificationDatabaseProvider { get; }

		/// <summary>
		///     Gets the backup drive attacher provider.
		/// </summary>
		public IBackupDriveAttacherProvider BackupDriveAttacherProvider { get; }

		/// <summary>
		///     Gets the CBT driver provider
		/// </summary>
		public ICbtDriverInstaller CbtDriverInstaller { get; }

		/// <summary>
		/// Gets the log rotation provider
		/// </summary>
		public ILogRotationProvider LogRotationProvider { get; }

		public IErrorReportProvider ErrorReportProvider { get; }

		public IMspProvider MspProvider { get; }

		public IVmwareBootFromBackupProvider VmwareBootFromBackupProvider(InstantBootParameters parameters,
			List<BackupFile> files, MemoryStream configMemoryStream, ILogProvider logger = null) {
			throw new NotImplementedException();
		}

		public IVmwareBootFromBackupProvider VmwareBootFromBackupProviderV7(InstantBootParameters parameters,
			ILogProvider logger = null) {
			throw new NotImplementedException();
		}

		public IBootFromBackupISCSICheck VmwareBootFromBackupIscsiCheck() {
			throw new NotImplementedException();
		}

		public IHyperVBootFromBackupProvider HyperVBootFromBackupProvider(InstantBootParameters parameters,
			BackupFile[] files, ILogProvider logger = null) {
			throw new NotImplementedException();
		}

		public IHyperVBootFromBackupProvider HyperVBootFromBackupProviderV7(InstantBootParameters parameters,
			IBackupHistoryManager manager, ILogProvider logger = null) {
			throw new NotImplementedException();
		}

		public IBootFromBackupISCSICheck HyperVBootFromBackupIscsiCheck() {
			throw new NotImplementedException();
		}

		/// <summary>
		///     Gets the instant boot session provider
		/// </summary>
		public IInstantBootSessionProvider InstantBootSessionProvider { get; }

		public IDedupProvider DedupProvider { get; }

		/// <summary>
		///     Gets the mspConfiguration provider
		/// </summary>
		public IMspConfigurationProvider MspConfigurationProvider {
			get {
				// These getters throw on read rather than returning null. Reflection,
				// serialization or debugger inspection of every property on this object will hit
				// the exception.
				throw new NotImplementedException();
			}
		}

		public IEventLogQueryProvider EventLogQueryProvider {
			get {
				throw new NotImplementedException();
			}
		}

		public IDataVerificationProvider GetDataVerificationProvider(IDedupService dedupService, IConfigurationProvider configurationProvider, string tempFolder, ILogProvider logger) {
			// The last two constructor arguments are always null here. Any behaviour of
			// DataVerificationProvider that needs them is not available through this factory.
			return new Lannoto.Providers.Deduplication.Providers.DataVerificationProvider(dedupService, configurationProvider, tempFolder, logger, null, null);
		}

		public IRdfOptimizationProvider GetRdfOptimizationProvider(IDedupService dedupService, IConfigurationProvider config, string tempFolder, IDataVerificationProvider verProvider, IControlEvents controlEvents, ILogProvider logger, BackupLocation backupLocation, Guid realmId, string rootFolder) {
			// All arguments are forwarded unchanged. controlEvents is typically a
			// V7MigrateControlEvents relay, so aborts raised on the relay reach the optimization
			// provider.
			return new Lannoto.Providers.Deduplication.Providers.RdfOptimizationProvider(dedupService, config, tempFolder, verProvider, controlEvents, logger, backupLocation, realmId, rootFolder);
		}

		/// <summary>
		/// Gets the Azure client provider used for config upgrades etc in the library.
		/// </summary>
		public IAzureClientProvider AzureClientProvider { get; }

		public ICmcRuleProvider CmcRuleProvider {
			get {
				throw new NotImplementedException();
			}
		}

		public ILannotoUsersProvider LannotoUsersProvider {
			get {
				throw new NotImplementedException();
			}
		}

		public IConfigBackupProvider ConfigBackupProvider {
			get {
				throw new NotImplementedException();
			}
		}

		public ICentralMonitoringConsoleProvider CentralMonitoringConsoleProvider {
			get {
				throw new NotImplementedException();
			}
		}

		public IReplicationSummary ReplicationSummary {
			get {
				throw new NotImplementedException();
			}
		}

		public IReplicationClientStatusProvider ReplicationClientStatusProvider {
			get {
				throw new NotImplementedException();
			}
		}

		public IVmbAllowOperationClient GetVmbAllowOperationClient {
			get {
				throw new NotImplementedException();
			}
		}
	}
}
