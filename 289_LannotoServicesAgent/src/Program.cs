/*
 * Entry point that runs the agent as a Windows service through Topshelf. It registers a crash
 * logger for unhandled exceptions, then configures a host whose service instance is an
 * AgentServiceControl, with the host's start and stop calls forwarded to it. The service restarts
 * on failure, starts automatically and runs as LocalSystem.
 */
using System;
using System.IO;
using Lannoto.Services.Agent.Startup;

using Topshelf;
using Topshelf.Runtime;

namespace Lannoto.Services.Agent
{
    internal class Program
    {
        private static void Main(string[] args)
        {
            // Registered before the host is built, so later unhandled exceptions in the process,
            // including those on the agent's startup thread, reach the crash logger.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            HostFactory.New(serviceHost =>
            {
                serviceHost.Service<ServiceControl>(serviceRuntimeConfiguration =>
                {
                    // Load ServiceControl to start/stop
                    serviceRuntimeConfiguration.ConstructUsing(new ServiceFactory<ServiceControl>(schedulerService =>
                    {
                        // The factory ignores its argument and always returns a new
                        // AgentServiceControl.
                        return new AgentServiceControl();
                    }));

                    serviceRuntimeConfiguration.WhenStarted((schedulerService, hostcontrol) =>
                    {
                        return schedulerService.Start(hostcontrol);
                    });

                    serviceRuntimeConfiguration.WhenStopped((schedulerService, hostcontrol) =>
                    {
                        return schedulerService.Stop(hostcontrol);
                    });
                });

                // Restart service on failure
                serviceHost.EnableServiceRecovery(serviceRecoveryConfigurator =>
                    {
                        // A delay of 0 minutes restarts the service immediately after a failure.
                        serviceRecoveryConfigurator.RestartService(/*minutesoffset: */0);
                        /*Reset the failure count after*/
                        serviceRecoveryConfigurator.SetResetPeriod(/*days: */1);
                    }
                );
                serviceHost.StartAutomatically();

                serviceHost.SetDisplayName("Vellarel VMBackup Engine");
                serviceHost.SetServiceName("Vellarel.VMBackup.Engine");
                serviceHost.RunAsLocalSystem();
            }).Run();
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Any failure while writing the log is discarded so the handler itself does not throw.
            try
            {
                // The name uses the day of the year, so on day 45 this writes AgentCrash-45.log in
                // the current directory, and a second crash that day overwrites it.
                File.WriteAllText($"AgentCrash-{DateTime.Now.DayOfYear}.log", e.ExceptionObject.ToString());
            }
            catch (Exception)
            {

            }
        }
    }
}
