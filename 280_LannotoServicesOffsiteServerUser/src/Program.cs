/*
 * Runs the offsite server's local user-interface endpoint as a Windows service under Topshelf.
 * Main configures recovery, the service names and the LocalSystem account, and hands Topshelf one
 * Service instance. Service.Start builds a logger and a security provider, then, under a named
 * start-up mutex, configures a certificate and builds the ServiceHost into uiServiceHost. Stop
 * closes and clears that field, so start success and stop both hinge on whether it is null.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using Lannoto.Base.Security;
using Lannoto.Contracts.Interfaces.Branding;
using Lannoto.Contracts.Interfaces.BackupAgents;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Security;
using Lannoto.Contracts.OffsiteServer.Service.Interfaces;
using Lannoto.Providers.Logging;
using Lannoto.Providers.PathBuilders;
using Lannoto.Providers.Security;
using Lannoto.Services.OffsiteServer.Library.ServicesImplementation.UiLocal;
using Topshelf;
using HostFactory = Topshelf.HostFactory;

namespace Lannoto.Services.OffsiteServer.UserInterface
{
    static class Program
    {
        static void Main()
        {
            // New only builds the host from this configuration; Run executes it.
            HostFactory.New((serviceHost) =>
            {
                serviceHost.EnableServiceRecovery(serviceRecoveryConfigurator =>
                {
                    // Topshelf takes RestartService's delay in minutes and SetResetPeriod in days,
                    // so a crash restarts the service at once and the failure count resets after a
                    // day.
                    serviceRecoveryConfigurator.RestartService(0);
                    serviceRecoveryConfigurator.SetResetPeriod(1);
                });

                serviceHost.Service<ServiceControl>(serviceRuntimeConfiguration =>
                {
                    // ConstructUsing returns this one object, so WhenStarted and WhenStopped act
                    // on the same instance and its uiServiceHost field.
                    var serviceMain = new Service();

                    serviceRuntimeConfiguration.ConstructUsing(service => serviceMain);
                    serviceRuntimeConfiguration.WhenStarted((service, hostcontrol) => service.Start(hostcontrol));
                    serviceRuntimeConfiguration.WhenStopped((service, hostcontrol) => service.Stop(hostcontrol));
                });

                serviceHost.SetDisplayName("Lannoto Offsite Server 8 Controller");
                serviceHost.SetServiceName("Lannoto.OffsiteServer.UI.Service.exe");

                serviceHost.RunAsLocalSystem();
            }).Run();
        }

        private static void StartCallback(IAsyncResult ar) { }
    }

    public class Service : ServiceControl
    {
        private ServiceHost uiServiceHost = null;
        private void Start()
        {
            var dummy = $"{Environment.MachineName}";
            var fileversion =
                $"{FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion}";
            // The logger is created before the try so the outer catch can still log; it writes
            // under the brand's profile log folder.
            ILogProvider logProvider =
                new LogProvider(
                    Path.Combine(new ProfileFolderProvider(productBrandManager:  new OffsiteServerProductBrandManager(), null).LogFolderParent,
                        "OffsiteServerService_UserInterfaceServiceLocal.log")
                );
            ICommunicationSecurityProvider communicationSecurityProvider = new CommunicationSecurityProvider(
                logprovider: logProvider);
            try
            {
                // The named mutex serialises this start-up with any process opening the same name;
                // the using disposes the handle after the release.
                using (Mutex startupSync = new Mutex(
                    initiallyOwned: false, name: "Lannoto Startup Sync Mutex: 38900115-aaf4-4c5a-9e59-67e334934bf3"))
                {
                    bool hasHandle = false;
                    try
                    {
                        try
                        {
                            // Waits at most 20 seconds; on timeout hasHandle stays false, start-up
                            // continues without the lock, and the finally skips the release.
                            hasHandle = startupSync.WaitOne(new TimeSpan(0,0,0,20));
                        }
                        catch (AbandonedMutexException)
                        {
                            // An abandoned mutex is still acquired by this thread, so it must be
                            // released below; start-up goes on.
                            hasHandle = true;
                        }
                        // The certificate for port 35118 is set up while the lock is held and
                        // before the host is built.
                        CertificateGenerator.ConfigureCertificate(portNumber:"35118",CertificateGenerator.Names.OffsiteServerUiService);
                        this.uiServiceHost = Lannoto.Services.OffsiteServer.UserInterface.UiServiceFactory.BuildService(
                            new OffsiteServerUiService(currentUiServiceFilePathVersion: fileversion,
                                logprovider: logProvider, communicationSecurityProvider: communicationSecurityProvider));
                    }
                    finally
                    {
                        try
                        {
                            if (hasHandle)
                            {
                                startupSync.ReleaseMutex();
                            }
                        }
                        catch (Exception e)
                        {
                            // A failed release is only logged, so a host already built stays set
                            // and Start still succeeds.
                            logProvider.Trace(nameof(Start), $"Failed to Release StartupSync Mutex", e);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Every start-up error ends here and is logged; the host stays unset, so the
                // service reports a failed start.
                logProvider.Trace(this, MethodInfo.GetCurrentMethod(),
                    $"Cannot initialize OffsiteServerUiService", e);
            }
        }
        
        public bool Start(HostControl hostControl)
        {
            this.Start();
            // Reports success to Topshelf only when the host was built and opened.
            return this.uiServiceHost != null;
        }

        public bool Stop(HostControl hostControl)
        {
            // If Close throws, the exception is swallowed and the field keeps its value, yet Stop
            // still reports success to Topshelf.
            if (this.uiServiceHost != null)
            {
                try
                {
                    this.uiServiceHost.Close();
                    this.uiServiceHost = null;
                }
                catch
                {

                }
            }

            return true;
        }
    }
}
