using Lannoto.Store.AosV7.Contracts;
using Lannoto.Store.Kernel;
using Castle.Core;
using Castle.MicroKernel.Lifestyle;
using Castle.MicroKernel.Registration;
using Castle.Windsor;
using Lannoto.Store.Operation.Contracts.Backup;
using Lannoto.Store.Operation.Contracts.Restore;

using Lannoto.Store.Operation.Providers.Restore;

namespace Lannoto.Store.Operation.Providers.IOC
{
    public class OperationInstaller : IWindsorInstaller
    {
        #region Public Methods
        public void Install(IWindsorContainer container, Castle.MicroKernel.SubSystems.Configuration.IConfigurationStore store)
        {
            // Each resolved operation gets its own container scope and a fresh IBasket that holds
            // the supplied IAosConnection.
            container.Register(Component.For<ISecondaryRestoreOperation>().LifestyleTransient().ImplementedBy<SecondaryRestoreOperation>()
               .DynamicParameters((kernel, args) =>
               {

                   var aosConnection = args[typeof(IAosConnection)] as IAosConnection;

                    // Holds the lifestyle scope as a whole.
                    var scope = container.BeginScope();

                   var basket = kernel.Resolve<IBasket>(); // gets a new one as the IBasket has been registered with a transient scope
                   basket.SetItem(aosConnection);

                    // We need to return a callback delegate so that when the container disposes the component, we can do proper clean-up.
                    return delegate
                   {
                       kernel.ReleaseComponent(basket);
                        // Dispose the scope, which should dispose the aosConnection associated with it, which should close it.
                        scope.Dispose();
                   };


               }
           )
           );

            // The offsite copy operation gets its scope and basket the same way, but it reads the
            // source realm through the entity session it is resolved in: its basket starts from that
            // session's (WormBasket(parent)) and gets the restore descriptor of the version to copy.
            container.Register(Component.For<ISecondaryBackupOperation>().LifestyleTransient().ImplementedBy<SecondaryBackupOperation>()
               .DynamicParameters((kernel, args) =>
               {
                   var parent = kernel.Resolve<IBasket>();
                   kernel.ReleaseComponent(parent);
                   var scope = container.BeginScope();
                   var basket = kernel.Resolve<IBasket>(new Castle.MicroKernel.Arguments { { "parent", parent } });
                   basket.SetItem(args[typeof(IAosConnection)] as IAosConnection);
                   var descriptor = (SecondaryBackupOpDescriptor)args[typeof(SecondaryBackupOpDescriptor)];
                   basket.SetItem(new Lannoto.Store.Contracts.RestoreOperationDescriptor(descriptor.JobId, descriptor.ServiceAuthToken, descriptor.OperationStartTimeUtc,
                       descriptor.Entity, descriptor.CustomFileEntry.VersionTimestamp));

                   return delegate
                   {
                       kernel.ReleaseComponent(basket);
                       scope.Dispose();
                   };
               }));
        }
        #endregion
    }
}
