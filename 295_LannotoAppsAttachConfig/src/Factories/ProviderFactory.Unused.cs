// The members of 242's IProviderFactory that attaching a configuration does not use: as the
// factory's other unused members, get-only properties that stay null or methods that throw.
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

namespace Lannoto.Apps.AttachConfig.Factories
{
    public partial class ProviderFactory
    {
        public IBackupHistoryManager GetIBackupHistoryManagerInstanceSbl(IStoreQueryOperation storeQueryOperation, EntityIdentifier entity, string workingDirectory, string fileName, System.Threading.CancellationToken cancellationToken) => throw new NotSupportedException();
        public IBackupProvider GetIBackupProviderSbl(Lannoto.Vmb.SharedContracts.Data.Config.VirtualMachineBase virtualMachine, Lannoto.Vmb.SharedContracts.Data.Config.BackupLocation backupLocation, ILogProvider logProvider) => throw new NotSupportedException();
        public IBootFromBackupISCSICheck ProxmoxBootFromBackupIscsiCheck() => throw new NotSupportedException();
        public IFreeSpaceProvider GetFreeSpaceProvider(Lannoto.Vmb.SharedContracts.Data.Config.BackupLocation backupLocation) => throw new NotSupportedException();
        public IHyperVBootFromBackupProvider HyperVBootFromBackupProvider(Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters.InstantBootParameters parameters, IStoreRestoreSession restoreSession, IBackupHistoryManager manager, ILogProvider logger = null) => throw new NotSupportedException();
        public IProxmoxBootFromBackupOpera ProxmoxBootFromBackupOpera(ConnectionInfo sshConnectionInfo, Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters.InstantBootParameters parameters, IStoreRestoreSession storeRestoreSession) => throw new NotSupportedException();
        public IRestoreLocator ConfiguredRestoreLocator { get; }
        public IRestoreLocator UnconfiguredRestoreLocator { get; }
        public IRestoreProvider GetIRestoreProvider() => throw new NotSupportedException();
        public IStartFromScratchProvider GetStartFromScratchProvider(LocationOperationDescriptor operationDescriptor, System.Threading.CancellationToken cancellationToken) => throw new NotSupportedException();
        public IStoreServiceProvider StoreServiceProvider { get; }
        public IVmwareBackupProvider GetVmwareBackupProvider(ILogProvider logProvider, Lannoto.Vmb.SharedContracts.Data.Config.HostBase host, Lannoto.Vmb.SharedContracts.Data.Config.VirtualMachineBase virtualMachine, IVmwareControllerOptions vmwareControllerOptions) => throw new NotSupportedException();
        public IVmwareBootFromBackupProvider VmwareBootFromBackupProvider(Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters.InstantBootParameters parameters, IStoreRestoreSession storeRestoreSession, ILogProvider logger = null) => throw new NotSupportedException();
        public IVmwareGuestHelperProvider GetVmwareGuestHelperProvider(Lannoto.Vmb.SharedContracts.Data.Config.HostBase host, Lannoto.Vmb.SharedContracts.Data.Config.VirtualMachineBase virtualMachine, IVmwareBackupProvider vmwareBackupProvider, Lannoto.Vmb.SharedContracts.Data.Config.VmwareGuestCredential config, string tempFolder, ILogProvider logProvider) => throw new NotSupportedException();
        public IVmwareGuestServiceProvider GetVmwareGuestServiceProvider(Lannoto.Vmb.SharedContracts.Data.Config.HostBase host, Lannoto.Vmb.SharedContracts.Data.Config.VirtualMachineBase virtualMachine, IVmwareGuestHelperProvider vmwareGuestHelperProvider, IConfig configProvider,ILogProvider logProvider) => throw new NotSupportedException();
        public IVmwareRestoreProvider GetVmwareRestoreProvider(ILogProvider logProvider, Lannoto.Vmb.SharedContracts.Data.Config.HostBase host, string vmName, System.IO.MemoryStream virtualMachineConfig, bool isNicDisabled, IVmwareControllerOptions vmwareControllerOptions, string datastoreName = null, List<string> includedDisks = null, IDictionary<string, Lannoto.Contracts.Data.DataStructures.LannotoTuple<long, string, int>> diskRestoreSizes = null, bool destroyVm = true) => throw new NotSupportedException();
        public RenvaNor.Contracts.CloudStorage.Interfaces.ICloudStorageProvider GetCloudStorageProvider(Lannoto.Vmb.SharedContracts.Data.Config.CloudBackupLocation location, ILogProvider logProvider) => throw new NotSupportedException();
    }
}
