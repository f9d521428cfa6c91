/*
 * Adds each block's plaintext length to the operation's progress and fires a progress event,
 * ignoring the null end block.
 */
using System;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Providers.Deduplication.Operations;

namespace Lannoto.Providers.Deduplication.DataTransfer
{
	internal class TubeFireProgressSimple : TubeConnector
	{
		private readonly Operation _operation;

		public TubeFireProgressSimple(Tube innerTube, Operation operation)
			: base(innerTube)
		{
			_operation = operation;
		}

		protected override void ProcessBlock(BlockInfo block)
		{
			if (block != null)
			{
				// Capped at Total: with Current 90 and Total 100, a 20-byte block gives 100.
				_operation.Progress.Current = Math.Min(_operation.Progress.Current + block.PlaintextLength, _operation.Progress.Total);
				_operation.FireProgressEvent();
			}
		}
	}
}
