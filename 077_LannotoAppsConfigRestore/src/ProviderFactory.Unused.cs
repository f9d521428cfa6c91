// The members of 242's IProviderFactory that restoring a configuration does not use: left unset
// or returning null, as the factory's other unused members are.
using System;
using System.Collections.Generic;
using System.ServiceModel;
using Lannoto.Contracts.Data.ErrorReport;
using Lannoto.Contracts.Data.HyperV;
using Lannoto.Contracts.Interfaces.Activity.Cache;
using Lannoto.Contracts.Interfaces.Branding;
using Lannoto.Contracts.Interfaces.Callbacks;
using Lannoto.Contracts.Interfaces.CBT;
using Lannoto.Contracts.Interfaces.CentralMonitoringConsole;
using Lannoto.Contracts.Interfaces.CmcRuleProvider;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.ConfigBackup;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.Controllers;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.DataTransfer;
using Lannoto.Contracts.Interfaces.Database;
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
using Lannoto.Contracts.Interfaces.Support;
using Lannoto.Contracts.Interfaces.Vmware;
using Lannoto.Contracts.Interfaces.VSS;
using Lannoto.Store.Contracts;
using Lannoto.Store.Services.Contracts;
using System.Security.Cryptography.X509Certificates;
using Lannoto.Contracts.Data.Database.Enums;
using Lannoto.Contracts.Interfaces.BackupData;
using Renci.SshNet;
using IScheduleSearcher = Lannoto.Contracts.Interfaces.Scheduler.IScheduleSearcher;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Interfaces;

