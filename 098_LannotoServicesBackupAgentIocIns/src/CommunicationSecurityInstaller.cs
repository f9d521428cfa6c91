/*
 * Registers CommunicationSecurityProvider as a singleton bound to the BackupAgentLogProvider
 * logger. Its component name is the interface name ICommunicationSecurityProvider, so any
 * Dependency.OnComponent lookup of it must use that exact string.
 */
using Castle.MicroKernel.Registration;
using Castle.Windsor;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Security;
using Lannoto.Providers.Security;

namespace Lannoto.Services.BackupAgent.Ioc.Installers
{
    public class CommunicationSecurityInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, Castle.MicroKernel.SubSystems.Configuration.IConfigurationStore store)
        {
            container.Register(
                Component.For<ICommunicationSecurityProvider>()
                    .ImplementedBy<CommunicationSecurityProvider>()
                    .Named("ICommunicationSecurityProvider")
                    .DependsOn(Dependency.OnComponent(typeof(ILogProvider), "BackupAgentLogProvider"))
                    .LifeStyle.Singleton
            );
        }
    }
}
