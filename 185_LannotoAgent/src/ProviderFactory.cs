/*
 * Builds and hands out the agent's providers, and is the one place where their dependencies are
 * wired together. Most properties create their provider on first read and cache it in a private
 * field, so later reads return the same object. Most Get... methods, and the VhdxUtils and
 * ErrorRepositoryProvider2 properties, build a new object on every call. The constructor sets up
 * five SQLite connection descriptors and default loggers, and the Set...Logger methods replace
 * loggers afterwards; a cached provider captures its logger when built, so a logger must be set
 * before the first read of any provider that uses it. Many providers receive the factory itself
 * and pull further providers from it, and getters call one another, so reading one provider can
 * create a chain of others. The factory caches no SqliteProvider; each build of a database-backed
 * provider creates a new one.
 */
using System;
using System.Collections.Generic;
using Lannoto.Contracts;
using Lannoto.Contracts.BackupServer;
using Lannoto.Contracts.Data.CBT;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.Database;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.HyperV;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.RemoteDataTransfer;
using Lannoto.Contracts.Data.Summary;
using Lannoto.Contracts.Interfaces.Branding;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.BackupServer;
using Lannoto.Contracts.Interfaces.Callbacks;
using Lannoto.Contracts.Interfaces.CBT;
using Lannoto.Contracts.Interfaces.CentralMonitoringConsole;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Config.Helpers;
using Lannoto.Contracts.Interfaces.ConfigBackup;
using Lannoto.Contracts.Interfaces.Controllers;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.DataTransfer;
using Lannoto.Contracts.Interfaces.DriveManagement;
using Lannoto.Contracts.Interfaces.ErrorReport;
using Lannoto.Contracts.Interfaces.FileLevelRestore;
using Lannoto.Contracts.Interfaces.History;
using Lannoto.Contracts.Interfaces.HostManagement;
using Lannoto.Contracts.Interfaces.HyperV;
using Lannoto.Contracts.Interfaces.Installers;
using Lannoto.Contracts.Interfaces.Licensing;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Managers;
using Lannoto.Contracts.Interfaces.MspClient;
using Lannoto.Contracts.Interfaces.Notifications;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.RemoteDataTransfer;
using Lannoto.Contracts.Interfaces.Scheduling;
using Lannoto.Contracts.Interfaces.Security;
using Lannoto.Contracts.Interfaces.SqlServer;
using Lannoto.Contracts.Interfaces.VSS;
using Lannoto.Contracts.Interfaces.Vmware;
using Lannoto.Providers.BackupData.Managers;
using Lannoto.Providers.BackupServer;
using Lannoto.Providers.Branding;
using Lannoto.Providers.Callbacks;
using Lannoto.Providers.CentralMonitoringConsole;
using Lannoto.Providers.Config;
using Lannoto.Providers.Config.Helpers;
using Lannoto.Providers.ConfigBackup;
using Lannoto.Providers.Controllers;
using Lannoto.Providers.Controllers.Helpers;
using Lannoto.Providers.DataTransfer;
using Lannoto.Providers.DriveManagement;
using Lannoto.Providers.ErrorReport;
using Lannoto.Providers.FileLevelRestore;
using Lannoto.Providers.HostManagement;
using Lannoto.Providers.HyperV;
using Lannoto.Providers.HyperV.Utilities;
using Lannoto.Providers.History.Charts;
using Lannoto.Providers.History.Errors;
using Lannoto.Providers.History.Jobs;
using Lannoto.Providers.History.SandboxRestore;
using Lannoto.Providers.History.Summary;
using Lannoto.Providers.Installers;
using Lannoto.Providers.Licensing;
using Lannoto.Providers.Logging;
using Lannoto.Providers.Managers;
using Lannoto.Providers.Managers.JobManagement;
using Lannoto.Providers.Managers.JobScheduling;
using Lannoto.Providers.Managers.SPLA;
using Lannoto.Providers.MspClient;
using Lannoto.Providers.Notifications;
using Lannoto.Providers.PathBuilders;
using Lannoto.Providers.RemoteDataTransfer;
using Lannoto.Providers.RemoteDataTransfer.RemoteFileTransfer;
using Lannoto.Providers.SqliteManagement;
using Lannoto.Providers.Vmware.BackupRestore;
using Lannoto.Providers.Vmware.Guest;
using Lannoto.Providers.Vmware.HostEnvironment;
using Lannoto.Providers.Vmware.VDDK;
using Lannoto.Providers.Vss;
using Lannoto.Base.IO;
using Lannoto.Base.Security;
using Lannoto.Base.Utilities.Hashes;
using Newtonsoft.Json.Linq;

namespace Lannoto.Agent
{
    public class ProviderFactory : IProviderFactory
    {
        /// <summary>
        /// Created in the constructor and handed to the backup server provider, the operation
        /// controller manager, the restorable data locator and every data transfer provider.
        /// AgentEnvironmentProvider also takes its WAN handshake proxy and offsite provider from
        /// it.
        /// </summary>
        public readonly Lannoto.Contracts.BackupServer.IBackupServerProviderFactory BackupServerProviderFactory;

        /// <summary>
        /// Connection descriptors for the five SQLite databases, fixed at construction, each
        /// pointing at a path from the profile folder provider with foreign key support off. Config
        /// uses the config one, the archived job providers the job history one, sandbox restore
        /// records their own, error repositories the error one, and the machine summary provider
        /// the summary one; charts read both the job history and summary descriptors.
        /// </summary>
        private readonly ConnectionStringDetails configSqliteConnectionObject;
        private readonly ConnectionStringDetails jobSqliteConnectionObject;
        private readonly ConnectionStringDetails successfulSandboxRestoresSqliteConnectionObject;
        private readonly ConnectionStringDetails errorSqliteConnectionObject;
        private readonly ConnectionStringDetails summarySqliteConnectionObject;

        /// <summary>
        /// These five loggers start as BlankLogProvider in the constructor. The Set... methods only
        /// ever replace them with non-null loggers, so they are never null.
        /// </summary>
        private ILogProvider defaultLogger;
        private ILogProvider jobSchedulerLogger;
        private ILogProvider sandboxRestoreManagerLogger;
        private ILogProvider configLogger;
        private ILogProvider itemLevelRestoreLogger;
        /// <summary>
        /// These five have no default and stay null until their setter receives a non-null logger,
        /// so a provider built before that call receives null.
        /// </summary>
        private ILogProvider mspLogger;
        private ILogProvider summaryProviderLogger;
        private ILogProvider jobBatcherLogger;
        private ILogProvider jobManagerLogger;
        private ILogProvider snapshotJobManagerLogger;

        private CbtProductDetailsCallHomeInfo cbtProductDetailsCallHomeInfo;

        #region Fields
        /// <summary>
        /// Set once from the constructor argument and exposed through ProductVersion, which the
        /// Windows connection provider and the sub-agent installer provider receive.
        /// </summary>
        private string productVersion;

