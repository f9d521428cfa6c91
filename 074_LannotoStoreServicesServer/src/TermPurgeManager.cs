/*
 * Runs a TermManager's inactive-term purge on a schedule, from construction until disposal. The
 * constructor registers a periodic call using the options' interval, and Dispose cancels that
 * call.
 */
using System;
using System.Threading;
using Lannoto.Store.Kernel;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Services.Server.Terms;

namespace Lannoto.Store.Services.Server
{
    public class TermPurgeManager<TermDataT> : IDisposable
    {
        protected TermPurgeManager(IPeriodically periodically, TermManager<TermDataT> termManager, ITermServiceOptions serviceOptions)
        {
            this.periodically = periodically;
            // The lambda captures serviceOptions, so the inactivity timeout is re-read on every
            // run, while the interval is fixed here at registration.
            periodicPurgeTermActionId = periodically.CallPeriodically(
                () => termManager.PurgeInactiveTerms(serviceOptions.IdleTermInactivityTimeout),
                serviceOptions.IdleTermPurgeInterval,
                this.GetType().Name + " inactive term cleanup");
        }

        public virtual void Dispose()
        {
            // Exchanging the ID with 0 lets only the first Dispose, even under concurrent calls,
            // see the real ID and stop the periodic call; later calls see 0 and do nothing.
            var actionId = Interlocked.Exchange(ref periodicPurgeTermActionId, 0);
            if (actionId != 0)
            {
                periodically.StopCalling(actionId);
            }
        }

        protected readonly IPeriodically periodically;

        private long periodicPurgeTermActionId;
    }
}
