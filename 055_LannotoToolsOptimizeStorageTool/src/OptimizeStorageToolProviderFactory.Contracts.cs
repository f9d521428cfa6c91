/*
 * Gives the storage optimization tool inert implementations of the remaining IProviderFactory
 * members. Each member is implemented explicitly, so it can be reached only through an
 * IProviderFactory reference and never through the class type. A caller can read any of these
 * properties without an exception, but it gets null for every interface type and must check for
 * it. Any of these methods ends in NotSupportedException whatever arguments it receives, because
 * no argument is examined first.
 */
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
using Lannoto.Contracts;
using Lannoto.Contracts.Interfaces;
using Data = Lannoto.Contracts.Data;

namespace Lannoto.Tools.OptimizeStorageTool
{
    /// <summary>
    /// The members of Lannoto.Contracts.IProviderFactory that storage optimization does not use: properties
    /// give null (or the default value) and methods throw NotSupportedException.
    /// </summary>
    public partial class OptimizeStorageToolProviderFactory
    {
        /// <summary>
        /// Throws before the location is read, so a null location also gives NotSupportedException
        /// rather than an argument exception.
        /// </summary>
        ICloudStorageProvider Lannoto.Contracts.IProviderFactory.GetCloudStorageProvider(CloudBackupLocation location)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// No instance is created or cached, so every read yields null and nothing needs disposing.
        /// </summary>
        IVhdxUtils Lannoto.Contracts.IProviderFactory.VhdxUtils { get { return default; } }

        /// <summary>
        /// The log provider and VMware backup provider passed in are neither stored nor disposed;
        /// the caller keeps ownership of them.
        /// </summary>
        IVmwareGuestHelperProvider Lannoto.Contracts.IProviderFactory.GetVmwareGuestHelperProvider(Host host, VirtualMachine virtualMachine, IVmwareBackupProvider vmwareBackupProvider, string tempFolder, ILogProvider logProvider)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// All three GetControllerLogger overloads throw, so whether a Job, a JobGroup or a string
        /// identifier is passed makes no difference.
        /// </summary>
        ILogProvider Lannoto.Contracts.IProviderFactory.GetControllerLogger(Job job, DateTime timestamp)
        {
            throw new NotSupportedException();
        }

        ILogProvider Lannoto.Contracts.IProviderFactory.GetControllerLogger(JobGroup job, DateTime timestamp)
        {
            throw new NotSupportedException();
        }

        ILogProvider Lannoto.Contracts.IProviderFactory.GetControllerLogger(string identifier, string subfolderPath)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Throws instead of returning a path, so no null or empty path can reach file operations
        /// from here.
        /// </summary>
        string Lannoto.Contracts.IProviderFactory.GetVssLogPath(string suffix)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Callers that dereference this directly get a NullReferenceException; only
        /// null-conditional access survives.
        /// </summary>
        ICallbackProvider Lannoto.Contracts.IProviderFactory.CallbackProvider { get { return default; } }

        IActiveDirectory Lannoto.Contracts.IProviderFactory.ActiveDirectoryProvider { get { return default; } }

        /// <summary>
        /// DataProtector and PasswordSecurity are both null, so nothing can protect data or check
        /// passwords through this factory.
        /// </summary>
        IDataProtector Lannoto.Contracts.IProviderFactory.DataProtector { get { return default; } }

        IPasswordSecurity Lannoto.Contracts.IProviderFactory.PasswordSecurity { get { return default; } }

        /// <summary>
        /// Throws before any connection is made, so no database handle is ever opened by this
        /// member.
        /// </summary>
        IDatabase Lannoto.Contracts.IProviderFactory.GetIDatabaseInstance()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The SMB provider and the remote file transfer client, server and tester are all null.
        /// </summary>
        ISmbProvider Lannoto.Contracts.IProviderFactory.SmbProvider { get { return default; } }

        IRemoteFileTransferClient Lannoto.Contracts.IProviderFactory.RemoteFileTransferClient { get { return default; } }

