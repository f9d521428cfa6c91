/*
 * Registers the session provider and host-issue tracker with Windsor as singletons, so one
 * SessionProvider instance holds host state for the whole process.
 */
using Lannoto.Contracts.Interfaces;
using Lannoto.Services.Agent.Worker.Helpers;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

namespace Lannoto.Services.Agent.Worker.Ioc
{
    public class AgentServiceInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            container.Register(Component.For<ISessionProvider>().ImplementedBy<SessionProvider>().LifeStyle.Singleton);
            // HostIssue gets the singleton ISessionProvider through its constructor, which makes
            // its dictionaries shared.
            container.Register(Component.For<IHostIssue>().ImplementedBy<HostIssue>().LifeStyle.Singleton);
        }
    }
}
