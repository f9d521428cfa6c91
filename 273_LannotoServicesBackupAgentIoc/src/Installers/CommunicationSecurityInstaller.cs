/*
 * Registers the communication security provider in a Castle Windsor container as one shared
 * instance, wired to a specific named log provider.
 */
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Security;
using Lannoto.Providers.Security;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

namespace Lannoto.Services.BackupAgent.Ioc.Installers
{
    public class CommunicationSecurityInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            container.Register(
                Component.For<ICommunicationSecurityProvider>()    // Contract to register
                    .ImplementedBy<CommunicationSecurityProvider>()    // Implementation to register
                    .Named("ICommunicationSecurityProvider")           // Register a name for this component
                    .DependsOn(Dependency.OnComponent(typeof(ILogProvider), "BackupAgentLogProvider"))
                    .LifeStyle.Singleton
            );
        }
    }
}
