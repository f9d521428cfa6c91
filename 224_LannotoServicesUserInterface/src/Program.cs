/*
 * Builds and runs a Topshelf service host that creates a UserInterfaceServiceControl and forwards
 * the host's start and stop requests to it, with automatic restart after failure, automatic
 * startup, and the LocalSystem account.
 */
using Lannoto.Services.UserInterface.Startup;
using Topshelf;

namespace Lannoto.Services.UserInterface
{
    internal class Program
    {
        private static void Main(string[] args)
        {
            HostFactory.New(serviceHost =>
            {
                serviceHost.Service<ServiceControl>(serviceRuntimeConfiguration =>
                {
                    serviceRuntimeConfiguration.ConstructUsing(schedulerService =>
                    {
                        return new UserInterfaceServiceControl();
                    });

                    // The start and stop callbacks pass Topshelf's HostControl through to the
                    // control, whose Boolean result reports success to the host.
                    serviceRuntimeConfiguration.WhenStarted((schedulerService, hostcontrol) => schedulerService.Start(hostcontrol));
                    serviceRuntimeConfiguration.WhenStopped((schedulerService, hostcontrol) => schedulerService.Stop(hostcontrol));
                });

                serviceHost.EnableServiceRecovery(serviceRecoveryConfigurator =>
                {
                    // Restart immediately after a failure, with a delay of zero minutes, and reset
                    // the failure count after one day.
                    serviceRecoveryConfigurator.RestartService(0);
                    serviceRecoveryConfigurator.SetResetPeriod(1);
                });

                serviceHost.StartAutomatically();

                serviceHost.SetDisplayName("Lannoto VM Backup Controller");
                serviceHost.SetServiceName("Lannoto.UI.Service.exe");
                serviceHost.RunAsLocalSystem();
            }).Run();
        }
    }
}
