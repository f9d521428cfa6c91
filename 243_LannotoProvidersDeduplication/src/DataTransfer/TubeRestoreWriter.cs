/*
 * Writes restored block payloads into a leased target stream at each block's source offset. On
 * close it traces how many blocks arrived in order and, when the lease is a
 * WriteBufferedZeroStream, that stream's write counters.
 */
using System.IO;
using System.Text;
using Lannoto.Base.Utilities.String;
using Lannoto.Common.Core;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Factories;
using Lannoto.Common.Utils.IO;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;

namespace Lannoto.Providers.Deduplication.DataTransfer
{
	internal class TubeRestoreWriter : TubeConnector
	{
		private readonly ITargetDescriptor _targetDescriptor;
		private ILease<Stream> _leasedStream;
		/// <summary>
		/// Offset just past the block written last; a block that starts here counts as in order.
		/// </summary>
		private long _expectedOffset;

		private uint _blocksInOrder;
		private uint _totalBlocks;

		private Stream Stream => _leasedStream.Instance;

		public TubeRestoreWriter(Tube innerTube, ITargetDescriptor targetDescriptor)
			: base(innerTube)
		{
			_targetDescriptor = targetDescriptor;
		}

		public override void Open()
		{
			base.Open();
			// The stream is leased only after the inner tubes have opened.
			_leasedStream = _targetDescriptor.OpenRestoreStream();
		}

		protected override void ProcessBlock(BlockInfo block)
		{
			if (block==null||block.IsCorrupt||block.IsBlank)
			{
				return;
			}
			_totalBlocks++;
			if (block.OffsetInSource == _expectedOffset)
			{
				_blocksInOrder++;
			}
			// Example: a 4096-byte block at 0 sets this to 4096, so a next block at 4096 is in
			// order; one at 16384 is not, but it is still written at its own offset.
			_expectedOffset = block.OffsetInSource + block.Payload.Length;
			Stream.Seek(block.OffsetInSource, SeekOrigin.Begin);
			Stream.Write(block.Payload, 0, block.Payload.Length);
		}

		protected override void CloseSelf(Deadline deadline)
		{
			if (_leasedStream != null)
			{
				var bufzms = _leasedStream as WriteBufferedZeroStream;
				_leasedStream.Dispose();
				_leasedStream = null;
				var sb = new StringBuilder();
				sb.AppendLine("Statistics:");
				sb.AppendLine($"\tTotalBlocks:    {_totalBlocks,12:N0}");
				if (_totalBlocks > 0)
				{
					var outOfOrder = _totalBlocks - _blocksInOrder;
					// Adding .0 makes the division floating point, so 7 of 10 blocks prints 70 %;
					// the guard above avoids dividing by zero.
					sb.AppendLine($"\tIn order:       {_blocksInOrder,12:N0} {_blocksInOrder / (_totalBlocks + .0),5:P0}");
					sb.AppendLine($"\tOut of order:   {outOfOrder,12:N0} {outOfOrder / (_totalBlocks + .0),5:P0}");
				}
				if (bufzms != null)
				{
					sb.AppendLine($"\tBuffer hits:    {bufzms.StatInBufferWrites,12:N0}");
					sb.AppendLine($"\tBack writes:    {bufzms.StatBackWrites,12:N0}");
					sb.AppendLine($"\tHalfBuf writes: {bufzms.StatHalfBufferWrites,12:N0}");
					sb.AppendLine($"\tForward writes: {bufzms.StatForwardWrites,12:N0}");
					sb.AppendLine($"\tFlushes:        {bufzms.StatFlushes,12:N0}");
				}
				Tracer.Info(sb.ToString(), this, nameof(CloseSelf));
			}
			// Runs even when no stream was leased.
			base.CloseSelf(deadline);
		}
	}
}
