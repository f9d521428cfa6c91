/*
 * Builds and hands out the agent's service objects from a few injected dependencies: connection
 * manager, credentials, backup agent proxy helper, config sync, config, overrides and trace
 * manager. Most properties create their object on first read, keep it in a field and return that
 * same object afterwards, while most Get-prefixed methods build a new object on each call. Objects
 * built here often need others from the factory, so one first read can set off a chain of
 * creations through other properties. The constructor fixes the SQLite connection details from
 * profile folder paths, and every database-backed provider gets its own SqliteProvider tied to a
 * trace source. Loggers sit in replaceable fields and are read when a provider is built, so their
 * setters must run before the matching providers are first read.
 */
using Lannoto.Base.IO;
using Lannoto.Base.Security;
using Lannoto.Base.Utilities.Hashes;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts.Data.Database;
using Lannoto.Contracts.Data.HyperV;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.Branding;
using Lannoto.Contracts.Interfaces.Callbacks;
using Lannoto.Contracts.Interfaces.CentralMonitoringConsole;
using Lannoto.Contracts.Interfaces.CmcRuleProvider;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.ConfigBackup;
using Lannoto.Contracts.Interfaces.Controllers;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.CredentialManagement;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.DataSync.Config;
using Lannoto.Contracts.Interfaces.DataTransfer;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.DriveManagement;
using Lannoto.Contracts.Interfaces.ErrorReport;
using Lannoto.Contracts.Interfaces.FileLevelRestore;
using Lannoto.Contracts.Interfaces.FreeSpace;
using Lannoto.Contracts.Interfaces.History;
using Lannoto.Contracts.Interfaces.HostManagement;
using Lannoto.Contracts.Interfaces.HyperV;
using Lannoto.Contracts.Interfaces.Installers;
using Lannoto.Contracts.Interfaces.InstantBoot;
using Lannoto.Contracts.Interfaces.Licensing;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Managers;
using Lannoto.Contracts.Interfaces.MspClient;
using Lannoto.Contracts.Interfaces.MspConfigurationProvider;
using Lannoto.Contracts.Interfaces.Notifications;
using Lannoto.Contracts.Interfaces.Overrides;
using Lannoto.Contracts.Interfaces.OptionSupport;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Contracts.Interfaces.Replication;
using Lannoto.Contracts.Interfaces.ReplicationSummary;
using Lannoto.Contracts.Interfaces.Scheduler;
using Lannoto.Contracts.Interfaces.Scheduling;
using Lannoto.Contracts.Interfaces.Security;
using Lannoto.Contracts.Interfaces.VSS;
using Lannoto.Contracts.Interfaces.Vmware;
using System;
using System.Collections.Generic;
using System.IO;
using Lannoto.Resources.Strings;
using Lannoto.Services.BackupAgent.Interface;
using Lannoto.Store.Contracts;
using Lannoto.Providers.Deduplication.Providers.FreeSpace;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using Lannoto.Contracts.Data.DataStructures;
using Lannoto.Management.Scheduler.Handler;
using Lannoto.Providers.BackupData.Managers;
using Lannoto.Providers.Callbacks;
using Lannoto.Providers.CentralMonitoringConsole;
using Lannoto.Providers.Config.Backup;
using Lannoto.Providers.Controllers.Helpers;
using Lannoto.Providers.DriveManagement;
using Lannoto.Providers.ErrorReport;
using Lannoto.Providers.FileLevelRestore;
using Lannoto.Providers.History.Charts;
using Lannoto.Providers.History.DataVerification;
using Lannoto.Providers.History.Errors;
using Lannoto.Providers.History.Jobs;
using Lannoto.Providers.History.SandboxRestore;
using Lannoto.Providers.History.StorageBilling;
using Lannoto.Providers.History.Summary;
using Lannoto.Providers.HostManagement;
using Lannoto.Providers.HyperV;
using Lannoto.Providers.HyperV.HyperVConfigParser;
using Lannoto.Providers.HyperV.Utilities;
using Lannoto.Providers.Installers;
using Lannoto.Providers.InstantBoot;
using Lannoto.Providers.Licensing;
using Lannoto.Providers.Logging;
using Lannoto.Providers.MspClient;
using Lannoto.Providers.MspClient.Configuration;
using Lannoto.Providers.MspClient.Roe;
using Lannoto.Providers.Notifications;
using Lannoto.Providers.PathBuilders;
using Lannoto.Providers.Proxmox;
using Lannoto.Providers.Proxmox.Opera;
using Lannoto.Providers.Replication.Providers.Source;
using Lannoto.Providers.ReplicationSummary;
using Lannoto.Providers.SqliteManagement;
using Lannoto.Providers.Vmware.BackupRestore;
using Lannoto.Providers.Vmware.Guest;
using Lannoto.Providers.Vmware.HostEnvironment;
using Lannoto.Providers.Vmware.InstantBoot;
using Lannoto.Providers.Vmware.VDDK;
using Lannoto.Providers.Vss;
using Renci.SshNet;
using IScheduleSearcher = Lannoto.Contracts.Interfaces.Scheduler.IScheduleSearcher;

namespace Lannoto.Factories
{
	/// <summary>
	/// Many of the objects built here receive this factory itself, such as the vSphere environment,
	/// instant boot, MSP, CMC rule, item level restore, central monitoring, allowed operation and
	/// boot-from-backup providers, so they can ask it for more services after construction.
	/// </summary>
	public class ProviderFactory : IProviderFactory
	{
		private readonly IConnectionManager connectionManager;

		private readonly IServiceCredentialManagement credentialManagement;

		private readonly IProxyHelper<IBackupAgentService> backupAgentProxyHelper;

		private readonly IConfigSync configSync;

		/// <summary>
		/// Connection details for the SQLite stores, set once in the constructor and never
		/// reassigned. Several providers share one: the job history details go to
		/// ArchivedJobProvider, to the job reader built inside VirtualMachineSummaryProvider and to
		/// ChartsProvider.
		/// </summary>
		private readonly ConnectionStringDetails jobSqliteConnectionObject;

