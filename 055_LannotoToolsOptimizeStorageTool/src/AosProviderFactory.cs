using System;
using System.Security.Principal;
using Lannoto.Base.IO;
using Lannoto.Providers.History.Errors;
using Lannoto.Providers.History.Jobs;
using Lannoto.Providers.Logging;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.Security;
using Lannoto.Contracts.Interfaces.Callbacks;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Data.Config;
using Lannoto.Base;
using RenvaNor.Contracts.CloudStorage.Interfaces;
using Lannoto.Providers.Controllers;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Providers.Deduplication.Providers;
using Lannoto.Resources.Strings;
using Lannoto.Contracts.Data.Database;
using System.Linq;
using Lannoto.Contracts.Interfaces.HostManagement;
using Lannoto.Contracts.Interfaces.Controllers;
using Lannoto.Contracts.OffsiteServer.Interfaces;
using Lannoto.Contracts.OffsiteServer.Data;
using Lannoto.Contracts.OffsiteServer.Service.Interfaces.Replication;
using Lannoto.Contracts.Interfaces.Vmware;
using Lannoto.Providers.SqliteManagement;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.DataTransfer;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Interfaces.ReplicationSummary;
using Lannoto.Providers.Callbacks;
using Lannoto.Providers.OffsiteServer.Config;
using Lannoto.Contracts.Interfaces.Config.Helpers;
using Lannoto.Contracts.OffsiteServer.Interfaces.Helpers;
using System.ServiceProcess;
using System.Runtime.Remoting;
using Lannoto.Contracts.OffsiteServer;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Providers.PathBuilders;
using Lannoto.Contracts.Interfaces.DriveManagement;
using Lannoto.Contracts.OffsiteServer.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Branding;
using Lannoto.Contracts.Interfaces.History;
using Lannoto.Contracts.Interfaces.HyperV;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup.KillList;
using Lannoto.Contracts.Interfaces.VSS;
using Lannoto.Contracts.Interfaces.ConfigBackup;
using Lannoto.Providers.OffsiteServer.Config.Helpers;

namespace Lannoto.Tools.OptimizeStorageTool
{
    /// <summary>
    /// Provider Factory class that fills up our stubs to enable compilation of services in realms not applicable 
    /// for this project
    /// </summary>
    public class AosProviderFactory : IOffsiteServerProviderFactory
    {
        #region Variables
        private IConfigProvider configProvider = null;
        private IProductBrandManager productBrandManager = null;
        private IProfileFolderProvider profileFolderProvider = null;
        private readonly ConnectionStringDetails configSqliteConnectionObject = null;
        private readonly ConnectionStringDetails jobSqliteConnectionObject = null;
        private readonly ConnectionStringDetails errorSqliteConnectionObject = null;

        private LogProvider defaultLogger = null;
        private LogProvider localUiServiceLogger = null;
        private LogProvider remoteUiServiceLogger = null;
        #endregion
        #region Methods
        /// <summary>
        /// Gets the cloud storage provider instance from the factory
        /// </summary>
        /// <param name="location">CloudBackupLocation for which the provider needs to be retrieved</param>
        /// <returns>The cloud storage provider instance</returns>
        public ICloudStorageProvider GetCloudStorageProvider(CloudBackupLocation location)
        {
            // Members that throw here are not used by the optimization path. Calling any of them
            // raises NotImplementedException at run time.
            throw new NotImplementedException();
        }
        #endregion
        #region Properties
        /// <summary>
        /// Returns the product version of AOS server
        /// </summary>
        public string ProductVersion { get; }

        /// <summary>
        /// Returns AOS logger for logging Backup or DataTransfer jobs
        /// </summary>
        public ILogProvider DefaultLogger => defaultLogger;

        /// <summary>
        /// Returns AOS logger for logging Replication jobs
        /// </summary>
        public ILogProvider ReplicationLogger { get; }

        /// <summary>
        /// Returns AOS logger for logging UI service Operations on Masters
        /// </summary>        
        public ILogProvider LocalUiServiceLogger => localUiServiceLogger;

        /// <summary>
        /// Returns AOS logger for logging UI service Operations on Slaves
        /// </summary>        
        public ILogProvider RemoteUiServiceLogger => remoteUiServiceLogger;

