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
using Lannoto.Contracts;
using Lannoto.Contracts.Interfaces;
using Data = Lannoto.Contracts.Data;

namespace Lannoto.Tools.OptimizeStorageTool
{
    /// <summary>
    /// The members of Lannoto.Contracts.Interfaces.IProviderFactory that storage optimization does not use: properties
    /// give null (or the default value) and methods throw NotSupportedException.
    /// </summary>
    public partial class OptimizeStorageToolProviderFactory
    {
        string Lannoto.Contracts.Interfaces.IProviderFactory.GetVssLogPath(string suffix)
        {
            throw new NotSupportedException();
        }

        ICallbackProvider Lannoto.Contracts.Interfaces.IProviderFactory.CallbackProvider { get { return default; } }

        RenvaNor.Contracts.CloudStorage.Interfaces.ICloudStorageProvider Lannoto.Contracts.Interfaces.IProviderFactory.GetCloudStorageProvider(Vmb.SharedContracts.Data.Config.CloudBackupLocation location, ILogProvider logProvider)
        {
            throw new NotSupportedException();
        }

        IDataProtector Lannoto.Contracts.Interfaces.IProviderFactory.DataProtector { get { return default; } }

        IPasswordSecurity Lannoto.Contracts.Interfaces.IProviderFactory.PasswordSecurity { get { return default; } }

        IDatabase Lannoto.Contracts.Interfaces.IProviderFactory.GetIDatabaseInstance(Common.Tracing.Sources.ITraceSource traceSource)
        {
            throw new NotSupportedException();
        }

        ISmbProvider Lannoto.Contracts.Interfaces.IProviderFactory.SmbProvider { get { return default; } }

        IVmbAllowOperationClient Lannoto.Contracts.Interfaces.IProviderFactory.GetVmbAllowOperationClient { get { return default; } }

        IPersistentTemporaryFolderProvider Lannoto.Contracts.Interfaces.IProviderFactory.GetIPersistentTempFolderProvider(ILogProvider logProvider, string prefix, String overrideGuid)
        {
            throw new NotSupportedException();
        }

        IVSphereEnvironmentProvider Lannoto.Contracts.Interfaces.IProviderFactory.VSphereEnvironmentProvider { get { return default; } }

        IAgentEnvironmentProvider Lannoto.Contracts.Interfaces.IProviderFactory.AgentEnvironmentProvider { get { return default; } }

        IWindowsConnectionProvider Lannoto.Contracts.Interfaces.IProviderFactory.WindowsConnectionProvider { get { return default; } }

        IWindowsServiceProvider Lannoto.Contracts.Interfaces.IProviderFactory.WindowsServiceProvider { get { return default; } }

        IVirtualMachineLocatorProvider Lannoto.Contracts.Interfaces.IProviderFactory.VirtualMachineLocatorProvider { get { return default; } }

        IReplicationSummary Lannoto.Contracts.Interfaces.IProviderFactory.ReplicationSummary { get { return default; } }

        IConfig Lannoto.Contracts.Interfaces.IProviderFactory.Config { get { return default; } }

        IScheduleSearcher Lannoto.Contracts.Interfaces.IProviderFactory.ScheduleSearcher { get { return default; } }

        IArchivedJobProvider Lannoto.Contracts.Interfaces.IProviderFactory.ArchivedJobProvider { get { return default; } }

        IErrorRepositoryProvider Lannoto.Contracts.Interfaces.IProviderFactory.ErrorRepositoryProvider { get { return default; } }

        ISuccessfulSandboxRestoreProvider Lannoto.Contracts.Interfaces.IProviderFactory.SuccessfulSandboxRestoreProvider { get { return default; } }

        IEmailProvider Lannoto.Contracts.Interfaces.IProviderFactory.EmailProvider { get { return default; } }

        INotificationProvider Lannoto.Contracts.Interfaces.IProviderFactory.NotificationProvider { get { return default; } }

        IVirtualMachineSummaryProvider Lannoto.Contracts.Interfaces.IProviderFactory.VirtualMachineSummaryProvider { get { return default; } }

