/*
 * Registers with Castle Windsor the store's backup, restore, query, data verification and
 * retention components. Most are scoped, and a DynamicParameters callback builds their constructor
 * arguments from items held in a resolved IBasket. Each callback returns a delegate that Windsor
 * runs when the component is released; it releases what the callback resolved and, where the
 * callback opened a scope, disposes it. The named transient restore session and query operation
 * each open their own scope, so they can be resolved where no scope is active. The sessionless
 * query operation fills the basket itself, while the other callbacks read items that something
 * else must store in the basket first.
 */
using System.Linq;
using System.Threading;
using Lannoto.Store.Ground.Providers.Retention;
using Castle.Core;
using Castle.Core.Logging;
using Castle.Facilities.TypedFactory;
using Castle.MicroKernel;
using Castle.MicroKernel.Lifestyle;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Factories;
using Lannoto.Store.Contracts.Locations;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Contracts.Factories;
using Lannoto.Store.Kernel;
using Lannoto.Store.Kernel.IOC;
using Castle.Windsor;

namespace Lannoto.Store.Ground.Providers.IOC {
    public class FactoryInstaller : IWindsorInstaller {
        /// <summary>
        /// Name of the transient IStoreQueryOperation registration below; because Windsor treats
        /// the first registration of a service as its default, callers must pass this name to get
        /// the sessionless variant rather than the scoped one.
        /// </summary>
        public const string SessionlessQueryOperationComponentName = "SessionlessStoreQueryOperation";

