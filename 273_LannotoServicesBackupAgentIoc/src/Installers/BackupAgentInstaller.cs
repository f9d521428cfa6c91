/*
 * Registers the main agent chain with Windsor. The Topshelf ServiceControl named BackupAgent
 * depends on BackupAgentWorker, which depends on BackupAgentServiceManager, which depends on
 * BackupAgentService. Credential management and two proxy helpers are registered alongside them.
 * Every component here is a singleton, so each is built once per container and shared by all its
 * dependents. Wiring is by component name, and each name must be present in the container when the
 * dependent is resolved.
 */
using Lannoto.Contracts.Interfaces.CredentialManagement;
using Lannoto.Contracts.Interfaces.HostManagement;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Managers;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Contracts.Interfaces.Workers;
using Lannoto.Providers.CredentialManagement;
using Lannoto.Services.Agent.CustomAuth.Proxy;
using Lannoto.Services.BackupAgent.Proxy;
using Lannoto.Services.BackupAgent.Worker;
using Lannoto.Services.BackupAgent.Startup;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;
using System.Diagnostics;
using System.Reflection;
using Topshelf;
using Lannoto.Services.BackupAgent.Interface;
using Lannoto.Contracts.Interfaces.InstantBoot;
using Lannoto.Services.BackupAgent.Worker.ServiceImplementation;
using Lannoto.Contracts.Interfaces.FileLevelRestore;

namespace Lannoto.Services.BackupAgent.Ioc.Installers
{
    public class BackupAgentInstaller : IWindsorInstaller
    {
        /// <summary>
        /// BackupAgentService gets productVersion from the file version of the executing assembly,
        /// computed once when the singleton is first created. The service manager gets two fixed
        /// strings under the keys serviceAddress and seviceListenerAddress, and these keys must
        /// match its constructor parameter names exactly or Windsor will not supply them.
        /// </summary>
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            // Building Blocks
            container.Register(Component.For<IServiceCredentialManagement>()
                    .ImplementedBy<ServiceCredentialManagement>()
                    .Named("ServiceCredentialManagement")
                    .DependsOn(Dependency.OnComponent(typeof(ILogProvider), "BackupAgentLogProvider"))
                    .DependsOn(Dependency.OnComponent(typeof(Contracts.Interfaces.PathBuilders.IProfileFolderProvider), "ProfileFolderProvider"))
                    .LifeStyle.Singleton);

            // Main
            container.Register(Component.For<IBackupAgentService>()
                .ImplementedBy<BackupAgentService>()
                .Named("BackupAgentService")
                .DependsOn(Dependency.OnComponent(typeof(ILogProvider), "BackupAgentLogProvider"))
                .DependsOn(Dependency.OnComponent(typeof(Contracts.Interfaces.Database.IDatabaseProvider<Contracts.Interfaces.Cache.IConfigurationUow>), "ConfigurationDatabaseProvider"))
                .DependsOn(Dependency.OnComponent(typeof(IWindowsConnectionProvider), "WindowsConnectionProvider"))
                .DependsOn(Dependency.OnComponent(typeof(IServiceCredentialManagement), "ServiceCredentialManagement"))
                .DependsOn(Dependency.OnComponent(typeof(IConnectionManager), "ConnectionManager"))
                .DependsOn(Dependency.OnComponent(typeof(IFileLevelRestoreProvider), "LocalFileLevelRestoreProvider"))
                .DependsOn(Dependency.OnComponent(typeof(IInstantBootSessionProvider), "InstantBootSessionProvider"))
                .DependsOn(Dependency.OnComponent(typeof(IJobConcurrencyProvider), "JobConcurrencyProvider"))
                .DynamicParameters((k, d) => d["productVersion"] = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion)
                .LifeStyle.Singleton);

            // Service Managers
            container.Register(Component.For<IServiceManager>()
                .ImplementedBy<BackupAgentServiceManager>()
                .Named("BackupAgentServiceManager")
                .DependsOn(Dependency.OnComponent(typeof(IBackupAgentService), "BackupAgentService"))
                .DependsOn(Dependency.OnComponent(typeof(ILogProvider), "BackupAgentLogProvider"))
                .DependsOn(Dependency.OnComponent(typeof(Contracts.Interfaces.PathBuilders.IProfileFolderProvider), "ProfileFolderProvider"))
                .DependsOn(Dependency.OnComponent(typeof(IServiceCredentialManagement), "ServiceCredentialManagement"))
                .DependsOn(Dependency.OnValue("serviceAddress", "LannotoBackupAgentService"))
                .DependsOn(Dependency.OnValue("seviceListenerAddress", "0.0.0.0"))
                .LifeStyle.Singleton);

            // ActivityBroadcast asks for this helper by the name AgentCustomAuthProxyHelper, so
            // renaming either side breaks that resolution.
            container.Register(Component.For<IProxyHelper<Lannoto.Services.Agent.CustomAuth.Interface.IAgentCustomAuthService>>()
                .ImplementedBy<AgentCustomAuthProxyHelper<Lannoto.Services.Agent.CustomAuth.Interface.IAgentCustomAuthService>>()
                .Named("AgentCustomAuthProxyHelper")
                .DependsOn(Dependency.OnComponent(typeof(ILogProvider), "BackupAgentLogProvider"))
                .DependsOn(Dependency.OnComponent(typeof(IServiceCredentialManagement), "ServiceCredentialManagement"))
                .DependsOn(Dependency.OnComponent(typeof(IConnectionManager), "ConnectionManager"))
                .LifeStyle.Singleton);

            // This helper is closed over IBackupAgentService and, unlike the custom-auth helper,
            // takes only the log provider.
            container.Register(Component.For<IProxyHelper<IBackupAgentService>>()
                .ImplementedBy<BackupAgentProxyHelper<IBackupAgentService>>()
                .Named("BackupAgentProxyHelper")
                .DependsOn(Dependency.OnComponent(typeof(ILogProvider), "BackupAgentLogProvider"))
                .LifeStyle.Singleton);

            // The worker takes the ActivityProcessor singleton from the activity registrations.
            // Creating the worker therefore also creates the processor and its broadcast, along
            // with their dependencies.
            container.Register(Component.For<IWorker>()
                .ImplementedBy<BackupAgentWorker>()
                .Named("BackupAgentWorker")
                .DependsOn(Dependency.OnComponent(typeof(IServiceManager), "BackupAgentServiceManager"))
                .DependsOn(Dependency.OnComponent(typeof(ILogProvider), "BackupAgentLogProvider"))
                .DependsOn(Dependency.OnComponent(typeof(Lannoto.Contracts.Interfaces.Activity.IActivityProcessor), "ActivityProcessor"))
                .LifeStyle.Singleton);

            // BackupAgentServiceControl.Start resolves this by the name BackupAgent. The Startup
            // qualifier is needed because a bare BackupAgent inside this namespace would bind to
            // the Lannoto.Services.BackupAgent namespace instead of the class.
            container.Register(Component.For<ServiceControl>()
                .ImplementedBy<Startup.BackupAgent>()
                .Named("BackupAgent")
                .DependsOn(Dependency.OnComponent(typeof(ILogProvider), "BackupAgentLogProvider"))
                .DependsOn(Dependency.OnComponent(typeof(IWorker), "BackupAgentWorker"))
                .LifeStyle.Singleton);
        }
    }
}
