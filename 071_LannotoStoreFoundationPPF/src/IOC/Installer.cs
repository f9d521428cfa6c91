/*
 * Registers the PPF components with a Castle Windsor container, all with scoped lifestyle: the
 * page store factory, the optimizer, and two named stream manager implementations. Both managers
 * implement the same interface, so the factory's two stream manager constructor parameters are
 * bound by component name, the read-only one to the read-only manager and the read-write one to
 * the read-write manager. The optimizer's parameters are resolved per instance: an override held
 * in the basket wins, and otherwise they are built from the PPF options.
 */
using Lannoto.Store.Foundation.PPF.Contracts;
using Lannoto.Store.Foundation.PPF.Factories;
using Lannoto.Store.Foundation.PPF.Optimization;
using Lannoto.Store.Foundation.PPF.Streams;
using Lannoto.Store.Kernel;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;
using Lannoto.Store.Contracts.OptionSupport;

namespace Lannoto.Store.Foundation.PPF.IOC
{
    public class Installer : IWindsorInstaller
    {
        // Since Backup and Restore Features uses the below components, if the below component names are modified then 
        // the corresponding Feature components names need to be updated too.
        public const string ReadonlyPPFStreamManagerComponentName = "ReadonlyPPFStreamManager";
        public const string ReadWritePPFStreamManagerComponentName = "ReadWritePPFStreamManager";

        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            container.Register(
                Component.For<IPPFFactory>()
                    .ImplementedBy<PPFFactory>()
                    .LifestyleScoped()
                    .DependsOn(
                        Dependency.OnComponent("readonlyPPFStreamManager", ReadonlyPPFStreamManagerComponentName),
                        Dependency.OnComponent("rwPPFStreamManager", ReadWritePPFStreamManagerComponentName)),
                Component.For<IPPFOptimizer>()
                    .ImplementedBy<FastPPFOptimizer>()
                    .LifestyleScoped()
                    .DynamicParameters((kernel, args) =>
                    {
                        // Check if Basket has Overrides for Optimization Parameter else Resolve IPPFOptions and Utilize
                        var basket = kernel.Resolve<IBasket>();
                        // Stays null when the basket supplies the parameters, so only options
                        // actually resolved here get released.
                        IPPFOptions ppfOptions = null;
                        if (!basket.TryGetItem(out PPFOptimizerParameters parameters))
                        {
                            ppfOptions = kernel.Resolve<IPPFOptions>();
                            // Fallback: the free-frame fraction and reclamation threshold come
                            // from the options; the parameters constructor rejects a fraction
                            // outside 0 to 100.
                            parameters = new PPFOptimizerParameters(
                                ppfOptions.OptimizationFreeFrameFraction,
                                ppfOptions.SpaceReclamationThreshold);
                        }
                        // Keyed by type so Windsor injects these parameters into the optimizer
                        // constructor regardless of the parameter's name.
                        args[typeof(PPFOptimizerParameters)] = parameters;

                        // Return ReleaseDelegate to be used when Optimizers are Released
                        return (k) =>
                        {
                            k.ReleaseComponent(ppfOptions); // Safe to call even if null
                            // Releases the basket resolved at creation time once the optimizer is
                            // released.
                            k.ReleaseComponent(basket);
                        };
                    }),
                Component.For<IPPFStreamManager>()
                    .ImplementedBy<ReadonlyPPFStreamManager>()
                    .LifestyleScoped()
                    .Named(ReadonlyPPFStreamManagerComponentName),
                Component.For<IPPFStreamManager>()
                    .ImplementedBy<ReadWritePPFStreamManager>()
                    .LifestyleScoped()
                    .Named(ReadWritePPFStreamManagerComponentName));
        }
    }
}