        /// <summary>
        /// Cache fields for lazily built providers: each stays null until its property first runs,
        /// then holds the instance that every later read returns.
        /// </summary>
        private ICallbackProvider callbackProvider;
        private IActiveDirectory activeDirectoryProvider;
        private ISandboxRestoreManager sandboxRestoreManager;
        private IDataProtector dataProtector;
        private IPasswordSecurity passwordSecurity;
        private IDriveProvider driveProvider;

        private IBackupLocationPoolManager backupLocationPoolManager;
        private ISmbProvider smbProvider;
        private IProductBrandManager productBrandManager;
        private IProfileFolderProvider profileFolderProvider;
        private IBackupPathProvider backupPathProvider;
        private IPathTimestampProvider pathTimestampProvider;
        private IOperationControllerManager operationControllerManager;
        private IRestoreableBackupDataLocator restoreableBackupDataLocator;

        /// <summary>
        /// Holds the ConfigProvider once Config is read. Many providers are built with Config, so
        /// reading any of them also builds it.
        /// </summary>
        private IConfig config;

        private IArchivedJobProvider archivedJobProvider;
        private IArchivedJobProvider2 archivedJobProvider2;
        private ISuccessfulSandboxRestoreProvider successfulSandboxrestoreProvider;
        private IEmailProvider emailProvider;
        private INotificationProvider notificationProvider;
        private IVirtualMachineSummaryProvider virtualMachineSummaryProvider;
        private IRemoteFileTransferClient remoteFileTransferClient;
        private IRemoteFileTransferServer remoteFileTransferServer;
        private IRemoteTransferTester remoteTransferTester;

        private IExpressTransferProvider expressTransferProvider;
        private IVssMetadataProvider vssMetadataProvider;
        private IHyperVRestoreConfigParser hyperVRestoreConfigParser;
        private IAgentEnvironmentProvider agentEnvironmentProvider;
        private IBackupServerProvider backupServerProvider;
        private IWindowsConnectionProvider windowsConnectionProvider;
        private IWindowsServiceProvider windowsServiceProvider;
        private IVirtualMachineLocatorProvider virtualMachineLocatorProvider;
        private IFileLevelRestoreProvider itemLevelRestoreProvider;

        private IAllowedOperationProvider allowedOperationProvider;
        private IShareableLocationProvider shareableLocationProvider;
        private ISubAgentInstallerProvider subAgentInstallerProvider;
        private IJobBatcher jobBatcher;
        private ILannotoUsersProvider lannotoUsersProvider;
        private ISnapshotJobManager snapshotJobManager;

        private ILicensing licensingProvider;
        private IJobScheduler jobScheduler;
        private IScheduleSearcher scheduleSearcher;

        private ICbtCoreProvider coreProviderCbt;
        private ICbtChangesetProvider changeSetProviderCbt;

        private IJobWorkerSyncManager jobWorkerSyncManager;
        private IConfigBackupController configBackupController;
        private IChartsProvider chartsProvider;
        private IBackupDriveAttacherProvider backupDriveAttacherProvider;
        private ILogRotationProvider logRotationProvider;
        private ICbtDriverInstaller cbtDriverInstaller;
        private ICentralMonitoringConsoleProvider centralMonitoringConsoleProvider;

        private ISplaManager splaManager;
        private IVSphereEnvironmentProvider vSphereEnvironmentProvider;
        private IErrorReportProvider errorReportProvider;
        private IMspProvider mspProvider;

        // Other
        private IRotationManager rotationManager;
        /// <summary>
        /// Built together with the factory, unlike the lazily built providers, and returned as is
        /// by VhdUtilities.
        /// </summary>
        private readonly IVhdUtilities vhdUtilities = new VhdUtilities();

        /// <summary>
        /// Returns a new VhdxUtils on each read; nothing is cached.
        /// </summary>
        public IVhdxUtils VhdxUtils
        {
            get { return new VhdxUtils(); }
        }

        #endregion
        /// <summary>
        /// Prepares the state that the lazy properties depend on: product version, default loggers,
        /// the backup server factory and the database descriptors.
        /// </summary>
        public ProviderFactory(string agentId, string productVersion)
        {
            this.productVersion = productVersion;

            // Blank loggers keep these five non-null, so providers built before any Set... call
            // still receive a logger object.
            this.defaultLogger = new BlankLogProvider();
            this.jobSchedulerLogger = new BlankLogProvider();
            this.sandboxRestoreManagerLogger = new BlankLogProvider();
            this.configLogger = new BlankLogProvider();
            this.itemLevelRestoreLogger = new BlankLogProvider();

            // Built here so that it exists before any lazy property that hands it on.
            BackupServerProviderFactory = new BackupServerProviderFactory();

            // DataSource is read through the ProfileFolderProvider property. This first read
            // creates the profile folder provider, and through it the brand manager, so their
            // backing fields are already set when WindowsConnectionProvider, NotificationProvider
            // and ErrorReportProvider read those fields directly.
            this.configSqliteConnectionObject = new ConnectionStringDetails
            {
                DataSource = ProfileFolderProvider.ConfigDatabasePath,
                ForeignKeySupport = false,
                Password = ""
            };

            this.jobSqliteConnectionObject = new ConnectionStringDetails
            {
                DataSource = ProfileFolderProvider.JobHistoryDatabasePath,
                ForeignKeySupport = false,
                Password = ""
            };

            this.successfulSandboxRestoresSqliteConnectionObject = new ConnectionStringDetails
            {
                DataSource = ProfileFolderProvider.SuccessfulSandboxRestoresDatabasePath,
                ForeignKeySupport = false,
                Password = ""
            };

            this.errorSqliteConnectionObject = new ConnectionStringDetails
            {
                DataSource = ProfileFolderProvider.ErrorHistoryDatabasePath,
                ForeignKeySupport = false,
                Password = ""
            };

            this.summarySqliteConnectionObject = new ConnectionStringDetails
            {
                DataSource = ProfileFolderProvider.VirtualMachineSummaryDatabasePath,
                ForeignKeySupport = false,
                Password = ""
            };
        }

        /// <summary>
        /// Builds a new guest helper per call. Passing Config creates the config provider here if
        /// nothing has read it yet.
        /// </summary>
        public IVmwareGuestHelperProvider GetVmwareGuestHelperProvider(Host host, VirtualMachine virtualMachine, IVmwareBackupProvider vmwareBackupProvider, string tempFolder, ILogProvider logProvider)
        {
            return new VmwareGuestHelperProvider(host, virtualMachine, Config, vmwareBackupProvider, tempFolder,
                                                 logProvider);
        }

        public string ProductVersion
        {
            get {return this.productVersion;}
        }

        #region IProviderFactory Members

        /// <summary>
        /// A null logger is ignored and the current one stays in place. Providers already cached
        /// keep the logger they were built with; the other setters follow the same rule.
        /// </summary>
        public void SetDefaultLogger(ILogProvider logger)
        {
            if (logger != null)
            {
                this.defaultLogger = logger;
            }
        }

