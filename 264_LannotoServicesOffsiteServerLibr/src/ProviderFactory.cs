/*
 * Builds the offsite server's providers through the private Once helper. Once takes the single
 * sync lock and creates a field only while it is still null. Database-backed providers each get a
 * new SqliteProvider and a connection to a file under the profile folder, so ProfileFolderProvider
 * is created first. Creating one provider can create others inside the same lock; JobManager, for
 * example, pulls in four. The lock is reentrant on one thread, so this nesting does not deadlock.
 * The Get and Create methods build a new object on each call, and only GetFreeSpaceProvider reuses
 * a cached factory.
 */
using System;
using System.Threading;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts.Data.Database;
using Lannoto.Contracts.Interfaces;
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
using IConnectionManager = Lannoto.Contracts.Interfaces.Managers.IConnectionManager;
using Lannoto.Contracts.Interfaces.OptionSupport;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.ReplicationSummary;
using Lannoto.Contracts.Interfaces.Security;
using Lannoto.Contracts.Interfaces.Vmware;
using Lannoto.Contracts.Interfaces.VSS;
using Lannoto.Contracts.OffsiteServer;
using Lannoto.Contracts.OffsiteServer.Interfaces;
using Lannoto.Contracts.OffsiteServer.Interfaces.Config;
using Lannoto.Contracts.OffsiteServer.Interfaces.Helpers;
using Lannoto.Contracts.OffsiteServer.Service.Interfaces.Replication;
using Lannoto.Providers.BackupData.Managers;
using Lannoto.Providers.Callbacks;
using Lannoto.Providers.Deduplication.Providers.FreeSpace;
using Lannoto.Providers.DriveManagement;
using Lannoto.Providers.History.DataVerification;
using Lannoto.Providers.History.Errors;
using Lannoto.Providers.History.Jobs;
using Lannoto.Providers.OffsiteServer.Config;
using Lannoto.Providers.PathBuilders;
using Lannoto.Providers.ReplicationSummary;
using Lannoto.Providers.SqliteManagement;
using Lannoto.Providers.TracingLogProvider;
using Lannoto.Base.Security;
using Lannoto.Providers.Controllers.Helpers;
using Lannoto.Services.OffsiteServer.Library.Helpers;
using Lannoto.Services.OffsiteServer.Library.Managers;
using Lannoto.Services.OffsiteServer.Library.Providers;
using Lannoto.Store.Contracts;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;

namespace Lannoto.Services.OffsiteServer.Library
{
    /// <summary>
    /// The offsite server's provider factory, which the service program (159) creates with its trace
    /// manager, version, connection manager and brand: the configuration, job and error history,
    /// replication summary and data verification databases under the offsite server's profile, the
    /// job manager and operation controllers that serve the agents' offsite jobs, the store's
    /// history managers, restore locators and start-from-scratch checks, and the UI service's
    /// helpers. Each provider is created on first use and kept. The hypervisor members (Hyper-V and
    /// VMware hosts, VSS, VDDK, replication targets) throw NotSupportedException: the offsite jobs
    /// of this build (copies, restores, retention, seed import) do not use them, and the hosts they
    /// drive are not part of this build.
    /// </summary>
    public class ProviderFactory : IOffsiteServerProviderFactory
    {
        /// <summary>
        /// Kept for GetTraceSource. The four loggers are taken from it once, in the constructor.
        /// </summary>
        private readonly AosTraceManager traceManager;
        /// <summary>
        /// Passed to every restore locator this factory creates.
        /// </summary>
        private readonly IConnectionManager connectionManager;
        /// <summary>
        /// One lock guards every lazy field. A slow creation therefore holds up the first access to
        /// any other provider.
        /// </summary>
        private readonly object sync = new object();

