/*
 * Hosts the UI service as a Windows service. Start builds a ProviderFactory and a log, waits,
 * creates a ServiceHost through UserInterfaceServiceFactory, and then enables log rotation. OnStop
 * disables rotation and closes the host. Failures in either step of Start are traced instead of
 * rethrown, so rotation is still attempted even when the host was not built.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;
using Lannoto.Base.IO;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Resources.Strings;

namespace Lannoto.UI.Service
{
    using global::System.ComponentModel;
    using global::System.ServiceModel;

    public class Service : ServiceBase
    {
        /// <summary>
        /// Stays null if BuildService throws; it is reset to null after Close so that a later
        /// OnStop returns early.
        /// </summary>
        private ServiceHost serviceHost;
        private ILogRotationProvider logRotation;
        private IContainer components = null;

        public Service()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The service control manager path; console mode calls Start directly.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            Start(args);
        }

        protected override void OnStop()
        {
            // Exceptions from disabling rotation or closing the host are swallowed, so OnStop
            // itself does not throw.
            try
            {
                logRotation?.Disable();
                if (serviceHost == null)
                {
                    return;
                }

                serviceHost.Close();
                serviceHost = null;
            }
            catch
            {
            }
        }

        public void Start(string[] args)
        {
            ProviderFactory providerFactory = new ProviderFactory();
            // Uses the same log file name that ProviderFactory builds for its own log provider.
            var uiLogPath = Paths.Combine(providerFactory.ProfileFolderProvider.LogFolderParent, "UserInterfaceService.log");
            var consoleLog = new Providers.Logging.LogProvider(uiLogPath);

            // Because of the sleep below, Start, and therefore OnStart, does not return for at
            // least six seconds.
            try
            {
                // Wait for main service to start
                Thread.Sleep(6*1000);
                serviceHost = UserInterfaceServiceFactory.BuildService(
                    new UserInterfaceService(
                        providerFactory,
                        consoleLog),
                    providerFactory,
                    consoleLog);
            }
            catch (Exception ex)
            {
                consoleLog.Trace("Start", "Exception while starting ServiceHost: ", ex);
            }

            // Start up the log rotation process.
            try
            {
                var autodiscoveryLogFiles = new List<ILogProvider> { consoleLog };

                logRotation = providerFactory.LogRotationProvider;

                // Rotation covers this process's log (consoleLog) in the log folder and archives
                // into a subfolder of it; both size limits come from the rotation provider itself.
                logRotation.Enable(System.Diagnostics.Process.GetCurrentProcess().ProcessName,
                    autodiscoveryLogFiles,
                    providerFactory.ProfileFolderProvider.LogFolderParent,
                    Paths.Combine(providerFactory.ProfileFolderProvider.LogFolderParent, FileAndFolderNames.ProfileFolderLogArchive),
                    logRotation.GetLogFolderLimitInMb(),
                    logRotation.GetLogArchiveLimitInMb(),
                    consoleLog);
            }
            catch (Exception ex)
            {
                consoleLog.Trace("Start", "Exception while enabling log rotation: " + ex.Message);
                consoleLog.Trace("Start", ex);
                //log rotation is not enable so no need to disalbe it
                // but we will anyway handle the exception down here to prevent unhandled exception crashing the service
                logRotation.Disable();
            }
        }

        /// <summary>
        /// The component container is disposed only on an explicit dispose, before the base class
        /// cleans up.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// ServiceName identifies the service to the service control manager and has to match the
        /// name under which it is installed.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            ServiceName = "Lannoto VM Backup Controller";
        }
    }
}