        IRemoteFileTransferServer Lannoto.Contracts.IProviderFactory.RemoteFileTransferServer { get { return default; } }

        IRemoteTransferTester Lannoto.Contracts.IProviderFactory.RemoteTransferTester { get { return default; } }

        /// <summary>
        /// The prefix and override Guid are never used, so no temporary folder is created on disk.
        /// </summary>
        IPersistentTemporaryFolderProvider Lannoto.Contracts.IProviderFactory.GetIPersistentTempFolderProvider(ILogProvider logProvider, string prefix, string overrideGuid)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// No backup folder or history file is read; the call throws first.
        /// </summary>
        IBackupHistoryManager Lannoto.Contracts.IProviderFactory.GetIBackupHistoryManagerInstance(string backupFolderPath, string workingDirectory, string fileName, ILogProvider logger)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The autoRecovery flag has no effect; the call throws either way.
        /// </summary>
        IJobManager Lannoto.Contracts.IProviderFactory.GetIJobManagerInstance(ILogProvider logger, bool autoRecovery)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The V5 and V7 backup provider methods behave identically, so the format version chosen
        /// by a caller changes nothing.
        /// </summary>
        IBackupProvider Lannoto.Contracts.IProviderFactory.GetIBackupProviderV5(Host host, VirtualMachine virtualMachine, BackupLocation backupLocation, ILogProvider logProvider, string temporaryFolder)
        {
            throw new NotSupportedException();
        }

        IBackupProvider Lannoto.Contracts.IProviderFactory.GetIBackupProviderV7(Host host, VirtualMachine virtualMachine, BackupLocation backupLocation, ILogProvider logProvider, string temporaryFolder)
        {
            throw new NotSupportedException();
        }

        IPreloadedConfigProvider Lannoto.Contracts.IProviderFactory.GetIPreloadedConfigProvider(ILogProvider logProvider, string temporaryFolder)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The backup folder path and location are not checked for existence.
        /// </summary>
        IRestoreProvider Lannoto.Contracts.IProviderFactory.GetIRestoreProvider(string vmBackupFolder, BackupLocation backupLocation, ILogProvider logProvider, string temporaryFolder)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The V7 path provider gives null just like the older one.
        /// </summary>
        IBackupPathProvider Lannoto.Contracts.IProviderFactory.BackupPathProvider { get { return default; } }

        IBackupPathProviderV7 Lannoto.Contracts.IProviderFactory.BackupPathProviderV7 { get { return default; } }

        IVSphereEnvironmentProvider Lannoto.Contracts.IProviderFactory.VSphereEnvironmentProvider { get { return default; } }

        /// <summary>
        /// All three host environment methods throw, including the parameterless local Hyper-V one.
        /// </summary>
        IHostEnvironmentProvider Lannoto.Contracts.IProviderFactory.GetVmwareHostEnvironmentProvider(ILogProvider logProvider)
        {
            throw new NotSupportedException();
        }

        IHostEnvironmentProvider Lannoto.Contracts.IProviderFactory.GetHyperVLocalHostEnvironmentProvider()
        {
            throw new NotSupportedException();
        }

        IHostEnvironmentProvider Lannoto.Contracts.IProviderFactory.GetHyperVRemoteEnvironmentProvider(ILogProvider logProvider)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The agent, backup server, Windows connection, Windows service and VM locator providers
        /// all read as null.
        /// </summary>
        IAgentEnvironmentProvider Lannoto.Contracts.IProviderFactory.AgentEnvironmentProvider { get { return default; } }

        IBackupServerProvider Lannoto.Contracts.IProviderFactory.BackupServerProvider { get { return default; } }

        IWindowsConnectionProvider Lannoto.Contracts.IProviderFactory.WindowsConnectionProvider { get { return default; } }

        IWindowsServiceProvider Lannoto.Contracts.IProviderFactory.WindowsServiceProvider { get { return default; } }

