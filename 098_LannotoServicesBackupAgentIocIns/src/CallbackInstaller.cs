/*
 * Registers CallbackProvider as the one shared ICallbackProvider, wiring in the logger named
 * BackupAgentLogProvider instead of letting Windsor pick any ILogProvider; resolution fails if no
 * component carries that name.
 */
using Castle.MicroKernel.Registration;
using Castle.Windsor;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Callbacks;
using Lannoto.Providers.Callbacks;

namespace Lannoto.Services.BackupAgent.Ioc.Installers
{
    public class CallbackInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, Castle.MicroKernel.SubSystems.Configuration.IConfigurationStore store)
        {
            container.Register(
                Component.For<ICallbackProvider>()
                    .ImplementedBy<CallbackProvider>()
                    .Named("CallbackProvider")
                    .DependsOn(Dependency.OnComponent(typeof(ILogProvider), "BackupAgentLogProvider"))
                    .LifeStyle.Singleton);
        }
    }
}