		private readonly ConnectionStringDetails successfulSandboxRestoresSqliteConnectionObject;

		private readonly ConnectionStringDetails errorSqliteConnectionObject;

		private readonly ConnectionStringDetails summarySqliteConnectionObject;

		private readonly ConnectionStringDetails chartSqliteConnectionObject;

		private readonly ConnectionStringDetails storageBillingSqliteConnectionObject;

		private readonly ConnectionStringDetails dataVerificationSqliteConnectionObject;

		private readonly ConnectionStringDetails replicationSummaryConnectionObject;

		/// <summary>
		/// Each logger field is read at the moment a provider is built and passed into its
		/// constructor. Replacing a logger through its setter later does not reach providers that
		/// are already cached.
		/// </summary>
		private ILogProvider defaultLogger;

		private ILogProvider jobSchedulerLogger;

		private ILogProvider sandboxRestoreManagerLogger;

		private ILogProvider itemLevelRestoreLogger;

		private ILogProvider mspLogger;

		private ILogProvider instantBootLogger;

		private ILogProvider summaryProviderLogger;

		/// <summary>
		/// Supplies the trace sources given to each SqliteProvider. The trace source properties
		/// below call it again on every read instead of keeping the result.
		/// </summary>
		private readonly Lannoto.Providers.TracingLogProvider.AgentTraceManager traceManager;

		private ICallbackProvider callbackProvider;

		private IDataProtector dataProtector;

		private IPasswordSecurity passwordSecurity;

		private IDriveProvider driveProvider;

		private ISmbProvider smbProvider;

		private IProductBrandManager productBrandManager;

		private IProfileFolderProvider profileFolderProvider;

		private IRotationManager rotationManager;

		private IPathTimestampProvider pathTimestampProvider;

		private IVSphereEnvironmentProvider vSphereEnvironmentProvider;

		private IAgentEnvironmentProvider agentEnvironmentProvider;

		private IWindowsServiceProvider windowsServiceProvider;

		private IConfig config;

		private IScheduleSearcher scheduleSearcher;

		private IArchivedJobProvider archivedJobProvider;

		private IVirtualMachineSummaryProvider virtualMachineSummaryProvider;

		private IEmailProvider emailProvider;

		private INotificationProvider notificationProvider;

		private IAllowedUsersManager allowedUsersManager;

		private IErrorRepositoryProvider errorProvider;

		private ISuccessfulSandboxRestoreProvider successfulSandboxrestoreProvider;

		private IChartsProvider chartsProvider;

		private IStorageBillingProvider storageBillingProvider;

		private ILogRotationProvider logRotationProvider;

		private IBackupAgentInstallerProvider backupAgentInstallerProvider;

		private IHostEnvironmentProvider remoteHyperVHostEnvironmentProvider;

		private IHostEnvironmentProvider localHyperVHostEnvironmentProvider;

		private IHostEnvironmentProvider vmwarEHostEnvironmentProvider;

		private IWindowsConnectionProvider windowsConnectionProvider;

		private IVirtualMachineLocatorProvider virtualMachineLocatorProvider;

		private ILicensing licensing;

		private IErrorReportProvider errorReportProvider;

		private IBackupLocationPoolManager backupLocationPoolManager;

		private IInstantBootManagerProvider instantBootManagerProvider;

		private IMspProvider mspProvider;

		private ICmcRuleProvider cmcRuleProvider;

		private IActiveDirectory activeDirectoryProvider;

		private IBackupPathProviderV7 backupPathProviderV7;

		private IVssMetadataProvider vssMetadataProvider;

		private IHyperVRestoreConfigParser hyperVRestoreConfigParser;

		private IFileLevelRestoreProvider itemLevelRestoreProvider;

		private ILannotoUsersProvider lannotoUsersProvider;

		private ISandboxRestoreManager sandboxRestoreManager;

		private ICentralMonitoringConsoleProvider centralMonitoringConsoleProvider;

		private IReplicationClientStatusProvider replicationBootStatusProvider;

		private IOverrideProvider overrideProvider;

		/// <summary>
		/// Built once in the constructor over DriveProvider; GetFreeSpaceProvider asks it for a
		/// provider that suits a given backup location.
		/// </summary>
		private readonly FreeSpaceProviderFactory freeSpaceProviderFactory;

		private IVmbAllowOperationClient vmbAllowOperationClient;

		/// <summary>
		/// Created by the field initializer, which runs before the constructor body. VhdUtilities
		/// returns this same instance on every read.
		/// </summary>
		private IVhdUtilities vhdUtilities = new VhdUtilities();

		private IReplicationSummary replicationSummary;

		private IRestoreLocator _configuredRestoreLocator;

		private IRestoreLocator _unconfiguredRestoreLocator;

		private IDataVerificationDatabaseProvider dataVerificationDatabaseProvider;

		private IConfigBackupProvider configBackupProvider;

		/// <summary>
		/// Each read asks traceManager for the source of one variety. Which of these is passed to
		/// GetIDatabaseInstance decides where the database tracing of the built provider goes.
		/// </summary>
		private ITraceSource defaultTraceSource => traceManager.GetTraceSource(Lannoto.Providers.TracingLogProvider.AgentTraceManager.Variety.Default);

		private ITraceSource summaryTraceSource => traceManager.GetTraceSource(Lannoto.Providers.TracingLogProvider.AgentTraceManager.Variety.Summary);

		private ITraceSource sandboxRestoreTraceSource => traceManager.GetTraceSource(Lannoto.Providers.TracingLogProvider.AgentTraceManager.Variety.SandboxRestore);

		private ITraceSource mspTraceSource => traceManager.GetTraceSource(Lannoto.Providers.TracingLogProvider.AgentTraceManager.Variety.MspService);

		private ITraceSource configTraceSource => traceManager.GetTraceSource(Lannoto.Providers.TracingLogProvider.AgentTraceManager.Variety.ConfigBackup);

