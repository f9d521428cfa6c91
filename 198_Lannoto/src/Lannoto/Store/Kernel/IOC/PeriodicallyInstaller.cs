using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;
namespace Lannoto.Store.Kernel.IOC
{
    /// <summary>
    /// Registers the one timer that runs every periodic action of the container (purges, saves),
    /// as a singleton; its implementation is internal to the kernel.
    /// </summary>
    public class PeriodicallyInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            container.Register(
                Component.For<IPeriodically>().ImplementedBy<Periodically>().LifestyleSingleton());
        }
    }
}
