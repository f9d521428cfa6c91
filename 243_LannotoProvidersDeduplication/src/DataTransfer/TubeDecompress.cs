/*
 * Decompresses block payloads with QuickLZ as one step of a restore pipeline, and can check the
 * result against the block's recorded plaintext length. A failure either propagates or, when
 * corrupted blocks may be skipped, marks the block corrupt and reports the error to the restore
 * context, so later steps pass the block by.
 */
using System;
using Lannoto.Common.Compression;
using Lannoto.Common.Compression.QuickLz;
using Lannoto.Common.Core;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.Tracing;
using Lannoto.Providers.Deduplication.Stores.Contexts;

namespace Lannoto.Providers.Deduplication.DataTransfer
{
	internal class TubeDecompress : TubeConnector
	{
		private readonly CompressionAlgorithm _algorithm;
		private readonly RestoreContext _ctx;
		private readonly bool _skipCorrupted;
		private readonly bool _performLengthCheck;

		public TubeDecompress(Tube innerTube, CompressionAlgorithm algorithm, RestoreContext ctx, bool skipCorrupted, bool performLengthCheck)
			: base(innerTube)
		{
			if (ctx == null)
			{
				throw new ArgumentNullException(nameof(ctx));
			}
			_performLengthCheck = performLengthCheck;
			_ctx = ctx;
			_skipCorrupted = skipCorrupted;
			_algorithm = algorithm;
		}

		protected override void ProcessBlock(BlockInfo block)
		{
			// Null, blank and already-corrupt blocks are left untouched, so an unsupported
			// algorithm is reported only once a real block arrives.
			if (block == null || block.IsBlank || block.IsCorrupt)
			{
				return;
			}
			if (_algorithm == CompressionAlgorithm.Quicklz)
			{
				try
				{
					block.Payload = QuickLz.Decompress(block.Payload);
					if (_performLengthCheck && block.Payload.Length != block.PlaintextLength)
					{
						Tracer.Error($"Payload length {block.Payload.Length} does not match PlaintextLength {block.PlaintextLength}", this, nameof(ProcessBlock));
						// Thrown inside the try, so with skipCorrupted set a length mismatch is
						// handled like any other decompression failure.
						throw new Exception("An error occurred while decompressing block");
					}
				}
				catch (Exception ex)
				{
					if (!_skipCorrupted)
					{
						throw;
					}
					block.MarkCorrupted();
					_ctx.CorruptedBlockEncountered(ex);
				}
				return;
			}
			throw new NotSupportedException($"Unsupported compression algorithm: {_algorithm}");
		}
	}
}