		/// <summary>
		/// Seven dependencies are checked here, and a null one throws ArgumentNullException naming
		/// that parameter. productVersion is stored without a check.
		/// </summary>
		public ProviderFactory(string productVersion, IConnectionManager connectionManager, IServiceCredentialManagement credentialManagement, IProxyHelper<IBackupAgentService> backupAgentProxyHelper, IConfigSync configSync, IConfig config, IOverrideProvider overrideProvider, Lannoto.Providers.TracingLogProvider.AgentTraceManager traceManager)
		{
			this.connectionManager = connectionManager ?? throw new ArgumentNullException("connectionManager");
			this.credentialManagement = credentialManagement ?? throw new ArgumentNullException("credentialManagement");
			this.backupAgentProxyHelper = backupAgentProxyHelper ?? throw new ArgumentNullException("backupAgentProxyHelper");
			this.configSync = configSync ?? throw new ArgumentNullException("configSync");
			this.config = config ?? throw new ArgumentNullException("config");
			this.overrideProvider = overrideProvider ?? throw new ArgumentNullException("overrideProvider");
			this.traceManager = traceManager ?? throw new ArgumentNullException("traceManager");
			ProductVersion = productVersion;
			// These four loggers hold a BlankLogProvider until their setters replace them.
			defaultLogger = new BlankLogProvider();
			jobSchedulerLogger = new BlankLogProvider();
			sandboxRestoreManagerLogger = new BlankLogProvider();
			itemLevelRestoreLogger = new BlankLogProvider();
			// Reading ProfileFolderProvider here already creates it, and ProductBrandManager with
			// it, during construction. Each database path is read once at this point, so every
			// connection details object keeps the path seen now.
			jobSqliteConnectionObject = new ConnectionStringDetails
			{
				DataSource = ProfileFolderProvider.JobHistoryDatabasePath,
				ForeignKeySupport = false,
				Password = ""
			};
			successfulSandboxRestoresSqliteConnectionObject = new ConnectionStringDetails
			{
				DataSource = ProfileFolderProvider.SuccessfulSandboxRestoresDatabasePath,
				ForeignKeySupport = false,
				Password = ""
			};
			errorSqliteConnectionObject = new ConnectionStringDetails
			{
				DataSource = ProfileFolderProvider.ErrorHistoryDatabasePath,
				ForeignKeySupport = false,
				Password = ""
			};
			summarySqliteConnectionObject = new ConnectionStringDetails
			{
				DataSource = ProfileFolderProvider.VirtualMachineSummaryDatabasePath,
				ForeignKeySupport = false,
				Password = ""
			};
			chartSqliteConnectionObject = new ConnectionStringDetails
			{
				DataSource = ProfileFolderProvider.ChartDatabasePath,
				ForeignKeySupport = false,
				Password = ""
			};
			storageBillingSqliteConnectionObject = new ConnectionStringDetails
			{
				DataSource = ProfileFolderProvider.StorageBillingDatabasePath,
				ForeignKeySupport = false,
				Password = ""
			};
			dataVerificationSqliteConnectionObject = new ConnectionStringDetails
			{
				DataSource = ProfileFolderProvider.DataVerificationDatabasePath,
				ForeignKeySupport = false,
				Password = ""
			};
			replicationSummaryConnectionObject = new ConnectionStringDetails
			{
				DataSource = ProfileFolderProvider.ReplicationSummaryDatabasePath,
				ForeignKeySupport = false,
				Password = ""
			};
			// Reading DriveProvider here creates the DirectDriveProvider early. The free space
			// factory and every later reader of DriveProvider share that one instance.
			freeSpaceProviderFactory = new FreeSpaceProviderFactory(DriveProvider);
		}

		public string ProductVersion { get; }

		/// <summary>
		/// Creates the VSS log folder under the log folder parent, then keeps building candidate
		/// names until one does not exist yet. Only the path is returned; no file is created here.
		/// </summary>
		public string GetVssLogPath(string suffix)
		{
			FolderOp.Create(Paths.Combine(ProfileFolderProvider.LogFolderParent, FileAndFolderNames.VssDllLogFolder));
			while (true)
			{
				// The name is the timestamp extension with its first character dropped, then the
				// first eight characters of a new GUID, an underscore, the suffix and ".log". With
				// suffix "restore" and a GUID beginning "3f2a9c1e-", the name ends in
				// "3f2a9c1e_restore.log". Because each pass draws a fresh GUID, the loop normally
				// ends on its first pass.
				string logFilePath = Paths.Combine(Paths.Combine(ProfileFolderProvider.LogFolderParent, FileAndFolderNames.VssDllLogFolder), PathTimestampProvider.GetDateTimeExtension(DateTime.Now).Substring(1) + Guid.NewGuid().ToString().Substring(0, 8) + "_" + suffix + ".log");
				if (!FileOp.Exists(logFilePath))
				{
					return logFilePath;
				}
			}
		}

		/// <summary>
		/// Lazy pattern used throughout: the right side of ?? runs only while the field is null,
		/// and the assignment both stores the new object and yields it. Later reads return the
		/// stored object.
		/// </summary>
		public ICallbackProvider CallbackProvider => callbackProvider ?? (callbackProvider = new CallbackProvider(10000));

		public IDataProtector DataProtector => dataProtector ?? (dataProtector = new DataProtector());

		public IPasswordSecurity PasswordSecurity => passwordSecurity ?? (passwordSecurity = new HashTools());

		/// <summary>
		/// Returns a new SqliteProvider on every call. Each cached database provider keeps its own
		/// instance, traced through the source given here.
		/// </summary>
		public IDatabase GetIDatabaseInstance(ITraceSource traceSource)
		{
			return new SqliteProvider(traceSource);
		}

		public IDriveProvider DriveProvider => driveProvider ?? (driveProvider = new DirectDriveProvider());

		public IBackupLocationPoolManager BackupLocationPoolManager
		{
			get
			{
				if (backupLocationPoolManager == null)
				{
					// The pool manager is built over the shared DriveProvider, which may be
					// created at this point.
					backupLocationPoolManager = new BackupLocationPoolManager(DriveProvider);
				}
				return backupLocationPoolManager;
			}
		}

