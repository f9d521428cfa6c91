/*
 * Selects handlers of TService whose registered ResetBackupReason equals the reason in the
 * basket's ResetCorruptionDetail.
 */
using Lannoto.Common.Castle;
using Lannoto.Store.Contracts;
using Castle.MicroKernel;
using Castle.Windsor;
namespace Lannoto.Store.Kernel.IOC
{
    public class StartFromScratchHandlerSelector<TService> : ContextHandlerSelector<TService, IBasket>
    {
        public StartFromScratchHandlerSelector(IWindsorContainer container) : base(container)
        {
        }

        protected override bool Predicate(IBasket context, Arguments properties)
        {
            var reason = (ResetBackupReason?)properties[typeof(ResetBackupReason)];

            // Without a registered reason, or without a stored detail, the handler is not picked.
            if (reason == null)
                return false;

            if (!context.TryGetItem(out ResetCorruptionDetail detail))
                return false;

            return detail.Reason == reason.Value;
        }
    }
}