        IVirtualMachineLocatorProvider Lannoto.Contracts.IProviderFactory.VirtualMachineLocatorProvider { get { return default; } }

        /// <summary>
        /// Code that reads settings through the factory's Config gets null here, not an empty
        /// configuration.
        /// </summary>
        IConfig Lannoto.Contracts.IProviderFactory.Config { get { return default; } }

        /// <summary>
        /// The scheduler and schedule searcher are both null, so no jobs can be scheduled through
        /// this factory.
        /// </summary>
        IJobScheduler Lannoto.Contracts.IProviderFactory.JobScheduler { get { return default; } }

        IScheduleSearcher Lannoto.Contracts.IProviderFactory.ScheduleSearcher { get { return default; } }

        ISandboxRestoreManager Lannoto.Contracts.IProviderFactory.SandboxRestoreManager { get { return default; } }

        /// <summary>
        /// Both archived job provider versions give null.
        /// </summary>
        IArchivedJobProvider Lannoto.Contracts.IProviderFactory.ArchivedJobProvider { get { return default; } }

        IArchivedJobProvider2 Lannoto.Contracts.IProviderFactory.ArchivedJobProvider2 { get { return default; } }

        IErrorRepositoryProvider2 Lannoto.Contracts.IProviderFactory.ErrorRepositoryProvider2 { get { return default; } }

        ISuccessfulSandboxRestoreProvider Lannoto.Contracts.IProviderFactory.SuccessfulSandboxRestoreProvider { get { return default; } }

        /// <summary>
        /// With EmailProvider and NotificationProvider null, no mail or notification can be sent
        /// through this factory.
        /// </summary>
        IEmailProvider Lannoto.Contracts.IProviderFactory.EmailProvider { get { return default; } }

        INotificationProvider Lannoto.Contracts.IProviderFactory.NotificationProvider { get { return default; } }

        /// <summary>
        /// This method throws, while the ErrorRepositoryProvider2 property above gives null;
        /// similar services fail in two different ways.
        /// </summary>
        IErrorRepositoryProvider Lannoto.Contracts.IProviderFactory.GetIErrorRepositoryProviderInstance()
        {
            throw new NotSupportedException();
        }

        IVirtualMachineSummaryProvider Lannoto.Contracts.IProviderFactory.VirtualMachineSummaryProvider { get { return default; } }

        /// <summary>
        /// The offsiteServer flag does not select any behavior; the dedup variant below throws the
        /// same way.
        /// </summary>
        IRollbackProvider Lannoto.Contracts.IProviderFactory.GetIRollbackProvider(IBackupHistoryManager backupHistoryManager, string vmBackupFolder, ILogProvider logProvider, bool offsiteServer)
        {
            throw new NotSupportedException();
        }

        IRollbackProvider Lannoto.Contracts.IProviderFactory.GetIRollbackProviderDedup(IBackupHistoryManager backupHistoryManager, string vmBackupFolder, ILogProvider logProvider)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The retention, allowed users and directory mappings methods all throw before any path
        /// argument is read.
        /// </summary>
        IRetentionProvider Lannoto.Contracts.IProviderFactory.GetIRetentionProvider(string backupFolderPath, string workingDirectory, string fileName, ILogProvider logProvider)
        {
            throw new NotSupportedException();
        }

        IAllowedUsersManager Lannoto.Contracts.IProviderFactory.GetIAllowedUsersManagerInstance()
        {
            throw new NotSupportedException();
        }

        IDirectoryMappingsManager Lannoto.Contracts.IProviderFactory.GetDirectoryMappingsManager(string backupFolderPath, string workingDirectory, string fileName, ILogProvider logProvider)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The host and virtual machine arguments are not validated, so nulls also give
        /// NotSupportedException.
        /// </summary>
        IVmwareBackupProvider Lannoto.Contracts.IProviderFactory.GetVmwareBackupProvider(ILogProvider logProvider, Host host, VirtualMachine virtualMachine)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The config MemoryStream and the disk size dictionary are neither read nor disposed; the
        /// caller still owns the stream.
        /// </summary>
        IVmwareRestoreProvider Lannoto.Contracts.IProviderFactory.GetVmwareRestoreProvider(ILogProvider logProvider, Host host, string vmName, MemoryStream virtualMachineConfig, bool isNicDisabled, string datastoreName, List<string> includedDisks, IDictionary<string, LannotoTuple<long, string, int>> diskRestoreSizes)
        {
            throw new NotSupportedException();
        }