        public ILogProvider DefaultLogger
        {
            get {return this.defaultLogger;}
        }

        /// <summary>
        /// Feeds ScheduleSearcher and JobScheduler, so it takes effect only if called before either
        /// is first built.
        /// </summary>
        public void SetJobSchedulerLogger(ILogProvider logger)
        {
            if (logger != null)
            {
                this.jobSchedulerLogger = logger;
            }
        }

        /// <summary>
        /// Feeds both SandboxRestoreManager and SuccessfulSandboxRestoreProvider when each is first
        /// built.
        /// </summary>
        public void SetSandboxRestoreManagerLogger(ILogProvider logger)
        {
            if (logger != null)
            {
                this.sandboxRestoreManagerLogger = logger;
            }
        }

        /// <summary>
        /// Read only by the Config getter, so it must be set before Config is first read, including
        /// the many indirect reads made by other providers' getters.
        /// </summary>
        public void SetConfigLogger(ILogProvider logger)
        {
            if (logger != null)
            {
                this.configLogger = logger;
            }
        }

        /// <summary>
        /// Feeds ItemLevelRestoreProvider when it is first built.
        /// </summary>
        public void SetItemLevelRestoreLogger(ILogProvider logger)
        {
            if (logger != null)
            {
                this.itemLevelRestoreLogger = logger;
            }
        }

        /// <summary>
        /// Feeds MspProvider when it is first built; until this runs, mspLogger is null.
        /// </summary>
        public void SetMspLogger(ILogProvider logger)
        {
            if (logger != null)
            {
                this.mspLogger = logger;
            }
        }

        /// <summary>
        /// Feeds VirtualMachineSummaryProvider, which is also built indirectly by the
        /// ArchivedJobProvider, VirtualMachineLocatorProvider and JobScheduler getters, so it must
        /// be set before any of them is read.
        /// </summary>
        public void SetSummaryProviderLogger(ILogProvider logger)
        {
            if (logger != null)
            {
                this.summaryProviderLogger = logger;
            }
        }

        /// <summary>
        /// Feeds JobBatcher when it is first built.
        /// </summary>
        public void SetJobBatcherLogger(ILogProvider logger)
        {
            if (logger != null)
            {
                this.jobBatcherLogger = logger;
            }
        }

        /// <summary>
        /// Feeds JobWorkerSyncManager at its first build. GetIJobManagerInstance builds a new
        /// JobManager2 on every call, so later calls pick up a logger set here even after earlier
        /// job managers exist.
        /// </summary>
        public void SetJobManagerLogger(ILogProvider logger)
        {
            if (logger != null)
            {
                this.jobManagerLogger = logger;
            }
        }

        /// <summary>
        /// Feeds SnapshotJobManager when it is first built.
        /// </summary>
        public void SetSnapshotJobManagerLogger(ILogProvider logger)
        {
            if (logger != null)
            {
                this.snapshotJobManagerLogger = logger;
            }
        }

        /// <summary>
        /// Delegates to GetLogProviderCommon with the cached timestamp and profile folder
        /// providers. The three overloads name the log by a job, by a job group, or by a plain
        /// identifier with an optional subfolder.
        /// </summary>
        public ILogProvider GetControllerLogger(Job job, DateTime timestamp)
        {
            return GetLogProviderCommon.GetControllerLogger(job, timestamp, PathTimestampProvider, ProfileFolderProvider);
        }

        public ILogProvider GetControllerLogger(JobGroup jobGroup, DateTime timestamp)
        {
            return GetLogProviderCommon.GetControllerLogger(jobGroup, timestamp, PathTimestampProvider, ProfileFolderProvider);
        }

        public ILogProvider GetControllerLogger(string identifier, string subFolderPath = "")
        {
            return GetLogProviderCommon.GetControllerLogger(identifier,ProfileFolderProvider, subFolderPath);
        }

        /// <summary>
        /// Ensures the VSS log folder under the log folder parent exists, then builds a file name
        /// from the timestamp extension minus its first character, the first eight characters of a
        /// new GUID, an underscore, the suffix and ".log". For suffix "restore" the name is the
        /// trimmed timestamp followed by eight hex digits and "_restore.log". If that file already
        /// exists, the loop draws a new GUID and tries again, so the returned path named no
        /// existing file when it was checked.
        /// </summary>
        public string GetVssLogPath(string suffix)
        {
            // The folder is created before the loop, so the Exists checks and the caller's later
            // write both target a folder that is present.
            FolderOp.Create(Paths.Combine(ProfileFolderProvider.LogFolderParent, Lannoto.Resources.Strings.FileAndFolderNames.VssDllLogFolder));

            string uniqueFilePath;

            do
            {
                uniqueFilePath = Paths.Combine(Paths.Combine(ProfileFolderProvider.LogFolderParent,
                Lannoto.Resources.Strings.FileAndFolderNames.VssDllLogFolder),
                PathTimestampProvider.GetDateTimeExtension(DateTime.Now).Substring(1) +
                Guid.NewGuid().ToString().Substring(0, 8) + "_" + suffix + ".log");

            } while (FileOp.Exists(uniqueFilePath));

            return uniqueFilePath;
        }

        /// <summary>
        /// Built with defaultLogger as it is at this first read, and with Config, which this read
        /// also creates if needed.
        /// </summary>
        public ICallbackProvider CallbackProvider
        {
            get
            {
                if (this.callbackProvider == null)
                {
                    this.callbackProvider = new CallbackProvider(10000, this.defaultLogger, Config);
                }
                return this.callbackProvider;
            }
        }

        /// <summary>
        /// The first read builds, or reuses, the SMB, Active Directory, pool manager, drive, backup
        /// path and remote transfer providers. It takes the WAN handshake proxy and offsite
        /// provider from the backup server factory and creates a new disposable temp folder
        /// provider with the default logger.
        /// </summary>
        public IAgentEnvironmentProvider AgentEnvironmentProvider
        {
            get
            {
                if (this.agentEnvironmentProvider == null)
                {
                    this.agentEnvironmentProvider = new AgentEnvironmentProvider(
                        SmbProvider,
                        ActiveDirectoryProvider,
                        BackupLocationPoolManager,
                        DriveProvider,
                        BackupServerProviderFactory.WanHandshakeProxy,
                        BackupServerProviderFactory.OffsiteProvider,
                        BackupPathProvider,
                        RemoteFileTransferClient,
                        RemoteTransferTester,
                        GetIDisposableTempFolderProvider(this.defaultLogger),
                        this.defaultLogger
                    );
                }
                return this.agentEnvironmentProvider;
            }
        }

        /// <summary>
        /// Receives the factory itself along with the backup server factory, so it can reach other
        /// providers through this object.
        /// </summary>
        public IBackupServerProvider BackupServerProvider
        {
            get
            {
                if (this.backupServerProvider == null)
                {
                    this.backupServerProvider = new BackupServerProvider(this, BackupServerProviderFactory, this.defaultLogger);
                }
                return this.backupServerProvider;
            }
        }

