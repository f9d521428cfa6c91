/*
 * Hosts the user interface as a Windows service through Topshelf. It opens a ProgramContext tied
 * to the log file and writes a banner and system info to the trace. It then builds and runs a host
 * whose start and stop calls go to a UserInterfaceServiceControl sharing that context. The context
 * is disposed only after Run returns, so it outlives the whole service lifetime.
 */
using System;
using Lannoto.Common.Tracing;
using Lannoto.Factories;
using Lannoto.Providers.PathBuilders;
using Lannoto.Services.UserInterface.Startup;
using Topshelf;

namespace Lannoto.Services.UserInterface
{
   internal class Program
   {
      public const string LogFilename = "UserInterfaceService.log";
      private static void Main(string[] args)
      {
         using (ProgramContext programContext = new ProgramContext(LogFilename))
         {
            Tracer.Banner("UserInterface", typeof(Program));
            Tracer.TraceSystemInfo(typeof(Program), props => { props["Protocol Version"]="9.0.0.0"; });
            HostFactory.New(serviceHost =>
            {
               serviceHost.Service<ServiceControl>(serviceRuntimeConfiguration => {
                  // The host's instance argument is ignored; every construction wraps the same
                  // programContext captured from the using block.
                  serviceRuntimeConfiguration.ConstructUsing(schedulerService => new UserInterfaceServiceControl(programContext));
                  serviceRuntimeConfiguration.WhenStarted((schedulerService, hostcontrol) => schedulerService.Start(hostcontrol));
                  serviceRuntimeConfiguration.WhenStopped((schedulerService, hostcontrol) => schedulerService.Stop(hostcontrol));
               });
               serviceHost.EnableServiceRecovery(serviceRecoveryConfigurator =>
               {
                  // After a failure, restart with no delay; the failure count resets after one
                  // day.
                  serviceRecoveryConfigurator.RestartService(0);
                  serviceRecoveryConfigurator.SetResetPeriod(1);
               });
               serviceHost.StartAutomatically();
               serviceHost.SetDisplayName("Vellarel VMBackup Controller");
               serviceHost.SetServiceName("Vellarel.VMBackup.UI");
               serviceHost.RunAsLocalSystem();
            }).Run();
         }
      }
   }
}
