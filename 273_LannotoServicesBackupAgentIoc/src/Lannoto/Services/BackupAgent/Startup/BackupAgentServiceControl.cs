/*
 * Topshelf service control that starts the backup agent through a Castle Windsor container built
 * from this assembly's installers. Start returns at once and runs the setup on a separate thread.
 * That thread resolves the trace managers, registers tracing renderers, initializes the SBL
 * inception, applies security options from it, and then resolves and starts the service control
 * named "BackupAgent". Stop waits for that thread and stops the agent. It then releases the
 * inception and the trace managers and disposes the shared static container, so the next Start
 * builds a new one.
 */
using Lannoto.Common.Tracing.Factories;
using Lannoto.Common.Tracing.Formatters;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Providers.Proxmox.Opera;
using Lannoto.Providers.Ssh;
using Lannoto.Providers.TracingLogProvider;
using Castle.Facilities.TypedFactory;
using Castle.MicroKernel.Registration;
using Castle.Windsor;
using System;
using System.Threading;
using Topshelf;

namespace Lannoto.Services.BackupAgent.Startup
{
    public class BackupAgentServiceControl : ServiceControl
    {
        /// <summary>
        /// Set by Start and joined by Stop, so shutdown waits for an unfinished startup.
        /// </summary>
        private Thread startupThread;
        /// <summary>
        /// Static, so all instances share it; it is null before the first startup and again after
        /// Stop.
        /// </summary>
        private static IWindsorContainer container;
        /// <summary>
        /// Assigned only after the inner agent has started; while it is set, Start skips a second
        /// startup.
        /// </summary>
        private ServiceControl backupAgentService;
        private BackupAgentTraceManager traceManager;
        private ITraceSource mainTracer;
        private ControllerTraceManager controllerTraceManager;
        private SliceTraceManager sliceTraceManager;
        private SblTraceManager sblTraceManager;
        public readonly string ServiceName;

        public BackupAgentServiceControl(string serviceName)
        {
            ServiceName = serviceName;
        }

        /// <summary>
        /// Creates the container only when none exists. The typed factory facility is added before
        /// the installers from this assembly run, because they may register typed factories.
        /// </summary>
        private static void InstallDependencies()
        {
            if (container == null)
            {
                container = new WindsorContainer();
                container.AddFacility<TypedFactoryFacility>();
                container.Install(new IWindsorInstaller[] { Castle.Windsor.Installer.FromAssembly.This() });
            }
        }

        public bool Start(HostControl hostControl)
        {
            // A call while the agent is running does nothing and reports success.
            if (backupAgentService == null)
            {
                try
                {
                    // Setup runs off the Topshelf thread, so Start returns quickly and its return
                    // value does not reflect setup errors.
                    this.startupThread = new Thread(() =>
                    {
                        try
                        {
                            InstallDependencies();
                            traceManager = container.Resolve<BackupAgentTraceManager>();
                            // The main tracer is obtained first so the later steps and the catch
                            // block can log.
                            mainTracer = traceManager.GetTraceSource(BackupAgentTraceManager.Variety.BackupAgent);
                            mainTracer.Banner("BackupAgent " + this.ServiceName, this);
                            mainTracer.TraceSystemInfo(this, (props) => props["ServiceName"] = this.ServiceName);

                            //BasicControllerTracing
                            if (controllerTraceManager == null)
                            {
                                controllerTraceManager = container.Resolve<ControllerTraceManager>();
                            }
                            //BasicSliceTracing
                            if (sliceTraceManager == null)
                            {
                                sliceTraceManager = container.Resolve<SliceTraceManager>();
                            }
                            //BasicSblTracing
                            sblTraceManager = container.Resolve<SblTraceManager>();

                            //Renderers
                            using (var factory = FactoryManager.Instance.RendererContainerFactory.Create())
                            {
                                var rendererContainer = factory.Instance;
                                rendererContainer.AddRenderersForAssembly(typeof(SshSession).Assembly);
                                rendererContainer.AddRenderersForAssembly(typeof(ProxmoxBackupOpera).Assembly);
                            }

                            var profileFolderProvider = container.Resolve<IProfileFolderProvider>("ProfileFolderProvider");
                            mainTracer.Info("Initializing SBL inception", this);
                            // Must run before ApplySecurityOptions, which reads the inception
                            // through GetInception.
                            Providers.SblStore.SblStoreHelper.InitializeInception(profileFolderProvider, true, true);
                            mainTracer.Info("SBL inception initialized", this);

                            Providers.Security.SecurityOptionsHelper.ApplySecurityOptions(Providers.SblStore.SblStoreHelper.GetInception());

                            // The provider is needed only for initialization, so it is returned to
                            // the container right away.
                            container.Release(profileFolderProvider);

                            // Resolved by its component name and started synchronously on this
                            // thread.
                            ServiceControl controlNew = container.Resolve<ServiceControl>("BackupAgent");
                            controlNew.Start(hostControl);
                            // Assigned only after Start returns; Stop waits for this thread to
                            // finish before stopping the agent and disposing the container.
                            backupAgentService = controlNew;
                        }
                        catch (Exception ex)
                        {
                            mainTracer?.Fatal("Failed to start the BackupAgent", ex, this);
                            // The rethrow leaves the exception unhandled on this thread, so it
                            // reaches the AppDomain UnhandledException handler. mainTracer is
                            // still null if the failure came before it was resolved.
                            throw;
                        }
                    });
                    this.startupThread.Start();
                }
                catch (Exception)
                {
                    // Only a failure to create or start the thread ends up here.
                    return false;
                }
            }
            return true;
        }

        public bool Stop(HostControl hostControl)
        {
            try
            {
                // Waits for any startup still running, so backupAgentService is settled before it
                // is stopped.
                startupThread?.Join();
                backupAgentService?.Stop(hostControl);
                backupAgentService = null;
                // Released only after the agent has stopped, which reverses the order of startup.
                Lannoto.Providers.SblStore.SblStoreHelper.ReleaseInception();
                // Each trace manager is released only if it was resolved, then cleared so a
                // repeated Stop does not release it twice.
                if (sblTraceManager != null)
                {
                    container.Release(sblTraceManager);
                    sblTraceManager = null;
                }
                if (controllerTraceManager != null)
                {
                    container.Release(controllerTraceManager);
                    controllerTraceManager = null;
                }
                if (sliceTraceManager != null)
                {
                    container.Release(sliceTraceManager);
                    sliceTraceManager = null;
                }
                if (traceManager != null)
                {
                    container.Release(traceManager);
                    traceManager = null;
                }
                // Disposing and nulling the static container makes the next Start call
                // InstallDependencies build a new one.
                container.Dispose();
                container = null;
            }
            catch (Exception)
            {
                // Any failure during shutdown is reported to Topshelf as false.
                return false;
            }
            return true;
        }
    }
}