        /// <summary>
        /// Reads the profileFolderProvider field rather than the property; the constructor has
        /// already filled that field.
        /// </summary>
        public IWindowsConnectionProvider WindowsConnectionProvider
        {
            get
            {
                if (this.windowsConnectionProvider == null)
                {
                    this.windowsConnectionProvider = new WindowsConnectionProvider(profileFolderProvider, ProductVersion, this.defaultLogger);
                }
                return this.windowsConnectionProvider;
            }
        }

        public IWindowsServiceProvider WindowsServiceProvider
        {
            get
            {
                if (this.windowsServiceProvider == null)
                {
                    this.windowsServiceProvider = new WindowsServiceProvider();
                }
                return this.windowsServiceProvider;
            }
        }

        /// <summary>
        /// Building it also builds Config and VirtualMachineSummaryProvider if needed, plus a new
        /// remote Hyper-V environment provider that the locator keeps.
        /// </summary>
        public IVirtualMachineLocatorProvider VirtualMachineLocatorProvider
        {
            get
            {
                if (this.virtualMachineLocatorProvider == null)
                {
                    this.virtualMachineLocatorProvider = new VirtualMachineLocatorProvider(
                        Config,
                        GetHyperVRemoteEnvironmentProvider(this.defaultLogger),
                        VirtualMachineSummaryProvider,
                        this.defaultLogger
                    );
                }
                return this.virtualMachineLocatorProvider;
            }
        }

        public IActiveDirectory ActiveDirectoryProvider
        {
            get
            {
                if (this.activeDirectoryProvider == null)
                {
                    this.activeDirectoryProvider = new Providers.HostManagement.ActiveDirectoryProvider();
                }
                return this.activeDirectoryProvider;
            }
        }

        /// <summary>
        /// The first read creates one SqliteProvider that both the data definition builder and the
        /// ConfigProvider use, both pointed at the config database descriptor. Logging goes through
        /// configLogger as it stands at that moment.
        /// </summary>
        public IConfig Config
        {
            get
            {
                if (this.config == null)
                {
                    //Forge IDatabase instance
                    IDatabase database = GetIDatabaseInstance();

                    IDataDefinitionBuilder dataDefinitionBuilder = new DataDefinitionBuilder(database,
                                                                                             ConfigSqliteConnectionObject);
                    this.config = new ConfigProvider(
                        database,
                        dataDefinitionBuilder,
                        ConfigSqliteConnectionObject,
                        this.configLogger
                    );
                }
                return this.config;
            }
        }

        /// <summary>
        /// Cached with the job scheduler logger; building it reads Config, which creates that
        /// provider too if needed.
        /// </summary>
        public IScheduleSearcher ScheduleSearcher
        {
            get
            {
                return this.scheduleSearcher ?? (this.scheduleSearcher = new ScheduleSearcher(Config, this.jobSchedulerLogger));
            }
        }

        /// <summary>
        /// Building it pulls in several cached providers and two new host environment providers, so
        /// the first read can trigger construction of Config, the summary provider, the locator and
        /// the agent environment provider.
        /// </summary>
        public ISandboxRestoreManager SandboxRestoreManager
        {
            get
            {
                return this.sandboxRestoreManager ??
                       (this.sandboxRestoreManager =
                        new SandboxRestoreManager(
                             SuccessfulSandboxRestoreProvider,
                             GetHyperVRemoteEnvironmentProvider(this.defaultLogger),
                             GetVmwareHostEnvironmentProvider(this.defaultLogger),
                             VirtualMachineLocatorProvider,
                             AgentEnvironmentProvider,
                             Config,
                             this.sandboxRestoreManagerLogger
                        ));
            }
        }

        /// <summary>
        /// Built over the job history descriptor with VirtualMachineSummaryProvider. Because of
        /// that dependency, the summary provider's getter must not read this property.
        /// </summary>
        public IArchivedJobProvider ArchivedJobProvider
        {
            get
            {
                if (this.archivedJobProvider == null)
                {

                    //Forge IDatabase instance
                    IDatabase database = GetIDatabaseInstance();

                    this.archivedJobProvider = new ArchivedJobProvider(
                        database,
                        this.jobSqliteConnectionObject,
                        VirtualMachineSummaryProvider,
                        null
                    );
                }
                return this.archivedJobProvider;
            }
        }

        /// <summary>
        /// A separate provider over the same job history descriptor, with its own SqliteProvider,
        /// logging through defaultLogger.
        /// </summary>
        public IArchivedJobProvider2 ArchivedJobProvider2
        {
            get
            {
                if (this.archivedJobProvider2 == null)
                {

                    //Forge IDatabase instance
                    IDatabase database = GetIDatabaseInstance();

                    this.archivedJobProvider2 = new ArchivedJobProvider2(
                        database, 
                        this.jobSqliteConnectionObject, 
                        this.defaultLogger);
                }
                return this.archivedJobProvider2;
            }
        }

        /// <summary>
        /// Backed by the successful sandbox restores descriptor. It shares
        /// sandboxRestoreManagerLogger with SandboxRestoreManager, which takes this provider as a
        /// dependency.
        /// </summary>
        public ISuccessfulSandboxRestoreProvider SuccessfulSandboxRestoreProvider
        {
            get
            {
                if (this.successfulSandboxrestoreProvider == null)
                {
                    //Forge IDatabase instance
                    IDatabase database = GetIDatabaseInstance();
                    this.successfulSandboxrestoreProvider = new SuccessfulSandboxRestoreProvider(database, this.successfulSandboxRestoresSqliteConnectionObject, this.sandboxRestoreManagerLogger);
                }
                return this.successfulSandboxrestoreProvider;
            }
        }

        /// <summary>
        /// Logs through defaultLogger as it is at the first read.
        /// </summary>
        public IEmailProvider EmailProvider
        {
            get
            {
                return this.emailProvider ?? (this.emailProvider = new EmailProvider (defaultLogger));
            }
        }

        /// <summary>
        /// Passes the productBrandManager field, which the constructor has already filled through
        /// ProfileFolderProvider, together with the factory itself.
        /// </summary>
        public INotificationProvider NotificationProvider
        {
            get
            {
                return this.notificationProvider ?? (this.notificationProvider = new NotificationProvider (this, productBrandManager));
            }
        }

        /// <summary>
        /// Building it reads Config, ArchivedJobProvider, BackupPathProvider and
        /// VirtualMachineSummaryProvider, creating any of them that is not yet cached.
        /// </summary>
        public IJobScheduler JobScheduler
        {
            get
            {
                return this.jobScheduler ??
                       (this.jobScheduler =
                        new JobScheduler (Config, ArchivedJobProvider, BackupPathProvider,
                            VirtualMachineSummaryProvider, this.jobSchedulerLogger));
            }
        }