        IAllowedUsersManager Lannoto.Contracts.Interfaces.IProviderFactory.AllowedUsersManager { get { return default; } }

        IBackupAgentInstallerProvider Lannoto.Contracts.Interfaces.IProviderFactory.BackupAgentInstallerProvider { get { return default; } }

        IInstantBootManagerProvider Lannoto.Contracts.Interfaces.IProviderFactory.InstantBootManagerProvider { get { return default; } }

        IChartsProvider Lannoto.Contracts.Interfaces.IProviderFactory.ChartsProvider { get { return default; } }

        IStorageBillingProvider Lannoto.Contracts.Interfaces.IProviderFactory.StorageBillingProvider { get { return default; } }

        ILogRotationProvider Lannoto.Contracts.Interfaces.IProviderFactory.LogRotationProvider { get { return default; } }

        IVmwareGuestHelperProvider Lannoto.Contracts.Interfaces.IProviderFactory.GetVmwareGuestHelperProvider(Vmb.SharedContracts.Data.Config.HostBase host, Vmb.SharedContracts.Data.Config.VirtualMachineBase virtualMachine, IVmwareBackupProvider vmwareBackupProvider, Vmb.SharedContracts.Data.Config.VmwareGuestCredential config, string tempFolder, ILogProvider logProvider)
        {
            throw new NotSupportedException();
        }

        IVmwareGuestServiceProvider Lannoto.Contracts.Interfaces.IProviderFactory.GetVmwareGuestServiceProvider(Vmb.SharedContracts.Data.Config.HostBase host, Vmb.SharedContracts.Data.Config.VirtualMachineBase virtualMachine, IVmwareGuestHelperProvider vmwareGuestHelperProvider, IConfig configProvider, ILogProvider logProvider)
        {
            throw new NotSupportedException();
        }

        IMspProvider Lannoto.Contracts.Interfaces.IProviderFactory.MspProvider { get { return default; } }

        IMspConfigurationProvider Lannoto.Contracts.Interfaces.IProviderFactory.MspConfigurationProvider { get { return default; } }

        ILicensing Lannoto.Contracts.Interfaces.IProviderFactory.LicensingProvider { get { return default; } }

        IErrorReportProvider Lannoto.Contracts.Interfaces.IProviderFactory.ErrorReportProvider { get { return default; } }

        IFileLevelRestoreProvider Lannoto.Contracts.Interfaces.IProviderFactory.ItemLevelRestoreProvider { get { return default; } }

        IVhdxUtils Lannoto.Contracts.Interfaces.IProviderFactory.VhdxUtils { get { return default; } }

        IActiveDirectory Lannoto.Contracts.Interfaces.IProviderFactory.ActiveDirectoryProvider { get { return default; } }

        IBackupHistoryManager Lannoto.Contracts.Interfaces.IProviderFactory.GetIBackupHistoryManagerInstance(string backupFolderPath, string workingDirectory, string fileName, ILogProvider logger)
        {
            throw new NotSupportedException();
        }

        IBackupHistoryManager Lannoto.Contracts.Interfaces.IProviderFactory.GetIBackupHistoryManagerInstanceSbl(IStoreQueryOperation storeQueryOperation, EntityIdentifier entity, string workingDirectory, string fileName, System.Threading.CancellationToken cancellationToken)
        {
            throw new NotSupportedException();
        }

        IBackupProvider Lannoto.Contracts.Interfaces.IProviderFactory.GetIBackupProviderSbl(Vmb.SharedContracts.Data.Config.VirtualMachineBase virtualMachine, Vmb.SharedContracts.Data.Config.BackupLocation backupLocation, ILogProvider logProvider)
        {
            throw new NotSupportedException();
        }

        IRestoreProvider Lannoto.Contracts.Interfaces.IProviderFactory.GetIRestoreProvider()
        {
            throw new NotSupportedException();
        }

        IBackupPathProviderV7 Lannoto.Contracts.Interfaces.IProviderFactory.BackupPathProviderV7 { get { return default; } }

        IHostEnvironmentProvider Lannoto.Contracts.Interfaces.IProviderFactory.GetVmwareHostEnvironmentProvider(ILogProvider logProvider)
        {
            throw new NotSupportedException();
        }

