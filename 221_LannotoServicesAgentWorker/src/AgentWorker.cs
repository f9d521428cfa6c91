/*
 * Runs the agent's long-lived services as an IWorker. The constructor stores the collaborators and
 * builds a TcpPortForwarder that listens on port 36013 on every address and targets port 36110 on
 * loopback. Start builds the custom-auth service under a machine-wide named mutex, then starts the
 * forwarder, the config-sync heartbeat and the maintenance scheduler. Register starts an HTTPS
 * OWIN host on port 36110 and fills the static Castle Windsor container on WebServerConfiguration
 * with this worker's collaborators and several provider types. Stop shuts down the forwarder, the
 * web host, the service and the scheduler, in that order.
 */
using System;
using System.Configuration;
using System.Net;
using System.Reflection;
using System.Threading;
using Lannoto.Base.Security;
using Lannoto.Common.Core;
using Lannoto.Common.Tracing;
using Lannoto.Common.Utils;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Branding;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.DataSync.Config;
using Lannoto.Contracts.Interfaces.ErrorReport;
using Lannoto.Contracts.Interfaces.History;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.OptionSupport;
using Lannoto.Contracts.Interfaces.Overrides;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.ProfileMigration;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Contracts.Interfaces.Scheduler;
using Lannoto.Contracts.Interfaces.Security;
using Lannoto.Contracts.Interfaces.Support;
using Lannoto.Contracts.Interfaces.Workers;
using Lannoto.Providers;
using Lannoto.Providers.ErrorReport;
using Lannoto.Providers.Overrides;
using Lannoto.Providers.PathBuilders;
using Lannoto.Providers.ProfileMigration;
using Lannoto.Providers.SblStore;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.Agent.Worker.Helpers;
using Lannoto.Services.Agent.Worker.Ioc;
using Microsoft.Owin.Cors;
using Microsoft.Owin.Hosting;
using Owin;
using Castle.MicroKernel.Registration;
using Lannoto.Base.Utilities.Hashes;

namespace Lannoto.Services.Agent.Worker
{
    public class AgentWorker : IWorker
    {
        private readonly ILogProvider logProvider;
        private readonly IAgentService agentServiceManager;
        private readonly IServiceManager agentCustomAuthServiceManager;
        private readonly IConfigSyncHeartbeat configSyncHeartbeat;
        private IMaintenanceScheduler maintenanceScheduler;
        private readonly IProviderFactory providerFactory;
        private readonly IOverrideFactory overrideFactory;
        /// <summary>
        /// Static, so Stop on any instance disposes the host that Register started. It stays null
        /// until Register runs, which is why Stop uses a null-conditional call.
        /// </summary>
        private static IDisposable webServer;
        /// <summary>
        /// Built once in the constructor, then started and stopped by Start and Stop.
        /// </summary>
        TcpPortForwarder _tcpPortForwarder;

        public AgentWorker(ILogProvider logProvider,
                           IAgentService agentServiceManager,
                           IServiceManager agentCustomAuthServiceManager,
                           IConfigSyncHeartbeat configSyncHeartbeat,
                           IMaintenanceScheduler maintenanceScheduler,
                           IProviderFactory providerFactory,
                           IOverrideFactory overrideFactory)
        {
            // Only five of the seven arguments are checked here. providerFactory and
            // overrideFactory are stored as given and are first used by Register's registrations.
            if (logProvider == null)
            {
                throw new ArgumentNullException("logProvider");
            }
            if (agentServiceManager == null)
            {
                throw new ArgumentNullException("agentServiceManager");
            }
            if(agentCustomAuthServiceManager == null)
            {
                throw new ArgumentNullException("agentCustomAuthServiceManager");
            }
            if (configSyncHeartbeat == null)
            {
                throw new ArgumentNullException("configSyncHeartbeat");
            }
            if(maintenanceScheduler == null)
            {
                throw new ArgumentNullException("maintenanceScheduler");
            }
            this.logProvider = logProvider;
            this.agentServiceManager = agentServiceManager;
            this.agentCustomAuthServiceManager = agentCustomAuthServiceManager;
            this.configSyncHeartbeat = configSyncHeartbeat;
            this.maintenanceScheduler = maintenanceScheduler;
            this.providerFactory = providerFactory;
            this.overrideFactory = overrideFactory;

            // This target port is the same port that Register binds for the HTTPS host.
            var agentPort = 36110;
            _tcpPortForwarder = new TcpPortForwarder(listenAddress: IPAddress.Any, listenPort: 36013, targetAddress: IPAddress.Loopback, targetPort: agentPort);
        }