        /// <summary>
        /// On first read, builds the summary provider over the summary descriptor, with its own
        /// archived job provider, Config, ScheduleSearcher and two new host environment providers,
        /// and caches it.
        /// </summary>
        public IVirtualMachineSummaryProvider VirtualMachineSummaryProvider
        {
            get
            {
                if (this.virtualMachineSummaryProvider == null)
                {

                    //Forge IDatabase instance
                    IDatabase database = GetIDatabaseInstance();

                    // A private ArchivedJobProvider is built here instead of reading the
                    // ArchivedJobProvider property. That property builds its provider with
                    // VirtualMachineSummaryProvider, and this field is still null while this
                    // getter runs, so going through it would call back into this getter without
                    // end. This instance shares the SqliteProvider made just above and is not
                    // cached on the factory.
                    var archivedJobProvider = new ArchivedJobProvider(
                        database,
                        this.jobSqliteConnectionObject,
                        null
                    );

                    // Reading Config and ScheduleSearcher here may create them first; the summary
                    // provider logs through summaryProviderLogger as it is now.
                    this.virtualMachineSummaryProvider = new VirtualMachineSummaryProvider(
                        database,
                        summarySqliteConnectionObject,
                        Config,
                        archivedJobProvider,
                        ScheduleSearcher,
                        GetVmwareHostEnvironmentProvider(this.defaultLogger),
                        GetHyperVRemoteEnvironmentProvider(this.defaultLogger),
                        this.summaryProviderLogger
                    );
                }
                return this.virtualMachineSummaryProvider;
            }
        }

        /// <summary>
        /// Returns a new SqliteProvider on every call, so no two cached providers share one
        /// database object.
        /// </summary>
        public IDatabase GetIDatabaseInstance()
        {
            return new SqliteProvider();
        }

        public IDataProtector DataProtector
        {
            get
            {
                if (this.dataProtector == null)
                {
                    this.dataProtector = new DataProtector();
                }
                return this.dataProtector;
            }
        }

        /// <summary>
        /// Password security is implemented by HashTools and cached like the other providers.
        /// </summary>
        public IPasswordSecurity PasswordSecurity
        {
            get
            {
                if (this.passwordSecurity == null)
                {
                    this.passwordSecurity = new HashTools();
                }
                return this.passwordSecurity;
            }
        }

        public IDriveProvider DriveProvider
        {
            get
            {
                if (this.driveProvider == null)
                {
                    this.driveProvider = new DirectDriveProvider();
                }
                return this.driveProvider;
            }
        }

        public IBackupLocationPoolManager BackupLocationPoolManager
        {
            get
            {
                if (this.backupLocationPoolManager == null)
                {
                    this.backupLocationPoolManager = new BackupLocationPoolManager();
                }
                return this.backupLocationPoolManager;
            }
        }

        public ISmbProvider SmbProvider
        {
            get
            {
                if (this.smbProvider == null)
                {
                    this.smbProvider = new Providers.HostManagement.SmbProvider();
                }
                return this.smbProvider;
            }
        }

        public IRemoteFileTransferClient RemoteFileTransferClient
        {
            get
            {
                if (this.remoteFileTransferClient == null)
                {
                    this.remoteFileTransferClient = new RemoteFileTransfer();
                }
                return this.remoteFileTransferClient;
            }
        }

        /// <summary>
        /// Obtained through RemoteFileTransferServer.GetInstance instead of a constructor, then
        /// cached here.
        /// </summary>
        public IRemoteFileTransferServer RemoteFileTransferServer
        {
            get
            {
                if (this.remoteFileTransferServer == null)
                {
                    this.remoteFileTransferServer = Providers.RemoteDataTransfer.RemoteFileTransfer.RemoteFileTransferServer.GetInstance();
                }
                return this.remoteFileTransferServer;
            }
        }

        public IRemoteTransferTester RemoteTransferTester
        {
            get
            {
                if (this.remoteTransferTester == null)
                {
                    this.remoteTransferTester = new RemoteTransferTester();
                }
                return this.remoteTransferTester;
            }
        }

        /// <summary>
        /// The profile folder, backup path and licensing providers all read from this one cached
        /// instance; the constructor already triggers its creation through ProfileFolderProvider.
        /// </summary>
        public IProductBrandManager ProductBrandManager
        {
            get
            {
                if (this.productBrandManager == null)
                {
                    this.productBrandManager =
                        new ProductBrandManager("");
                }
                return this.productBrandManager;
            }
        }

        /// <summary>
        /// Receives the factory itself, and defaultLogger as it is at the first read.
        /// </summary>
        public IVSphereEnvironmentProvider VSphereEnvironmentProvider
        {
            get
            {
                if (this.vSphereEnvironmentProvider == null)
                {
                    this.vSphereEnvironmentProvider =
                        new VSphereEnvironmentProvider(this, this.defaultLogger);
                }
                return this.vSphereEnvironmentProvider;
            }
        }

        /// <summary>
        /// Each call returns a new VMware host environment provider that logs to the given logger.
        /// </summary>
        public IHostEnvironmentProvider GetVmwareHostEnvironmentProvider(ILogProvider logProvider)
        {
            return new VmwareHostEnvironmentProvider(logProvider);
        }

        /// <summary>
        /// Each call returns a new local Hyper-V environment provider. Reading
        /// AgentEnvironmentProvider here builds it and its dependencies if they are not yet cached.
        /// </summary>
        public IHostEnvironmentProvider GetHyperVLocalHostEnvironmentProvider()
        {
            return new LocalHyperVHostEnvironmentProvider(AgentEnvironmentProvider, this.defaultLogger);
        }

        /// <summary>
        /// Each call returns a new remote Hyper-V environment provider built with defaultLogger.
        /// </summary>
        public IHostEnvironmentProvider GetHyperVRemoteEnvironmentProvider(ILogProvider logProvider)
        {
            return new RemoteHyperVHostEnvironmentProvider(this.defaultLogger);
        }

        /// <summary>
        /// The constructor performs the first read, so this instance exists from construction
        /// onward and is built from ProductBrandManager.
        /// </summary>
        public IProfileFolderProvider ProfileFolderProvider
        {
            get
            {
                if (this.profileFolderProvider == null)
                {
                    this.profileFolderProvider = new ProfileFolderProvider(ProductBrandManager);
                }
                return this.profileFolderProvider;
            }
        }

        /// <summary>
        /// Returns a new provider per call, built on ProfileFolderProvider; logProvider, prefix and
        /// overrideGuid are passed through unchanged.
        /// </summary>
        public IDisposableTemporaryFolderProvider GetIDisposableTempFolderProvider(ILogProvider logProvider = null, string prefix = "", string overrideGuid = "")
        {
            return new DisposableTempFolderProvider(ProfileFolderProvider, logProvider, prefix, overrideGuid);
        }