        IHostEnvironmentProvider Lannoto.Contracts.Interfaces.IProviderFactory.GetHyperVLocalHostEnvironmentProvider()
        {
            throw new NotSupportedException();
        }

        IHostEnvironmentProvider Lannoto.Contracts.Interfaces.IProviderFactory.GetHyperVRemoteEnvironmentProvider(ILogProvider logProvider)
        {
            throw new NotSupportedException();
        }

        ISandboxRestoreManager Lannoto.Contracts.Interfaces.IProviderFactory.SandboxRestoreManager { get { return default; } }

        IErrorRepositoryProvider Lannoto.Contracts.Interfaces.IProviderFactory.GetIErrorRepositoryProviderInstance()
        {
            throw new NotSupportedException();
        }

        IAllowedUsersManager Lannoto.Contracts.Interfaces.IProviderFactory.GetIAllowedUsersManagerInstance()
        {
            throw new NotSupportedException();
        }

        IVmwareBackupProvider Lannoto.Contracts.Interfaces.IProviderFactory.GetVmwareBackupProvider(ILogProvider logProvider, Vmb.SharedContracts.Data.Config.HostBase host, Vmb.SharedContracts.Data.Config.VirtualMachineBase virtualMachine, IVmwareControllerOptions vmwareControllerOptions)
        {
            throw new NotSupportedException();
        }

        IVmwareRestoreProvider Lannoto.Contracts.Interfaces.IProviderFactory.GetVmwareRestoreProvider(ILogProvider logProvider, Vmb.SharedContracts.Data.Config.HostBase host, string vmName, System.IO.MemoryStream virtualMachineConfig, bool isNicDisabled, IVmwareControllerOptions vmwareControllerOptions, string datastoreName, List<string> includedDisks, IDictionary<string, Data.DataStructures.LannotoTuple<long, string, int>> diskRestoreSizes, bool destroyVm)
        {
            throw new NotSupportedException();
        }

        IVmwareConfigurationProvider Lannoto.Contracts.Interfaces.IProviderFactory.GetVmwareConfigurationProvider()
        {
            throw new NotSupportedException();
        }

        IRestoreLocator Lannoto.Contracts.Interfaces.IProviderFactory.ConfiguredRestoreLocator { get { return default; } }

        IRestoreLocator Lannoto.Contracts.Interfaces.IProviderFactory.UnconfiguredRestoreLocator { get { return default; } }

        IVssMetadataProvider Lannoto.Contracts.Interfaces.IProviderFactory.VssMetadataProvider { get { return default; } }

        IFlrDataTransferProvider Lannoto.Contracts.Interfaces.IProviderFactory.GetFlrDataTransferProviderInstance()
        {
            throw new NotSupportedException();
        }

        IVssRestoreProvider Lannoto.Contracts.Interfaces.IProviderFactory.GetVssRestoreProviderInstance(string guid, string restorePath, string vssLogFile, ILogProvider logger)
        {
            throw new NotSupportedException();
        }

        IHyperVConfig Lannoto.Contracts.Interfaces.IProviderFactory.GetHyperVConfig(string configFilePath, ILogProvider logger)
        {
            throw new NotSupportedException();
        }

        IHyperVConfig Lannoto.Contracts.Interfaces.IProviderFactory.GetHyperVConfig(string configFilePath, HyperVConfigUsageType reason, ILogProvider logger)
        {
            throw new NotSupportedException();
        }

        IHyperVConfig Lannoto.Contracts.Interfaces.IProviderFactory.GetHyperVConfig(string configFilePath, bool nameOnly, ILogProvider logger)
        {
            throw new NotSupportedException();
        }

        IHyperVConfig Lannoto.Contracts.Interfaces.IProviderFactory.GetHyperVConfig(string name, string guid, ILogProvider logger)
        {
            throw new NotSupportedException();
        }

        IRctUtilities Lannoto.Contracts.Interfaces.IProviderFactory.GetRctUtilities(ILogProvider logProvider)
        {
            throw new NotSupportedException();
        }