        /// <summary>
        /// Gets the provider for migrating errors to sqlite db
        /// </summary>
        public IErrorRepositoryProvider ErrorRepositoryProvider { get; }

        /// <summary>
        /// Error Repository provider to support errors dumping
        /// </summary>
        public ErrorRepositoryProvider ErrorRepositoryProvider2 { get; }

        /// <summary>
        /// Gets the archived job provider for migrating jobs
        /// </summary>
        public IArchivedJobProvider ArchivedJobProvider { get; }

        /// <summary>
        /// This is exposed as the concrete type alongside the interface-typed ArchivedJobProvider.
        /// Like the other get-only auto-properties here, it is never assigned in this class and
        /// stays null.
        /// </summary>
        public ArchivedJobProvider ArchivedJobProvider2 { get; }

        public IDataVerificationDatabaseProvider DataVerificationDatabaseProvider { get; }

        public IJobManager JobManager { get; }

        public Lannoto.Contracts.OffsiteServer.Interfaces.IOperationControllerManager OperationControllerManager { get; }

        public IPathTimestampProvider PathTimestampProvider { get; }

        /// <summary>
        /// Its a drive provider which can create, delete the drives. Useful in Verification Job and AOS replication.
        /// </summary>
        public IDriveProvider DriveProvider { get; }

        public IRotationManager DtTempRotationProvider { get; }
        #endregion

