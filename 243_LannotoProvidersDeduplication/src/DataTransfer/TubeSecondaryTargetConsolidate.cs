/*
 * Hands each non-null block to the secondary session context for consolidation and ignores the
 * null end block; opening and closing add nothing beyond the base tube.
 */
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.Tracing;
using Lannoto.Providers.Deduplication.Stores.Contexts;

namespace Lannoto.Providers.Deduplication.DataTransfer
{
	internal class TubeSecondaryTargetConsolidate : TubeConnector
	{
		private readonly SessionSecondaryContext _sessionSecondaryContext;

		public TubeSecondaryTargetConsolidate(Tube innerTube, SessionSecondaryContext sessionSecondaryContext)
			: base(innerTube)
		{
			_sessionSecondaryContext = sessionSecondaryContext;
		}

		protected override void ProcessBlock(BlockInfo block)
		{
			if (block != null)
			{
				_sessionSecondaryContext.ConsolidateBlock(block);
				return;
			}
		}
	}
}