        IHyperVRestoreImport Lannoto.Contracts.Interfaces.IProviderFactory.GetHyperVRestoreImportProvider(ILogProvider logProvider)
        {
            throw new NotSupportedException();
        }

        IHyperVRestoreConfigParser Lannoto.Contracts.Interfaces.IProviderFactory.HyperVConfigParser { get { return default; } }

        ILannotoUsersProvider Lannoto.Contracts.Interfaces.IProviderFactory.LannotoUsersProvider { get { return default; } }

        IAllowedOperationProvider Lannoto.Contracts.Interfaces.IProviderFactory.GetAllowedOperationProviderInstance(ILogProvider logProvider)
        {
            throw new NotSupportedException();
        }

        IFreeSpaceProvider Lannoto.Contracts.Interfaces.IProviderFactory.GetFreeSpaceProvider(Vmb.SharedContracts.Data.Config.BackupLocation backupLocation)
        {
            throw new NotSupportedException();
        }

        IVhdUtilities Lannoto.Contracts.Interfaces.IProviderFactory.VhdUtilities { get { return default; } }

        IDataVerificationDatabaseProvider Lannoto.Contracts.Interfaces.IProviderFactory.DataVerificationDatabaseProvider { get { return default; } }

        IVmwareBootFromBackupProvider Lannoto.Contracts.Interfaces.IProviderFactory.VmwareBootFromBackupProvider(Vmb.SharedContracts.Data.Jobs.OperationParameters.InstantBootParameters parameters, IStoreRestoreSession storeRestoreSession, ILogProvider logger)
        {
            throw new NotSupportedException();
        }

        IProxmoxBootFromBackupOpera Lannoto.Contracts.Interfaces.IProviderFactory.ProxmoxBootFromBackupOpera(ConnectionInfo sshConnectionInfo, Vmb.SharedContracts.Data.Jobs.OperationParameters.InstantBootParameters parameters, IStoreRestoreSession storeRestoreSession)
        {
            throw new NotSupportedException();
        }

        IBootFromBackupISCSICheck Lannoto.Contracts.Interfaces.IProviderFactory.VmwareBootFromBackupIscsiCheck()
        {
            throw new NotSupportedException();
        }

        IBootFromBackupISCSICheck Lannoto.Contracts.Interfaces.IProviderFactory.ProxmoxBootFromBackupIscsiCheck()
        {
            throw new NotSupportedException();
        }

        IHyperVBootFromBackupProvider Lannoto.Contracts.Interfaces.IProviderFactory.HyperVBootFromBackupProvider(Vmb.SharedContracts.Data.Jobs.OperationParameters.InstantBootParameters parameters, IStoreRestoreSession restoreSession, IBackupHistoryManager manager, ILogProvider logger)
        {
            throw new NotSupportedException();
        }

        IBootFromBackupISCSICheck Lannoto.Contracts.Interfaces.IProviderFactory.HyperVBootFromBackupIscsiCheck()
        {
            throw new NotSupportedException();
        }

        IStoreServiceProvider Lannoto.Contracts.Interfaces.IProviderFactory.StoreServiceProvider { get { return default; } }

        IEventLogQueryProvider Lannoto.Contracts.Interfaces.IProviderFactory.EventLogQueryProvider { get { return default; } }

        ICmcRuleProvider Lannoto.Contracts.Interfaces.IProviderFactory.CmcRuleProvider { get { return default; } }

        IConfigBackupProvider Lannoto.Contracts.Interfaces.IProviderFactory.ConfigBackupProvider { get { return default; } }

        ICentralMonitoringConsoleProvider Lannoto.Contracts.Interfaces.IProviderFactory.CentralMonitoringConsoleProvider { get { return default; } }

        IReplicationClientStatusProvider Lannoto.Contracts.Interfaces.IProviderFactory.ReplicationClientStatusProvider { get { return default; } }

        IStartFromScratchProvider Lannoto.Contracts.Interfaces.IProviderFactory.GetStartFromScratchProvider(LocationOperationDescriptor operationDescriptor, System.Threading.CancellationToken cancellationToken)
        {
            throw new NotSupportedException();
        }
    }
}
