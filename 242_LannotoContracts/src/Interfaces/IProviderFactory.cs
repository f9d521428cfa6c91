/*
 * Gathers the program's services behind one factory. Members that need no context are get-only
 * properties such as Config, DriveProvider or LicensingProvider. Members that need context are
 * methods taking the host, virtual machine, backup location, store session, logger or cancellation
 * token they work with. Some results can be passed into other calls here: an IVmwareBackupProvider
 * goes into the VMware guest helper, that helper goes into the guest service provider, and an
 * IBackupHistoryManager goes into the Hyper-V boot-from-backup provider. Logger arguments often
 * default to null.
 */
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

namespace Lannoto.Contracts.Interfaces
{
    // ReSharper disable once InconsistentNaming
    public interface IProviderFactory
    {
        String ProductVersion { get; }

        /// <summary>
        /// Helper Method to get the folder path for log files used in VSS Ops 
        /// </summary>      
        /// <param name="suffix">additional folder suffix</param>
        string GetVssLogPath(string suffix);

        ICallbackProvider CallbackProvider { get; }
        IDataProtector DataProtector { get; }
        IPasswordSecurity PasswordSecurity { get; }
        /// <summary>
        /// The database handle is the one member here that takes a trace source, so each caller
        /// supplies its own tracing source rather than a logger.
        /// </summary>
        IDatabase GetIDatabaseInstance(Common.Tracing.Sources.ITraceSource traceSource);
        IDriveProvider DriveProvider { get; }
        IBackupLocationPoolManager BackupLocationPoolManager { get; }

        ISmbProvider SmbProvider { get; }
        /// <summary>
        /// Despite its Get prefix this is a property, so it is read without parentheses or
        /// arguments.
        /// </summary>
        IVmbAllowOperationClient GetVmbAllowOperationClient { get; }

        IProductBrandManager ProductBrandManager { get; }
        IProfileFolderProvider ProfileFolderProvider { get; }

        /// <summary>
        /// Both temporary-folder factories share one parameter list: an optional logger that
        /// defaults to null, and a folder-name prefix and GUID override that both default to empty
        /// strings. They differ only in returning a disposable or a persistent folder provider.
        /// </summary>
        IDisposableTemporaryFolderProvider GetIDisposableTempFolderProvider(ILogProvider logProvider = null, string prefix = "", String overrideGuid = "");
        IPersistentTemporaryFolderProvider GetIPersistentTempFolderProvider(ILogProvider logProvider = null, string prefix = "", String overrideGuid = "");

        IRotationManager GetIRotationManager();

        IPathTimestampProvider PathTimestampProvider { get; }
        IVSphereEnvironmentProvider VSphereEnvironmentProvider { get; }
        IAgentEnvironmentProvider AgentEnvironmentProvider { get; }
        IWindowsConnectionProvider WindowsConnectionProvider { get; }
        IWindowsServiceProvider WindowsServiceProvider { get; }
        IVirtualMachineLocatorProvider VirtualMachineLocatorProvider { get; }
        IReplicationSummary ReplicationSummary { get; }
        /// <summary>
        /// IConfig from this property is the same type GetVmwareGuestServiceProvider asks for as
        /// configProvider.
        /// </summary>
        IConfig Config { get; }
        /// <summary>
        /// Cloud storage client for one cloud backup location; the account details go with each call.
        /// </summary>
        RenvaNor.Contracts.CloudStorage.Interfaces.ICloudStorageProvider GetCloudStorageProvider(Vmb.SharedContracts.Data.Config.CloudBackupLocation location, ILogProvider logProvider);
        IScheduleSearcher ScheduleSearcher { get; }
        IArchivedJobProvider ArchivedJobProvider { get; }
        IErrorRepositoryProvider ErrorRepositoryProvider { get; }
        ISuccessfulSandboxRestoreProvider SuccessfulSandboxRestoreProvider { get; }
        IEmailProvider EmailProvider { get; }
        INotificationProvider NotificationProvider { get; }
        IVirtualMachineSummaryProvider VirtualMachineSummaryProvider { get; }
        IAllowedUsersManager AllowedUsersManager { get; }
        IBackupAgentInstallerProvider BackupAgentInstallerProvider { get; }
        IInstantBootManagerProvider InstantBootManagerProvider { get; }

        IChartsProvider ChartsProvider { get; }
        IStorageBillingProvider StorageBillingProvider { get; }


        ILogRotationProvider LogRotationProvider { get; }



