using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;
namespace Lannoto.Store.Kernel.IOC
{
    /// <summary>
    /// Registers the basket as scoped: each container scope gets its own empty WormBasket, which
    /// the scope's opener fills (IOCHelpers.BeginScope) and the scope's components read. Outside a
    /// scope it cannot be resolved, which the context handler selectors take as "no context".
    /// </summary>
    public class BasketInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            container.Register(
                Component.For<IBasket>().ImplementedBy<WormBasket>().LifestyleScoped());
        }
    }
}
