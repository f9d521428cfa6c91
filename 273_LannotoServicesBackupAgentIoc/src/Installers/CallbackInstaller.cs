/*
 * Registers the callback provider as a singleton whose ILogProvider is pinned by name to
 * BackupAgentLogProvider rather than to any other registered log provider, so every consumer
 * shares one instance writing to that log.
 */
using Lannoto.Contracts.Interfaces.Callbacks;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.Callbacks;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

namespace Lannoto.Services.BackupAgent.Ioc.Installers
{
    public class CallbackInstaller : IWindsorInstaller
    {
        #region Public Methods

        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            container.Register(
                Component.For<ICallbackProvider>().ImplementedBy<CallbackProvider>().Named("CallbackProvider")
                    .DependsOn(Dependency.OnComponent(typeof(ILogProvider), "BackupAgentLogProvider"))
                    .LifeStyle.Singleton);
        }

        #endregion Public Methods
    }
}
