/*
 * Passes every block, null included, to a secondary delta manager. The manager starts after the
 * inner tubes open and stops after they close.
 */
using System;
using Lannoto.Common.Core;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Providers.Deduplication.Stores.Contexts;

namespace Lannoto.Providers.Deduplication.DataTransfer
{
	internal class TubeSecondaryDelta : TubeConnector
	{
		public readonly DeltaManagerSecondary DeltaManager;

		public TubeSecondaryDelta(Tube innerTube, SessionSecondaryContext secondaryContext)
			: base(innerTube)
		{
			if (secondaryContext.PrevVersionTimestamp == null)
			{
				throw new InvalidOperationException($"{nameof(secondaryContext.PrevVersionTimestamp)} is required");
			}
			DeltaManager = new DeltaManagerSecondary(secondaryContext);
		}

		public override void Open()
		{
			base.Open();
			DeltaManager.Start();
		}

		protected override void ProcessBlock(BlockInfo block)
		{
			DeltaManager.TrackDelta(block);
		}

		protected override void CloseSelf(Deadline deadline)
		{
			// The inner tubes close first; the manager is then stopped with the same deadline.
			base.CloseSelf(deadline);
			DeltaManager.Stop(deadline);
		}
	}
}
