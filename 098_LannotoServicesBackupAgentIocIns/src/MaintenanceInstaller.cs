/*
 * Registers BackupAgentMaintenanceProvider as the singleton maintenance provider, with all four
 * dependencies bound by component name. Unlike the other installers here, it takes the logger
 * named MaintenanceLogProvider rather than BackupAgentLogProvider. It also needs
 * ProfileFolderProvider, AgentCustomAuthProxyHelper and ConnectionManager, and if any of these
 * names is absent from the container, resolving the provider fails.
 */
using Castle.MicroKernel.Registration;
using Castle.Windsor;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Managers;
using Lannoto.Contracts.Interfaces.Maintenance;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Providers.Maintenance;
using Lannoto.Services.Agent.CustomAuth.Interface;

namespace Lannoto.Services.BackupAgent.Ioc.Installers
{
    public class MaintenanceInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, Castle.MicroKernel.SubSystems.Configuration.IConfigurationStore store)
        {
            container.Register(
                Component.For<IBackupAgentMaintenanceProvider>()
                    .ImplementedBy<BackupAgentMaintenanceProvider>()
                    .Named("BackupAgentMaintenanceProvider")
                    .DependsOn(Dependency.OnComponent(typeof (ILogProvider), "MaintenanceLogProvider"))
                    .DependsOn(Dependency.OnComponent(typeof (IProfileFolderProvider), "ProfileFolderProvider"))
                    .DependsOn(Dependency.OnComponent(typeof(IProxyHelper<IAgentCustomAuthService>), "AgentCustomAuthProxyHelper"))
                    .DependsOn(Dependency.OnComponent(typeof(IConnectionManager), "ConnectionManager"))
                    .LifeStyle.Singleton
            );
        }
    }
}