        #pragma warning disable 1591
        /// <summary>
        /// Default constructor for the LannotoOffsite Service Provider Factory class
        /// </summary>
        public AosProviderFactory(string productVersion)
        {
            ProductVersion = productVersion;
            // Every log file sits under ProfileFolderProvider.LogFolderParent. Reading
            // ProfileFolderProvider here creates the ProductBrandManager and ProfileFolderProvider
            // pair on first use, so the log paths depend on the brand values set in
            // ProductBrandManager's constructor.
            var LogFileName = Paths.Combine(ProfileFolderProvider.LogFolderParent, "OffsiteServerService.log");
            var localUiServiceLogFileName = Paths.Combine(ProfileFolderProvider.LogFolderParent, "OffsiteServerService_UserInterfaceServiceLocal.log");
            var remoteUiServiceLogFileName = Paths.Combine(ProfileFolderProvider.LogFolderParent, "OffsiteServerService_UserInterfaceServiceRemote.log");

            // Each LogProvider writes to its own file, so local and remote UI service traces stay
            // apart from the default service log.
            defaultLogger = new LogProvider(LogFileName);
            localUiServiceLogger = new LogProvider(localUiServiceLogFileName);
            remoteUiServiceLogger = new LogProvider(remoteUiServiceLogFileName);

            // The config, job history and error history databases each get their own connection
            // details. All three have foreign key support turned off, and only their DataSource
            // differs.
            configSqliteConnectionObject = new ConnectionStringDetails()
            {
                DataSource = ProfileFolderProvider.ConfigDatabasePath,
                ForeignKeySupport = false,
                Password = ""
            };

            jobSqliteConnectionObject = new ConnectionStringDetails()
            {
                DataSource = ProfileFolderProvider.JobHistoryDatabasePath,
                ForeignKeySupport = false,
                Password = ""
            };

            errorSqliteConnectionObject = new ConnectionStringDetails()
            {
                DataSource = ProfileFolderProvider.ErrorHistoryDatabasePath,
                ForeignKeySupport = false,
                Password = ""
            };
        }
        /// <summary>
        /// This exposes the same readonly instance that the constructor built. ConfigProvider
        /// passes it both to the data definition builder and to the provider.
        /// </summary>
        public ConnectionStringDetails ConfigSqliteConnectionObject => configSqliteConnectionObject;
        /// <summary>
        /// This is created lazily on first read and then reused for the life of the factory. The
        /// check is not locked, so concurrent first reads could each build an instance.
        /// </summary>
        public IProductBrandManager ProductBrandManager
        {
            get
            {
                if (productBrandManager == null)
                {
                    productBrandManager = new ProductBrandManager();
                }

                return productBrandManager;
            }
        }
        /// <summary>
        /// This is built lazily from ProductBrandManager, so the folder layout follows whatever
        /// names that manager supplies. The constructor relies on this getter to work before any
        /// other member is used.
        /// </summary>
        public IProfileFolderProvider ProfileFolderProvider
        {
            get
            {
                if (profileFolderProvider == null)
                {
                    profileFolderProvider = new ProfileFolderProvider(ProductBrandManager);
                }

                return profileFolderProvider;
            }
        }
        /// <param name="job">The job for which the logger is to be returned</param>
        /// <param name="timestamp">The timestamp</param>
        /// <returns>ILogProvider</returns>
        public ILogProvider GetControllerLogger(Job job, DateTime timestamp)
        {
            throw new NotImplementedException();
        }
        /// <param name="jobGroup">The jobGroup for which the logger is to be returned</param>
        /// <param name="timestamp">The timestamp</param>
        /// <returns>ILogProvider</returns>
        public ILogProvider GetControllerLogger(JobGroup jobGroup, DateTime timestamp)
        {
            throw new NotImplementedException();
        }
        /// <param name="logProvider">ILogProvider</param>
        /// <param name="history">Backup History</param>
        /// <returns>Allowed Operation Provider</returns>
        public IAllowedOperationProvider GetAllowedOperationProviderInstance(ILogProvider logProvider, IBackupHistoryManager history)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The config provider is created on first access and cached afterwards. Its database
        /// object and its data definition builder share one SqliteProvider instance, so schema
        /// setup and queries go through the same database object.
        /// </summary>
        public IConfigProvider ConfigProvider
        {
            get
            {
                if (configProvider == null)
                {
                    // A single IDatabase instance is reused here rather than calling
                    // GetIDatabaseInstance twice, which would create two separate SqliteProvider
                    // objects.
                    var db = GetIDatabaseInstance();
                    var dataDefinitionBuilder = new DataDefinitionBuilder(db, this.ConfigSqliteConnectionObject);
                    configProvider = new ConfigProvider(db, dataDefinitionBuilder, this.ConfigSqliteConnectionObject);
                }

                return configProvider;
            }
        }
        /// <returns>IDatabase</returns>
        public IDatabase GetIDatabaseInstance()
        {
            return new SqliteProvider(Lannoto.Common.Tracing.Sources.DefaultSources.Main);
        }
        /// <returns>IAllowedUsersManager</returns>
        public IAllowedUsersManager GetIAllowedUsersManagerInstance()
        {
            throw new NotImplementedException();
        }
        /// <summary>
        /// These get-only auto-properties are never assigned in this class, so reading them returns
        /// null rather than throwing.
        /// </summary>
        public ICallbackProvider CallbackProvider { get; }
        public IAgentEnvironmentProvider AgentEnvironmentProvider { get; }
        /// <summary>
        /// Returns Dedup Service provider for AOS
        /// </summary>
        public IDedupProvider DedupProvider { get; }
        /// <summary>
        /// BackupPathProvider and BackupPathProviderV7 share the V7 interface, but they are
        /// separate properties, each with its own backing field.
        /// </summary>
        public IBackupPathProviderV7 BackupPathProvider { get; }        
        public IBackupPathProvider BackupPathProviderV6 { get; }
        public IBackupPathProvider BackupPathProviderV5 { get; }
        public IBackupPathProviderV7 BackupPathProviderV7 { get; }
        public IBackupLocationPoolManager BackupLocationPoolManager { get; }
        /// <param name="backupFolderPath">The backup folder path</param>
        /// <param name="workingDirectory">The working directory</param>
        /// <param name="fileName">The file name</param>
        /// <param name="logger">The logger</param>
        /// <returns>IBackupHistoryManager</returns>
        public IBackupHistoryManager GetIBackupHistoryManagerInstance(string backupFolderPath, string workingDirectory, string fileName, ILogProvider logger)
        {
            throw new NotImplementedException();
        }
        /// <param name="backupHistoryManager">IBackupHistoryManager</param>
        /// <param name="vmBackupFolder">The VM backup folder</param>
        /// <param name="logProvider">The logger</param>
        /// <returns>IRollbackProvider</returns>
        public IRollbackProvider GetIRollbackProviderDedup(IBackupHistoryManager backupHistoryManager, string vmBackupFolder, ILogProvider logProvider)
        {
            throw new NotImplementedException();
        }
        /// <param name="logProvider">The logger</param>
        /// <param name="prefix">The prefix</param>
        /// <param name="overrideGuid">The guid to override</param>
        /// <returns>IDisposableTemporaryFolderProvider</returns>
        public IDisposableTemporaryFolderProvider GetIDisposableTempFolderProvider(ILogProvider logProvider = null, string prefix = "", string overrideGuid = "")
        {
            throw new NotImplementedException();
        }
        /// <param name="logProvider">The logger</param>
        /// <param name="prefix">The prefix</param>
        /// <param name="overrideGuid">The guid to override</param>
        /// <returns>IPersistentTemporaryFolderProvider</returns>
        public IPersistentTemporaryFolderProvider GetIPersistentTempFolderProvider(ILogProvider logProvider = null, string prefix = "", string overrideGuid = "")
        {
            throw new NotImplementedException();
        }
        public IWindowsConnectionProvider WindowsConnectionProvider { get; }
        public IJobWorkerSyncManager JobWorkerSyncManager { get; }