        public void Install(IWindsorContainer container, IConfigurationStore configurationStore) {
            container.Register(
                Component.For<IStoreBackupSession>()
                         .LifestyleScoped()
                         .ImplementedBy<StoreBackupSession>()
                         .DynamicParameters((kernel, args) => {
                                                // The basket must already hold a SessionContext and
                                                // a BackupOperationDescriptor, or these arguments
                                                // are filled from whatever GetItem returns for a
                                                // missing item.
                                                var basket = kernel.Resolve<IBasket>();

                                                // The stored SessionContext has to be an
                                                // OperationSessionContext at runtime; any other
                                                // subtype makes this cast throw while the session is
                                                // being resolved.
                                                args[typeof(OperationSessionContext)] = (OperationSessionContext)basket.GetItem<SessionContext>();
                                                args[typeof(BackupOperationDescriptor)] = basket.GetItem<BackupOperationDescriptor>();

                                                // Releasing component action...
                                                return (kernel_) => kernel_.ReleaseComponent(basket);
                                            }),
                Component.For<IStoreRestoreSessionFactory>()
                         .AsFactory()
                         .LifestyleSingleton(),

                Component.For<IStoreRestoreSession>()
                         .LifestyleScoped()
                         .ImplementedBy<StoreRestoreSession>()
                         .DynamicParameters((kernel, args) => {
                                                var basket = kernel.Resolve<IBasket>();

                                                // Only the abort token is taken from the context;
                                                // the restore session gets no session context
                                                // argument of its own.
                                                var realmSessionContext = basket.GetItem<SessionContext>();

                                                args[typeof(RestoreOperationDescriptor)] = basket.GetItem<RestoreOperationDescriptor>();
                                                // Passing the context's UserAbortCancellation ties
                                                // the restore session to the user's abort request.
                                                args[typeof(CancellationToken)] = realmSessionContext.UserAbortCancellation;

                                                // Releasing component action...
                                                return (k) => k.ReleaseComponent(basket);
                                            })
                         .Named("StoreRestoreSession"),

                Component.For<IStoreRestoreSession>()
                         .LifestyleTransient()
                         .ImplementedBy<StoreRestoreSession>()
                         .DynamicParameters((kernel, args) => {
                                                // The scope stays open for as long as the session
                                                // lives and is disposed only in the release delegate
                                                // below.
                                                var scope = container.BeginScope();
                                                // Single() requires exactly one string among the
                                                // caller's arguments, taken as the store session id;
                                                // zero or two strings make resolution throw.
                                                var storeSessionId = args.Select(kvp => kvp.Value).OfType<string>().Single();

                                                var storeFactory = kernel.Resolve<IStoreFactory>();
                                                // The store comes back unconfigured and is handed to
                                                // the session under the key "store", so it must
                                                // match a constructor parameter of that name.
                                                var store = storeFactory.GetUnconfiguredStore(storeSessionId);
                                                args.Add("store", store);
                                                // Releasing component action...
                                                return (kernel_) => {
                                                           // Teardown runs in reverse: the store goes back to
                                                           // its factory, the factory back to the kernel, and
                                                           // the scope is disposed last.
                                                           storeFactory.Release(store);
                                                           kernel_.ReleaseComponent(storeFactory);
                                                           scope.Dispose();
                                                       };
                                            })
                         .Named("UnconfiguredStoreRestoreSession")
                , // IStoreQueryOperation, StoreQueryOperation
                Component.For<IStoreQueryOperation>()
                         .LifestyleScoped()
                         .ImplementedBy<StoreQueryOperation>(),

                Component.For<IStoreQueryOperation>()
                         .LifestyleTransient()
                         .ImplementedBy<StoreQueryOperation>()
                         .DynamicParameters((kernel, args) => {
                                                var scope = container.BeginScope();
                                                // As with the restore session, exactly one
                                                // SessionContext must be among the caller's
                                                // arguments, or Single() throws.
                                                var storeSessionContext = args.Select(kvp => kvp.Value).OfType<SessionContext>().Single();

                                                // The descriptor must be a
                                                // RealmSessionOperationDescriptor; any other
                                                // descriptor type fails this cast.
                                                var realmSessionOperationDescriptor = (RealmSessionOperationDescriptor)storeSessionContext.SessionDescriptor;

                                                // The basket is resolved after the scope is opened,
                                                // and the items below are stored before the query
                                                // operation's own dependencies are built.
                                                var basket = kernel.Resolve<IBasket>();
                                                basket.SetItem(storeSessionContext);

                                                basket.SetItem(realmSessionOperationDescriptor);
                                                // Storing the location under BackupLocation lets
                                                // consumers look it up by that type instead of
                                                // through the descriptor.
                                                basket.SetItem<BackupLocation>(realmSessionOperationDescriptor.Location);

                                                return (kernel_) => {
                                                           kernel_.ReleaseComponent(basket);
                                                           scope.Dispose();
                                                       };
                                            }).Named(SessionlessQueryOperationComponentName),

                // Retention stuff
                Component.For<IParallelDataVerificationLogic>()
                         .LifestyleScoped()
                         .ImplementedBy<ParallelDataVerificationLogic>()
                         .DynamicParameters((kernel, args) => {
                                                // The verification logic receives the SessionContext
                                                // exactly as stored, with no cast.
                                                var basket = kernel.Resolve<IBasket>();
                                                args[typeof(SessionContext)] = basket.GetItem<SessionContext>();

                                                return (kernel_) => kernel_.ReleaseComponent(basket);
                                            }),

                Component.For<IStoreRetentionCleanupManager>()
                         .LifestyleScoped()
                         .ImplementedBy<RetentionCleanupManager>()
                         .DynamicParameters((kernel, args) => {
                                                var basket = kernel.Resolve<IBasket>();

                                                // Like the backup session, this requires the stored
                                                // context to be an OperationSessionContext.
                                                args[typeof(OperationSessionContext)] = (OperationSessionContext)basket.GetItem<SessionContext>();

                                                return (kernel_) => kernel_.ReleaseComponent(basket);
                                            }),

                // InlineRetention
                Component.For<IStoreStaleEntityInlineRetention>()
                         .LifestyleScoped()
                         .ImplementedBy<StoreStaleEntityInlineRetention>()
                         .DynamicParameters((kernel, args) => {
                                                var basket = kernel.Resolve<IBasket>();
                                                // The cast happens before the argument is set, so a
                                                // context of the wrong type fails here.
                                                var context = (OperationSessionContext)basket.GetItem<SessionContext>();

                                                args[typeof(OperationSessionContext)] = context;

                                                return (kernel_) => kernel_.ReleaseComponent(basket);
                                            })
            );
        }
    }
}