		public ISmbProvider SmbProvider => smbProvider ?? (smbProvider = new SmbProvider());

		/// <summary>
		/// Despite its Get prefix this is a cached property. The client keeps whichever default
		/// logger is current on first read.
		/// </summary>
		public IVmbAllowOperationClient GetVmbAllowOperationClient => vmbAllowOperationClient ?? (vmbAllowOperationClient = new VmbAllowOperationClient(DefaultLogger));

		public IProductBrandManager ProductBrandManager => productBrandManager ?? (productBrandManager = new ProductBrandManager(""));

		/// <summary>
		/// First read builds ProductBrandManager as well. Almost every folder and database path
		/// used in this factory comes from this object.
		/// </summary>
		public IProfileFolderProvider ProfileFolderProvider => profileFolderProvider ?? (profileFolderProvider = new ProfileFolderProvider(ProductBrandManager, null));

		/// <summary>
		/// Each call returns a new temporary folder provider rooted in the profile folder. The
		/// persistent variant below takes the same arguments.
		/// </summary>
		public IDisposableTemporaryFolderProvider GetIDisposableTempFolderProvider(ILogProvider logProvider = null, string prefix = "", string overrideGuid = "")
		{
			return new DisposableTempFolderProvider(ProfileFolderProvider, logProvider, prefix, overrideGuid);
		}

		public IPersistentTemporaryFolderProvider GetIPersistentTempFolderProvider(ILogProvider logProvider = null, string prefix = "", string overrideGuid = "")
		{
			return new PersistentTempFolderProvider(ProfileFolderProvider, logProvider, prefix, overrideGuid);
		}

		/// <summary>
		/// Cached like the properties, although it is exposed as a method.
		/// </summary>
		public IRotationManager GetIRotationManager()
		{
			return rotationManager ?? (rotationManager = new RotationManager());
		}

		public IPathTimestampProvider PathTimestampProvider => pathTimestampProvider ?? (pathTimestampProvider = new PathTimestampProvider());

		public IVSphereEnvironmentProvider VSphereEnvironmentProvider
		{
			get
			{
				if (vSphereEnvironmentProvider == null)
				{
					// Receives this factory and the default logger current at first read.
					vSphereEnvironmentProvider = new VSphereEnvironmentProvider(this, DefaultLogger);
				}
				return vSphereEnvironmentProvider;
			}
		}

		/// <summary>
		/// These three host environment properties are cached. The Get methods further down build a
		/// new provider on every call instead.
		/// </summary>
		public IHostEnvironmentProvider VmwareHostEnvironmentProvider => vmwarEHostEnvironmentProvider ?? (vmwarEHostEnvironmentProvider = new VmwareHostEnvironmentProvider(DefaultLogger));

		public IHostEnvironmentProvider HyperVLocalHostEnvironmentProvider => localHyperVHostEnvironmentProvider ?? (localHyperVHostEnvironmentProvider = new LocalHyperVHostEnvironmentProvider(ProfileFolderProvider, AgentEnvironmentProvider, DefaultLogger));

		public IHostEnvironmentProvider HyperVRemoteEnvironmentProvider => remoteHyperVHostEnvironmentProvider ?? (remoteHyperVHostEnvironmentProvider = new RemoteHyperVHostEnvironmentProvider(connectionManager, DefaultLogger));

		/// <summary>
		/// Arguments are evaluated left to right, so a first read may create DriveProvider,
		/// SmbProvider, ProfileFolderProvider and BackupLocationPoolManager in that order.
		/// </summary>
		public IAgentEnvironmentProvider AgentEnvironmentProvider => agentEnvironmentProvider ?? (agentEnvironmentProvider = new AgentEnvironmentProvider(DriveProvider, SmbProvider, ProfileFolderProvider, BackupLocationPoolManager, DefaultLogger));

		public IWindowsConnectionProvider WindowsConnectionProvider => windowsConnectionProvider ?? (windowsConnectionProvider = new Lannoto.Providers.HostManagement.WindowsConnectionProvider(ProfileFolderProvider, ProductVersion, DefaultLogger, connectionManager, credentialManagement));

		public IWindowsServiceProvider WindowsServiceProvider => windowsServiceProvider ?? (windowsServiceProvider = new WindowsServiceProvider());

		/// <summary>
		/// Building the locator also builds VirtualMachineSummaryProvider if it is not cached yet,
		/// plus an uncached remote Hyper-V environment provider.
		/// </summary>
		public IVirtualMachineLocatorProvider VirtualMachineLocatorProvider => virtualMachineLocatorProvider ?? (virtualMachineLocatorProvider = new VirtualMachineLocatorProvider(Config, GetHyperVRemoteEnvironmentProvider(DefaultLogger), VirtualMachineSummaryProvider, DefaultLogger));

		public IReplicationSummary ReplicationSummary
		{
			get
			{
				if (replicationSummary == null)
				{
					IDatabase instance = GetIDatabaseInstance(defaultTraceSource);
					// The same SqliteProvider and connection details go to both the summary
					// provider and its data definition builder, so schema setup and queries run
					// through one database object.
					replicationSummary = new ReplicationSummaryProvider(instance, new Lannoto.Providers.ReplicationSummary.Helpers.DataDefinitionBuilder(instance, replicationSummaryConnectionObject), replicationSummaryConnectionObject, defaultLogger);
				}
				return replicationSummary;
			}
		}

		public IConfig Config => config;

		public IOverrideProvider OverrideProvider => overrideProvider;

		/// <summary>
		/// The searcher keeps jobSchedulerLogger as it stands at first read. SetJobSchedulerLogger
		/// must run before then to take effect.
		/// </summary>
		public IScheduleSearcher ScheduleSearcher => scheduleSearcher ?? (scheduleSearcher = new ScheduleSearcher(jobSchedulerLogger));

