/*
 * Registers the ground providers, sessions and operations with the Windsor container, then adds
 * handler selectors for services that have more than one registration. Most components get
 * constructor arguments at resolve time through a dynamic-parameters callback. It resolves the
 * IBasket, reads the SessionContext or another item from it, and stores the value in the argument
 * dictionary under the constructor parameter's type. Each callback returns a delegate that
 * releases the basket when the component is released, so every resolve of the basket is paired
 * with a release. Registrations sharing a service carry extended properties, such as SessionType
 * or BackupLocationMutability.
 */
using Lannoto.Store.Contracts;
using Lannoto.Store.Foundation.Contracts.DeleteEntity;
using Lannoto.Store.Foundation.Providers;
using Lannoto.Store.Foundation.Providers.Common;
using Lannoto.Store.Ground.Providers.DeleteEntity;
using Lannoto.Store.Ground.Providers.Retention;
using Lannoto.Store.Ground.Providers.SFS;
using Lannoto.Store.Ground.Providers.Sessions;
using Lannoto.Store.Kernel;
using Lannoto.Store.Kernel.IOC;
using Lannoto.Store.Services.Contracts;
using Castle.MicroKernel.Handlers;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

namespace Lannoto.Store.Ground.Providers.IOC
{
    public class ProvidersInstaller : IWindsorInstaller
    {

