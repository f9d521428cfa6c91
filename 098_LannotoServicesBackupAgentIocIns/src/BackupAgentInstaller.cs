/*
 * Wires the backup agent's Windows service into a Castle Windsor container by registering its
 * settings provider, credential management, service, service manager, proxy helpers, worker and
 * Topshelf service control, each as a singleton under a fixed name. Dependency.OnComponent pins
 * dependencies by component name, and this builds a chain. The Topshelf ServiceControl gets the
 * worker, the worker gets the service manager, and the manager gets the service. The service in
 * turn pulls in the configuration database provider, the connection manager and the other named
 * providers. Windsor resolves lazily, so the order of these Register calls does not matter. Every
 * name referenced must still be in the same container by the first Resolve, or that resolution
 * fails.
 */
using System.Diagnostics;
using System.Reflection;

using Lannoto.Constants.BackupAgent;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Activity;
using Lannoto.Contracts.Interfaces.BackupAgents;
using Lannoto.Contracts.Interfaces.Cache;
using Lannoto.Contracts.Interfaces.CredentialManagement;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.HostManagement;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Managers;
using Lannoto.Contracts.Interfaces.Maintenance;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Contracts.Interfaces.Workers;
using Lannoto.Providers.BackupAgent.Settings;
using Lannoto.Providers.CredentialManagement;
using Lannoto.Services.Agent.CustomAuth.Interface;
using Lannoto.Services.Agent.CustomAuth.Proxy;
using Lannoto.Services.BackupAgent.Interface;
using Lannoto.Services.BackupAgent.Ioc.Helpers;
using Lannoto.Services.BackupAgent.Proxy;
using Lannoto.Services.BackupAgent.Startup;
using Lannoto.Services.BackupAgent.Worker;
using Lannoto.Services.BackupAgent.Worker.ServiceImplementation;

using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

using Topshelf;

namespace Lannoto.Services.BackupAgent.Ioc.Installers
{
    /// <summary>
    /// Installs the backup agent components.
    /// </summary>
    public class BackupAgentInstaller : IWindsorInstaller
    {
        #region IWindsorInstaller Members

        /// <summary>
        /// Install the component
        /// </summary>
        /// <param name="container">The container to install the component</param>
        /// <param name="store">The configuration store</param>
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            #region BackupAgentSetting