		public IArchivedJobProvider ArchivedJobProvider
		{
			get
			{
				if (archivedJobProvider == null)
				{
					IDatabase dbProvider = GetIDatabaseInstance(summaryTraceSource);
					// The archive provider needs VirtualMachineSummaryProvider and
					// ReplicationSummary, which are created here if not cached yet.
					archivedJobProvider = new ArchivedJobProvider(dbProvider, jobSqliteConnectionObject, VirtualMachineSummaryProvider, ReplicationSummary, summaryProviderLogger);
				}
				return archivedJobProvider;
			}
		}

		public IErrorRepositoryProvider ErrorRepositoryProvider
		{
			get
			{
				if (errorProvider == null)
				{
					IDatabase iDatabase = GetIDatabaseInstance(defaultTraceSource);
					errorProvider = new ErrorRepositoryProvider(iDatabase, errorSqliteConnectionObject);
				}
				return errorProvider;
			}
		}

		public ISuccessfulSandboxRestoreProvider SuccessfulSandboxRestoreProvider
		{
			get
			{
				if (successfulSandboxrestoreProvider == null)
				{
					// Uses the sandbox restore trace source and sandboxRestoreManagerLogger as
					// they stand at first read.
					IDatabase iDatabase = GetIDatabaseInstance(sandboxRestoreTraceSource);
					successfulSandboxrestoreProvider = new SuccessfulSandboxRestoreProvider(iDatabase, successfulSandboxRestoresSqliteConnectionObject, sandboxRestoreManagerLogger);
				}
				return successfulSandboxrestoreProvider;
			}
		}

		public IEmailProvider EmailProvider => emailProvider ?? (emailProvider = new EmailProvider(DefaultLogger));

		/// <summary>
		/// A first read may create LicensingProvider, ErrorRepositoryProvider and
		/// ReplicationSummary along the way.
		/// </summary>
		public INotificationProvider NotificationProvider => notificationProvider ?? (notificationProvider = new NotificationProvider(LicensingProvider, profileFolderProvider, ErrorRepositoryProvider, ProductBrandManager, Config, DefaultLogger, virtualMachineSummaryProvider, ReplicationSummary, ProductVersion));

		public IVirtualMachineSummaryProvider VirtualMachineSummaryProvider
		{
			get
			{
				if (virtualMachineSummaryProvider == null)
				{
					IDatabase iDatabase = GetIDatabaseInstance(summaryTraceSource);
					// The ArchivedJobProvider property reads VirtualMachineSummaryProvider. If
					// this getter read that property, each getter would call the other while both
					// fields are still null and recurse without end. A separate, uncached job
					// reader on the same SqliteProvider and job connection details is built
					// instead.
					ArchivedJobProvider archivedJobProviders = new ArchivedJobProvider(iDatabase, jobSqliteConnectionObject, null);
					// The VMware and remote Hyper-V environment providers are built new for this
					// provider, not taken from the cached properties.
					virtualMachineSummaryProvider = new VirtualMachineSummaryProvider(iDatabase, summarySqliteConnectionObject, Config, archivedJobProviders, ScheduleSearcher, GetVmwareHostEnvironmentProvider(DefaultLogger), GetHyperVRemoteEnvironmentProvider(DefaultLogger), profileFolderProvider, summaryProviderLogger);
				}
				return virtualMachineSummaryProvider;
			}
		}

		public IAllowedUsersManager AllowedUsersManager => allowedUsersManager ?? (allowedUsersManager = new AllowedUsersManager(ProfileFolderProvider));

		public IBackupAgentInstallerProvider BackupAgentInstallerProvider => backupAgentInstallerProvider ?? (backupAgentInstallerProvider = new BackupAgentInstallerProvider(ProfileFolderProvider, WindowsConnectionProvider, ProductVersion, DefaultLogger));

		/// <summary>
		/// Receives this factory, the connection manager and instantBootLogger as it stands at
		/// first read.
		/// </summary>
		public IInstantBootManagerProvider InstantBootManagerProvider => instantBootManagerProvider ?? (instantBootManagerProvider = new InstantBootManagerProvider(this, connectionManager, instantBootLogger));

		public IChartsProvider ChartsProvider
		{
			get
			{
				if (chartsProvider == null)
				{
					IDatabase cDatabaseProvider = GetIDatabaseInstance(defaultTraceSource);
					// One SqliteProvider receives both the job history and the chart connection
					// details.
					chartsProvider = new ChartsProvider(cDatabaseProvider, jobSqliteConnectionObject, chartSqliteConnectionObject, config, DefaultLogger);
				}
				return chartsProvider;
			}
		}

		public IStorageBillingProvider StorageBillingProvider
		{
			get
			{
				if (storageBillingProvider == null)
				{
					IDatabase dbProvider = GetIDatabaseInstance(defaultTraceSource);
					storageBillingProvider = new StorageBillingProvider(dbProvider, storageBillingSqliteConnectionObject, config, DefaultLogger);
				}
				return storageBillingProvider;
			}
		}

		/// <summary>
		/// The archive folder is the log folder parent combined with the archive folder name; both
		/// paths come from ProfileFolderProvider.
		/// </summary>
		public ILogRotationProvider LogRotationProvider => logRotationProvider ?? (logRotationProvider = new LogRotationProvider(DefaultLogger, ProfileFolderProvider.LogFolderParent, Paths.Combine(ProfileFolderProvider.LogFolderParent, FileAndFolderNames.ProfileFolderLogArchive), 256L, 2048L));

		public IVmwareGuestHelperProvider GetVmwareGuestHelperProvider(HostBase host, VirtualMachineBase virtualMachine, IVmwareBackupProvider vmwareBackupProvider, VmwareGuestCredential credential, string tempFolder, ILogProvider logProvider)
		{
			return new VmwareGuestHelperProvider(host, virtualMachine, vmwareBackupProvider, credential, tempFolder, logProvider);
		}

		public IVmwareGuestServiceProvider GetVmwareGuestServiceProvider(HostBase host, VirtualMachineBase virtualMachine, IVmwareGuestHelperProvider vmwareGuestHelperProvider, IConfig configProvider, ILogProvider logProvider)
		{
			return new VmwareGuestServiceProvider(host, virtualMachine, vmwareGuestHelperProvider, Config, logProvider);
		}

