/*
 * Registers AgentCustomConnectionManager as the singleton connection manager named
 * ConnectionManager. The config backup download, data sync and drive sharing registrations inject
 * it under that name. Its log, service credential and profile folder dependencies are each pinned
 * by name, with the log going to JobHandlerLogProvider rather than BackupAgentLogProvider.
 */
using Lannoto.Connection.Management;
using Lannoto.Contracts.Interfaces.CredentialManagement;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Managers;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

namespace Lannoto.Services.BackupAgent.Ioc.Installers
{
    public class ConnectionMangerInstaller : IWindsorInstaller
    {
        #region Public Methods

        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            container.Register(
                Component.For<IConnectionManager>().ImplementedBy<AgentCustomConnectionManager>()
                    .DependsOn(Dependency.OnComponent(typeof(ILogProvider), "JobHandlerLogProvider"))
                    .DependsOn(Dependency.OnComponent(typeof(IServiceCredentialManagement), "ServiceCredentialManagement"))
                    .DependsOn(Dependency.OnComponent(typeof(IProfileFolderProvider), "ProfileFolderProvider"))
                    .Named("ConnectionManager").LifeStyle.Singleton);
        }

        #endregion Public Methods
    }
}
