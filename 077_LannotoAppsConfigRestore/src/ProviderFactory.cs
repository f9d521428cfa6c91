/*
 * Hands the config restore app the service objects it asks for through IProviderFactory. Most
 * providers are built on the first read of their property and kept in a private field, so later
 * reads return the same instance. ExpressDataTransferProvider, ProfileFolderProvider and
 * GetIDatabaseInstance instead build a new object on every call. Providers feed each other through
 * these properties: BackupLocationPoolManager uses DriveProvider, both backup path providers use
 * ProductBrandManager, and the config backup provider draws on several of them plus a fresh SQLite
 * database.
 */
using System.IO;
using RenvaNor.Contracts.CloudStorage.Interfaces;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.DataStructures;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Jobs.OperationParameters;
using Lannoto.Contracts.Data.RemoteDataTransfer;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Azure;
using Lannoto.Contracts.Interfaces.BackupAgents;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.Branding;
using Lannoto.Contracts.Interfaces.CBT;
using Lannoto.Contracts.Interfaces.CentralMonitoringConsole;
using Lannoto.Contracts.Interfaces.CmcRuleProvider;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.ConfigBackup;
using Lannoto.Contracts.Interfaces.Controllers;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.DataTransfer;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.DriveManagement;
using Lannoto.Contracts.Interfaces.ErrorReport;
using Lannoto.Contracts.Interfaces.FileLevelRestore;
using Lannoto.Contracts.Interfaces.History;
using Lannoto.Contracts.Interfaces.HostManagement;
using Lannoto.Contracts.Interfaces.HyperV;
using Lannoto.Contracts.Interfaces.InstantBoot;
using Lannoto.Contracts.Interfaces.Installers;
using Lannoto.Contracts.Interfaces.Licensing;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Managers;
using Lannoto.Contracts.Interfaces.MspClient;
using Lannoto.Contracts.Interfaces.MspConfigurationProvider;
using Lannoto.Contracts.Interfaces.Notifications;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.RemoteDataTransfer;
using Lannoto.Contracts.Interfaces.Scheduler;
using Lannoto.Contracts.Interfaces.Scheduling;
using Lannoto.Contracts.Interfaces.Security;
using Lannoto.Contracts.Interfaces.VSS;
using Lannoto.Contracts.Interfaces.Vmware;
using Lannoto.Providers.DriveManagement;
using Lannoto.Providers.V6DT;
using Lannoto.Providers.SqliteManagement;
using Lannoto.Providers.PathBuilders;
using Lannoto.Providers.Logging;
using HostManagement = Lannoto.Providers.HostManagement;
using IScheduleSearcher = Lannoto.Contracts.Interfaces.Scheduler.IScheduleSearcher;

namespace Lannoto.Apps.ConfigRestore
{
    public partial class ProviderFactory : IProviderFactory
    {
        /// <summary>
        /// Backing fields for the lazily built properties below; a null value means the provider
        /// has not been created yet, and the property getter fills it on first read.
        /// </summary>
        private IWindowsServiceProvider  windowsServiceProvider;
        private IBackupLocationPoolManager  backupLocationPoolManager;
        private IDriveProvider  driveProvider;
        private ILogProvider  defaultLogger;
        private IBackupPathProvider  backupPathProvider;
        private IBackupPathProviderV7  backupPathProviderV7;
        private IProductBrandManager  productBrandManager;
        private IConfigBackupProvider  configBackupProvider;

        /// <summary>
        /// No default instance is created for this property, so it stays null until a caller
        /// assigns it.
        /// </summary>
        public IVhdxUtils VhdxUtils { get; set; }

        /// <summary>
        /// Implemented explicitly, so this property can only be reached through an IProviderFactory
        /// reference, not through a variable typed as ProviderFactory.
        /// </summary>
        IConfigBackupProvider IProviderFactory.ConfigBackupProvider
        {
            get
            {
                if(this.configBackupProvider == null)
                {
                    // The config backup provider receives the factory's providers and default
                    // logger, so reading this property first also creates the logger and a new
                    // profile folder provider. It is cached after the first read, so later reads
                    // return the same object even if the factory's other members change.
                    this.configBackupProvider = new Lannoto.Providers.Config.Backup.ConfigBackupProvider(this.ProfileFolderProvider, this.BackupPathProviderV7, this.WindowsServiceProvider, this.GetIDatabaseInstance(Lannoto.Common.Tracing.Sources.DefaultSources.Main), this.BackupLocationPoolManager, this.DefaultLogger);
                }

                return this.configBackupProvider;
            }
        }