		/// <summary>
		/// Receives this factory, mspLogger as it stands at first read, and the injected config
		/// sync.
		/// </summary>
		public IMspProvider MspProvider => mspProvider ?? (mspProvider = new MspProvider(this, mspLogger, configSync));

		public ICmcRuleProvider CmcRuleProvider => cmcRuleProvider ?? (cmcRuleProvider = new CmcRuleProvider(mspLogger, this));

		/// <summary>
		/// Not cached: every read builds a new MspConfigurationProvider.
		/// </summary>
		public IMspConfigurationProvider MspConfigurationProvider => new MspConfigurationProvider(mspLogger, config, configSync, mspProvider, virtualMachineSummaryProvider, ProfileFolderProvider);

		public ILicensing LicensingProvider
		{
			get
			{
				if (licensing == null)
				{
					// The staging override file is checked only when Licensing is first built.
					// Creating or deleting that file later has no effect on this factory's
					// Licensing.
					bool checkSubscriptionPortalEnvironment = FileOp.Exists(ProfileFolderProvider.ApPortalStagingOverridePath);
					// A first read may also build WindowsConnectionProvider and MspProvider, which
					// Licensing receives.
					licensing = new Licensing(ProductBrandManager.PerpetualLicensePublicKey, ProductBrandManager.SubscriptionLicensePublicKey, DefaultLogger, checkSubscriptionPortalEnvironment, WindowsConnectionProvider, OverrideProvider, MspProvider);
				}
				return licensing;
			}
		}

		public IErrorReportProvider ErrorReportProvider => errorReportProvider ?? (errorReportProvider = new ErrorReportProvider(defaultLogger, profileFolderProvider, Config));

		public IFileLevelRestoreProvider ItemLevelRestoreProvider => itemLevelRestoreProvider ?? (itemLevelRestoreProvider = new LocalFileLevelRestoreProvider(this, itemLevelRestoreLogger));

		/// <summary>
		/// This setter and the ones below ignore a null argument, so the current logger stays in
		/// place.
		/// </summary>
		public void SetJobSchedulerLogger(ILogProvider logger)
		{
			if (logger != null)
			{
				jobSchedulerLogger = logger;
			}
		}

		public void SetSandboxRestoreManagerLogger(ILogProvider logger)
		{
			if (logger != null)
			{
				sandboxRestoreManagerLogger = logger;
			}
		}

		public void SetItemLevelRestoreLogger(ILogProvider logger)
		{
			if (logger != null)
			{
				itemLevelRestoreLogger = logger;
			}
		}

		public void SetMspLogger(ILogProvider logger)
		{
			if (logger != null)
			{
				mspLogger = logger;
			}
		}

		public void SetInstantBootLogger(ILogProvider logger)
		{
			if (logger != null)
			{
				instantBootLogger = logger;
			}
		}

		public void SetSummaryProviderLogger(ILogProvider logger)
		{
			if (logger != null)
			{
				summaryProviderLogger = logger;
			}
		}

		/// <summary>
		/// Not cached: each read returns a new VhdxUtils.
		/// </summary>
		public IVhdxUtils VhdxUtils => new VhdxUtils();

		/// <summary>
		/// The default logger feeds most providers here. Set it before their first read, because
		/// cached providers keep the logger they were given.
		/// </summary>
		public void SetDefaultLogger(ILogProvider logger)
		{
			if (logger != null)
			{
				defaultLogger = logger;
			}
		}

		public ILogProvider DefaultLogger => defaultLogger;

		public ILogProvider ItemLevelRestoreLogger => itemLevelRestoreLogger;

		public IActiveDirectory ActiveDirectoryProvider => activeDirectoryProvider ?? (activeDirectoryProvider = new ActiveDirectoryProvider());

		public IBackupPathProviderV7 BackupPathProviderV7 => backupPathProviderV7 ?? (backupPathProviderV7 = new BackupPathProviderV7(ProductBrandManager));

		/// <summary>
		/// Not cached: each call builds a new provider with the given logger.
		/// </summary>
		public IHostEnvironmentProvider GetVmwareHostEnvironmentProvider(ILogProvider logProvider)
		{
			return new VmwareHostEnvironmentProvider(logProvider);
		}

		/// <summary>
		/// Builds a new provider on each call, while HyperVLocalHostEnvironmentProvider returns a
		/// cached one.
		/// </summary>
		public IHostEnvironmentProvider GetHyperVLocalHostEnvironmentProvider()
		{
			return new LocalHyperVHostEnvironmentProvider(ProfileFolderProvider, AgentEnvironmentProvider, DefaultLogger);
		}

		/// <summary>
		/// Not cached: each call builds a new provider over the injected connection manager.
		/// </summary>
		public IHostEnvironmentProvider GetHyperVRemoteEnvironmentProvider(ILogProvider logProvider)
		{
			return new RemoteHyperVHostEnvironmentProvider(connectionManager, DefaultLogger);
		}

		/// <summary>
		/// A first read may create SuccessfulSandboxRestoreProvider, VirtualMachineLocatorProvider
		/// and AgentEnvironmentProvider, plus uncached remote Hyper-V and VMware environment
		/// providers.
		/// </summary>
		public ISandboxRestoreManager SandboxRestoreManager => sandboxRestoreManager ?? (sandboxRestoreManager = new SandboxRestoreManager(SuccessfulSandboxRestoreProvider, GetHyperVRemoteEnvironmentProvider(DefaultLogger), GetVmwareHostEnvironmentProvider(DefaultLogger), VirtualMachineLocatorProvider, AgentEnvironmentProvider, Config, sandboxRestoreManagerLogger));

		public IErrorRepositoryProvider GetIErrorRepositoryProviderInstance()
		{
			// Uncached. It uses the same error history connection details as
			// ErrorRepositoryProvider, but through its own SqliteProvider traced with the MSP
			// source.
			return new ErrorRepositoryProvider(new SqliteProvider(mspTraceSource), errorSqliteConnectionObject);
		}