        /// <summary>
        /// Each field below is null until its property or method first reads it. Nothing resets a
        /// field once it is set.
        /// </summary>
        private IProfileFolderProvider profileFolderProvider;
        private IConfigProvider configProvider;
        private IErrorRepositoryProvider errorRepositoryProvider;
        private IArchivedJobProvider archivedJobProvider;
        private IDataVerificationDatabaseProvider dataVerificationDatabaseProvider;
        private IReplicationSummary replicationSummaryProvider;
        private IJobManager jobManager;
        private IOperationControllerManager operationControllerManager;
        private IPathTimestampProvider pathTimestampProvider;
        private IDriveProvider driveProvider;
        private IRotationManager dtTempRotationProvider;
        private ICallbackProvider callbackProvider;
        private IBackupPathProviderV7 backupPathProviderV7;
        private IBackupLocationPoolManager backupLocationPoolManager;
        private IAosServiceHelper aosServiceHelper;
        private IAosCmcManager aosCmcManager;
        private IReplicationJobHouseKeepingMethods replicationJobHouseKeepingMethods;
        /// <summary>
        /// Set by GetFreeSpaceProvider, not by a property.
        /// </summary>
        private FreeSpaceProviderFactory freeSpaceProviderFactory;
        private IConfigBackupProvider configBackupProvider;
        private IAgentEnvironmentProvider agentEnvironmentProvider;
        private IReplicationTargetFileTransferManager replicationTargetFileUploader;

        /// <summary>
        /// traceManager is dereferenced here, so it cannot be null. The brand manager is stored
        /// before any provider that reads it is created.
        /// </summary>
        public ProviderFactory(AosTraceManager traceManager, string productVersion, IConnectionManager connectionManager, IProductBrandManager productBrandManager)
        {
            this.traceManager = traceManager;
            this.connectionManager = connectionManager;
            ProductVersion = productVersion;
            ProductBrandManager = productBrandManager;
            DefaultLogger = traceManager.GetLogProvider(AosTraceVariety.Main);
            ReplicationLogger = traceManager.GetLogProvider(AosTraceVariety.Replication);
            LocalUiServiceLogger = traceManager.GetLogProvider(AosTraceVariety.UIServiceLocal);
            RemoteUiServiceLogger = traceManager.GetLogProvider(AosTraceVariety.UIServiceRemote);
        }

        public string ProductVersion { get; }

        public ILogProvider DefaultLogger { get; }

        public ILogProvider ReplicationLogger { get; }

        public ILogProvider LocalUiServiceLogger { get; }

        public ILogProvider RemoteUiServiceLogger { get; }

        public IProductBrandManager ProductBrandManager { get; }

        /// <summary>
        /// Forwarded to the trace manager on each call and not cached.
        /// </summary>
        public ITraceSource GetTraceSource(AosTraceVariety variety) => traceManager.GetTraceSource(variety);

        /// <summary>
        /// Nearly every database member reads its file path from this provider.
        /// </summary>
        public IProfileFolderProvider ProfileFolderProvider => Once(ref profileFolderProvider, () => new ProfileFolderProvider(ProductBrandManager));

        /// <summary>
        /// The same database instance is shared between the provider and its definition builder,
        /// along with the same connection.
        /// </summary>
        public IConfigProvider ConfigProvider => Once(ref configProvider, () =>
        {
            var connection = Connection(ProfileFolderProvider.ConfigDatabasePath);
            var database = GetIDatabaseInstance(DefaultSources.Main);
            return new ConfigProvider(database, new Lannoto.Providers.OffsiteServer.Config.Helpers.DataDefinitionBuilder(database, connection), connection, DefaultLogger);
        });

        /// <summary>
        /// Uses the error history file under the profile folder.
        /// </summary>
        public IErrorRepositoryProvider ErrorRepositoryProvider => Once(ref errorRepositoryProvider, () =>
            new ErrorRepositoryProvider(GetIDatabaseInstance(DefaultSources.Main), Connection(ProfileFolderProvider.ErrorHistoryDatabasePath)));

        /// <summary>
        /// Uses the job history file and the default logger.
        /// </summary>
        public IArchivedJobProvider ArchivedJobProvider => Once(ref archivedJobProvider, () =>
            new ArchivedJobProvider(GetIDatabaseInstance(DefaultSources.Main), Connection(ProfileFolderProvider.JobHistoryDatabasePath), DefaultLogger));

