/*
 * Registers four trace manager classes as singletons under their own concrete types with no
 * explicit names. Windsor therefore gives each its default name, and they are resolved by class
 * rather than through an interface.
 */
using Lannoto.Providers.TracingLogProvider;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

namespace Lannoto.Services.BackupAgent.Ioc.Installers
{
    public class TraceManagerInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            container.Register(
                    Component.For<ControllerTraceManager>().LifestyleSingleton(),
                    Component.For<SliceTraceManager>().LifestyleSingleton(),
                    Component.For<VssTraceManager>().LifestyleSingleton(),
                    Component.For<SblTraceManager>().LifestyleSingleton());
        }
    }
}