        /// <param name="dedupService">The dedup service</param>
        /// <param name="configurationProvider">The configuration provider</param>
        /// <param name="tempFolder">The temporary folder</param>
        /// <param name="logger">The logger</param>
        public IDataVerificationProvider GetDataVerificationProvider(IDedupService dedupService, IConfigurationProvider configurationProvider, string tempFolder, ILogProvider logger)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The parameter names start with capitals as declared, so callers that use named arguments
        /// must match that casing.
        /// </summary>
        public ILogProvider GetReplicationLogger(string ID, string VmName, string VirtualMachineSystemId,
            HostType HostType, DateTime timestamp, string openMode)
        {
            throw new NotImplementedException();
        }
        /// <summary>
        /// Returns LannotoOffsite VHD utilities implementation for WMI calls to Microsoft VDS and VHD Service
        /// </summary>
        public IVhdUtilities VhdUtilities { get { throw new NotImplementedException(); } }

        public IHyperVRestoreImport GetHyperVRestoreImportProvider(ILogProvider logProvider)
        {
            throw new NotImplementedException();
        }

        public IHostEnvironmentProvider GetHyperVLocalHostEnvironmentProvider()
        {
            throw new NotImplementedException();
        }

        public IHyperVSharedRestoreOperations GetHyperVSharedRestoreOperations(string sourceVirtualMachineSystemId, ILogProvider logger)
        {
            throw new NotImplementedException();            
        }
        /// <summary>
        /// Returns KillListServiceFactory implementation
        /// </summary>
        public IKillListServiceFactory KillListServiceFactory { get; }
        /// <summary>
        /// Gets the instance of CMC manager /// </summary>
        public IAosCmcManager AosCmcManager
        {
            get
            {
                throw new NotImplementedException();
            }
        }
        public IAosServiceHelper AosServiceHelper
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public IReplicationTargetFileTransferManager ReplicationTargetFileUploader
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Gets the instance of hyper v config parser.
        /// </summary>
        public IHyperVRestoreConfigParser HyperVConfigParser
        {
            get
            {
                throw new NotImplementedException();
            }
        }
        /// <summary>
        /// Gets replica job summary manager
        /// </summary>
        public IReplicationSummary ReplicationSummaryProvider
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public IReplicationTargetAttachOperationsManager ReplicationTargetAttachOperationsManager
        {
            get { throw new NotImplementedException(); }
        }
        
        public IReplicationJobHouseKeepingMethods ReplicationJobHouseKeepingMethods => throw new NotImplementedException();
       