        /// <summary>
        /// Creates CallbackProvider as well on first access, if it does not exist yet.
        /// </summary>
        public IDataVerificationDatabaseProvider DataVerificationDatabaseProvider => Once(ref dataVerificationDatabaseProvider, () =>
            new DataVerificationDatabaseProvider(GetIDatabaseInstance(DefaultSources.Main), Connection(ProfileFolderProvider.DataVerificationDatabasePath), CallbackProvider, DefaultLogger));

        /// <summary>
        /// Logs to the replication logger rather than the default one.
        /// </summary>
        public IReplicationSummary ReplicationSummaryProvider => Once(ref replicationSummaryProvider, () =>
        {
            var connection = Connection(ProfileFolderProvider.ReplicationSummaryDatabasePath);
            var database = GetIDatabaseInstance(DefaultSources.Main);
            return new ReplicationSummaryProvider(database, new Lannoto.Providers.ReplicationSummary.Helpers.DataDefinitionBuilder(database, connection), connection, ReplicationLogger);
        });

        /// <summary>
        /// Receives the factory itself, plus null as its second argument.
        /// </summary>
        public IOperationControllerManager OperationControllerManager => Once(ref operationControllerManager, () =>
            new OffsiteServerOperationControllerManager(this, null));

        /// <summary>
        /// First access also creates the error, operation-controller, archived-job and profile
        /// folder providers. StoreServiceProvider is the shared instance and is not created here.
        /// </summary>
        public IJobManager JobManager => Once(ref jobManager, () =>
            new JobManager(this, ErrorRepositoryProvider, OperationControllerManager, ArchivedJobProvider, StoreServiceProvider, ProfileFolderProvider, DefaultLogger));

        public IPathTimestampProvider PathTimestampProvider => Once(ref pathTimestampProvider, () => new PathTimestampProvider());

        public IDriveProvider DriveProvider => Once(ref driveProvider, () => new DirectDriveProvider());

        public IRotationManager DtTempRotationProvider => Once(ref dtTempRotationProvider, () => new RotationManager());

        public ICallbackProvider CallbackProvider => Once(ref callbackProvider, () => new CallbackProvider(10000));

        /// <summary>
        /// Creates a new provider on each call, tied to the history that is passed in.
        /// </summary>
        public IAllowedOperationProvider GetAllowedOperationProviderInstance(ILogProvider logProvider, IBackupHistoryManager history)
        {
            return new Providers.AllowedOperationProvider(this, logProvider, history);
        }

        /// <summary>
        /// Each call returns a new SqliteProvider, so database-backed providers do not share one.
        /// </summary>
        public IDatabase GetIDatabaseInstance(ITraceSource traceSource)
        {
            return new SqliteProvider(traceSource);
        }

        /// <summary>
        /// Creates a new manager per call, rooted at the profile folder.
        /// </summary>
        public IAllowedUsersManager GetIAllowedUsersManagerInstance()
        {
            return new AllowedUsersManager(ProfileFolderProvider);
        }

        /// <summary>
        /// Not cached here; each read returns StoreServiceProvider.Instance.
        /// </summary>
        public IStoreServiceProvider StoreServiceProvider => Lannoto.Providers.Deduplication.Providers.StoreServiceProvider.Instance;

        public IBackupPathProviderV7 BackupPathProviderV7 => Once(ref backupPathProviderV7, () => new BackupPathProviderV7(ProductBrandManager));

        /// <summary>
        /// Creates DriveProvider on first access, if needed.
        /// </summary>
        public IBackupLocationPoolManager BackupLocationPoolManager => Once(ref backupLocationPoolManager, () => new BackupLocationPoolManager(DriveProvider));

