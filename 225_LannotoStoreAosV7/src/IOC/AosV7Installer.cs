/*
 * Registers the scoped secondary restore and secondary backup connections with Castle Windsor.
 * Each one resolves an IBasket while it is being created and passes that basket's IAosConnection
 * item to the constructor as a typed argument.
 */
using Lannoto.Store.AosV7.Contracts;
using Lannoto.Store.Contracts;
using Lannoto.Store.Kernel;
using Lannoto.Store.Operation.Contracts.Backup;
using Lannoto.Store.Operation.Contracts.Restore;
using Castle.MicroKernel.Registration;
using Castle.Windsor;

namespace Lannoto.Store.AosV7.IOC
{
    public class AosV7Installer : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, Castle.MicroKernel.SubSystems.Configuration.IConfigurationStore store)
        {
            container.Register(Component.For<ISecondaryRestoreConnection>().LifestyleScoped().ImplementedBy<AosSecondaryRestoreConnection>().DynamicParameters((kernel, args) =>
            {
                var basket = kernel.Resolve<IBasket>();

                var connection = basket.GetItem<IAosConnection>();

                args.AddTyped(connection);

                // The delegate runs when the connection component is released and releases the
                // basket resolved above. This ties the basket's lifetime to the connection's.
                return releasedComponent => kernel.ReleaseComponent(basket); 
            }));

            // The offsite copy connection is registered the same way.
            container.Register(Component.For<ISecondaryBackupConnection>().LifestyleScoped().ImplementedBy<AosSecondaryBackupConnection>().DynamicParameters((kernel, args) =>
            {
                var basket = kernel.Resolve<IBasket>();

                args.AddTyped(basket.GetItem<IAosConnection>());

                return releasedComponent => kernel.ReleaseComponent(basket);
            }));
        }
    }
}