        #region Implementation of IWindsorInstaller

        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            // ProfilePathProvider is the only singleton here; every other component is scoped, so
            // one instance is shared within a scope.
            container.Register(
                Component
                    .For<IProfilePathProvider>()
                    .ImplementedBy<ProfilePathProvider>()
                    .LifestyleSingleton(),

                Component
                    .For<OperationServiceProvider>()
                    .LifestyleScoped()
                    .DynamicParameters((kernel, args) =>
                    {
                        // A basket is resolved each time this component is resolved, and it must
                        // already hold a SessionContext at that point, since the constructor
                        // argument is read from it.
                        var basket = kernel.Resolve<IBasket>();
                        // Keying by OperationSessionContext fills the constructor parameter of
                        // that type; the explicit cast makes resolution fail if the stored context
                        // cannot be converted to OperationSessionContext.
                        args[typeof(OperationSessionContext)] = (OperationSessionContext)basket.GetItem<SessionContext>();
                        // Windsor calls this returned delegate when the component is released,
                        // releasing the basket resolved above so its resolve and release stay
                        // paired.
                        return ((k) => k.ReleaseComponent(basket));
                    }),

                Component
                    .For<IAbortableSessionContext>()
                    .ImplementedBy<AbortableSessionContext>()
                    .LifestyleScoped()
                    .DynamicParameters((kernel, args) =>
                    {
                        var basket = kernel.Resolve<IBasket>();
                        // AbortableSessionContext takes the context as a plain SessionContext, so
                        // no cast is applied here.
                        args[typeof(SessionContext)] = basket.GetItem<SessionContext>();
                        return ((k) => k.ReleaseComponent(basket));
                    }),

                Component
                    .For<ISession>()
                    .ImplementedBy<EntitySession>()
                    .LifestyleScoped()
                    .DynamicParameters((kernel, args) =>
                    {
                        var basket = kernel.Resolve<IBasket>();
                        // EntitySession, BackupSession, DeleteEntitySession and MaintenanceSession
                        // all receive the context this way; only the SessionType property on each
                        // registration differs.
                        args[typeof(OperationSessionContext)] = (OperationSessionContext)basket.GetItem<SessionContext>();
                        return ((k) => k.ReleaseComponent(basket));
                    })
                    .ExtendedProperties(new Property(typeof(SessionType), SessionType.Write)),

                Component
                    .For<ISession>()
                    .ImplementedBy<BackupSession>()
                    .LifestyleScoped()
                    .DynamicParameters((kernel, args) =>
                    {
                        var basket = kernel.Resolve<IBasket>();
                        args[typeof(OperationSessionContext)] = (OperationSessionContext)basket.GetItem<SessionContext>();
                        return ((k) => k.ReleaseComponent(basket));
                    })
                    .ExtendedProperties(new Property(typeof(SessionType), SessionType.Backup)),

                Component
                    .For<ISession>()
                    .ImplementedBy<DeleteEntitySession>()
                    .LifestyleScoped()
                    .DynamicParameters((kernel, args) =>
                    {
                        var basket = kernel.Resolve<IBasket>();
                        args[typeof(OperationSessionContext)] = (OperationSessionContext)basket.GetItem<SessionContext>();
                        return ((k) => k.ReleaseComponent(basket));
                    })
                    .ExtendedProperties(new Property(typeof(SessionType), SessionType.DeleteEntity)),

                Component
                    .For<ISession>()
                    .ImplementedBy<RealmManagementSession>()
                    .LifestyleScoped()
                    .DynamicParameters((kernel, args) =>
                    {
                        // Unlike the other ISession registrations, this one's SessionType property
                        // holds an array with the single value SessionType.RealmManagement.
                        var basket = kernel.Resolve<IBasket>();
                        var sessionContext = basket.GetItem<SessionContext>();
                        // The cast means this session can only be built when the context's
                        // descriptor is a RealmSessionOperationDescriptor; the context and the
                        // descriptor are then passed as two separate constructor arguments.
                        var sessionDescriptor = (RealmSessionOperationDescriptor)sessionContext.SessionDescriptor;
                        args[typeof(SessionContext)] = sessionContext;
                        args[typeof(RealmSessionOperationDescriptor)] = sessionDescriptor;
                        return ((k) => k.ReleaseComponent(basket));
                    })
                    .ExtendedProperties(new Property(typeof(SessionType), new SessionType[] { SessionType.RealmManagement })),

                Component
                    .For<ISession>()
                    .ImplementedBy<MaintenanceSession>()
                    .LifestyleScoped()
                    .DynamicParameters((kernel, args) =>
                    {
                        var basket = kernel.Resolve<IBasket>();
                        args[typeof(OperationSessionContext)] = (OperationSessionContext)basket.GetItem<SessionContext>();
                        return ((k) => k.ReleaseComponent(basket));
                    })
                    .ExtendedProperties(new Property(typeof(SessionType), SessionType.Maintenance)),

                Component
                    .For<ISession>()
                    .ImplementedBy<BackupLocationManagementSession>()
                    .LifestyleScoped()
                    .DynamicParameters((kernel, args) =>
                    {
                        var basket = kernel.Resolve<IBasket>();
                        var sessionContext = basket.GetItem<SessionContext>();
                        // Same pattern as the realm session, but the context's descriptor must be
                        // a LocationOperationDescriptor.
                        var sessionDescriptor = (LocationOperationDescriptor)sessionContext.SessionDescriptor;
                        args[typeof(SessionContext)] = sessionContext;
                        args[typeof(LocationOperationDescriptor)] = sessionDescriptor;
                        return ((k) => k.ReleaseComponent(basket));
                    })
                    .ExtendedProperties(new Property(typeof(SessionType), SessionType.BackupLocationManagement)),

                Component
                    .For<IRealmSelectionProvider>()
                    .ImplementedBy<RealmSelectionProvider>()                
                    .LifestyleScoped()
                    .DynamicParameters((kernel, args) =>
                    {
                        var basket = kernel.Resolve<IBasket>();
                        // This provider gets a RealmSelectionDescriptor taken straight from the
                        // basket rather than from the session context; its registration also
                        // carries a SessionType property, and a selector for
                        // IRealmSelectionProvider is added below.
                        args[typeof(RealmSelectionDescriptor)] = basket.GetItem<RealmSelectionDescriptor>();
                        return ((k) => k.ReleaseComponent(basket));
                    })
                   .ExtendedProperties(new Property(typeof(SessionType), SessionType.BackupLocationManagement)),

                   Component
                    .For<IRealmEnumeratorProvider>()
                    .ImplementedBy<RealmEnumeratorProvider>()                
                    .LifestyleScoped(),

                Component
                    .For<IInlineRetention>()
                    .ImplementedBy<InlineRetentionManager>()
                    .LifestyleScoped(),

                Component
                    .For<IDeleteEntityOperation>()
                    .ImplementedBy<DeleteEntityOperation>()
                    .LifestyleScoped()
                    .DynamicParameters((kernel, args) =>
                    {
                        var basket = kernel.Resolve<IBasket>();
                        // The session descriptor is cast to EntitySessionOperationDescriptor and
                        // only its Entity is passed on, filling DeleteEntityOperation's
                        // EntityIdentifier parameter; the provider parameter is left to normal
                        // resolution.
                        var operationSessionContext = (EntitySessionOperationDescriptor)basket.GetItem<SessionContext>().SessionDescriptor;
                        args[typeof(EntityIdentifier)] = operationSessionContext.Entity;
                        return ((k) => k.ReleaseComponent(basket));
                    }),

                Component
                    .For<IStartFromScratch>()
                    .LifestyleScoped()
                    .ImplementedBy<StartFromScratch>()
                    .DynamicParameters((kernel, args) =>
                    {
                        var basket = kernel.Resolve<IBasket>();
                        // Only the mutable StartFromScratch pulls a ResetCorruptionDetail from the
                        // basket; the immutable variant registered next has no dynamic parameters,
                        // and the two differ by their BackupLocationMutability property.
                        args[typeof(ResetCorruptionDetail)] = basket.GetItem<ResetCorruptionDetail>();
                        return ((k) => k.ReleaseComponent(basket));
                    })
                    .ExtendedProperties(new Property(typeof(BackupLocationMutability), BackupLocationMutability.Mutable)),
                
                Component
                    .For<IStartFromScratch>()
                    .LifestyleScoped()
                    .ImplementedBy<ImmutableStartFromScratch>()
                    .ExtendedProperties(new Property(typeof(BackupLocationMutability), BackupLocationMutability.Immutable)),

                Component
                    .For<IRealmPPFOptimizer>()
                    .ImplementedBy<RealmPPFOptimizer>()
                    .LifestyleScoped()
                    .DynamicParameters((kernel, args) =>
                    {
                        var basket = kernel.Resolve<IBasket>();
                        var sessionContext = basket.GetItem<SessionContext>();
                        args[typeof(SessionContext)] = sessionContext;
                        // The optimizer receives both the context and its descriptor, which, as
                        // for the realm management session, must be a
                        // RealmSessionOperationDescriptor.
                        args[typeof(RealmSessionOperationDescriptor)] = (RealmSessionOperationDescriptor)sessionContext.SessionDescriptor;
                        return ((k) => k.ReleaseComponent(basket));
                    }),

                Component
                    .For<IStartFromScratchStatusProvider>()
                    .ImplementedBy<StartFromScratchStatusProvider>()
                    .LifestyleScoped()
                    .DynamicParameters((kernel, args) =>
                    {
                        var basket = kernel.Resolve<IBasket>();
                        var sessionContext = basket.GetItem<SessionContext>();
                        // Only the descriptor is passed here, cast to LocationOperationDescriptor;
                        // the context itself is not supplied as an argument.
                        args[typeof(LocationOperationDescriptor)] = (LocationOperationDescriptor)sessionContext.SessionDescriptor;
                        return ((k) => k.ReleaseComponent(basket));
                    })
            );

            // Six ISession implementations are registered above, so resolving ISession has several
            // candidates; this selector is built for that service, and the next one for
            // IRealmSelectionProvider.
            container.Kernel.AddHandlerSelector(
                new SessionTypeHandlerSelector<ISession>(container));

            container.Kernel.AddHandlerSelector(
                new SessionTypeHandlerSelector<IRealmSelectionProvider>(container));

            // IStartFromScratch has two registrations, mutable and immutable, and gets a
            // StorageHandlerSelector rather than a session-type selector.
            container.Kernel.AddHandlerSelector(
                            new StorageHandlerSelector<IStartFromScratch>(container));            
        }
        #endregion
    }
}
