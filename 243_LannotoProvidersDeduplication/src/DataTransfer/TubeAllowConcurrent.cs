/*
 * Serializes fetches from an inner tube behind a lock on this instance and reports that it allows
 * concurrency, adding no processing of its own.
 */
using Lannoto.Common.DataTransfer.Core;

namespace Lannoto.Providers.Deduplication.DataTransfer
{
    internal class TubeAllowConcurrent : TubeConnector
    {
        public TubeAllowConcurrent(Tube innerTube)
            : base(innerTube)
        {
            
        }

        internal protected override BlockInfo FetchBlock()
        {
            lock (this)
            {
                return base.FetchBlock();
            }
        }

        protected override void ProcessBlock(BlockInfo block)
        {
            
        }

        public override bool AllowsConcurrency => true;

    }
    
}