        /// <summary>
        /// Needs an IVmwareBackupProvider, such as one from GetVmwareBackupProvider, along with the
        /// host, virtual machine, guest credentials and a temp folder.
        /// </summary>
        IVmwareGuestHelperProvider GetVmwareGuestHelperProvider(Vmb.SharedContracts.Data.Config.HostBase host,
            Vmb.SharedContracts.Data.Config.VirtualMachineBase virtualMachine, IVmwareBackupProvider vmwareBackupProvider,
            Vmb.SharedContracts.Data.Config.VmwareGuestCredential config, string tempFolder, ILogProvider logProvider);

        /// <summary>
        /// Takes an IVmwareGuestHelperProvider, such as the one GetVmwareGuestHelperProvider
        /// returns, so a helper has to exist before this provider can be built.
        /// </summary>
        IVmwareGuestServiceProvider GetVmwareGuestServiceProvider(Vmb.SharedContracts.Data.Config.HostBase host,
            Vmb.SharedContracts.Data.Config.VirtualMachineBase virtualMachine, IVmwareGuestHelperProvider vmwareGuestHelperProvider,
             IConfig configProvider,ILogProvider logProvider);

        IMspProvider MspProvider { get; }
        IMspConfigurationProvider MspConfigurationProvider { get; }
        ILicensing LicensingProvider { get; }
        IErrorReportProvider ErrorReportProvider { get; }


        IFileLevelRestoreProvider ItemLevelRestoreProvider { get; }
        IVhdxUtils VhdxUtils { get; }
        /// <summary>
        /// Pairs with DefaultLogger, which has only a getter, so the default logger can be replaced
        /// only through this method.
        /// </summary>
        void SetDefaultLogger(ILogProvider logProvider);
        ILogProvider DefaultLogger { get; }
        IActiveDirectory ActiveDirectoryProvider { get; }
        /// <summary>
        /// There are two ways to obtain a history manager. This one takes a backup folder path and
        /// a logger; the Sbl overload below takes a store query operation, an EntityIdentifier and
        /// a cancellation token. Both also take a working directory and a file name.
        /// </summary>
        IBackupHistoryManager GetIBackupHistoryManagerInstance(string backupFolderPath,
            string workingDirectory, string fileName, ILogProvider logger);

        IBackupHistoryManager GetIBackupHistoryManagerInstanceSbl(IStoreQueryOperation storeQueryOperation,
            EntityIdentifier entity, string workingDirectory, string fileName, System.Threading.CancellationToken cancellationToken);

        /// <summary>
        /// Takes a virtual machine and a backup location plus a logger, rather than a folder path.
        /// </summary>
        IBackupProvider GetIBackupProviderSbl(Vmb.SharedContracts.Data.Config.VirtualMachineBase virtualMachine, Vmb.SharedContracts.Data.Config.BackupLocation backupLocation, ILogProvider logProvider);

        IRestoreProvider GetIRestoreProvider();
        IBackupPathProviderV7 BackupPathProviderV7 { get;}


        /// <summary>
        /// The VMware and remote Hyper-V environment providers take a logger; the local Hyper-V one
        /// takes no arguments.
        /// </summary>
        IHostEnvironmentProvider GetVmwareHostEnvironmentProvider(ILogProvider logProvider);
        IHostEnvironmentProvider GetHyperVLocalHostEnvironmentProvider();
        IHostEnvironmentProvider GetHyperVRemoteEnvironmentProvider(ILogProvider logProvider);

        ISandboxRestoreManager SandboxRestoreManager { get;}

        /// <summary>
        /// Method forms of the ErrorRepositoryProvider and AllowedUsersManager properties, with the
        /// same return types and no arguments.
        /// </summary>
        IErrorRepositoryProvider GetIErrorRepositoryProviderInstance();

        IAllowedUsersManager GetIAllowedUsersManagerInstance();

        IVmwareBackupProvider GetVmwareBackupProvider(ILogProvider logProvider, Vmb.SharedContracts.Data.Config.HostBase host, Vmb.SharedContracts.Data.Config.VirtualMachineBase virtualMachine, IVmwareControllerOptions vmwareControllerOptions);

        /// <summary>
        /// The virtual machine's configuration comes in as a MemoryStream. datastoreName,
        /// includedDisks and diskRestoreSizes default to null, while destroyVm defaults to true, so
        /// a caller must pass false to turn it off.
        /// </summary>
        IVmwareRestoreProvider GetVmwareRestoreProvider(ILogProvider logProvider, Vmb.SharedContracts.Data.Config.HostBase host, string vmName, System.IO.MemoryStream virtualMachineConfig, bool isNicDisabled, IVmwareControllerOptions vmwareControllerOptions, string datastoreName = null, List<string> includedDisks = null, IDictionary<string, Data.DataStructures.LannotoTuple<long, string, int>> diskRestoreSizes = null, bool destroyVm = true);
        IVmwareConfigurationProvider GetVmwareConfigurationProvider();