            // The configuration path is computed once, here at install time, by joining the
            // directory of the assembly that contains this installer with
            // BackupAgentSettings.ConfigurationFileName; an assembly in folder Agent gives Agent\
            // followed by that file name. This provider logs through BackupAgentSettingLogProvider
            // rather than the BackupAgentLogProvider used by the rest. As a singleton, one
            // instance is shared by the service, the service manager and the worker.
            container.Register(Component.For<IBackupAgentSettingProvider>()
                   .ImplementedBy<BackupAgentSettingProvider>()
                   .Named("BackupAgentSettingProvider")
                   .DependsOn(Dependency.OnComponent(typeof(ILogProvider), "BackupAgentSettingLogProvider"))
                   .DependsOn(Dependency.OnValue("configurationPath", System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), BackupAgentSettings.ConfigurationFileName)))
                   .LifeStyle.Singleton);

            #endregion BackupAgentSetting

            #region Helpers

            // One ServiceCredentialManagement instance is injected by name into the service, the
            // service manager and the custom-auth proxy helper here, and into the connection
            // manager from ConnectionMangerInstaller, so all of them use the same object.
            container.Register(Component.For<IServiceCredentialManagement>()
                .ImplementedBy<ServiceCredentialManagement>()
                .Named("ServiceCredentialManagement")
                .DependsOn(Dependency.OnComponent(typeof(ILogProvider), "BackupAgentLogProvider"))
                .DependsOn(Dependency.OnComponent(typeof(IProfileFolderProvider), "ProfileFolderProvider"))
                .LifeStyle.Singleton);

            #endregion Helpers

            #region Service

            // Each OnComponent entry binds a constructor dependency of that type to the component
            // with the given name, overriding Windsor's default choice by type. The productVersion
            // value comes from DynamicParameters, which runs at resolution rather than
            // registration. Because this component is a singleton, it runs once, on first resolve,
            // and reads the FileVersion of the assembly containing this installer.
            // ConfigurationDatabaseProvider is transient, but the instance handed to this
            // singleton is kept for the singleton's whole lifetime.
            container.Register(Component.For<IBackupAgentService>()
                .ImplementedBy<BackupAgentService>()
                .Named("BackupAgentService")
                .DependsOn(Dependency.OnComponent(typeof(ILogProvider), "BackupAgentLogProvider"))
                .DependsOn(Dependency.OnComponent(typeof(IDatabaseProvider<IConfigurationUow>), "ConfigurationDatabaseProvider"))
                .DependsOn(Dependency.OnComponent(typeof(IWindowsConnectionProvider), "WindowsConnectionProvider"))
                .DependsOn(Dependency.OnComponent(typeof(ILogProviderFactory), "LogProviderFactory"))
                .DependsOn(Dependency.OnComponent(typeof(IServiceCredentialManagement), "ServiceCredentialManagement"))
                .DependsOn(Dependency.OnComponent(typeof(IConnectionManager), "ConnectionManager"))
                .DependsOn(Dependency.OnComponent(typeof(Contracts.Interfaces.FileLevelRestore.IFileLevelRestoreProvider), "LocalFileLevelRestoreProvider"))
                .DependsOn(Dependency.OnComponent(typeof(Contracts.Interfaces.BackupData.IRestoreableBackupDataLocator), "RestoreableBackupDataLocator"))
                .DependsOn(Dependency.OnComponent(typeof(Contracts.Interfaces.InstantBoot.IInstantBootSessionProvider), "InstantBootSessionProvider"))
                .DependsOn(Dependency.OnComponent(typeof(IBackupAgentSettingProvider), "BackupAgentSettingProvider"))
                .DependsOn(Dependency.OnComponent(typeof(IJobConcurrencyProvider), "JobConcurrencyProvider"))
                .DynamicParameters((k, d) => d["productVersion"] = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion)
                .DependsOn(Dependency.OnValue("serviceName", BackupAgentStartupHelper.BackupAgentServiceName))
                .LifeStyle.Singleton);

            #endregion Service

            #region ProxyHelper

            // Dependency.OnValue matches constructor parameters by name. The strings
            // serviceAddress, seviceListenerAddress and serviceName must therefore equal
            // BackupAgentServiceManager's constructor parameter names exactly, or Windsor will not
            // supply those values. The manager receives the BackupAgentService singleton by name,
            // so the service it manages is the same instance every other consumer of that name
            // gets.
            container.Register(Component.For<IServiceManager>()
                .ImplementedBy<BackupAgentServiceManager>()
                .Named("BackupAgentServiceManager")
                .DependsOn(Dependency.OnComponent(typeof(IBackupAgentService), "BackupAgentService"))
                .DependsOn(Dependency.OnComponent(typeof(ILogProvider), "BackupAgentLogProvider"))
                .DependsOn(Dependency.OnComponent(typeof(IProfileFolderProvider), "ProfileFolderProvider"))
                .DependsOn(Dependency.OnComponent(typeof(IServiceCredentialManagement), "ServiceCredentialManagement"))
                .DependsOn(Dependency.OnComponent(typeof(IBackupAgentSettingProvider), "BackupAgentSettingProvider"))
                .DependsOn(Dependency.OnValue("serviceAddress", "LannotoBackupAgentService"))
                .DependsOn(Dependency.OnValue("seviceListenerAddress", "0.0.0.0"))
                .DependsOn(Dependency.OnValue("serviceName", BackupAgentStartupHelper.BackupAgentServiceName))
                .LifeStyle.Singleton);

            // The generic helper is closed over IAgentCustomAuthService and served as
            // IProxyHelper<IAgentCustomAuthService>. JobArchivedSync in DataSyncInstaller requests
            // it by the name AgentCustomAuthProxyHelper. It shares the ConnectionManager and
            // ServiceCredentialManagement singletons with the service.
            container.Register(Component.For<IProxyHelper<IAgentCustomAuthService>>()
                .ImplementedBy<AgentCustomAuthProxyHelper<IAgentCustomAuthService>>()
                .Named("AgentCustomAuthProxyHelper")
                .DependsOn(Dependency.OnComponent(typeof(ILogProvider), "BackupAgentLogProvider"))
                .DependsOn(Dependency.OnComponent(typeof(IServiceCredentialManagement), "ServiceCredentialManagement"))
                .DependsOn(Dependency.OnComponent(typeof(IConnectionManager), "ConnectionManager"))
                .LifeStyle.Singleton);

            // Only the log provider is pinned by name here, so any other constructor parameters of
            // BackupAgentProxyHelper are left to Windsor's resolution by type.
            container.Register(Component.For<IProxyHelper<IBackupAgentService>>()
                .ImplementedBy<BackupAgentProxyHelper<IBackupAgentService>>()
                .Named("BackupAgentProxyHelper")
                .DependsOn(Dependency.OnComponent(typeof(ILogProvider), "BackupAgentLogProvider"))
                .LifeStyle.Singleton);

            #endregion ProxyHelper

            #region Worker

            // The worker links the Topshelf entry point to the service. It is handed the service
            // manager by name, along with the activity processor, the settings and maintenance
            // providers, and the same serviceName constant the service, the manager and the
            // connection manager receive.
            container.Register(Component.For<IWorker>()
                .ImplementedBy<BackupAgentWorker>()
                .Named("BackupAgentWorker")
                .DependsOn(Dependency.OnComponent(typeof(IServiceManager), "BackupAgentServiceManager"))
                .DependsOn(Dependency.OnComponent(typeof(ILogProvider), "BackupAgentLogProvider"))
                .DependsOn(Dependency.OnComponent(typeof(IActivityProcessor), "ActivityProcessor"))
                .DependsOn(Dependency.OnComponent(typeof(IBackupAgentSettingProvider), "BackupAgentSettingProvider"))
                .DependsOn(Dependency.OnComponent(typeof(IBackupAgentMaintenanceProvider), "BackupAgentMaintenanceProvider"))
                .DependsOn(Dependency.OnValue("serviceName", BackupAgentStartupHelper.BackupAgentServiceName))
                .LifeStyle.Singleton);

            #endregion Worker

            #region IServiceControl

            // Registered under Topshelf's ServiceControl so the host can resolve it as the service
            // entry point. Resolving it builds the whole singleton chain below it: the worker,
            // then the service manager, then the service and its providers.
            container.Register(Component.For<ServiceControl>()
                .ImplementedBy<Startup.BackupAgent>()
                .Named("BackupAgent")
                .DependsOn(Dependency.OnComponent(typeof(ILogProvider), "BackupAgentLogProvider"))
                .DependsOn(Dependency.OnComponent(typeof(IWorker), "BackupAgentWorker"))
                .LifeStyle.Singleton);

            #endregion IServiceControl
        }

        #endregion IWindsorInstaller Members
    }
}