        IVmwareConfigurationProvider Lannoto.Contracts.IProviderFactory.GetVmwareConfigurationProvider()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The operation controller manager and the restorable data locator are both null.
        /// </summary>
        IOperationControllerManager Lannoto.Contracts.IProviderFactory.OperationControllerManager { get { return default; } }

        IRestoreableBackupDataLocator Lannoto.Contracts.IProviderFactory.RestoreableBackupDataLocator { get { return default; } }

        /// <summary>
        /// The descriptor is ignored, so every kind of transfer request ends in the same exception.
        /// </summary>
        IDataTransferProvider Lannoto.Contracts.IProviderFactory.GetDataTransferProviderInstance(DataTransferDescriptor dataTransferDescriptor)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The express and seeding transfer providers are both null.
        /// </summary>
        IExpressTransferProvider Lannoto.Contracts.IProviderFactory.ExpressDataTransferProvider { get { return default; } }

        ISeedingDataTransferProvider Lannoto.Contracts.IProviderFactory.SeedingDataTransferProvider { get { return default; } }

        IVssMetadataProvider Lannoto.Contracts.IProviderFactory.VssMetadataProvider { get { return default; } }

        /// <summary>
        /// Item-level and Exchange restore providers are null, so no restore of single items can
        /// start through this factory.
        /// </summary>
        IFileLevelRestoreProvider Lannoto.Contracts.IProviderFactory.ItemLevelRestoreProvider { get { return default; } }

        IExchangeRestoreProvider Lannoto.Contracts.IProviderFactory.ExchangeRestoreProvider { get { return default; } }

        /// <summary>
        /// Neither callback delegate is stored or invoked, so passing callbacks has no effect
        /// before the exception.
        /// </summary>
        IRemoteDataTransferClient Lannoto.Contracts.IProviderFactory.GetRemoteDataTransferClient(ILogProvider logProvider, Func<RemoteDataTransferUploadEventArgs, bool> dataUploadedFunc, Func<RemoteDataTransferDownloadEventArgs, bool> dataDownloadedFunc)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The dataReceivedFunc callback is never called.
        /// </summary>
        IRemoteDataTransferServer Lannoto.Contracts.IProviderFactory.GetRemoteDataTransferServer(ILogProvider logProvider, Func<byte[], RemoteDataTransferResult> dataReceivedFunc)
        {
            throw new NotSupportedException();
        }

        IFlrDataTransferProvider Lannoto.Contracts.IProviderFactory.GetFlrDataTransferProviderInstance()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Both the FLR transfer and CBT changes factory methods throw.
        /// </summary>
        ICbtChangesProvider Lannoto.Contracts.IProviderFactory.GetCbtChangesProviderInstance()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The VSS log, writer override, provider enable and provider override files are not opened
        /// or checked.
        /// </summary>
        IVssBackupProvider Lannoto.Contracts.IProviderFactory.GetVssBackupProviderInstance(List<VirtualMachine> virtualMachines, ILogProvider logProvider, string vssLogFile, string writerOverrideFile, string enableProvidersFile, string providerOverrideFile)
        {
            throw new NotSupportedException();
        }

        IVssRestoreProvider Lannoto.Contracts.IProviderFactory.GetVssRestoreProviderInstance(string guid, string restorePath, string vssLogFile, ILogProvider logger)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// All four GetHyperVConfig overloads throw, whether they are given a config path, a usage
        /// reason, a nameOnly flag or a name and Guid.
        /// </summary>
        IHyperVConfig Lannoto.Contracts.IProviderFactory.GetHyperVConfig(string configFilePath, ILogProvider logger)
        {
            throw new NotSupportedException();
        }

