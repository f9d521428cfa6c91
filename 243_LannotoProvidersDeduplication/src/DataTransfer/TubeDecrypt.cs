/*
 * Decrypts each usable block payload with a symmetric algorithm built once from the encryption
 * key, using a four-byte IV stored on each block. A decryption error either propagates or marks
 * the block corrupt and notifies the restore context. Closing clears the algorithm.
 */
using System;
using System.Security.Cryptography;
using Lannoto.Common.Core;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.Encryption;
using Lannoto.Common.Tracing;
using Lannoto.Providers.Deduplication.Stores.Contexts;

namespace Lannoto.Providers.Deduplication.DataTransfer
{
	internal class TubeDecrypt : TubeConnector
	{
		private SymmetricAlgorithm _algorithm;
		private readonly bool _skipCorrupted;
		private readonly RestoreContext _ctx;

		public TubeDecrypt(Tube innerTube, EncryptionKey encryptionKey, RestoreContext ctx, bool skipCorrupted)
			: base(innerTube)
		{
			if (ctx == null)
			{
				throw new ArgumentNullException(nameof(ctx));
			}
			_ctx = ctx;
			_algorithm = encryptionKey.CreateAlgorithm();
			_skipCorrupted = skipCorrupted;
		}

		protected override void CloseSelf(Deadline deadline)
		{
			if (_algorithm != null)
			{
				// Clear disposes the algorithm; setting the field to null keeps a second close
				// from clearing it again.
				_algorithm.Clear();
				_algorithm = null;
			}
			base.CloseSelf(deadline);
		}

		protected override void ProcessBlock(BlockInfo block)
		{
			if (block == null || block.IsCorrupt || block.IsBlank)
			{
				return;
			}
			try
			{
				var initializationVector = _algorithm.IV;
				// Only the first four IV bytes vary per block, matching the four-byte EncryptionIV
				// that TubeEncrypt stores; the remaining bytes stay as the algorithm's IV returned
				// them.
				Buffer.BlockCopy(block.EncryptionIV, 0, initializationVector, 0, 4);
				using (var decryptor = _algorithm.CreateDecryptor(_algorithm.Key, initializationVector))
				{
					block.Payload = decryptor.TransformFinalBlock(block.Payload, 0, block.Payload.Length);
				}
			}
			catch (Exception ex)
			{
				if (!_skipCorrupted)
				{
					throw;
				}

				Tracer.Warn($"Corrupted block detected in TubeDecrypt at original source offset {block.OffsetInSource}", this, nameof(ProcessBlock));
				_ctx.CorruptedBlockEncountered(ex);
				block.MarkCorrupted();
			}
		}
	}
}
