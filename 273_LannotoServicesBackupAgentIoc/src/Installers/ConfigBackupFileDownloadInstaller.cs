/*
 * Registers the config backup file download as a named singleton wired to two named components:
 * the IAgentCustomAuthService proxy helper called AgentCustomAuthProxyHelper and the connection
 * manager called ConnectionManager.
 */
using Lannoto.Contracts.Interfaces.ConfigBackup;
using Lannoto.Contracts.Interfaces.Managers;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Providers.Config.Backup.Transmitter;
using Lannoto.Services.Agent.CustomAuth.Interface;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

namespace Lannoto.Services.BackupAgent.Ioc.Installers
{
    public class ConfigBackupFileDownloadInstaller : IWindsorInstaller
    {
        #region Public Methods

        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            // Because this is a singleton, both dependencies are resolved once, when it is first
            // requested, and held for as long as the container lives.
            container.Register(Component.For<IConfigBackupFileDownload>().ImplementedBy<ConfigBackupFileDownload>()
                .Named("ConfigBackupFileDownload")
                .DependsOn(Dependency.OnComponent(typeof(IProxyHelper<IAgentCustomAuthService>), 
                    "AgentCustomAuthProxyHelper"))
                .DependsOn(Dependency.OnComponent(typeof(IConnectionManager),
                    "ConnectionManager"))
                .LifeStyle.Singleton);
        }

        #endregion Public Methods
    }
}
