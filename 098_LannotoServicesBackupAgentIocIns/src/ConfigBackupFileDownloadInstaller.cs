/*
 * Registers ConfigBackupFileDownload as the singleton IConfigBackupFileDownload, pinning its two
 * dependencies to the named components AgentCustomAuthProxyHelper and ConnectionManager. Both
 * names must resolve in the same container, otherwise Windsor throws when the download component
 * is first requested. The singleton then keeps those instances for its lifetime.
 */
using Castle.MicroKernel.Registration;
using Castle.Windsor;
using Lannoto.Contracts.Interfaces.ConfigBackup;
using Lannoto.Contracts.Interfaces.Managers;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Providers.Config.Backup.Transmitter;
using Lannoto.Services.Agent.CustomAuth.Interface;

namespace Lannoto.Services.BackupAgent.Ioc.Installers
{
    public class ConfigBackupFileDownloadInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, Castle.MicroKernel.SubSystems.Configuration.IConfigurationStore store)
        {
            container.Register(
                Component.For<IConfigBackupFileDownload>()
                    .ImplementedBy<ConfigBackupFileDownload>()
                    .Named("ConfigBackupFileDownload")
                    .DependsOn(Dependency.OnComponent(typeof(IProxyHelper<IAgentCustomAuthService>), "AgentCustomAuthProxyHelper"))
                    .DependsOn(Dependency.OnComponent(typeof(IConnectionManager), "ConnectionManager"))
                    .LifeStyle.Singleton
            );
        }
    }
}
