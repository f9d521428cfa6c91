/*
 * Starts the backup worker for a Topshelf host without blocking. Start builds the Windsor
 * container and resolves and starts the worker on a separate thread, so it returns right away.
 * Stop waits for that thread, then stops the worker it produced.
 */
using System;
using System.Threading;
using Lannoto.Contracts.Data.BackupAgents;
using Lannoto.Services.BackupAgent.Ioc.Installers;
using Castle.Windsor;
using Lannoto.Services.BackupAgent.Ioc.Helpers;
using Topshelf;

namespace Lannoto.Services.BackupAgent.Startup
{
    public class BackupAgentServiceControl : ServiceControl
    {
        private Thread startupThread;
        /// <summary>
        /// Static, so it is shared by every instance and replaced each time InstallDependencies
        /// runs.
        /// </summary>
        private static WindsorContainer container;
        private ServiceControl backupAgentService;

        private static void InstallDependencies()
        {
            container = new WindsorContainer();
            container.AddFacility<Castle.Facilities.TypedFactory.TypedFactoryFacility>();
            container.Install(Castle.Windsor.Installer.FromAssembly.Named("Lannoto.Services.BackupAgent"));
        }

        public bool Start(HostControl hostControl)
        {
            try
            {
                // Once a worker has been assigned, later Start calls return true without starting
                // another thread.
                if (backupAgentService != null)
                {
                    return true;
                }
                // Anything thrown inside this lambda happens on the new thread, so the surrounding
                // catch only covers creating and starting the thread.
                startupThread = new Thread(() =>
                {
                    InstallDependencies();
                    // The worker is looked up by the component name "BackupAgent", which the
                    // installers of the named assembly register.
                    backupAgentService = container.Resolve<ServiceControl>("BackupAgent");
                    backupAgentService.Start(hostControl);
                });
                startupThread.Start();
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        public bool Stop(HostControl hostControl)
        {
            try
            {
                // Waits for the startup thread, so a worker it is still starting is stopped too.
                startupThread?.Join();
                // This is null when Start never ran or startup threw before the worker was
                // assigned.
                backupAgentService?.Stop(hostControl);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }
    }
}
