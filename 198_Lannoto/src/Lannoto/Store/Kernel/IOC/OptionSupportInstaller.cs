/*
 * Registers the options components with the Windsor container as singletons: a path provider, one
 * JSON loader serving both loading and saving, and the periodic options.
 */
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Kernel.OptionSupport;
using Castle.Facilities.TypedFactory;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;
using Lannoto.Common.Castle;
namespace Lannoto.Store.Kernel.IOC
{
    public class OptionSupportInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            container.Register(
                Component.For<IOptionsPathProvider>().ImplementedBy<OptionsPathProvider>().
                DynamicParameters((k, args) =>
                {
                    // The profile path provider is resolved only to pass its options folder as a
                    // typed constructor argument, then released straight away.
                    var pathProvider = k.Resolve<IProfilePathProvider>();
                    args.AddTyped(pathProvider.OptionsFolder);
                    k.ReleaseComponent(pathProvider);
                }).LifestyleSingleton(),
                Component.For<IOptionsLoader, IOptionsSaver>().ImplementedBy<JsonOptionsLoader>().LifestyleSingleton(),
                OptionsComponent.For<IPeriodicOptions, PeriodicOptions>().LifestyleSingleton());
        }
    }
}