        IHyperVConfig Lannoto.Contracts.IProviderFactory.GetHyperVConfig(string configFilePath, HyperVConfigUsageType reason, ILogProvider logger)
        {
            throw new NotSupportedException();
        }

        IHyperVConfig Lannoto.Contracts.IProviderFactory.GetHyperVConfig(string configFilePath, bool nameOnly, ILogProvider logger)
        {
            throw new NotSupportedException();
        }

        IHyperVConfig Lannoto.Contracts.IProviderFactory.GetHyperVConfig(string name, string guid, ILogProvider logger)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The RCT utilities and the Hyper-V restore import provider throw alike.
        /// </summary>
        IRctUtilities Lannoto.Contracts.IProviderFactory.GetRctUtilities(ILogProvider logProvider)
        {
            throw new NotSupportedException();
        }

        IHyperVRestoreImport Lannoto.Contracts.IProviderFactory.GetHyperVRestoreImportProvider(ILogProvider logProvider)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The config parser, allowed operation, shareable location, sub-agent installer and
        /// instant boot providers all read as null.
        /// </summary>
        IHyperVRestoreConfigParser Lannoto.Contracts.IProviderFactory.HyperVConfigParser { get { return default; } }

        IAllowedOperationProvider Lannoto.Contracts.IProviderFactory.AllowedOperationProvider { get { return default; } }

        IShareableLocationProvider Lannoto.Contracts.IProviderFactory.ShareableLocationProvider { get { return default; } }

        ISubAgentInstallerProvider Lannoto.Contracts.IProviderFactory.SubAgentInstallerProvider { get { return default; } }

        IInstantBootManagerProvider Lannoto.Contracts.IProviderFactory.InstantBootManagerProvider { get { return default; } }

        /// <summary>
        /// The path is not checked, so a missing database file gives the same
        /// NotSupportedException.
        /// </summary>
        IDatabaseConversionProvider Lannoto.Contracts.IProviderFactory.GetDatabaseConversionTool(string path)
        {
            throw new NotSupportedException();
        }

        ISnapshotJobManager Lannoto.Contracts.IProviderFactory.SnapshotJobManager { get { return default; } }

        IJobBatcher Lannoto.Contracts.IProviderFactory.JobBatcher { get { return default; } }

        ILannotoUsersProvider Lannoto.Contracts.IProviderFactory.LannotoUsersProvider { get { return default; } }

        /// <summary>
        /// The CBT log provider and CBT provider methods all throw.
        /// </summary>
        ILogProvider Lannoto.Contracts.IProviderFactory.GetCbtLogProvider()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Throws before either out parameter is assigned, so the caller's variables are never
        /// written by this call.
        /// </summary>
        void Lannoto.Contracts.IProviderFactory.GetCbtProviders(string trackingPath, out ICbtCoreProvider cbtCoreProvider, out ICbtChangesetProvider cbtChangeSetProvider)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// This factory method throws, while the AllowedOperationProvider property gives null for
        /// the same kind of service.
        /// </summary>
        IAllowedOperationProvider Lannoto.Contracts.IProviderFactory.GetAllowedOperationProviderInstance(ILogProvider logProvider)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The VHD utilities, licensing and job worker sync manager are null.
        /// </summary>
        IVhdUtilities Lannoto.Contracts.IProviderFactory.VhdUtilities { get { return default; } }

        ILicensing Lannoto.Contracts.IProviderFactory.LicensingProvider { get { return default; } }

        IJobWorkerSyncManager Lannoto.Contracts.IProviderFactory.JobWorkerSyncManager { get { return default; } }

        /// <summary>
        /// The config backup controller and both chart providers, V7 included, are null.
        /// </summary>
        IConfigBackupController Lannoto.Contracts.IProviderFactory.ConfigBackupController { get { return default; } }