namespace Lannoto.Apps.ConfigRestore
{
    public partial class ProviderFactory
    {
        /// <summary>
        /// Auto-implemented: a read returns the last assigned value, or null if nothing has
        /// assigned one; the setter stores any value without checks.
        /// </summary>
        public IActiveDirectory ActiveDirectoryProvider { get; set; }
        public IAgentEnvironmentProvider AgentEnvironmentProvider { get; set; }
        /// <summary>
        /// The logProvider argument is ignored; default for an interface type is null, so every
        /// caller gets null.
        /// </summary>
        public IAllowedOperationProvider GetAllowedOperationProviderInstance(ILogProvider logProvider) { return default; }
        /// <summary>
        /// Takes no arguments and returns null; nothing is created or kept between calls.
        /// </summary>
        public IAllowedUsersManager GetIAllowedUsersManagerInstance() { return default; }
        public IArchivedJobProvider ArchivedJobProvider { get; set; }
        /// <summary>
        /// All four arguments are ignored, so no folder or file is touched and the result is null.
        /// </summary>
        public IBackupHistoryManager GetIBackupHistoryManagerInstance(string backupFolderPath, string workingDirectory, string fileName, ILogProvider logger) { return default; }
        /// <summary>
        /// The cancellation token is never observed, so cancelling it has no effect on this call.
        /// </summary>
        public IBackupHistoryManager GetIBackupHistoryManagerInstanceSbl(IStoreQueryOperation storeQueryOperation, EntityIdentifier entity, string workingDirectory, string fileName, System.Threading.CancellationToken cancellationToken) { return default; }
        /// <summary>
        /// Returns null whatever machine, location or logger is passed, including null ones.
        /// </summary>
        public IBackupProvider GetIBackupProviderSbl(Lannoto.Vmb.SharedContracts.Data.Config.VirtualMachineBase virtualMachine, Lannoto.Vmb.SharedContracts.Data.Config.BackupLocation backupLocation, ILogProvider logProvider) { return default; }
        /// <summary>
        /// This and the next two boot checks share one shape: no arguments, a null result.
        /// </summary>
        public IBootFromBackupISCSICheck HyperVBootFromBackupIscsiCheck() { return default; }
        public IBootFromBackupISCSICheck ProxmoxBootFromBackupIscsiCheck() { return default; }
        public IBootFromBackupISCSICheck VmwareBootFromBackupIscsiCheck() { return default; }
        /// <summary>
        /// Like the other auto-properties here, holds null until assigned; the setter also accepts
        /// null.
        /// </summary>
        public ICallbackProvider CallbackProvider { get; set; }
        public ICentralMonitoringConsoleProvider CentralMonitoringConsoleProvider { get; set; }
        public ICmcRuleProvider CmcRuleProvider { get; set; }
        /// <summary>
        /// Settable, so an assignment replaces the value for every later reader of this instance.
        /// </summary>
        public IConfig Config { get; set; }
        public IDataProtector DataProtector { get; set; }
        /// <summary>
        /// The empty-string defaults for prefix and overrideGuid never matter, as the body reads
        /// neither.
        /// </summary>
        public IDisposableTemporaryFolderProvider GetIDisposableTempFolderProvider(ILogProvider logProvider = null, string prefix = "", String overrideGuid = "") { return default; }
        public IEmailProvider EmailProvider { get; set; }
        public IErrorReportProvider ErrorReportProvider { get; set; }
        /// <summary>
        /// Returns null; no repository is opened.
        /// </summary>
        public IErrorRepositoryProvider GetIErrorRepositoryProviderInstance() { return default; }
        public IEventLogQueryProvider EventLogQueryProvider { get; set; }
        public IFileLevelRestoreProvider ItemLevelRestoreProvider { get; set; }
        public IFlrDataTransferProvider GetFlrDataTransferProviderInstance() { return default; }
        /// <summary>
        /// Ignores the backup location and returns null, so there is no free-space figure to read.
        /// </summary>
        public IFreeSpaceProvider GetFreeSpaceProvider(Lannoto.Vmb.SharedContracts.Data.Config.BackupLocation backupLocation) { return default; }
        /// <summary>
        /// Like the two host environment methods after it, returns null; the logger the later two
        /// take is ignored.
        /// </summary>
        public IHostEnvironmentProvider GetHyperVLocalHostEnvironmentProvider() { return default; }
        public IHostEnvironmentProvider GetHyperVRemoteEnvironmentProvider(ILogProvider logProvider) { return default; }
        public IHostEnvironmentProvider GetVmwareHostEnvironmentProvider(ILogProvider logProvider) { return default; }
        /// <summary>
        /// The optional logger defaults to null; the parameters, session and manager are all
        /// ignored and the result is null.
        /// </summary>
        public IHyperVBootFromBackupProvider HyperVBootFromBackupProvider(Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters.InstantBootParameters parameters, IStoreRestoreSession restoreSession, IBackupHistoryManager manager, ILogProvider logger = null) { return default; }
        /// <summary>
        /// One of four GetHyperVConfig overloads declared here; the other three close the class,
        /// and every one returns null.
        /// </summary>
        public IHyperVConfig GetHyperVConfig(string configFilePath, ILogProvider logger = null) { return default; }
        public IHyperVRestoreConfigParser HyperVConfigParser { get; set; }
        /// <summary>
        /// Returns null; the logger is unused.
        /// </summary>
        public IHyperVRestoreImport GetHyperVRestoreImportProvider(ILogProvider logProvider) { return default; }
        /// <summary>
        /// This run of settable properties has no default instances, so code that reads one before
        /// assigning it gets null.
        /// </summary>
        public ILannotoUsersProvider LannotoUsersProvider { get; set; }
        public ILicensing LicensingProvider { get; set; }
        public ILogRotationProvider LogRotationProvider { get; set; }
        public IMspConfigurationProvider MspConfigurationProvider { get; set; }
        public INotificationProvider NotificationProvider { get; set; }
        public IPasswordSecurity PasswordSecurity { get; set; }
        public IPathTimestampProvider PathTimestampProvider { get; set; }
        /// <summary>
        /// Same shape as the disposable variant above: optional arguments ignored, null returned.
        /// </summary>
        public IPersistentTemporaryFolderProvider GetIPersistentTempFolderProvider(ILogProvider logProvider = null, string prefix = "", String overrideGuid = "") { return default; }
        /// <summary>
        /// The ConnectionInfo type comes from the SSH.NET library; here it is neither used nor
        /// disposed.
        /// </summary>
        public IProxmoxBootFromBackupOpera ProxmoxBootFromBackupOpera(ConnectionInfo sshConnectionInfo, Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters.InstantBootParameters parameters, IStoreRestoreSession storeRestoreSession) { return default; }
        public IRctUtilities GetRctUtilities(ILogProvider logProvider) { return default; }
        public IReplicationClientStatusProvider ReplicationClientStatusProvider { get; set; }
        public IReplicationSummary ReplicationSummary { get; set; }
        /// <summary>
        /// Two separate auto-properties of the same interface type; assigning one leaves the other
        /// null.
        /// </summary>
        public IRestoreLocator ConfiguredRestoreLocator { get; set; }
        public IRestoreLocator UnconfiguredRestoreLocator { get; set; }
        /// <summary>
        /// This and GetIRotationManager take no arguments and return null on each call.
        /// </summary>
        public IRestoreProvider GetIRestoreProvider() { return default; }
        public IRotationManager GetIRotationManager() { return default; }
        public ISandboxRestoreManager SandboxRestoreManager { get; set; }
        public ISmbProvider SmbProvider { get; set; }
        /// <summary>
        /// The descriptor and token are ignored; cancellation has no effect and the result is null.
        /// </summary>
        public IStartFromScratchProvider GetStartFromScratchProvider(LocationOperationDescriptor operationDescriptor, System.Threading.CancellationToken cancellationToken) { return default; }
        public IStorageBillingProvider StorageBillingProvider { get; set; }
        public IStoreServiceProvider StoreServiceProvider { get; set; }
        public IVhdUtilities VhdUtilities { get; set; }
        public IVirtualMachineLocatorProvider VirtualMachineLocatorProvider { get; set; }
        /// <summary>
        /// A settable property despite its Get prefix, so it is read without parentheses and holds
        /// null until assigned.
        /// </summary>
        public IVmbAllowOperationClient GetVmbAllowOperationClient { get; set; }
        /// <summary>
        /// Returns null for any host, machine or options; nothing is connected.
        /// </summary>
        public IVmwareBackupProvider GetVmwareBackupProvider(ILogProvider logProvider, Lannoto.Vmb.SharedContracts.Data.Config.HostBase host, Lannoto.Vmb.SharedContracts.Data.Config.VirtualMachineBase virtualMachine, IVmwareControllerOptions vmwareControllerOptions) { return default; }
        public IVmwareBootFromBackupProvider VmwareBootFromBackupProvider(Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters.InstantBootParameters parameters, IStoreRestoreSession storeRestoreSession, ILogProvider logger = null) { return default; }
        public IVmwareConfigurationProvider GetVmwareConfigurationProvider() { return default; }
        /// <summary>
        /// Takes a backup provider and credentials but reads neither, returning null.
        /// </summary>
        public IVmwareGuestHelperProvider GetVmwareGuestHelperProvider(Lannoto.Vmb.SharedContracts.Data.Config.HostBase host, Lannoto.Vmb.SharedContracts.Data.Config.VirtualMachineBase virtualMachine, IVmwareBackupProvider vmwareBackupProvider, Lannoto.Vmb.SharedContracts.Data.Config.VmwareGuestCredential config, string tempFolder, ILogProvider logProvider) { return default; }
        public IVmwareGuestServiceProvider GetVmwareGuestServiceProvider(Lannoto.Vmb.SharedContracts.Data.Config.HostBase host, Lannoto.Vmb.SharedContracts.Data.Config.VirtualMachineBase virtualMachine, IVmwareGuestHelperProvider vmwareGuestHelperProvider, IConfig configProvider,ILogProvider logProvider) { return default; }
        /// <summary>
        /// Optional arguments such as destroyVm, defaulting to true, and datastoreName, defaulting
        /// to null, are never read; the MemoryStream passed in is neither read nor disposed.
        /// </summary>
        public IVmwareRestoreProvider GetVmwareRestoreProvider(ILogProvider logProvider, Lannoto.Vmb.SharedContracts.Data.Config.HostBase host, string vmName, System.IO.MemoryStream virtualMachineConfig, bool isNicDisabled, IVmwareControllerOptions vmwareControllerOptions, string datastoreName = null, List<string> includedDisks = null, IDictionary<string, Lannoto.Contracts.Data.DataStructures.LannotoTuple<long, string, int>> diskRestoreSizes = null, bool destroyVm = true) { return default; }
        public IVssMetadataProvider VssMetadataProvider { get; set; }
        /// <summary>
        /// The optional logger is ignored; the result is null.
        /// </summary>
        public IVssRestoreProvider GetVssRestoreProviderInstance(string guid, string restorePath, string vssLogFile, ILogProvider logger = null) { return default; }
        public IWindowsConnectionProvider WindowsConnectionProvider { get; set; }
        /// <summary>
        /// The return type is written with its full namespace rather than through a using
        /// directive; the method returns null for any location.
        /// </summary>
        public RenvaNor.Contracts.CloudStorage.Interfaces.ICloudStorageProvider GetCloudStorageProvider(Lannoto.Vmb.SharedContracts.Data.Config.CloudBackupLocation location, ILogProvider logProvider) { return default; }
        /// <summary>
        /// Returns a null string, not an empty one.
        /// </summary>
        public string GetVssLogPath(string suffix) { return default; }
        /// <summary>
        /// Empty body: the logger passed in is not stored, so later calls see no change.
        /// </summary>
        public void SetDefaultLogger(ILogProvider logProvider) { }
        /// <summary>
        /// Chosen when a HyperVConfigUsageType reason is passed; the reason is ignored.
        /// </summary>
        public IHyperVConfig GetHyperVConfig(string configFilePath, HyperVConfigUsageType reason, ILogProvider logger = null) { return default; }
        /// <summary>
        /// nameOnly is ignored as well; the result is null either way.
        /// </summary>
        public IHyperVConfig GetHyperVConfig(string configFilePath, bool nameOnly, ILogProvider logger = null) { return default; }
        /// <summary>
        /// Two strings, name and guid, select this overload over the file-path ones; it still
        /// returns null.
        /// </summary>
        public IHyperVConfig GetHyperVConfig(string name, string guid, ILogProvider logger = null) { return default; }
    }
}
