/*
 * Sends each non-null block to the secondary session context for lookup, and registers a timing
 * object when the tube opens on its worker thread.
 */
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Providers.Deduplication.Stores.Contexts;

namespace Lannoto.Providers.Deduplication.DataTransfer
{
    internal class TubeSecondaryTargetLookup : TubeConnector
    {
        private readonly SessionSecondaryContext sessionSecondaryContext;

        public TubeSecondaryTargetLookup(Tube innerTube, SessionSecondaryContext sessionSecondaryContext)
        : base(innerTube)
        {
            this.sessionSecondaryContext = sessionSecondaryContext;
        }

        protected internal override void OpenOnWorkerThread()
        {
            // The base open completes first, and only then is the timing object added from this
            // same thread.
            base.OpenOnWorkerThread();

            // After optioning we should get the timingInformation for the Lookup as it's run on the Worker thread.
            sessionSecondaryContext.AddTimingObject();
        }

        protected override void ProcessBlock(BlockInfo block)
        {
            // Null blocks are passed over without a lookup.
            if (block != null)
            {
                this.sessionSecondaryContext.LookupBlock(block);
            }
        }
    }
}