        /// <summary>
        /// Takes the same arguments as the disposable variant but builds a
        /// PersistentTempFolderProvider, again new per call.
        /// </summary>
        public IPersistentTemporaryFolderProvider GetIPersistentTempFolderProvider(ILogProvider logProvider = null, string prefix = "", string overrideGuid = "")
        {
            return new PersistentTempFolderProvider(ProfileFolderProvider, logProvider, prefix, overrideGuid);
        }

        /// <summary>
        /// Unlike the other Get... methods this one caches: the first call creates a
        /// RotationManager and every later call returns it.
        /// </summary>
        public IRotationManager GetIRotationManager()
        {
            if (this.rotationManager == null)
            {
                this.rotationManager = new RotationManager();
            }
            return this.rotationManager;
        }

        /// <summary>
        /// Each call creates a new history manager with its own SqliteProvider and a new
        /// PathTimestampProvider, not the cached one.
        /// </summary>
        public IBackupHistoryManager GetIBackupHistoryManagerInstance(string backupFolderPath, string workingDirectory, string fileName, ILogProvider logger)
        {
            return new BackupHistoryManager(new SqliteProvider(), new PathTimestampProvider(), backupFolderPath, workingDirectory, fileName, logger);
        }

        /// <summary>
        /// Each call builds a new JobManager2 with a new error repository and a new concurrency
        /// provider. The operation controller manager, callback, archived job, Config,
        /// notification, snapshot, batcher and worker sync providers are the shared cached
        /// instances. The manager logs through jobManagerLogger, and autoRecovery is passed
        /// through, true unless the caller says otherwise.
        /// </summary>
        public IJobManager GetIJobManagerInstance(ILogProvider logProvider, bool autoRecovery = true)
        {
            IErrorRepositoryProvider errorReporitoryProvider = GetIErrorRepositoryProviderInstance();
            IJobConcurrencyProvider jobConcurrencyProvider = new JobConcurrencyProvider();

            return new JobManager2(
                OperationControllerManager,
                jobConcurrencyProvider,
                ArchivedJobProvider,
                errorReporitoryProvider,
                CallbackProvider,
                this.jobManagerLogger,
                ProfileFolderProvider,
                GetHyperVRemoteEnvironmentProvider(logProvider),
                GetVmwareHostEnvironmentProvider(this.defaultLogger),
                VirtualMachineLocatorProvider,
                Config,
                NotificationProvider,
                SnapshotJobManager,
                JobBatcher,
                JobWorkerSyncManager,
                this,
                autoRecovery
            );
        }

        /// <summary>
        /// The directory mappings manager is built over the VM's backup folder, found from
        /// backupLocation, host and virtualMachine, with temporaryFolder as its working directory
        /// and the folders database file name. The backupPathProvider field read inside the
        /// argument list is already set, because C# evaluates arguments left to right and the first
        /// argument reads the BackupPathProvider property.
        /// </summary>
        public IBackupProvider GetIBackupProvider(Host host, VirtualMachine virtualMachine, BackupLocation backupLocation, ILogProvider logProvider, string temporaryFolder)
        {
            return new BackupProvider(BackupPathProvider, DriveProvider, GetDirectoryMappingsManager(BackupPathProvider.GetBackupFolderPath(backupLocation, host, virtualMachine), temporaryFolder, backupPathProvider.FoldersDbFileName, logProvider), PathTimestampProvider, ProfileFolderProvider, logProvider,
                                      virtualMachine, backupLocation);
        }

        public IPreloadedConfigProvider GetIPreloadedConfigProvider(ILogProvider logProvider, string temporaryFolder)
        {
            return new Providers.Controllers.Helpers.PreloadedConfigProvider(Config, logProvider);
        }

        public IRestoreProvider GetIRestoreProvider(string vmBackupFolder, BackupLocation backupLocation, ILogProvider logProvider, string temporaryFolder)
        {
            return new Providers.Controllers.Helpers.RestoreProvider(logProvider);
        }

        /// <summary>
        /// Built from ProductBrandManager. Besides this property, GetIBackupProvider reads the
        /// backing field, which its own first argument fills.
        /// </summary>
        public IBackupPathProvider BackupPathProvider
        {
            get
            {
                if (this.backupPathProvider == null)
                {
                    this.backupPathProvider = new BackupPathProvider(ProductBrandManager);
                }
                return this.backupPathProvider;
            }
        }

        /// <summary>
        /// One cached instance shared by the controller loggers, the VSS log path, backup, rollback
        /// and retention providers and the database conversion tool.
        /// </summary>
        public IPathTimestampProvider PathTimestampProvider
        {
            get
            {
                if (this.pathTimestampProvider == null)
                {
                    this.pathTimestampProvider = new PathTimestampProvider();
                }
                return this.pathTimestampProvider;
            }
        }

        /// <summary>
        /// New on every call: a new SqliteProvider paired with the error history descriptor.
        /// ErrorRepositoryProvider2 below follows the same pattern and adds a logger.
        /// </summary>
        public IErrorRepositoryProvider GetIErrorRepositoryProviderInstance()
        {
            //Forge IDatabase instance
            var database = new SqliteProvider();
            return new ErrorRepositoryProvider(database, this.errorSqliteConnectionObject);
        }

        /// <summary>
        /// The persistent temp folder prefix is the data transfer temp name, with "ABS" appended
        /// when offsiteServer is true, so offsite and local rollbacks use different prefixes. The
        /// same folder's path becomes the working directory of the directory mappings manager over
        /// vmBackupFolder.
        /// </summary>
        public IRollbackProvider GetIRollbackProvider(IBackupHistoryManager backupHistoryManager, string vmBackupFolder,
                                                      ILogProvider logProvider, bool offsiteServer = false)
        {
            IPersistentTemporaryFolderProvider persistentTempFolderProvider = GetIPersistentTempFolderProvider(logProvider, Lannoto.Resources.Strings.FileAndFolderNames.DataTransferTemp + (offsiteServer ? "ABS" : ""));

            return new Providers.DataTransfer.Rollback.RollbackProvider(vmBackupFolder, backupHistoryManager, BackupPathProvider, GetDirectoryMappingsManager(vmBackupFolder, persistentTempFolderProvider.FolderPath, BackupPathProvider.FoldersDbFileName, logProvider), PathTimestampProvider, persistentTempFolderProvider, logProvider);
        }

        /// <summary>
        /// Builds its own backup history manager over the same folder, working directory and file
        /// name, so the retention provider shares no history manager with other callers.
        /// </summary>
        public IRetentionProvider GetIRetentionProvider(string backupFolderPath, string workingDirectory, string fileName, ILogProvider logProvider)
        {
            return new RetentionProvider(GetIBackupHistoryManagerInstance(backupFolderPath, workingDirectory, fileName, logProvider), PathTimestampProvider, logProvider);
        }

        /// <summary>
        /// Each call returns a new manager built on ProfileFolderProvider.
        /// </summary>
        public IAllowedUsersManager GetIAllowedUsersManagerInstance()
        {
            return new AllowedUsersManager(ProfileFolderProvider);
        }