		public IAllowedUsersManager GetIAllowedUsersManagerInstance()
		{
			// Builds a new manager on every call, while AllowedUsersManager returns a cached one.
			return new AllowedUsersManager(ProfileFolderProvider);
		}

		public IVmwareBackupProvider GetVmwareBackupProvider(ILogProvider logProvider, HostBase host, VirtualMachineBase virtualMachine, IVmwareControllerOptions vmwareControllerOptions)
		{
			return new VmwareBackupProvider(logProvider, host, virtualMachine, vmwareControllerOptions);
		}

		public IVmwareRestoreProvider GetVmwareRestoreProvider(ILogProvider logProvider, HostBase host, string vmName, MemoryStream virtualMachineConfig, bool isNicDisabled, IVmwareControllerOptions vmwareControllerOptions, string datastoreName = null, List<string> includedDisks = null, IDictionary<string, LannotoTuple<long, string, int>> diskRestoreSizes = null, bool destroyVm = true)
		{
			// The optional arguments are forwarded unchanged; destroyVm defaults to true.
			return new VmwareRestoreProvider(logProvider, host, vmName, virtualMachineConfig, isNicDisabled, vmwareControllerOptions, datastoreName, includedDisks, diskRestoreSizes, destroyVm);
		}

		public IVmwareConfigurationProvider GetVmwareConfigurationProvider()
		{
			// Each call gets a new disposable temporary folder provider with the prefix "VDDK" and
			// the default logger.
			return new VmwareConfigurationProvider(GetIDisposableTempFolderProvider(DefaultLogger, "VDDK"));
		}

		public IOperationControllerManager OperationControllerManager { get; }

		public IRestoreLocator ConfiguredRestoreLocator
		{
			get
			{
				if(_configuredRestoreLocator == null)
					_configuredRestoreLocator = new AgentRestoreLocator("VMB9", StoreServiceProvider.GetStoreServiceDetails().InstallationId, ProfileFolderProvider.TempFolder, GetIBackupHistoryManagerInstanceSbl, BackupLocationPoolManager, ProfileFolderProvider, connectionManager);

				return _configuredRestoreLocator;
			}
		}

		public IRestoreLocator UnconfiguredRestoreLocator
		{
			get
			{
				if (_unconfiguredRestoreLocator == null)
					_unconfiguredRestoreLocator = new AgentRestoreLocator("VMB9", null, ProfileFolderProvider.TempFolder, GetIBackupHistoryManagerInstanceSbl, BackupLocationPoolManager, ProfileFolderProvider, connectionManager);

				return _unconfiguredRestoreLocator;
			}
		}

		public ISeedingDataTransferProvider SeedingDataTransferProvider { get; }

		public IExchangeRestoreProvider ExchangeRestoreProvider { get; }

		public IVssMetadataProvider VssMetadataProvider => vssMetadataProvider ?? (vssMetadataProvider = new VssMetadataProvider());

		public IVssRestoreProvider GetVssRestoreProviderInstance(string guid, string restorePath, string vssLogFile, ILogProvider logger = null)
		{
			// Not cached: each call builds a new restore provider for the given guid, path and log
			// file.
			return new VssRestoreProvider(guid, restorePath, vssLogFile, logger);
		}

		public IHyperVConfig GetHyperVConfig(string configFilePath, ILogProvider logger = null)
		{
			// Each GetHyperVConfig overload forwards its own arguments to the matching
			// HyperVConfig constructor and returns a new object.
			return new HyperVConfig(configFilePath);
		}

		public IHyperVConfig GetHyperVConfig(string configFilePath, HyperVConfigUsageType reason, ILogProvider logger = null)
		{
			return new HyperVConfig(configFilePath, reason);
		}

		public IHyperVConfig GetHyperVConfig(string configFilePath, bool nameOnly, ILogProvider logger = null)
		{
			return new HyperVConfig(configFilePath, nameOnly);
		}

		public IHyperVConfig GetHyperVConfig(string name, string guid, ILogProvider logger = null)
		{
			return new HyperVConfig(name, guid);
		}

		public IRctUtilities GetRctUtilities(ILogProvider logProvider)
		{
			return new RctUtilities(logProvider);
		}

		public IHyperVRestoreImport GetHyperVRestoreImportProvider(ILogProvider logProvider)
		{
			return new HyperVRestoreImport(logProvider);
		}

		public IHyperVRestoreConfigParser HyperVConfigParser => hyperVRestoreConfigParser ?? (hyperVRestoreConfigParser = new HyperVRestoreConfigParser());

		public ILannotoUsersProvider LannotoUsersProvider => lannotoUsersProvider ?? (lannotoUsersProvider = new LannotoUsersProvider(Config, DefaultLogger));

		public IAllowedOperationProvider GetAllowedOperationProviderInstance(ILogProvider logProvider)
		{
			// Each call builds a new provider holding this factory and the given logger.
			return new AllowedOperationProvider(this, logProvider);
		}

		public IVhdUtilities VhdUtilities => vhdUtilities;

		public IDataVerificationDatabaseProvider DataVerificationDatabaseProvider
		{
			get
			{
				if (dataVerificationDatabaseProvider == null)
				{
					IDatabase dbProvider = GetIDatabaseInstance(defaultTraceSource);
					// Also receives the shared CallbackProvider, which is created on first use if
					// needed.
					dataVerificationDatabaseProvider = new DataVerificationDatabaseProvider(dbProvider, dataVerificationSqliteConnectionObject, CallbackProvider, DefaultLogger);
				}
				return dataVerificationDatabaseProvider;
			}
		}

		public IVmwareBootFromBackupProvider VmwareBootFromBackupProvider(InstantBootParameters parameters, IStoreRestoreSession storeRestoreSession, ILogProvider logger = null)
		{
			// Reads parameters.ClusterId here, so null parameters throw NullReferenceException
			// before any provider is built.
			return new VmwareBootFromBackupProvider(storeRestoreSession, this, parameters, parameters.ClusterId, logger);
		}

