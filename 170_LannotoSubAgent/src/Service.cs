/*
 * Runs the sub-agent as a Windows service. On start it sets up file loggers, turns on log rotation
 * for them and several log subfolders, then hosts the sub-agent service and lowers the process
 * priority. On stop it turns off rotation, unloads the change-tracking filter and closes the host.
 * The provider factory is built in the constructor and shared by every step. Start sets the Host
 * and logRotation fields, and OnStop reads them.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Lannoto.Contracts.Interfaces.CBT;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Resources.Strings;
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceModel;
using System.ServiceProcess;
using Lannoto.Base.IO;
using Lannoto.Providers.Logging;
using Lannoto.SubAgent.Proxy;
using Lannoto.SubAgent.ServiceImplementation;

namespace Lannoto.SubAgent
{
    internal class Service : ServiceBase
    {
        /// <summary>
        /// Set only when BuildService succeeds, so it stays null if hosting failed or Start has not
        /// yet finished; OnStop checks for that.
        /// </summary>
        public ServiceHost Host;
        private readonly ProviderFactory providerFactory;
        /// <summary>
        /// Assigned in Start and read by OnStop, which disables rotation only when this was
        /// obtained.
        /// </summary>
        private ILogRotationProvider logRotation;
        private IContainer components;

        #region Constructor

        public Service()
        {
            InitializeComponent();
            // The file version of the running assembly goes, with the machine name, into the
            // provider factory that every later step uses.
            string productVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
            providerFactory = new ProviderFactory(Environment.MachineName, productVersion);
        }
        #endregion
        #region INITIALIZATION

        protected override void OnStart(string[] args)
        {
            // Start runs on a thread-pool thread through BeginInvoke, so OnStart returns at once
            // instead of waiting for logging and hosting setup.
            Action action = Start;
            action.BeginInvoke(StartCallback, action);
        }

        protected override void OnStop()
        {
            // Any exception here is swallowed so the stop completes. The order is rotation off,
            // then the tracking filter unloaded, then the host closed.
            try
            {
                if (logRotation != null)
                {
                    logRotation.Disable();
                }
                UninitializeCbtDriver();
                if (Host != null)
                {
                    Host.Close();
                }
            }
            catch { }
        }

        private void UninitializeCbtDriver()
        {
            try
            {
                providerFactory.DefaultLogger.Trace("UninitializeCbtDriver", "Getting Cbt providers...");
                ICbtChangesetProvider cbtChngProvider;
                ICbtCoreProvider cbtProviderForBackup;

                // Both providers are looked up from the tracking folder, but only the backup
                // provider is needed to unload the filter.
                providerFactory.GetCbtProviders(providerFactory.ProfileFolderProvider.CbtTrackingFolder, out cbtProviderForBackup, out cbtChngProvider);

                if (cbtProviderForBackup != null)
                {
                    providerFactory.DefaultLogger.Trace("UninitializeCbtDriver", "Uninitializing filter...");
                    cbtProviderForBackup.UninitializeFilter();
                    providerFactory.DefaultLogger.Trace("UninitializeCbtDriver", "Done");
                }
                else
                {
                    providerFactory.DefaultLogger.Trace("UninitializeCbtDriver", "One or more providers is null or in a faulted state");
                }
            }
            catch (Exception ex)
            {
                // The error is logged and not rethrown, so OnStop still goes on to close the host.
                providerFactory.DefaultLogger.Trace("UninitializeCbtDriver", "Exception: ", ex);
            }
        }

        public void Start()
        {
            // Blank loggers are the fallback: if building the file loggers throws, later steps
            // still trace to a non-null logger.
            ILogProvider defaultLogger = new BlankLogProvider();
            ILogProvider restoreItemLogger = new BlankLogProvider();

            try
            {
                string startupLogPath = Paths.Combine(providerFactory.ProfileFolderProvider.LogFolderParent,
                    "SubAgentService.log");

                string restoreLogPath = Paths.Combine(providerFactory.ProfileFolderProvider.LogFolderParent,
                                                      "SubAgentService_ItemLevelRestore.log");

                defaultLogger = new LogProvider(startupLogPath);
                restoreItemLogger = new LogProvider(restoreLogPath);

                // intialize the default logger first, since this will create the log folders required by the new restore log file
                providerFactory.SetDefaultLogger(defaultLogger);

                providerFactory.SetItemLevelRestoreLogger(restoreItemLogger);
            }
            catch (Exception e)
            {
                // ignore, we will use the default temporary logger
                Console.WriteLine(@"Cannot initialize log providers: " + e.Message);
            }

            try
            {

                // Every logger the process writes to, including the one for change tracking, is
                // handed to rotation.
                var logProviders = new List<ILogProvider> { defaultLogger, restoreItemLogger, providerFactory.GetCbtLogProvider() };
                // These three folders under the log root are also covered by rotation.
                var subfolders = new List<string>
                    {
                        Paths.Combine(providerFactory.ProfileFolderProvider.LogFolderParent,
                                      FileAndFolderNames.OperationControllerLogs),
                        Paths.Combine(providerFactory.ProfileFolderProvider.LogFolderParent,
                                      FileAndFolderNames.VssLogFolder),
                        Paths.Combine(providerFactory.ProfileFolderProvider.LogFolderParent,
                                      FileAndFolderNames.VssDllLogFolder)
                    };

                logRotation = providerFactory.LogRotationProvider;
                // The arguments are the process name, the loggers, the log root, the archive
                // folder, folder and archive size limits in MB taken from the provider, a logger
                // for rotation's own messages, and the extra subfolders.
                logRotation.Enable(Process.GetCurrentProcess().ProcessName,
                                   logProviders,
                                   providerFactory.ProfileFolderProvider.LogFolderParent,
                                   Paths.Combine(providerFactory.ProfileFolderProvider.LogFolderParent,
                                                 FileAndFolderNames.ProfileFolderLogArchive),
                                   logRotation.GetLogFolderLimitInMb(),
                                   logRotation.GetLogArchiveLimitInMb(),
                                   defaultLogger,
                                   subfolders);
            }
            catch (Exception e)
            {
                defaultLogger.Trace("Start", "Exception while enabling log rotation: " + e.Message);
                defaultLogger.Trace("Start", e);
                // If the failure came from reading LogRotationProvider, logRotation is still null
                // here, so it is only disabled when it was obtained.
                if (logRotation != null)
                {
                    logRotation.Disable();
                }
            }

            try
            {
                // Runs even when logging or rotation setup failed, since each earlier step has its
                // own catch.
                Host = SubAgentServiceManager.BuildService(new Lannoto.SubAgent.ServiceImplementation.SubAgentService(providerFactory, defaultLogger),
                    "LannotoSubAgentService", "0.0.0.0",
                    "35108", providerFactory.WindowsConnectionProvider, defaultLogger);

                // The priority drops only after the host is built; if BuildService throws, the
                // priority stays unchanged.
                Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.BelowNormal;
            }
            catch (Exception e)
            {
                defaultLogger.Trace("Start", "Exception while starting ServiceHost: ", e);
            }
        }

        /// <summary>
        /// Does nothing with the async result; Start handles its own errors.
        /// </summary>
        private void StartCallback(IAsyncResult ar)
        { }

        private void InstallCbtDriverCallback(IAsyncResult ar)
        { }
        #endregion

        /// <summary>
        /// Releases the component container before the base service cleanup.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The service name is fixed here, during construction, before OnStart can run.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            ServiceName = "Lannoto VM Backup Hyper-V Host Agent";
        }
    }
}