        public IScheduleSearcher ScheduleSearcher { get; }
        public IErrorRepositoryProvider ErrorRepositoryProvider { get; }
        public ISuccessfulSandboxRestoreProvider SuccessfulSandboxRestoreProvider { get; private set; }
        /// <summary>
        /// The pool manager is built over DriveProvider, so the first read here also creates and
        /// caches the DirectDriveProvider if nothing has read it yet.
        /// </summary>
        public  IBackupLocationPoolManager BackupLocationPoolManager 
		{
            get
            {
                if (this.backupLocationPoolManager == null)
                    this.backupLocationPoolManager = new BackupLocationPoolManager(this.DriveProvider);

                return this.backupLocationPoolManager;
            }
        }

        /// <summary>
        /// Uses the cached ProductBrandManager, so this provider and BackupPathProviderV7 receive
        /// the same brand manager instance.
        /// </summary>
        public  IBackupPathProvider BackupPathProvider
		{
            get
            {
                if (this.backupPathProvider == null)
                    this.backupPathProvider = new BackupPathProvider(this.ProductBrandManager);

                return this.backupPathProvider;
            }
        }

        public IBackupPathProviderV7 BackupPathProviderV7
        {
            get
            {
                if (this.backupPathProviderV7 == null)
                    this.backupPathProviderV7 = new BackupPathProviderV7(this.ProductBrandManager);

                return this.backupPathProviderV7;
            }
        }

        public ILogProvider DefaultLogger 
		{
            get
            {
                if (this.defaultLogger == null)
                {
                    // The log path is fixed from the working directory at the moment of first
                    // read; if that directory is C:\Restore the log goes to
                    // C:\Restore\configrestore.log, and later changes of the working directory do
                    // not move it because the logger is cached.
                    this.defaultLogger = new LogProvider(Path.Combine(Directory.GetCurrentDirectory(), "configrestore.log"));
                }

                return this.defaultLogger;
            }
        }

        public IDriveProvider DriveProvider
		{
            get
            {
                if (this.driveProvider == null)
                    this.driveProvider = new DirectDriveProvider();

                return this.driveProvider;
            }
        }

        /// <summary>
        /// A new ExpressTransferProvider is returned on each read, so two reads never yield the
        /// same object and nothing set on one instance is seen through the next read.
        /// </summary>
        public IExpressTransferProvider ExpressDataTransferProvider { get { return new ExpressTransferProvider(); } }
        public IInstantBootManagerProvider InstantBootManagerProvider { get; private set; }

        public  IBackupAgentInstallerProvider BackupAgentInstallerProvider { get; }

        /// <summary>
        /// Each call opens a separate SqliteProvider tagged with the given trace source; the config
        /// backup provider passes the main default source.
        /// </summary>
        public IDatabase GetIDatabaseInstance(Lannoto.Common.Tracing.Sources.ITraceSource traceSource) { return new SqliteProvider(traceSource); }
        public IAllowedUsersManager AllowedUsersManager{ get; }

        public IVSphereEnvironmentProvider VSphereEnvironmentProvider { get; private set; }
        public IProductBrandManager ProductBrandManager
		{
            get
            {
                // The cached brand manager is built from an empty string, and every provider that
                // reads this property shares it.
                if (this.productBrandManager == null)
                    this.productBrandManager = new ProductBrandManager(string.Empty);

                return this.productBrandManager;
            }
        }

        public string ProductVersion { get; private set; }
        /// <summary>
        /// Always null; callers asking this factory for a virtual machine summary provider get no
        /// object and must handle that.
        /// </summary>
        public IVirtualMachineSummaryProvider VirtualMachineSummaryProvider { get { return null; } }
        public  IWindowsServiceProvider WindowsServiceProvider 
		{
            get
            {
                if (this.windowsServiceProvider == null)
                    this.windowsServiceProvider = new HostManagement.WindowsServiceProvider();

                return this.windowsServiceProvider;
            }
        }

        /// <summary>
        /// Built fresh on every read with its own new ProductBrandManager rather than the cached
        /// one, so the profile folder provider given to the config backup provider does not share a
        /// brand manager with the backup path providers.
        /// </summary>
        public IProfileFolderProvider ProfileFolderProvider { get { return new ProfileFolderProvider(new ProductBrandManager(string.Empty)); } }

        /// <summary>
        /// Always null, like VirtualMachineSummaryProvider; no charts provider is offered by this
        /// factory.
        /// </summary>
        public IChartsProvider ChartsProvider { get { return null; } }

        public  IDataVerificationDatabaseProvider DataVerificationDatabaseProvider { get; }

        public  IBackupDriveAttacherProvider BackupDriveAttacherProvider { get; private set; }

        public IMspProvider MspProvider { get; private set; }

        public IInstantBootSessionProvider InstantBootSessionProvider { get; private set; }
        public IAzureClientProvider AzureClientProvider { get; }
	}
}