        /// <summary>
        /// New per call, each with its own SqliteProvider; folder, working directory, file name and
        /// logger are passed through.
        /// </summary>
        public IDirectoryMappingsManager GetDirectoryMappingsManager(string backupFolderPath, string workingDirectory, string fileName, ILogProvider logProvider)
        {
            return new DirectoryMappingsManager(new SqliteProvider(), backupFolderPath, workingDirectory, fileName,
                                                logProvider);
        }

        public IVmwareBackupProvider GetVmwareBackupProvider(ILogProvider logProvider, Host host,
                                                             VirtualMachine virtualMachine)
        {
            return new VmwareBackupProvider(logProvider, host, virtualMachine);
        }

        /// <summary>
        /// New per call; datastoreName and includedDisks default to null and are passed through
        /// unchanged with the other arguments.
        /// </summary>
        public IVmwareRestoreProvider GetVmwareRestoreProvider(ILogProvider logProvider, Host host, string vmName, System.IO.MemoryStream virtualMachineConfig, bool isNicDisabled, string datastoreName = null, List<string> includedDisks = null)
        {
            return new VmwareRestoreProvider(logProvider, host, vmName, virtualMachineConfig, isNicDisabled, datastoreName, includedDisks);
        }

        /// <summary>
        /// Each call also creates a new disposable temp folder provider with the "VDDK" prefix and
        /// the default logger.
        /// </summary>
        public IVmwareConfigurationProvider GetVmwareConfigurationProvider()
        {
            return new VmwareConfigurationProvider(defaultLogger, GetIDisposableTempFolderProvider(defaultLogger, "VDDK"));
        }

        /// <summary>
        /// Receives the factory itself and the backup server factory; every JobManager2 built by
        /// GetIJobManagerInstance shares this one instance.
        /// </summary>
        public IOperationControllerManager OperationControllerManager
        {
            get
            {
                return this.operationControllerManager ?? (this.operationControllerManager = new OperationControllerManager(this, BackupServerProviderFactory));
            }
        }

        /// <summary>
        /// Cached after the first read and given the factory itself and the backup server factory.
        /// </summary>
        public IRestoreableBackupDataLocator RestoreableBackupDataLocator
        {
            get
            {
                return this.restoreableBackupDataLocator ??
                       (this.restoreableBackupDataLocator = new RestoreableBackupDataLocator(this, BackupServerProviderFactory));
            }
        }

        /// <summary>
        /// Returns a new transfer provider per descriptor, all sharing the one backup server
        /// factory.
        /// </summary>
        public IDataTransferProvider GetDataTransferProviderInstance(DataTransferDescriptor dataTransferDescriptor)
        {
            return new DtProvider(dataTransferDescriptor, BackupServerProviderFactory);
        }

        public IExpressTransferProvider ExpressDataTransferProvider
        {
            get
            {
                return expressTransferProvider ?? (expressTransferProvider = new ExpressTransferProvider());
            }
        }

        public ISeedingDataTransferProvider SeedingDataTransferProvider { get; private set; }

        public IVssMetadataProvider VssMetadataProvider
        {
            get { return this.vssMetadataProvider ?? (this.vssMetadataProvider = new VssMetadataProvider()); }
        }

        /// <summary>
        /// Exposes the config descriptor built in the constructor; the Config getter reads it
        /// through here.
        /// </summary>
        public ConnectionStringDetails ConfigSqliteConnectionObject
        {
            get { return configSqliteConnectionObject; }
        }

        /// <summary>
        /// Built as the local file-level restore implementation, given the factory and
        /// itemLevelRestoreLogger at the first read.
        /// </summary>
        public IFileLevelRestoreProvider ItemLevelRestoreProvider
        {
            get
            {
                return this.itemLevelRestoreProvider ?? (this.itemLevelRestoreProvider = new LocalFileLevelRestoreProvider(this, this.itemLevelRestoreLogger));
            }
        }

        /// <summary>
        /// New per call; the upload and download callbacks are handed to the client unchanged.
        /// </summary>
        public IRemoteDataTransferClient GetRemoteDataTransferClient(ILogProvider logProvider, Func<RemoteDataTransferUploadEventArgs, bool> dataUploadedFunc, Func<RemoteDataTransferDownloadEventArgs, bool> dataDownloadedFunc)
        {
            return new RemoteTransferClient(logProvider, dataUploadedFunc, dataDownloadedFunc);
        }

        /// <summary>
        /// New per call; dataReceivedFunc is handed to the server unchanged.
        /// </summary>
        public IRemoteDataTransferServer GetRemoteDataTransferServer(ILogProvider logProvider, Func<byte[], RemoteDataTransferResult> dataReceivedFunc)
        {
            return new RemoteTransferServer(logProvider, dataReceivedFunc);
        }

        public IFlrDataTransferProvider GetFlrDataTransferProviderInstance()
        {
            return new FlrProvider();
        }

        public ICbtChangesProvider GetCbtChangesProviderInstance()
        {
            return new CbtChangesProvider();
        }

        /// <summary>
        /// New per call. It receives the factory itself so it can reach other providers, and the
        /// three optional file names are passed through.
        /// </summary>
        public IVssBackupProvider GetVssBackupProviderInstance(List<VirtualMachine> virtualMachines, ILogProvider logProvider,
            string vssLogFile, string writerOverrideFile = "", string enableProvidersFile = "", string providerOverrideFile = "")
        {
            return new VssBackupProvider(virtualMachines, logProvider, this, vssLogFile, writerOverrideFile, enableProvidersFile, providerOverrideFile);
        }

        public IVssRestoreProvider GetVssRestoreProviderInstance(string guid, string restorePath, string vssLogFile, ILogProvider logger = null)
        {
            return new VssRestoreProvider(guid, restorePath, vssLogFile, logger);
        }

        /// <summary>
        /// The four overloads each build a new HyperVConfig: from a file path alone, with a usage
        /// reason, with a name-only flag, or from a name and GUID.
        /// </summary>
        public IHyperVConfig GetHyperVConfig(string configFilePath, ILogProvider logger = null)
        {
            return new Providers.HyperV.HyperVConfigParser.HyperVConfig(configFilePath);
        }

        public IHyperVConfig GetHyperVConfig(string configFilePath, HyperVConfigUsageType reason, ILogProvider logger = null)
        {
            return new Providers.HyperV.HyperVConfigParser.HyperVConfig(configFilePath, reason);
        }

        public IHyperVConfig GetHyperVConfig(string configFilePath, bool nameOnly, ILogProvider logger = null)
        {
            return new Providers.HyperV.HyperVConfigParser.HyperVConfig(configFilePath, nameOnly);
        }

        public IHyperVConfig GetHyperVConfig(string name, string guid, ILogProvider logger = null)
        {
            return new Providers.HyperV.HyperVConfigParser.HyperVConfig(name, guid);
        }

