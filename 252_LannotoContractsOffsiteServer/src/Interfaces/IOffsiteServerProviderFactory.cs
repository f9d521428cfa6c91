/*
 * Service locator for the offsite server: get-only properties expose services such as loggers,
 * configuration, job management and replication helpers, while the Get and Create methods take
 * per-call context such as a logger, trace source, paths, session id or cancellation token.
 * Members cover CMC, logging and branding, jobs, storage and paths, replication, Hyper-V and
 * VMware, VSS and config backup.
 */
using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.Branding;
using Lannoto.Contracts.Interfaces.Callbacks;
using Lannoto.Contracts.Interfaces.ConfigBackup;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.DriveManagement;
using Lannoto.Contracts.Interfaces.FreeSpace;
using Lannoto.Contracts.Interfaces.History;
using Lannoto.Contracts.Interfaces.HostManagement;
using Lannoto.Contracts.Interfaces.HyperV;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.OptionSupport;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.ReplicationSummary;
using Lannoto.Contracts.Interfaces.Security;
using Lannoto.Contracts.Interfaces.Vmware;
using Lannoto.Contracts.Interfaces.VSS;
using Lannoto.Contracts.OffsiteServer.Interfaces.Config;
using Lannoto.Contracts.OffsiteServer.Service.Interfaces.Replication;
using Lannoto.Store.Contracts;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using System.Threading;

namespace Lannoto.Contracts.OffsiteServer.Interfaces
{
  public interface IOffsiteServerProviderFactory
  {
    #region CMC
    /// <summary>
    /// The only member in the CMC region; every other member sits in the COMMON region.
    /// </summary>
    IAosCmcManager                 AosCmcManager { get; }
    #endregion // CMC

    #region COMMON
    /// <summary>
    /// The Helpers namespace is written out in full, so no using directive for it is needed here.
    /// </summary>
    Lannoto.Contracts.OffsiteServer.Interfaces.Helpers.IAosServiceHelper
                                   AosServiceHelper { get; }


    string                         ProductVersion { get; }


    /// <summary>
    /// Returns the trace source for the given variety, chosen by argument rather than by one
    /// property per area as the loggers below are.
    /// </summary>
    ITraceSource                   GetTraceSource(AosTraceVariety variety);


    /// <summary>
    /// Four separate ILogProvider properties follow, one each for default, replication, local UI
    /// service and remote UI service output, so callers pick the log that matches their area.
    /// </summary>
    ILogProvider                   DefaultLogger { get; }


    ILogProvider                   ReplicationLogger { get; }


    ILogProvider                   LocalUiServiceLogger { get; }


    ILogProvider                   RemoteUiServiceLogger { get; }


    IProductBrandManager           ProductBrandManager { get; }


    IProfileFolderProvider         ProfileFolderProvider { get; }


    IErrorRepositoryProvider       ErrorRepositoryProvider { get; }


    IArchivedJobProvider           ArchivedJobProvider { get; }


    IDataVerificationDatabaseProvider
                                   DataVerificationDatabaseProvider { get; }


    /// <summary>
    /// Typed as IReplicationSummary although named a provider.
    /// </summary>
    IReplicationSummary            ReplicationSummaryProvider { get; }


    /// <summary>
    /// Queues, runs and queries session jobs through IJobManager.
    /// </summary>
    IJobManager                    JobManager { get; }


    /// <summary>
    /// Source of per-job operation controllers through IOperationControllerManager.
    /// </summary>
    IOperationControllerManager    OperationControllerManager { get; }


    IPathTimestampProvider         PathTimestampProvider { get; }


    IDriveProvider                 DriveProvider { get; }


    IRotationManager               DtTempRotationProvider { get; }


    /// <summary>
    /// Built from the given logger and backup history manager.
    /// </summary>
    IAllowedOperationProvider      GetAllowedOperationProviderInstance(ILogProvider logProvider,
                                                                       IBackupHistoryManager history);


    /// <summary>
    /// Entry point to configuration storage: schema creation, raw contexts and units of work over
    /// the config repositories.
    /// </summary>
    IConfigProvider                ConfigProvider { get; }


    /// <summary>
    /// Database access object; the caller supplies the trace source.
    /// </summary>
    IDatabase                      GetIDatabaseInstance(ITraceSource traceSource);


    IAllowedUsersManager           GetIAllowedUsersManagerInstance();


    ICallbackProvider              CallbackProvider { get; }

    // platform
    IAgentEnvironmentProvider      AgentEnvironmentProvider { get; }

    IStoreServiceProvider          StoreServiceProvider { get; }

    // directories and files

    // PathBuilders
    IBackupPathProviderV7          BackupPathProviderV7 { get; }

    IBackupLocationPoolManager     BackupLocationPoolManager { get; }

    /// <summary>
    /// Folder-based history manager, built from a backup folder, working directory and file name
    /// with the caller's logger.
    /// </summary>
    IBackupHistoryManager          GetIBackupHistoryManagerInstance(string backupFolderPath,
                                                                    string workingDirectory,
                                                                    string fileName,
                                                                    ILogProvider logger);

