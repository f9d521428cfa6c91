/*
 * Hosts the offsite server UI controller as a Windows service through Topshelf. Main raises the
 * trace thresholds, opens a trace manager rooted at the profile's log folder, and makes its UI
 * trace source current for the whole run. It then configures and runs the host. One Service
 * instance gets the trace manager, and Topshelf's start and stop are routed to its Start and Stop.
 * The trace manager and the scoped source are disposed only after Run returns, so they outlive the
 * service.
 */
using System.Diagnostics.CodeAnalysis;
using Lannoto.Base.Security;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Contexts;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts.OffsiteServer;
using Lannoto.Contracts.OffsiteServer.Service;
using Lannoto.Contracts.OffsiteServer.Service.Interfaces;
using Lannoto.Providers.PathBuilders;
using Lannoto.Providers.TracingLogProvider;
using Lannoto.Services.OffsiteServer.Library.ServicesImplementation.UiLocal;
using Topshelf;
using Topshelf.Runtime;

namespace Lannoto.Services.OffsiteServer.UserInterface
{
	[ExcludeFromCodeCoverage]
	internal static class Program
    {
        #region Methods

        /// <summary>
        /// Main method
        /// </summary>
        private static void Main()
        {
            // Trace everything at every level, so the cause of a failed start is in the trace.
            Common.Tracing.Sources.DefaultSources.Main.Threshold = TraceLevel.All;
            Common.Tracing.Sources.DefaultSources.MetaTrace.Threshold = TraceLevel.All;
            // Only this provider's log folder parent is used, as the root folder for the trace
            // manager.
            var folderProvider = new ProfileFolderProvider(new Lannoto.Providers.PathBuilders.OffsiteServerProductBrandManager(), null);
            using (var traceManager = new AosTraceManager(AosTraceVariety.Ui, folderProvider.LogFolderParent))
            using (new ScopedTraceSource(traceManager.GetTraceSource(AosTraceVariety.Ui)))
            {
                // Run blocks until the service host shuts down, which keeps the using scopes above
                // open while the service lives.
                HostFactory.New(
                    serviceHost =>
                        {
                            serviceHost.EnableServiceRecovery(serviceRecoveryConfigurator =>
                                                                  {
                                                                      // After a failure the service is restarted with no
                                                                      // delay, and the failure count resets after one day.
                                                                      serviceRecoveryConfigurator.RestartService(0);
                                                                      serviceRecoveryConfigurator.SetResetPeriod(1);
                                                                  });
                            serviceHost.Service<Service>(serviceRuntimeConfiguration =>
                                                                    {
                                                                        // Created once, when this configuration runs, so
                                                                        // ConstructUsing returns this same object every time
                                                                        // it is called.
                                                                        var serviceMain = new Service(traceManager);
                                                                        serviceRuntimeConfiguration.ConstructUsing(service => serviceMain);
                                                                        // A false result from Start makes Topshelf treat the
                                                                        // start as failed.
                                                                        serviceRuntimeConfiguration.WhenStarted((service, hostcontrol) => service.Start(hostcontrol));
                                                                        serviceRuntimeConfiguration.WhenStopped((service, hostcontrol) => service.Stop(hostcontrol));
                                                                    });
                            serviceHost.SetDisplayName("Vellarel Offsite Backup Server UI Controller");
                            serviceHost.SetServiceName("Vellarel.VMBackup.OffsiteBackupServer.UI");
                            serviceHost.RunAsLocalSystem();
                        })
                    .Run();
            }
        }

        #endregion Methods
    }
}
