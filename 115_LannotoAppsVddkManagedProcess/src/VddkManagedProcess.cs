/*
 * Prepares VDDK and an IPC listener for one endpoint and ties the process lifetime to a shared
 * wait event. The constructor runs three steps in a fixed order. VDDK initialisation comes first,
 * and its failure throws and aborts construction. Exit hooks on the calling process and on this
 * one come next, and a failure there only logs a warning. Last is a WCF service host, whose
 * failure is only traced. Either exit hook sets the wait event that Program blocks on, and Dispose
 * and a failed start both go through SafeCloseWcfIpc.
 */
using Lannoto.Apps.VddkManagedProcess.ServiceImpl;
using Lannoto.Base.IO;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Vmware;
using Lannoto.Providers.Installers;
using Lannoto.Providers.Vmware.Vddk;
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using Lannoto.Contracts.Interfaces.PathBuilders;

namespace Lannoto.Apps.VddkManagedProcess
{
    internal class VddkManagedProcess : IDisposable
    {
        readonly VddkCommandLineArguments arguments;
        readonly ManualResetEvent waitEvent;
        readonly IProfileFolderProvider profileFolderProvider;
        readonly IVmwareConfigurationProvider vmwareConfigurationProvider;
        readonly ILogProvider logProvider;
        /// <summary>
        /// Null until InitialiseWcfipc builds it, and null again after SafeCloseWcfIpc runs; the
        /// null check there relies on this.
        /// </summary>
        private ServiceHost ipcServiceHost;

        public VddkManagedProcess(
            VddkCommandLineArguments arguments,
            ManualResetEvent waitEvent,
            IProfileFolderProvider profileFolderProvider,
            IVmwareConfigurationProvider vmwareConfigurationProvider,
            ILogProvider logProvider)
        {
            if (arguments == null) throw new ArgumentNullException(nameof(arguments));
            if (waitEvent == null) throw new ArgumentNullException(nameof(waitEvent));
            // EndPointIdentifier is appended to the endpoint address, so an empty value is
            // rejected along with null.
            if (string.IsNullOrEmpty(arguments.EndPointIdentifier)) throw new ArgumentNullException(nameof(arguments.EndPointIdentifier));
            if (logProvider == null) throw new ArgumentNullException(nameof(logProvider));

            this.arguments = arguments;
            this.waitEvent = waitEvent;
            this.profileFolderProvider = profileFolderProvider;
            this.vmwareConfigurationProvider = vmwareConfigurationProvider;
            this.logProvider = logProvider;

            Tracer.Info("Arguments", arguments, this);

            // VDDK comes first, so a failed load throws before any exit hooks or IPC host are
            // created.
            InitializeVmwareConfig();
            InitialiseClosingEvents();
            InitialiseWcfipc();
        }

        private void InitializeVmwareConfig()
        {
            var currentMethod = MethodBase.GetCurrentMethod();

            try
            {
                // For example, a -t value of vddk.log resolves under LogFolderParent, then
                // VddkLog, then vddk.log; only the containing folder is created here.
                var vddkLogFolderPath = Paths.Combine(Paths.Combine(profileFolderProvider.LogFolderParent, "VddkLog"), this.arguments.VddkLogFileName);

                logProvider.Trace(this, currentMethod, $"Using VDDK Log Path {vddkLogFolderPath}");

                if (!FolderOp.Exists(Paths.GetDirectoryName(vddkLogFolderPath)))
                {
                    FolderOp.Create(Paths.GetDirectoryName(vddkLogFolderPath));
                }

                InstallerTasksProvider.RemoveVddk5FileFromHomeFolder(logProvider);
                logProvider.Trace(this, currentMethod, $"Loading VDDK {this.arguments.VddkMajor}.{this.arguments.VddkMinor}");

                var isInitialized = vmwareConfigurationProvider.Initialise(
                        this.arguments.VddkMajor,
                        this.arguments.VddkMinor,
                        vddkLogFolderPath,
                        out string hr);
                
                // A false result carries its code in hr; wrapping it as an exception routes it
                // through the catch below, which traces it and rethrows to the constructor.
                if (!isInitialized)
                {
                    throw new Exception("Could not initialize VDDK. Error Code: " + hr);
                }

                logProvider.Trace(this, currentMethod, "VDDK initialized");
            }
            catch (Exception e)
            {
                logProvider.Trace(this, currentMethod, "Error while initializing VDDK", e);

                throw;
            }
        }

