/*
 * Runs as a Windows service that, when started, builds the agent's providers, logging and service
 * host on a background call, and tears the logging and host down when stopped. OnStart hands Start
 * to an asynchronous delegate call and returns. Start creates a ProviderFactory, gives it ten
 * file-backed loggers, turns on log rotation over all of them, waits three seconds, then builds
 * the AgentService host. Each of these three stages has its own try block, so a failure in one
 * still lets the later ones run. Start sets the Host and logRotation fields, and OnStop reads
 * them.
 */
using Lannoto.Agent.ServiceImplementation;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.Logging;
using Lannoto.Resources.Strings;

namespace Lannoto.Agent
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Reflection;
    using System.ServiceModel;
    using System.ServiceProcess;
    using System.Threading;
    using Lannoto.Agent.Proxy;
    using Lannoto.Base.IO;

    /// <summary>
    /// Lannoto VM Backup service implementation
    /// </summary>
    internal class Service : ServiceBase
    {
        /// <summary>
        /// The host created for the agent service
        /// </summary>
        public ServiceHost Host;

        /// <summary>
        /// Set in Start and read both by Start's rotation error handler and by OnStop, so both
        /// null-check it.
        /// </summary>
        private ILogRotationProvider logRotation;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private IContainer components;

        /// <summary>
        /// Initializes a new instance of the <see cref="Service"/> class.
        /// </summary>
        public Service()
        {
            // Creates the designer container that Dispose releases and sets the ServiceName the
            // service controller reports.
            InitializeComponent();
        }

        /// <summary>
        /// Called when a start command is issued for the service
        /// </summary>
        /// <param name="args">The service startup arguments.</param>
        protected override void OnStart(string[] args)
        {
            // Start is run through a delegate so OnStart can return at once while the lengthy
            // setup continues elsewhere.
            Action baseAction = Start;
            // The delegate itself is passed as the async state; StartCallback receives it but its
            // body is empty.
            baseAction.BeginInvoke(StartCallback, baseAction);
        }

        /// <summary>
        /// Called when a stop command is issued for the service
        /// </summary>
        protected override void OnStop()
        {
            // Any exception while stopping is swallowed so the stop request still completes.
            try
            {
                // Null if Start has not reached the rotation stage yet, or if reading the provider
                // failed.
                if (this.logRotation != null)
                {
                    this.logRotation.Disable();
                }

                // Null if Start is still running or BuildService threw, in which case there is no
                // host to close.
                if (this.Host != null)
                {
                    this.Host.Close();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Start method, notably runs on a separate thread
        /// </summary>
        public void Start()
        {
            // The machine name and the file version of the executing assembly identify this agent
            // to the ProviderFactory.
            string machineName = System.Environment.MachineName;
            string machineVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
            ProviderFactory factory = new ProviderFactory(machineName, machineVersion);

            // These placeholders stay in use for any logger whose file provider was not created in
            // the try block below.
            ILogProvider logger = new BlankLogProvider();
            ILogProvider jobSchedulerLogger = new BlankLogProvider();
            ILogProvider sandboxRestoreManagerLogger = new BlankLogProvider();
            ILogProvider configLogger = new BlankLogProvider();
            ILogProvider summaryProviderLogger = new BlankLogProvider();
            ILogProvider jobBatcherLogger = new BlankLogProvider();
            ILogProvider jobManagerLogger = new BlankLogProvider();
            ILogProvider snapshotJobManagerLogger = new BlankLogProvider();
            ILogProvider itemLevelRestoreLogger = new BlankLogProvider();
            ILogProvider mspLogger = new BlankLogProvider();

            try
            {
                // All ten log files go into the factory's LogFolderParent, one per component area.
                string logFilePath = Paths.Combine(factory.ProfileFolderProvider.LogFolderParent, "AgentService.log");
                string logFilePathJS = Paths.Combine(factory.ProfileFolderProvider.LogFolderParent, "AgentService_JobScheduler.log");
                string logFilePathSRM = Paths.Combine(factory.ProfileFolderProvider.LogFolderParent, "AgentService_SandboxRestoreManager.log");
                string logFilePathConfig = Paths.Combine(factory.ProfileFolderProvider.LogFolderParent, "AgentService_Config.log");
                string logFilePathJB = Paths.Combine(factory.ProfileFolderProvider.LogFolderParent, "AgentService_JobBatcher.log");
                string logFilePathSP = Paths.Combine(factory.ProfileFolderProvider.LogFolderParent, "AgentService_SummaryProvider.log");
                string logFilePathJM = Paths.Combine(factory.ProfileFolderProvider.LogFolderParent, "AgentService_JobManager.log");
                string logFilePathSJM = Paths.Combine(factory.ProfileFolderProvider.LogFolderParent, "AgentService_VssJobManager.log");
                string logFilePathIR = Paths.Combine(factory.ProfileFolderProvider.LogFolderParent, "AgentService_ItemLevelRestore.log");
                string logFilePathMSP = Paths.Combine(factory.ProfileFolderProvider.LogFolderParent, "AgentService_Msp.log");

                // If a constructor throws partway through, the providers created so far stay
                // file-backed and the rest stay blank, and none of the factory setters run.
                logger = new LogProvider(logFilePath);
                jobSchedulerLogger = new LogProvider(logFilePathJS);
                sandboxRestoreManagerLogger = new LogProvider(logFilePathSRM);
                configLogger = new LogProvider(logFilePathConfig);
                summaryProviderLogger = new LogProvider(logFilePathSP);
                jobBatcherLogger = new LogProvider(logFilePathJB);
                jobManagerLogger = new LogProvider(logFilePathJM);
                snapshotJobManagerLogger = new LogProvider(logFilePathSJM);
                itemLevelRestoreLogger = new LogProvider(logFilePathIR);
                mspLogger = new LogProvider(logFilePathMSP);

                factory.SetDefaultLogger(logger);
                factory.SetJobSchedulerLogger(jobSchedulerLogger);
                factory.SetSandboxRestoreManagerLogger(sandboxRestoreManagerLogger);
                factory.SetConfigLogger(configLogger);
                factory.SetSummaryProviderLogger(summaryProviderLogger);
                factory.SetJobBatcherLogger(jobBatcherLogger);
                factory.SetJobManagerLogger(jobManagerLogger);
                factory.SetSnapshotJobManagerLogger(snapshotJobManagerLogger);
                factory.SetItemLevelRestoreLogger(itemLevelRestoreLogger);
                factory.SetMspLogger(mspLogger);
            }
            catch (Exception e)
            {
                // Written to the console because none of the loggers can be assumed to be usable
                // here.
                System.Console.WriteLine("Cannot initialize log providers: " + e.Message);
            }

            try
            {
                // Lists all ten providers, whichever kind each ended up as, so rotation covers
                // every log the factory was given.
                List<ILogProvider> logFileProviders = new List<ILogProvider>()
                                                          {
                                                              logger,
                                                              jobSchedulerLogger,
                                                              sandboxRestoreManagerLogger,
                                                              configLogger,
                                                              summaryProviderLogger,
                                                              jobBatcherLogger,
                                                              jobManagerLogger,
                                                              snapshotJobManagerLogger,
                                                              itemLevelRestoreLogger,
                                                              mspLogger
                                                          };

                // Logging the failure below and turning rotation back off both depend on this
                // assignment; if reading the provider throws, the field stays null and the
                // handler skips the Disable call.
                this.logRotation = factory.LogRotationProvider;

                // Rotation uses the process name, the log folder, an archive folder under it, and
                // size limits in megabytes read back from the same rotation provider.
                this.logRotation.Enable(
                    Process.GetCurrentProcess().ProcessName,
                    logFileProviders,
                    factory.ProfileFolderProvider.LogFolderParent,
                    Paths.Combine(factory.ProfileFolderProvider.LogFolderParent, FileAndFolderNames.ProfileFolderLogArchive),
                    this.logRotation.GetLogFolderLimitInMb(),
                    this.logRotation.GetLogArchiveLimitInMb(),
                    logger);
            }
            catch (Exception ex)
            {
                // This may be a blank provider if the first stage failed.
                logger.Trace("Start", "Exception while enabling log rotation: " + ex.Message);
                logger.Trace("Start", ex);

                // Rotation is switched back off after a partial enable, but only when the provider
                // was actually obtained.
                if (this.logRotation != null)
                {
                    this.logRotation.Disable();
                }
            }

            try
            {
                // Delays host creation by three seconds; because Start runs off OnStart, this
                // pause does not hold up the service controller.
                Thread.Sleep(3000);

                // The agent service gets the factory configured above and the default logger.
                AgentService service = new AgentService(factory, logger);
                // The service name, address and port are passed as strings; Host is assigned only
                // if BuildService returns without throwing.
                this.Host = AgentServiceManager.BuildService(service, "LannotoAgentService", "0.0.0.0", "35107");
                // Runs only after the host has been built, so it is skipped if BuildService
                // throws.
                service.PostInitialiseOperations();
            }
            catch (Exception ex)
            {
                // A failure here leaves Host null, and the process keeps running without the
                // service host.
                logger.Trace("Start", "Exception while starting ServiceHost: ", ex);
            }
        }

        /// <summary>
        /// Start Callback method
        /// </summary>
        /// <param name="ar">Async results</param>
        private void StartCallback(IAsyncResult ar)
        {
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // The designer container is released only on the explicit disposing path.
            if (disposing && this.components != null)
            {
                this.components.Dispose();
            }

            // Lets ServiceBase release its own resources after the container.
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "Lannoto VM Backup Engine";
        }

        #endregion
    }
}