        IChartsProvider Lannoto.Contracts.IProviderFactory.ChartsProvider { get { return default; } }

        IChartsV7Provider Lannoto.Contracts.IProviderFactory.ChartsV7Provider { get { return default; } }

        /// <summary>
        /// Data verification, drive attacher, CBT driver installer and log rotation providers give
        /// null.
        /// </summary>
        IDataVerificationDatabaseProvider Lannoto.Contracts.IProviderFactory.DataVerificationDatabaseProvider { get { return default; } }

        IBackupDriveAttacherProvider Lannoto.Contracts.IProviderFactory.BackupDriveAttacherProvider { get { return default; } }

        ICbtDriverInstaller Lannoto.Contracts.IProviderFactory.CbtDriverInstaller { get { return default; } }

        ILogRotationProvider Lannoto.Contracts.IProviderFactory.LogRotationProvider { get { return default; } }

        /// <summary>
        /// The central monitoring console, SPLA, error report and MSP providers are all null.
        /// </summary>
        ICentralMonitoringConsoleProvider Lannoto.Contracts.IProviderFactory.CentralMonitoringConsoleProvider { get { return default; } }

        ISplaManager Lannoto.Contracts.IProviderFactory.SplaManager { get { return default; } }

        IErrorReportProvider Lannoto.Contracts.IProviderFactory.ErrorReportProvider { get { return default; } }

        IMspProvider Lannoto.Contracts.IProviderFactory.MspProvider { get { return default; } }

        /// <summary>
        /// The file list and config MemoryStream are not read or disposed; the caller keeps
        /// ownership of both.
        /// </summary>
        IVmwareBootFromBackupProvider Lannoto.Contracts.IProviderFactory.VmwareBootFromBackupProvider(InstantBootParameters parameters, List<BackupFile> files, MemoryStream configMemoryStream, ILogProvider logger)
        {
            throw new NotSupportedException();
        }

        IVmwareBootFromBackupProvider Lannoto.Contracts.IProviderFactory.VmwareBootFromBackupProviderV7(InstantBootParameters parameters, ILogProvider logger)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The iSCSI checks for VMware and Hyper-V both throw, so no boot-from-backup precheck can
        /// run through this factory.
        /// </summary>
        IBootFromBackupISCSICheck Lannoto.Contracts.IProviderFactory.VmwareBootFromBackupIscsiCheck()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Both Hyper-V boot providers throw; the V7 one ignores the history manager it receives.
        /// </summary>
        IHyperVBootFromBackupProvider Lannoto.Contracts.IProviderFactory.HyperVBootFromBackupProvider(InstantBootParameters parameters, BackupFile[] files, ILogProvider logger)
        {
            throw new NotSupportedException();
        }

        IHyperVBootFromBackupProvider Lannoto.Contracts.IProviderFactory.HyperVBootFromBackupProviderV7(InstantBootParameters parameters, IBackupHistoryManager manager, ILogProvider logger)
        {
            throw new NotSupportedException();
        }

        IBootFromBackupISCSICheck Lannoto.Contracts.IProviderFactory.HyperVBootFromBackupIscsiCheck()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The instant boot session, MSP configuration, VSS release sync, event log query, Azure
        /// client and CMC rule providers are all null.
        /// </summary>
        IInstantBootSessionProvider Lannoto.Contracts.IProviderFactory.InstantBootSessionProvider { get { return default; } }

        IMspConfigurationProvider Lannoto.Contracts.IProviderFactory.MspConfigurationProvider { get { return default; } }

        IVssReleaseSyncProvider Lannoto.Contracts.IProviderFactory.VssReleaseSyncProvider { get { return default; } }

        IEventLogQueryProvider Lannoto.Contracts.IProviderFactory.EventLogQueryProvider { get { return default; } }

        IAzureClientProvider Lannoto.Contracts.IProviderFactory.AzureClientProvider { get { return default; } }

        ICmcRuleProvider Lannoto.Contracts.IProviderFactory.CmcRuleProvider { get { return default; } }
    }
}