        private void InitialiseClosingEvents()
        {
            var currentMethod = MethodBase.GetCurrentMethod();

            try
            {
                logProvider.Trace(this, currentMethod, $"Attaching exited event to process {arguments.ProcessId}");
                // Throws if no process has that id, e.g. the caller already exited; the catch then
                // only warns, and no parent-exit hook is attached.
                var proc = Process.GetProcessById(arguments.ProcessId);
                // Exited is raised only when EnableRaisingEvents is true.
                proc.EnableRaisingEvents = true;
                proc.Exited += POnExitedParent;
                logProvider.Trace(this, currentMethod, $"Exited event attached to process {arguments.ProcessId}");
            }
            catch (Exception e)
            {
                logProvider.TraceWarning(this, currentMethod, $"Failed to attach exited event to process {arguments.ProcessId}", e);
            }

            // Attached whether or not the parent hook succeeded.
            AppDomain.CurrentDomain.ProcessExit += POnExitedCurrent;
        }

        private void InitialiseWcfipc()
        {
            try
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Attempting to initialize WCF IPC");

                // Receives the same wait event that the exit handlers set.
                var vddkManagedIpc = new VddkManagedIpc(VddkManagedDirect.Instance, this.waitEvent, this.logProvider);
                try
                {
                    // Passing an instance makes WCF host this one object for every call rather
                    // than creating one per session.
                    ipcServiceHost = new ServiceHost(vddkManagedIpc);
                }
                catch (Exception e)
                {
                    this.logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Failed to initialize ServiceHost", e);
                }


                var doOpen = false;
                try
                {
                    var endpoints = ipcServiceHost.Description.Endpoints;
                    endpoints.First().Address = new EndpointAddress((endpoints.First().Address.Uri?.ToString() + arguments.EndPointIdentifier));

                    ipcServiceHost.Open();
                    doOpen = true;
                }
                catch (Exception e)
                {
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Failed to open service", e);
                }
                finally
                {
                    // On any failure after the host was built, it is aborted rather than closed
                    // gracefully.
                    if (!doOpen)
                    {
                        ipcServiceHost.Abort();
                    }
                }


                // A host that did not reach Opened is torn down and the field cleared; the
                // constructor still succeeds, so the process waits without IPC.
                if (ipcServiceHost.State == CommunicationState.Opened)
                {
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), "WCF IPC Host Successful - CommunicationState Opened");
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Listening on: {ipcServiceHost.Description.Endpoints.FirstOrDefault()?.Address.Uri}");
                }
                else
                {
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), "WCF IPC Host Failed to start");
                    SafeCloseWcfIpc();
                }
            }
            catch (Exception e)
            {
                // Errors are traced here and kept out of the constructor.
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Failed to initialize WCF IPC", e);
            }
        }

        private void POnExitedParent(object sender, EventArgs eventArgs)
        {
            try
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Parent exited event");

                // Exited runs on another thread; setting the event releases the WaitOne in Program
                // so its usings dispose in order, and any exception is swallowed inside the
                // handler.
                waitEvent.Set();
            }
            catch
            { }
        }

        private void POnExitedCurrent(object sender, EventArgs eventArgs)
        {
            try
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Current exited event");

                // Raised while the process is shutting down; setting the event lets a
                // still-blocked main thread continue.
                waitEvent.Set();
            }
            catch 
            { }
        }

        public void Dispose()
        {
            try
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Disposing");

                // Exceptions are traced, not rethrown, so the enclosing usings in Program still
                // dispose the configuration provider.
                SafeCloseWcfIpc();
            }
            catch (Exception e)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Exception occurred during dispose", e);
            }
        }

        private void SafeCloseWcfIpc()
        {
            if (ipcServiceHost != null)
            {
                var doClose = false;

                try
                {
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Closing WCF IPC");

                    // Close shuts the host down gracefully; if it throws, the finally aborts the
                    // host instead.
                    ipcServiceHost.Close();

                    doClose = true;
                }
                catch (Exception e)
                {
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Failed to close WCF IPC", e);
                }
                finally
                {
                    if (!doClose)
                    {
                        logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Aborting WCF IPC");

                        ipcServiceHost.Abort();
                    }
                }

                // Cleared in every case, so a later call, e.g. Dispose after a failed start, skips
                // the whole block.
                ipcServiceHost = null;

                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Closed WCF IPC");
            }
        }
    }
}
