/*
 * Selects handlers of TService by comparing the session type in the basket's session context with
 * the SessionType value or values the handler was registered with.
 */
using Lannoto.Common.Castle;
using Lannoto.Store.Contracts;
using Castle.MicroKernel;
using Castle.Windsor;
using System.Collections.Generic;
using System.Linq;
namespace Lannoto.Store.Kernel.IOC
{
    public class SessionTypeHandlerSelector<TService> : ContextHandlerSelector<TService, IBasket>
    {
        public SessionTypeHandlerSelector(IWindsorContainer container) : base(container)
        {
        }

        protected override bool Predicate(IBasket basket, Arguments properties)
        {
            // A single value must equal the context's session type; a sequence needs any one
            // match.
            var p = properties[typeof(SessionType)];
            if (p is SessionType sessionType)
            {
                var context = basket.GetItem<SessionContext>();
                return context.SessionDescriptor.SessionType == sessionType;
            }
            else if (p is IEnumerable<SessionType> sessionTypes)
            {
                var context = basket.GetItem<SessionContext>();
                return sessionTypes.Any(s => s == context.SessionDescriptor.SessionType);
            }
            // A handler with no session type property, or one of another type, never matches.
            return false;
        }
    }
}