    /// <summary>
    /// Store-based history manager, built on a store query operation for one entity; it takes a
    /// cancellation token and no logger.
    /// </summary>
    IBackupHistoryManager GetIBackupHistoryManagerInstanceSbl(IStoreQueryOperation storeQueryOperation,
                                                              Store.Contracts.EntityIdentifier entity,
                                                              string workingDirectory,
                                                              string fileName,
                                                              CancellationToken cancellationToken);

    /// <summary>
    /// Disposable temporary folder provider; logger, prefix and overrideGuid are all optional.
    /// </summary>
    IDisposableTemporaryFolderProvider
                                   GetIDisposableTempFolderProvider(ILogProvider logProvider = null,
                                                                    string prefix = "",
                                                                    string overrideGuid = "");


    /// <summary>
    /// Persistent counterpart with the same optional parameters as the disposable provider above.
    /// </summary>
    IPersistentTemporaryFolderProvider
                                   GetIPersistentTempFolderProvider(ILogProvider logProvider = null,
                                                                    string prefix = "",
                                                                    string overrideGuid = "");


    // Windows connection
    IWindowsConnectionProvider     WindowsConnectionProvider { get; }

    // OffsiteReplication

    IReplicationTargetFileTransferManager
                                   ReplicationTargetFileUploader { get; }

    IReplicationTargetAttachOperationsManager
                                   ReplicationTargetAttachOperationsManager { get; }


    /// <summary>
    /// House-keeping for replication jobs: inserting a job and marking it complete in the
    /// replication summary.
    /// </summary>
    IReplicationJobHouseKeepingMethods
                                   ReplicationJobHouseKeepingMethods { get; }


    // HyperV
    IHyperVRestoreConfigParser     HyperVConfigParser { get; }

    IVhdUtilities                  VhdUtilities { get; }

    /// <summary>
    /// Hyper-V restore import provider bound to the given logger.
    /// </summary>
    IHyperVRestoreImport           GetHyperVRestoreImportProvider(ILogProvider logProvider);

    /// <summary>
    /// The local Hyper-V environment provider takes no logger, while the remote Hyper-V and VMware
    /// ones below require one.
    /// </summary>
    IHostEnvironmentProvider       GetHyperVLocalHostEnvironmentProvider();

    IHostEnvironmentProvider       GetHyperVRemoteEnvironmentProvider(ILogProvider logProvider);

    IHostEnvironmentProvider       GetVmwareHostEnvironmentProvider(ILogProvider logProvider);

    /// <summary>
    /// A property despite its Get prefix, so it is read without parentheses.
    /// </summary>
    IVSphereEnvironmentProvider    GetVSphereEnvironmentProvider { get; }

    /// <summary>
    /// Shared restore operations for one source virtual machine, given by its system id.
    /// </summary>
    IHyperVSharedRestoreOperations GetHyperVSharedRestoreOperations(string sourceVirtualMachineSystemId, ILogProvider logger);


    // VSS
    IVssMetadataProvider           VssMetadataProvider { get; }

    /// <summary>
    /// VSS restore provider for one guid and restore path, logging to vssLogFile; the logger is
    /// optional.
    /// </summary>
    IVssRestoreProvider            GetVssRestoreProviderInstance(string guid, string restorePath, string vssLogFile, ILogProvider logger = null);

    IVmwareConfigurationProvider   GetVmwareConfigurationProvider();
    /// <summary>
    /// Its GetStartupConfiguration returns the startup configuration list.
    /// </summary>
    IOffsiteServerSettingsProvider GetOffsiteServerSettingsProvider();

    // VMware
    string                         GetVssLogPath(string suffix);

    /// <summary>
    /// Managed VDDK instance for one session, operation time and disk; diskUuid defaults to null.
    /// </summary>
    IVddkManaged                   GetVddkManagedInstance(HostOperatingSystemType osType, string sessionId, System.DateTime operationTime, IVmwareControllerOptions vmwareControllerOptions, ILogProvider logger, string diskUuid = null);


    // ConfigBackup
    IConfigBackupProvider          ConfigBackupProvider { get; }
    
        /// <summary>
        /// Free space provider scoped to a single backup location.
        /// </summary>
        IFreeSpaceProvider             GetFreeSpaceProvider(BackupLocation backupLocation);


    /// <summary>
    /// Restore locator for one customer; configuredEntitiesOnly limits it to configured entities.
    /// </summary>
    IRestoreLocator                CreateRestoreLocator(string customerId, bool configuredEntitiesOnly);


    /// <summary>
    /// Seed variant of the restore locator, taking no customer or filter.
    /// </summary>
    IRestoreLocator                CreateSeedRestoreLocator();


    /// <summary>
    /// Start-from-scratch provider for one location operation, cancellable through the token.
    /// </summary>
    IStartFromScratchProvider      GetStartFromScratchProvider(Store.Contracts.LocationOperationDescriptor operationDescriptor,
                                                               CancellationToken cancellationToken);
    #endregion // COMMON
  }
}
