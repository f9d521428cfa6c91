using Castle.MicroKernel;
using Castle.MicroKernel.Registration;
using Lannoto.Store.Contracts.OptionSupport;

namespace Lannoto.Store.Kernel.IOC
{
    /// <summary>
    /// Registers an options type whose instances come from the options loader, so each resolve
    /// reads the stored values (as often as the lifestyle asks for a new instance).
    /// </summary>
    public static class OptionsComponent
    {
        public static ComponentRegistration<TService> For<TService, TImpl>()
            where TService : class
            where TImpl : class, TService, IOptions
        {
            return Component.For<TService>().ImplementedBy<TImpl>().UsingFactoryMethod(FactoryMethod<TImpl>);
        }

        public static T FactoryMethod<T>(IKernel kernel) where T : class, IOptions
        {
            var loader = kernel.Resolve<IOptionsLoader>();
            try
            {
                return loader.LoadOptions<T>();
            }
            finally
            {
                kernel.ReleaseComponent(loader);
            }
        }
    }
}