        public IVssMetadataProvider VssMetadataProvider => throw new NotImplementedException();
		/// <summary>
		/// This is a property despite its Get prefix, so callers read it without parentheses.
		/// </summary>
		public IVSphereEnvironmentProvider GetVSphereEnvironmentProvider
        {
            get
            {
                throw new NotImplementedException();
            }
        }
        /// <param name="guid">The guid</param>
        /// <param name="restorePath">The restore path</param>
        /// <param name="vssLogFile">The VSS Log file</param>
        /// <param name="logger">The logger</param>
        public IVssRestoreProvider GetVssRestoreProviderInstance(string guid, string restorePath, string vssLogFile, ILogProvider logger = null)
        {
            throw new NotImplementedException();
        }
        /// <param name="suffix">The log file suffix</param>
        /// <returns>The VSS log file path</returns>
        public string GetVssLogPath(string suffix)
        {
            throw new NotImplementedException();
        }
        /// <param name="logProvider">The logger</param>
        /// <returns>IHostEnvironmentProvider</returns>
        public IHostEnvironmentProvider GetVmwareHostEnvironmentProvider(ILogProvider logProvider)
        {
            throw new NotImplementedException();
        }
        /// <returns>IVmwareConfigurationProvider</returns>
        public IVmwareConfigurationProvider GetVmwareConfigurationProvider()
        {
            throw new NotImplementedException();
        }

        /// <returns>IOffsiteServerSettingsProvider</returns>
        public IOffsiteServerSettingsProvider GetOffsiteServerSettingsProvider()
        {
            throw new NotImplementedException();
        }
        /// <param name="osType">The operating system type</param>
        /// <param name="sessionId">The session id</param>
        /// <param name="operationTime">The operation time</param>
        /// <param name="diskUuid">The disk uuid</param>
        /// <returns>IVddkManaged</returns>
        public IVddkManaged GetVddkManagedInstance(HostOperatingSystemType osType, string sessionId, DateTime operationTime, string diskUuid = null)
        {
            throw new NotImplementedException();
        }
        /// <param name="logProvider">The logger</param>
        /// <returns>IHostEnvironmentProvider</returns>
        public IHostEnvironmentProvider GetHyperVRemoteEnvironmentProvider(ILogProvider logProvider)
        {
            throw new NotImplementedException();
        }
        /// <param name="location">Location of cloud backup</param>
        /// <param name="logProvider">Logger</param>
        /// <returns>Cloud storage provider</returns>
        public ICloudStorageProvider GetCloudStorageProvider(CloudBackupLocation location, ILogProvider logProvider)
        {
            throw new NotImplementedException();
        }
        public IConfigBackupProvider ConfigBackupProvider
        {
            get
            {
                throw new NotImplementedException();
            }
        }
        /// <summary>
        /// One trace source per variety; not used by the optimization path.
        /// </summary>
        public Lannoto.Common.Tracing.Sources.ITraceSource GetTraceSource(AosTraceVariety variety)
        {
            throw new NotImplementedException();
        }
        /// <param name="traceSource">The trace source</param>
        /// <returns>IDatabase</returns>
        public IDatabase GetIDatabaseInstance(Lannoto.Common.Tracing.Sources.ITraceSource traceSource)
        {
            return new SqliteProvider(traceSource);
        }
        public IStoreServiceProvider StoreServiceProvider { get; }
        public IBackupHistoryManager GetIBackupHistoryManagerInstanceSbl(Lannoto.Store.Contracts.IStoreQueryOperation storeQueryOperation,
            Lannoto.Store.Contracts.EntityIdentifier entity, string workingDirectory, string fileName, System.Threading.CancellationToken cancellationToken)
        {
            throw new NotImplementedException();
        }
        public IVddkManaged GetVddkManagedInstance(Lannoto.Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType osType, string sessionId, DateTime operationTime,
            Lannoto.Contracts.Interfaces.OptionSupport.IVmwareControllerOptions vmwareControllerOptions, ILogProvider logger, string diskUuid = null)
        {
            throw new NotImplementedException();
        }
        public Lannoto.Contracts.Interfaces.FreeSpace.IFreeSpaceProvider GetFreeSpaceProvider(Lannoto.Vmb.SharedContracts.Data.Config.BackupLocation backupLocation)
        {
            throw new NotImplementedException();
        }
        public IRestoreLocator CreateRestoreLocator(string customerId, bool configuredEntitiesOnly)
        {
            throw new NotImplementedException();
        }
        public IRestoreLocator CreateSeedRestoreLocator()
        {
            throw new NotImplementedException();
        }
        public IStartFromScratchProvider GetStartFromScratchProvider(Lannoto.Store.Contracts.LocationOperationDescriptor operationDescriptor,
            System.Threading.CancellationToken cancellationToken)
        {
            throw new NotImplementedException();
        }
        #pragma warning restore 1591
    }
}