		public IBootFromBackupISCSICheck VmwareBootFromBackupIscsiCheck()
		{
			// Each of the three ISCSI check methods returns a new checker on every call.
			return new VmwareBootFromBackupISCSICheck();
		}

		public IBootFromBackupISCSICheck ProxmoxBootFromBackupIscsiCheck()
		{
			return new ProxmoxBootFromBackupISCSICheck();
		}

		public IBootFromBackupISCSICheck HyperVBootFromBackupIscsiCheck()
		{
			return new HyperVBootFromBackupISCSICheck();
		}

		public IHyperVBootFromBackupProvider HyperVBootFromBackupProvider(InstantBootParameters parameters, IStoreRestoreSession storeRestoreSession, IBackupHistoryManager manager, ILogProvider logger = null)
		{
			return new HyperVBootFromBackupProvider(this, parameters, storeRestoreSession, manager, logger);
		}

		public RenvaNor.Contracts.CloudStorage.Interfaces.ICloudStorageProvider GetCloudStorageProvider(CloudBackupLocation location, ILogProvider logProvider)
		{
			// Azure is the one cloud location type.
			return new RenvaNor.Providers.Azure.AzureProvider(logProvider);
		}

		/// <summary>
		/// The folder-based history manager and the FLR data transfer belong to the older
		/// backup format, which this factory does not build.
		/// </summary>
		public IBackupHistoryManager GetIBackupHistoryManagerInstance(string backupFolderPath, string workingDirectory, string fileName, ILogProvider logger)
		{
			throw new NotSupportedException();
		}

		public IFlrDataTransferProvider GetFlrDataTransferProviderInstance()
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Both of these return a static Instance, which is shared beyond this factory rather than
		/// held in a field. ConfiguredRestoreLocator reads its store details from here.
		/// </summary>
		public IStoreServiceProvider StoreServiceProvider => Lannoto.Providers.Deduplication.Providers.StoreServiceProvider.Instance;

		public IEventLogQueryProvider EventLogQueryProvider => Lannoto.Providers.HostManagement.EventLogQueryProvider.Instance;

		public IBackupProvider GetIBackupProviderSbl(VirtualMachineBase virtualMachine, BackupLocation backupLocation, ILogProvider logProvider)
		{
			// The free space provider is picked for the given backup location by
			// GetFreeSpaceProvider.
			return new BackupProvider(GetFreeSpaceProvider(backupLocation), logProvider, virtualMachine);
		}

		public IBackupHistoryManager GetIBackupHistoryManagerInstanceSbl(IStoreQueryOperation storeQueryOperation, EntityIdentifier entity, string workingDirectory, string fileName, System.Threading.CancellationToken cancellationToken)
		{
			// Every history manager gets a new SqliteProvider traced with the default source.
			return new BackupHistoryManager(new SqliteProvider(defaultTraceSource), storeQueryOperation, entity, workingDirectory, fileName, cancellationToken);
		}

		public IRestoreProvider GetIRestoreProvider()
		{
			return new RestoreProvider();
		}

		public IFreeSpaceProvider GetFreeSpaceProvider(BackupLocation backupLocation)
		{
			// Delegates to the factory built in the constructor, which works over the shared
			// DriveProvider.
			return freeSpaceProviderFactory.GetFreeSpaceProvider(backupLocation);
		}

		public IStartFromScratchProvider GetStartFromScratchProvider(LocationOperationDescriptor operationDescriptor, System.Threading.CancellationToken cancellationToken)
		{
			// The lambda delays folder creation: each time the provider invokes it, a new
			// disposable temporary folder provider with default arguments is built. History
			// managers come from GetIBackupHistoryManagerInstanceSbl.
			return new BackupStartFromScratchProvider(() => GetIDisposableTempFolderProvider(), GetIBackupHistoryManagerInstanceSbl, operationDescriptor, cancellationToken);
		}

		public IProxmoxBootFromBackupOpera ProxmoxBootFromBackupOpera(ConnectionInfo sshConnectionInfo, InstantBootParameters parameters, IStoreRestoreSession storeRestoreSession)
		{
			// The instant boot trace source is fetched on each call, not kept.
			Lannoto.Common.Tracing.Sources.ITraceSource instantBootTraceSource = traceManager.GetTraceSource(Providers.TracingLogProvider.AgentTraceManager.Variety.InstantBoot);

			return new ProxmoxInstantBootOpera(sshConnectionInfo, parameters, storeRestoreSession, OperaHelper.ProxmoxOptions, this, instantBootTraceSource);
		}

		/// <summary>
		/// Because ?? short-circuits, the SqliteProvider traced with the config source is created
		/// only when the provider itself is first built.
		/// </summary>
		public IConfigBackupProvider ConfigBackupProvider => configBackupProvider ?? (configBackupProvider = new ConfigBackupProvider(ProfileFolderProvider, BackupPathProviderV7, WindowsServiceProvider, GetIDatabaseInstance(configTraceSource), BackupLocationPoolManager, DefaultLogger));

		public ICentralMonitoringConsoleProvider CentralMonitoringConsoleProvider => centralMonitoringConsoleProvider ?? (centralMonitoringConsoleProvider = new CentralMonitoringConsoleProvider(this, DefaultLogger));

		public IReplicationClientStatusProvider ReplicationClientStatusProvider
		{
			get
			{
				// Double-checked creation: the unlocked check skips the lock once the field is
				// set. Inside the lock the field is tested again, so a thread that waited returns
				// the provider another thread just created. This is the only member here that
				// locks.
				if (replicationBootStatusProvider == null)
				{
					// The lock is taken on the factory instance itself, so other code locking on
					// the same factory object waits on it as well.
					lock (this)
					{
						return replicationBootStatusProvider ?? (replicationBootStatusProvider = new ReplicationClientStatusProvider(ProfileFolderProvider, Config, ReplicationSummary, CallbackProvider, defaultLogger));
					}
				}
				return replicationBootStatusProvider;
			}
		}
	}
}