        /// <summary>
        /// Throws on every call. Only the store-backed variant below returns a manager.
        /// </summary>
        public IBackupHistoryManager GetIBackupHistoryManagerInstance(string backupFolderPath, string workingDirectory, string fileName, ILogProvider logger)
        {
            // The folder-kept history of older generations; the store keeps the offsite copies'.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Creates a new manager per call. Its method group is handed to the restore locators and
        /// the start-from-scratch provider, which create managers through it.
        /// </summary>
        public IBackupHistoryManager GetIBackupHistoryManagerInstanceSbl(IStoreQueryOperation storeQueryOperation, EntityIdentifier entity, string workingDirectory, string fileName, CancellationToken cancellationToken)
        {
            return new BackupHistoryManager(GetIDatabaseInstance(DefaultSources.Main), storeQueryOperation, entity, workingDirectory, fileName, cancellationToken);
        }

        /// <summary>
        /// Creates a new provider per call under the profile folder. Prefix and guid default to
        /// empty.
        /// </summary>
        public IDisposableTemporaryFolderProvider GetIDisposableTempFolderProvider(ILogProvider logProvider = null, string prefix = "", string overrideGuid = "")
        {
            return new DisposableTempFolderProvider(ProfileFolderProvider, logProvider, prefix, overrideGuid);
        }

        /// <summary>
        /// Same as above, but for folders that persist.
        /// </summary>
        public IPersistentTemporaryFolderProvider GetIPersistentTempFolderProvider(ILogProvider logProvider = null, string prefix = "", string overrideGuid = "")
        {
            return new PersistentTempFolderProvider(ProfileFolderProvider, logProvider, prefix, overrideGuid);
        }

        public IAosServiceHelper AosServiceHelper => Once(ref aosServiceHelper, () => new AosServiceHelper(this));

        public IAosCmcManager AosCmcManager => Once(ref aosCmcManager, () => new AosCmcManager(DefaultLogger));

        /// <summary>
        /// First access creates the error, archived-job, replication summary, data verification and
        /// callback providers if needed.
        /// </summary>
        public IReplicationJobHouseKeepingMethods ReplicationJobHouseKeepingMethods => Once(ref replicationJobHouseKeepingMethods, () =>
            new ReplicationJobHouseKeepingMethods(ErrorRepositoryProvider, ArchivedJobProvider, ReplicationSummaryProvider, DataVerificationDatabaseProvider, ReplicationLogger, CallbackProvider));

        /// <summary>
        /// Gets its own new Windows service provider and database instance, while sharing the
        /// cached path, pool and profile providers.
        /// </summary>
        public IConfigBackupProvider ConfigBackupProvider => Once(ref configBackupProvider, () =>
            new Lannoto.Providers.Config.Backup.ConfigBackupProvider(ProfileFolderProvider, BackupPathProviderV7, new Lannoto.Providers.HostManagement.WindowsServiceProvider(), GetIDatabaseInstance(DefaultSources.Main), BackupLocationPoolManager, DefaultLogger));

        /// <summary>
        /// Receives GetIPersistentTempFolderProvider as a method group, so each folder it asks for
        /// comes from a new persistent temp folder provider.
        /// </summary>
        public IReplicationTargetFileTransferManager ReplicationTargetFileUploader => Once(ref replicationTargetFileUploader, () =>
            new Lannoto.Providers.Replication.Providers.Target.FileTransfer.ReplicationTargetFileTransferManager(GetIPersistentTempFolderProvider, ReplicationLogger));

        /// <summary>
        /// Creates a new SMB provider for the agent environment and shares the cached drive,
        /// profile and pool providers.
        /// </summary>
        public IAgentEnvironmentProvider AgentEnvironmentProvider => Once(ref agentEnvironmentProvider, () =>
            new Lannoto.Providers.HostManagement.AgentEnvironmentProvider(DriveProvider, new Lannoto.Providers.HostManagement.SmbProvider(), ProfileFolderProvider, BackupLocationPoolManager, DefaultLogger));

        /// <summary>
        /// Creates a new settings provider per call, rooted at ProfileFolderParent.
        /// </summary>
        public IOffsiteServerSettingsProvider GetOffsiteServerSettingsProvider()
        {
            return new OffsiteServerSettingsProvider(DefaultLogger, ProfileFolderProvider.ProfileFolderParent);
        }

        /// <summary>
        /// The free-space factory is made once. Each call then asks it for a provider for the given
        /// location.
        /// </summary>
        public IFreeSpaceProvider GetFreeSpaceProvider(BackupLocation backupLocation)
        {
            return Once(ref freeSpaceProviderFactory, () => new FreeSpaceProviderFactory(DriveProvider)).GetFreeSpaceProvider(backupLocation);
        }

        /// <summary>
        /// The installation id is read from the store service at each call, and only when
        /// configuredEntitiesOnly is set; otherwise the locator gets null.
        /// </summary>
        public IRestoreLocator CreateRestoreLocator(string customerId, bool configuredEntitiesOnly)
        {
            return new AgentRestoreLocator("VMB9", configuredEntitiesOnly ? StoreServiceProvider.GetStoreServiceDetails().InstallationId : (Guid?)null, ProfileFolderProvider.TempFolder, GetIBackupHistoryManagerInstanceSbl, BackupLocationPoolManager, ProfileFolderProvider, connectionManager);
        }

        public IRestoreLocator CreateSeedRestoreLocator()
        {
            // Same as CreateRestoreLocator, except the installation id is always null.
            return new AgentRestoreLocator("VMB9", null, ProfileFolderProvider.TempFolder, GetIBackupHistoryManagerInstanceSbl, BackupLocationPoolManager, ProfileFolderProvider, connectionManager);
        }

        /// <summary>
        /// The lambda builds a new disposable temp folder provider, with default prefix and guid,
        /// each time it is invoked.
        /// </summary>
        public IStartFromScratchProvider GetStartFromScratchProvider(LocationOperationDescriptor operationDescriptor, CancellationToken cancellationToken)
        {
            return new BackupStartFromScratchProvider(() => GetIDisposableTempFolderProvider(), GetIBackupHistoryManagerInstanceSbl, operationDescriptor, cancellationToken);
        }


        /// <summary>
        /// These throw when read or called. Even a null check, or passing the property's value
        /// along, throws.
        /// </summary>
        public IWindowsConnectionProvider WindowsConnectionProvider => throw new NotSupportedException();


        public IReplicationTargetAttachOperationsManager ReplicationTargetAttachOperationsManager => throw new NotSupportedException();

        public IHyperVRestoreConfigParser HyperVConfigParser => throw new NotSupportedException();

        public IVhdUtilities VhdUtilities => throw new NotSupportedException();

        public IHyperVRestoreImport GetHyperVRestoreImportProvider(ILogProvider logProvider) => throw new NotSupportedException();

        public IHostEnvironmentProvider GetHyperVLocalHostEnvironmentProvider() => throw new NotSupportedException();

        public IHostEnvironmentProvider GetHyperVRemoteEnvironmentProvider(ILogProvider logProvider) => throw new NotSupportedException();

        public IHostEnvironmentProvider GetVmwareHostEnvironmentProvider(ILogProvider logProvider) => throw new NotSupportedException();

        /// <summary>
        /// A property despite its Get name, so a plain read throws.
        /// </summary>
        public IVSphereEnvironmentProvider GetVSphereEnvironmentProvider => throw new NotSupportedException();

        public IHyperVSharedRestoreOperations GetHyperVSharedRestoreOperations(string sourceVirtualMachineSystemId, ILogProvider logger) => throw new NotSupportedException();

        public IVssMetadataProvider VssMetadataProvider => throw new NotSupportedException();

        public IVssRestoreProvider GetVssRestoreProviderInstance(string guid, string restorePath, string vssLogFile, ILogProvider logger = null) => throw new NotSupportedException();

        public IVmwareConfigurationProvider GetVmwareConfigurationProvider() => throw new NotSupportedException();

        public string GetVssLogPath(string suffix) => throw new NotSupportedException();

        public IVddkManaged GetVddkManagedInstance(HostOperatingSystemType osType, string sessionId, DateTime operationTime, IVmwareControllerOptions vmwareControllerOptions, ILogProvider logger, string diskUuid = null) => throw new NotSupportedException();


        /// <summary>
        /// Connection details for one database file, with foreign key support turned off.
        /// </summary>
        private static ConnectionStringDetails Connection(string path)
        {
            return new ConnectionStringDetails { DataSource = path, ForeignKeySupport = false, Password = "" };
        }

        /// <summary>
        /// If create throws, the field stays null and the next access tries again. If create
        /// returns null, it runs again on the next access. The null test and the assignment happen
        /// under the lock, so two threads never both create the same field.
        /// </summary>
        private T Once<T>(ref T field, Func<T> create) where T : class
        {
            lock (sync)
            {
                return field ?? (field = create());
            }
        }
    }
}
