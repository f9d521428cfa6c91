using Lannoto.Store.Contracts;
using Castle.MicroKernel;
using Castle.Windsor;
namespace Lannoto.Store.Kernel.IOC
{
    public class DummyServiceHandlerSelector<TService> : ContextHandlerSelector<TService, IBasket>
    {
        public DummyServiceHandlerSelector(IWindsorContainer container) : base(container)
        {
        }

        /// <summary>
        /// Matches the registration whose "DisconnectedOperation" property equals the session's own
        /// flag, so a disconnected session gets the dummy service; a registration without the
        /// property, or a basket without a session, never matches.
        /// </summary>
        protected override bool Predicate(IBasket basket, Arguments properties)
        {
            return properties[nameof(OperationDescriptor.DisconnectedOperation)] is bool disconnected
                && basket.TryGetItem(out SessionContext context)
                && context.SessionDescriptor.DisconnectedOperation == disconnected;
        }
    }
}
