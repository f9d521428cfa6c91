/*
 * Registers one AgentCustomConnectionManager as a singleton named ConnectionManager.
 * BackupAgentService, the custom-auth proxy helper and JobArchivedSync all receive this same
 * instance by that name.
 */
using Lannoto.Connection.Management;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.CredentialManagement;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Managers;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.Workers;
using Lannoto.Services.Agent.CustomAuth.Interface;
using Lannoto.Services.Agent.CustomAuth.Proxy;
using Lannoto.Services.BackupAgent.Ioc.Helpers;
using Lannoto.Services.BackupAgent.Proxy;
using Lannoto.Services.BackupAgent.Startup;

using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

namespace Lannoto.Services.BackupAgent.Ioc.Installers
{
    /// <summary>
    /// Installs connection manager
    /// </summary>
    public class ConnectionMangerInstaller : IWindsorInstaller
    {
        #region IWindsorInstaller Members

        /// <summary>
        /// Installs connection manager component dependecies and depedants
        /// </summary>
        /// <param name="container">The container to install the component</param>
        /// <param name="store">The configuration store</param>
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            // Unlike the backup agent components, it logs through JobHandlerLogProvider. It shares
            // the ServiceCredentialManagement singleton with the service and receives the
            // ProfileFolderProvider and the service name constant. The serviceName value is
            // matched to the constructor parameter of that name. If any component pinned here by
            // name is absent from the container, resolving the manager fails.
            container.Register(Component.For<IConnectionManager>()
                 .ImplementedBy<AgentCustomConnectionManager>()
                 .DependsOn(Dependency.OnComponent(typeof(ILogProvider), "JobHandlerLogProvider"))
                 .DependsOn(Dependency.OnComponent(typeof(IServiceCredentialManagement), "ServiceCredentialManagement"))
                 .DependsOn(Dependency.OnComponent(typeof(IProfileFolderProvider), "ProfileFolderProvider"))
                 .DependsOn(Dependency.OnValue("serviceName", BackupAgentStartupHelper.BackupAgentServiceName))
                 .Named("ConnectionManager")
                 .LifeStyle.Singleton);
        }

        #endregion IWindsorInstaller Members
    }
}