        /// <summary>
        /// Cached after the first read; the parser needs no dependencies from the factory.
        /// </summary>
        public IHyperVRestoreConfigParser HyperVConfigParser
        {
            get { return this.hyperVRestoreConfigParser ?? (this.hyperVRestoreConfigParser = new Providers.HyperV.HyperVConfigParser.HyperVRestoreConfigParser()); }
        }

        /// <summary>
        /// Cached with defaultLogger. GetAllowedOperationProviderInstance builds separate uncached
        /// instances with a caller-chosen logger.
        /// </summary>
        public IAllowedOperationProvider AllowedOperationProvider
        {
            get
            {
                return this.allowedOperationProvider ?? (this.allowedOperationProvider = new AllowedOperationProvider(this, this.defaultLogger));
            }
        }

        public IShareableLocationProvider ShareableLocationProvider
        {
            get
            {
                return this.shareableLocationProvider ?? (this.shareableLocationProvider = new ShareableLocationProvider(DefaultLogger));
            }
        }

        /// <summary>
        /// Reading WindowsConnectionProvider here creates it if needed; the installer shares it,
        /// ProfileFolderProvider and the product version.
        /// </summary>
        public ISubAgentInstallerProvider SubAgentInstallerProvider
        {
            get
            {
                return this.subAgentInstallerProvider ?? (this.subAgentInstallerProvider = new SubAgentInstallerProvider(ProfileFolderProvider, WindowsConnectionProvider, ProductVersion, this.defaultLogger));
            }
        }

        /// <summary>
        /// Explicit interface member, so it is reachable only through an IProviderFactory
        /// reference; each call makes a new converter using the cached timestamp provider.
        /// </summary>
        IDatabaseConversionProvider IProviderFactory.GetDatabaseConversionTool(string path)
        {
            return new DatabaseConversionProvider(PathTimestampProvider);
        }

        public ISnapshotJobManager SnapshotJobManager
        {
            get
            {
                return this.snapshotJobManager ?? (this.snapshotJobManager = new SnapshotJobManager(this.snapshotJobManagerLogger));
            }
        }

        public IJobBatcher JobBatcher
        {
            get
            {
                return this.jobBatcher ?? (this.jobBatcher = new JobBatcher(this.jobBatcherLogger));
            }
        }

        public ILannotoUsersProvider LannotoUsersProvider
        {
            get
            {
                // Built with Config, which this read creates if needed, and DefaultLogger as it is
                // now.
                return this.lannotoUsersProvider ?? (this.lannotoUsersProvider = new LannotoUsersProvider(this.Config, DefaultLogger));
            }
        }

        /// <summary>
        /// Each call builds a new instance, separate from the cached AllowedOperationProvider.
        /// </summary>
        public IAllowedOperationProvider GetAllowedOperationProviderInstance(ILogProvider logProvider)
        {
            return new AllowedOperationProvider(this, logProvider);
        }

        public IVhdUtilities VhdUtilities
        {
            get
            {
                return this.vhdUtilities;
            }
        }

        /// <summary>
        /// Built with the brand manager's product public key; reading ProductBrandManager here
        /// creates it if needed.
        /// </summary>
        public ILicensing LicensingProvider
        {
            get
            {
                return this.licensingProvider ?? (this.licensingProvider = new Licensing(this.ProductBrandManager.ProductPublicKey, this.DefaultLogger));
            }
        }

        /// <summary>
        /// Shares jobManagerLogger with the job managers, which each receive this cached instance.
        /// </summary>
        public IJobWorkerSyncManager JobWorkerSyncManager
        {
            get { return this.jobWorkerSyncManager ?? (this.jobWorkerSyncManager = new JobWorkerSyncManager(this.jobManagerLogger)); }
        }

        /// <summary>
        /// Receives the factory itself, the profile folder provider and the default logger at the
        /// first read.
        /// </summary>
        public IConfigBackupController ConfigBackupController
        {
            get
            {
                return this.configBackupController ??
                       (this.configBackupController = new ConfigBackupController(this, this.ProfileFolderProvider, this.DefaultLogger));
            }
        }

        public IChartsProvider ChartsProvider
        {
            get
            {
                // One new SqliteProvider serves both the job history and the summary descriptors
                // passed below.
                if (this.chartsProvider == null)
                {

                    //Forge IDatabase instance
                    IDatabase database = GetIDatabaseInstance();

                    // Gets the agent environment and config through their properties, so both are
                    // created first if they do not exist yet.
                    this.chartsProvider =
                        new ChartsProvider(this, database, this.jobSqliteConnectionObject,
                            this.summarySqliteConnectionObject, this.AgentEnvironmentProvider, this.Config,
                            this.DefaultLogger);
                }
                return this.chartsProvider;
            }
        }

        public IBackupDriveAttacherProvider BackupDriveAttacherProvider
        {
            get
            {
                // Receives the factory itself and the default logger at the first read.
                return this.backupDriveAttacherProvider ??
                       (this.backupDriveAttacherProvider = new BackupDriveAttacherProvider(this, DefaultLogger));
            }
        }

        public ICbtDriverInstaller CbtDriverInstaller
        {
            get
            {
                // The CBT driver is not in use, so no installer is returned to prevent any logic
                // that would use the ICbtDriverInstaller to check the CBT driver status.
                return null;
            }
        }

        public ILogRotationProvider LogRotationProvider
        {
            get
            {
                return this.logRotationProvider ?? (this.logRotationProvider = new LogRotationProvider());
            }
        }

        public ICentralMonitoringConsoleProvider CentralMonitoringConsoleProvider
        {
            // Receives the factory itself and the default logger at the first read.
            get { return this.centralMonitoringConsoleProvider ?? (this.centralMonitoringConsoleProvider = new CentralMonitoringConsoleProvider(this, this.DefaultLogger)); }
        }

        public ISplaManager SplaManager
        {
            // Receives only the factory itself, from which it can pull any other provider it
            // needs.
            get { return this.splaManager ?? (this.splaManager = new SplaManager(this)); }
        }
        public IErrorReportProvider ErrorReportProvider
        {
            // Reads the profileFolderProvider field, which the constructor has filled, and Config
            // through its property.
            get { return this.errorReportProvider ?? (this.errorReportProvider = new ErrorReportProvider(this.defaultLogger, this.profileFolderProvider, this.Config)); }
        }

        public IMspProvider MspProvider
        {
            get
            {
                // Receives the factory itself; mspLogger is null here unless SetMspLogger ran
                // earlier.
                return this.mspProvider ?? (this.mspProvider = new MspProvider(this, this.mspLogger));
            }
        }

        /// <summary>
        /// Not cached: every read returns a new ErrorRepositoryProvider2 with a new SqliteProvider
        /// over the error history descriptor.
        /// </summary>
        public IErrorRepositoryProvider2 ErrorRepositoryProvider2
        {
            get
            {
                //Forge IDatabase instance
                var database = new SqliteProvider();
                return new ErrorRepositoryProvider2(database, this.errorSqliteConnectionObject, this.DefaultLogger);
            }
        }
        #endregion
    }
}
