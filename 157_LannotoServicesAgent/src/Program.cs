/*
 * Runs the agent as a Windows service through Topshelf. Main first registers a crash-file writer
 * for unhandled exceptions. It then configures the host to route start and stop to an
 * AgentServiceControl, restart the service after crashes, start automatically and run as
 * LocalSystem. Run blocks until the host exits.
 */
using System;
using Lannoto.Services.Agent.Startup;
using Topshelf;
using Topshelf.ServiceConfigurators;

using File = System.IO.File;

namespace Lannoto.Services.Agent
{
    /// <summary>
    /// Entry point for the Lannoto VM Backup Agent service.
    /// </summary>
    internal class Program
    {
        /// <summary>
        /// Application's main entry point
        /// </summary>
        /// <param name="args">Optional arguments</param>
        private static void Main(string[] args)
        {
            // This is registered before the host is built, so failures during host setup also
            // reach the crash file.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            HostFactory.New(serviceHost =>
            {
                serviceHost.Service<ServiceControl>(serviceRuntimeConfiguration =>
                {
                    // Building this object is cheap; the full agent graph is only constructed
                    // later, on a separate thread, when Start runs.
                    serviceRuntimeConfiguration.ConstructUsing(schedulerService => new AgentServiceControl());

                    serviceRuntimeConfiguration.WhenStarted(
                        (schedulerService, hostcontrol) =>
                            schedulerService.Start(hostcontrol));

                    serviceRuntimeConfiguration.WhenStopped(
                        (schedulerService, hostcontrol) =>
                            schedulerService.Stop(hostcontrol));
                });

                // Configure the service recovery (crash detection) within Windows Service Manager
                serviceHost.EnableServiceRecovery(
                    serviceRecoveryConfigurator =>
                    {
                        // A delay of zero minutes asks the service manager to restart at once, and
                        // the failure count resets after one day.
                        serviceRecoveryConfigurator.RestartService(0);
                        serviceRecoveryConfigurator.SetResetPeriod(days: 1);
                    });

                serviceHost.StartAutomatically();

                serviceHost.SetDisplayName("Lannoto VM Backup Engine");
                serviceHost.SetServiceName("Lannoto.Agent.exe");
                serviceHost.RunAsLocalSystem();
            }).Run();
        }

        /// <summary>
        /// Unhandled Exception handler 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                // The name holds only the day of the year, so a second crash on the same day
                // overwrites the first; write errors are swallowed so the handler never throws.
                File.WriteAllText($"AgentCrash-{DateTime.Now.DayOfYear}.log", e.ExceptionObject.ToString());
            }
            catch (Exception)
            {
            }
        }
    }
}