        /// <summary>
        /// Two separate restore locators, configured and unconfigured, share the IRestoreLocator
        /// type.
        /// </summary>
        IRestoreLocator ConfiguredRestoreLocator { get;}
        IRestoreLocator UnconfiguredRestoreLocator { get; }
        IVssMetadataProvider VssMetadataProvider { get; }

        IFlrDataTransferProvider GetFlrDataTransferProviderInstance();
        IVssRestoreProvider GetVssRestoreProviderInstance(string guid, string restorePath, string vssLogFile, ILogProvider logger = null);

        /// <summary>
        /// Four overloads build an IHyperVConfig: three from a configuration file path (plain, with
        /// a HyperVConfigUsageType, or with a nameOnly flag) and one from a name and a GUID. The
        /// type of the second argument picks the overload, and the logger is optional in all four.
        /// </summary>
        IHyperVConfig GetHyperVConfig(string configFilePath, ILogProvider logger = null);
        IHyperVConfig GetHyperVConfig(string configFilePath, HyperVConfigUsageType reason, ILogProvider logger = null);
        IHyperVConfig GetHyperVConfig(string configFilePath, bool nameOnly, ILogProvider logger = null);
        IHyperVConfig GetHyperVConfig(string name, string guid, ILogProvider logger = null);

        IRctUtilities GetRctUtilities(ILogProvider logProvider);

        IHyperVRestoreImport GetHyperVRestoreImportProvider(ILogProvider logProvider);
        IHyperVRestoreConfigParser HyperVConfigParser { get; }

        ILannotoUsersProvider LannotoUsersProvider { get; }


        /// <summary>
        /// Call to get instance of IAllowedOperationProvider.
        /// </summary>
        IAllowedOperationProvider GetAllowedOperationProviderInstance(ILogProvider logProvider);

        /// <summary>
        /// Get instance of IFreeSpaceProvider
        /// </summary>
        IFreeSpaceProvider GetFreeSpaceProvider(Vmb.SharedContracts.Data.Config.BackupLocation backupLocation);

        IVhdUtilities VhdUtilities { get; }


        IDataVerificationDatabaseProvider DataVerificationDatabaseProvider { get;}

        /// <summary>
        /// The three boot-from-backup members all take InstantBootParameters and an
        /// IStoreRestoreSession. The Proxmox one also needs an SSH.NET ConnectionInfo and takes no
        /// logger. The Hyper-V one also needs an IBackupHistoryManager, such as one from
        /// GetIBackupHistoryManagerInstance. Each platform has its own argument-free
        /// IBootFromBackupISCSICheck method.
        /// </summary>
        IVmwareBootFromBackupProvider VmwareBootFromBackupProvider(Vmb.SharedContracts.Data.Jobs.OperationParameters.InstantBootParameters parameters, IStoreRestoreSession storeRestoreSession, ILogProvider logger = null);

        IProxmoxBootFromBackupOpera ProxmoxBootFromBackupOpera(ConnectionInfo sshConnectionInfo, Vmb.SharedContracts.Data.Jobs.OperationParameters.InstantBootParameters parameters, IStoreRestoreSession storeRestoreSession);

        IBootFromBackupISCSICheck VmwareBootFromBackupIscsiCheck();

        IBootFromBackupISCSICheck ProxmoxBootFromBackupIscsiCheck();

        IHyperVBootFromBackupProvider HyperVBootFromBackupProvider(Vmb.SharedContracts.Data.Jobs.OperationParameters.InstantBootParameters parameters, IStoreRestoreSession restoreSession, IBackupHistoryManager manager, ILogProvider logger = null);

        IBootFromBackupISCSICheck HyperVBootFromBackupIscsiCheck();
        IStoreServiceProvider StoreServiceProvider { get; }
        IEventLogQueryProvider EventLogQueryProvider { get; }
        ICmcRuleProvider CmcRuleProvider { get; }

        IConfigBackupProvider ConfigBackupProvider { get; }
        ICentralMonitoringConsoleProvider CentralMonitoringConsoleProvider { get; }

        IReplicationClientStatusProvider ReplicationClientStatusProvider { get; }
        /// <summary>
        /// Takes a LocationOperationDescriptor and a cancellation token when the provider is
        /// created, unlike the argument-free provider properties.
        /// </summary>
        IStartFromScratchProvider GetStartFromScratchProvider(LocationOperationDescriptor operationDescriptor, System.Threading.CancellationToken cancellationToken);
    }
}