        void StartWcfServices()
        {
            try
            {
                // A named mutex is shared by every process on the machine that opens the same
                // name, so agent startups are serialized. The using block closes this process's
                // handle afterwards.
                using (var mutex = new Mutex(false, "Lannoto Service Startup Mutex: 38900115-aaf4-4c5a-9e59-67e334934bf3"))
                {
                    var haveLock = false;
                    try
                    {
                        // The wait gives up after 20 seconds. BuildService still runs after a
                        // timeout; haveLock records whether the mutex is actually held, so the
                        // finally block releases it only in that case.
                        haveLock = mutex.WaitOne(new TimeSpan(hours: 0, minutes: 0, seconds: 20));
                        agentCustomAuthServiceManager.BuildService();
                        Tracer.Trace($"Started Agent WCF Services", this);
                    }
                    catch (AbandonedMutexException)
                    {
                        // AbandonedMutexException means the wait did acquire the mutex, because a
                        // previous owner ended without releasing it. The lock is therefore held
                        // and must be released like a normal acquisition.
                        haveLock = true;
                        agentCustomAuthServiceManager.BuildService();
                        Tracer.Trace($"Started Agent WCF Services", this);
                    }
                    finally
                    {
                        try
                        {
                            // ReleaseMutex throws if the calling thread does not own the mutex, so
                            // a timed-out wait must skip it.
                            if (haveLock)
                            {
                                mutex.ReleaseMutex();
                            }
                        }
                        catch (Exception e)
                        {
                            logProvider.Trace(
                                logProvider.GetTypeMethodLabel(this.GetType().ToString(),
                                    MethodInfo.GetCurrentMethod().Name, null), "Failed to Release Vellarel Service Startup Mutex", e);
                            // After logging, the exception goes to the outer catch, which logs it
                            // again and rethrows it to Start.
                            throw;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                logProvider.Trace(
                    logProvider.GetTypeMethodLabel(this.GetType().ToString(),
                        MethodInfo.GetCurrentMethod().Name, null), e);
                throw;
            }
        }

        public void Start()
        {
            try
            {
                logProvider.Trace(
                    logProvider.GetTypeMethodLabel(this.GetType().ToString(),
                        MethodInfo.GetCurrentMethod().Name, null), "Starting Vellarel Agent");
                // Each step runs only if the previous one succeeded. Any exception is logged by
                // the catch below and not rethrown, so the remaining services stay unstarted and
                // the caller sees no error.
                StartWcfServices();
                _tcpPortForwarder.Start();
                configSyncHeartbeat.Start();
                maintenanceScheduler.Start();
                logProvider.Trace(
                    logProvider.GetTypeMethodLabel(this.GetType().ToString(),
                        MethodInfo.GetCurrentMethod().Name, null), "Vellarel Agent Started");
            }
            catch (Exception e)
            {
                logProvider.Trace(
                    logProvider.GetTypeMethodLabel(this.GetType().ToString(),
                        MethodInfo.GetCurrentMethod().Name, null), e);
            }
        }

        public void Register(ProfileMigrationProvider profileMigration)
        {
            // The thumbprint is read from app settings under this exact key and is passed on as
            // read.
            var svcThumbprint = ConfigurationManager.AppSettings.Get("serviceThumbrpint");
            // The certificate is configured for port 36110 before WebApp.Start binds HTTPS on that
            // same port.
            CertificateGenerator.ConfigureCertificate(36110.ToString(), CertificateGenerator.Names.InternalWebApiCommunication, svcThumbprint);
            // The "*" host listens on every host name. The returned handle is kept in the static
            // webServer field so Stop can dispose it.
            webServer = WebApp.Start<WebServerConfiguration>(string.Format("https://*:{0}", 36110));

            // Each UsingFactoryMethod lambda returns an object this worker already holds or reads
            // from providerFactory. With a singleton lifestyle the container runs the lambda once,
            // on first resolve, and reuses the result. Because providerFactory properties are read
            // at that first resolve, later changes to them are not picked up.
            WebServerConfiguration.container.Register(Component.For<IAgentService>()
                                                               .UsingFactoryMethod(() => agentServiceManager)
                                                               .LifestyleSingleton());
            WebServerConfiguration.container.Register(Component.For<IConfig>()
                                                               .UsingFactoryMethod(() => providerFactory.Config)
                                                               .LifestyleSingleton());
            // ImplementedBy registrations are constructed by the container, which fills their
            // constructor dependencies from the other registrations in this same container.
            WebServerConfiguration.container.Register(Component.For<IProductBrandManager>()
                                                               .ImplementedBy<ProductBrandManager>()
                                                               .LifeStyle.Singleton);

            WebServerConfiguration.container.Register(Component.For<ILogProvider>()
                                                               .UsingFactoryMethod(() => providerFactory.DefaultLogger)
                                                               .LifeStyle.Singleton);

            WebServerConfiguration.container.Register(Component.For<IOverrideFactory>()
                                                               .UsingFactoryMethod(() => overrideFactory)
                                                               .LifeStyle.Singleton);

            WebServerConfiguration.container.Register(Component.For<IVirtualMachineSummaryProvider>()
                                                               .UsingFactoryMethod(() => providerFactory.VirtualMachineSummaryProvider)
                                                               .LifeStyle.Singleton);

            WebServerConfiguration.container.Register(Component.For<IProfileMigrationProvider>()
                                                               .UsingFactoryMethod(() => profileMigration)
                                                               .LifeStyle.Singleton);

            // DynamicParameters sets the constructor argument named "testing" to false whenever
            // the container creates SupportProvider. Being a singleton, that happens once.
            WebServerConfiguration.container.Register(Component.For<ISupportProvider>()
                                                               .ImplementedBy<SupportProvider>()
                                                               .DynamicParameters((k, d) => d["testing"] = false)
                                                               .LifeStyle.Singleton);

            WebServerConfiguration.container.Register(Component.For<IProfileFolderProvider>()
                                                               .ImplementedBy<ProfileFolderProvider>()
                                                               .LifeStyle.Singleton);

            WebServerConfiguration.container.Register(Component.For<IOverrideProvider>()
                                                               .ImplementedBy<OverrideProvider>()
                                                               .LifeStyle.Singleton);

            WebServerConfiguration.container.Register(Component.For<IErrorReportUiManager>()
                                                               .ImplementedBy<ErrorReportUiManager>()
                                                               .LifeStyle.Singleton);

            // HashTools is registered as the service for IPasswordSecurity, so every resolve of
            // that interface returns this single instance.
            WebServerConfiguration.container.Register(Component.For<IPasswordSecurity>()
                                                               .ImplementedBy<HashTools>()
                                                               .LifeStyle.Singleton);

            WebServerConfiguration.container.Register(Component.For<IErrorReportProvider>()
                                                               .ImplementedBy<ErrorReportProvider>()
                                                               .LifeStyle.Singleton);
        }

        public void Stop()
        {
            try
            {
                // The forwarder is stopped before the web host it targets is disposed. An
                // exception at any step is logged, and the steps after it are skipped.
                _tcpPortForwarder.Stop();
                // The null-conditional call covers a worker that was started but never had
                // Register called.
                webServer?.Dispose();
                agentCustomAuthServiceManager.UnloadService();
                maintenanceScheduler.Stop();
            }
            catch (Exception e)
            {
                logProvider.Trace(
                    logProvider.GetTypeMethodLabel(this.GetType().ToString(),
                        MethodInfo.GetCurrentMethod().Name, null), e);
            }
        }
    }
}
