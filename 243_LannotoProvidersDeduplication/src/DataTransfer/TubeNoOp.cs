/*
 * A placeholder tube that can be opened and closed but throws NotSupportedException whenever it is
 * asked to fetch or process a block.
 */
using System;
using Lannoto.Common.Core;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.Tracing;
using Lannoto.Providers.Deduplication.Utils;

namespace Lannoto.Providers.Deduplication.DataTransfer
{
	internal class TubeNoOp : Tube
	{
		/// <summary>
		/// Takes only a name and telemetry and has no inner tube.
		/// </summary>
		public TubeNoOp(string filename, Telemetry telemetry)
			: base(filename, telemetry)
		{
		}

		protected internal override BlockInfo FetchBlock()
		{
			throw new NotSupportedException("Tube No Op FetchBlock");
		}

		protected override void ProcessBlock(BlockInfo block)
		{
			throw new NotSupportedException("Tube No Op ProcessBlock");
		}

		protected override void CloseSelf(Deadline deadline)
		{
			base.CloseSelf(deadline);
		}
	}
}
