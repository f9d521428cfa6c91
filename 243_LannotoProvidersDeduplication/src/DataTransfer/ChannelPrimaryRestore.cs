/*
 * Builds the restore pipeline for one target. Blocks come from a restore reader, pass a control
 * and tracking stage into a read-ahead bridge, then go through a parallel chain of checksum,
 * decrypt and decompress stages behind a heap bridge, and finally reach the restore writer and the
 * progress stage. The sandbox and verification flags decide which stages exist. Tracking callbacks
 * fill Statistics as blocks pass, and closing copies the reader's file size into it. A corrupt
 * block either throws or, with skipCorrupt, is marked and reported to the restore context.
 */
using Lannoto.Common.DataTransfer.Core;
namespace Lannoto.Providers.Deduplication.DataTransfer
{
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Reflection;
	using System.Runtime.CompilerServices;
	using System.Security.Cryptography;
	using Lannoto.Base.Collections;
	using Lannoto.Base.Utilities;
	using Lannoto.Contracts.Data.DataTransfer.Dedup;
	using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
	using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;
	using Lannoto.Contracts.Deduplication;
	using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
	using Lannoto.Contracts.Interfaces.Logging;
	using Lannoto.Providers.Deduplication.Operations;
	using Lannoto.Providers.Deduplication.Providers;
	using Lannoto.Providers.Deduplication.Stores.Contexts;
	using Lannoto.Providers.Deduplication.Utils;

	/// <summary>Restore data from the data channel to the backup application.</summary>
	internal class ChannelPrimaryRestore : TubeConnector
	{
		/// <summary>
		/// Filled while the pipeline runs: the tracking callbacks add block sizes to its counters
		/// and CloseSelf sets FileSize, so it is complete only after close.
		/// </summary>
		public RestoreStatistics Statistics = new RestoreStatistics();

		/// <summary>
		/// Kept so CloseSelf can read the file size the reader saw.
		/// </summary>
		private readonly TubeRestoreReader tubeRestoreReader;

		/// <summary>Initializes a new instance of the <see cref="ChannelPrimaryRestore" /> class.</summary>
		/// <param name="restoreDescriptor">The restore descriptor.</param>
		/// <param name="cfg">The DeDup configuration provider.</param>
		/// <param name="mappingDBPath">The path to the mapping DB.</param>
		/// <param name="repository">The repository.</param>
		/// <param name="target">The target to write to.</param>
		/// <param name="op">The operation.</param>
		/// <param name="control">The control.</param>
		/// <param name="telemetry">The telemetry.</param>
		/// <param name="sandbox">If set to <c>true</c> [sandbox].</param>
		/// <param name="verification">If set to <c>true</c> [verification].</param>
		/// <param name="excludeZeros">if set to <c>true</c> [exclude zeros].</param>
		/// <param name="skipCorrupt">If set to <c>true</c> [skip corrupt].</param>
		/// <param name="ctx">The context.</param>
		/// <param name="blacklist">The blacklist.</param>
		public ChannelPrimaryRestore(RestoreDescriptor restoreDescriptor, IConfigurationProvider cfg, string mappingDBPath, RepositoryProvider repository, ITargetDescriptor target, Operation op, IControlEvents control, Telemetry telemetry, bool sandbox, bool verification, RestoreContext ctx, SortedDictionary<BlockBlack, BlockBlack> blacklist, bool excludeZeros = true, bool skipCorrupt = false)
			: base(null)
		{
			Statistics.TargetDescriptor = target;
			// A descriptor without a logger falls back to the blank provider, so the reader is
			// always given a logger.
			var logProvider = restoreDescriptor.Logger ?? BlankLogProvider.Instance;

			this.tubeRestoreReader = new TubeRestoreReader(logProvider, mappingDBPath, target.ID, repository, cfg.DedupFileLockShortTimeout, target.DestinationPath, telemetry, ctx, blacklist, excludeZeros, skipCorrupt);
			// The treated-block tracking sits on the reading side, ahead of the parallel workers,
			// so TreatedBlocks counts every non-zero block read in every mode.
			var readAheadBridge = new BridgeReadAhead(new TubeBlockOperation(new TubeControl(tubeRestoreReader, control, cfg.DedupRestoreBlockTimeout), "TrackTreatedBlock", TrackTreatedBlock), cfg.BufferDegreeOfParallelism, cfg.DedupRestoreBlockTimeout);
			// The processing chain starts empty and each stage below wraps the previous one,
			// layering treated check, decrypt, compressed check, decompress, plaintext check and
			// plaintext length fix-up.
			TubeConnector innerTube = null;

			// Sandbox alone gets every check plus decrypt, decompress and writing. Verification
			// alone gets only this treated check and no writer. Neither flag gets decrypt,
			// decompress and the length fix-up, then writing.
			if (sandbox || verification)
			{
				innerTube = new TubeBlockOperation(innerTube, "VerifyTreatedChecksum", block =>
				{
					if (block == null || block.IsCorrupt)
					{
						return;
					}

					if (block.IsZero)
					{
						return;
					}

					if (block.Payload == null)
					{
						throw new DedupException(DedupException.Codes.BlockTest_PayloadIsNull);
					}

					if (block.TreatedChecksum == null)
					{
						throw new DedupException(DedupException.Codes.VerifyTreatedChecksum_TreatedChecksumIsNull);
					}

					// Stored checksums are compared as 16-byte MD5 digests; a stored value of any
					// other length is an error even when skipCorrupt is set.
					if (block.TreatedChecksum.Length != 16)
					{
						throw new DedupException(DedupException.Codes.VerifyTreatedChecksum_TreatedChecksumLengthMismatch);
					}

					byte[] hash;
					using (var md5 = MD5.Create())
					{
						hash = md5.ComputeHash(block.Payload, 0, block.Payload.Length);
					}

					// True only when each of the 16 computed bytes equals the stored byte at the
					// same index.
					bool hashesMatch = !hash.Where((t, i) => t != block.TreatedChecksum[i]).Any();
					if (hashesMatch)
					{
						return;
					}

					var ex = new DedupException(DedupException.Codes.VerifyTreatedChecksum_TreatedChecksumMismatch);
					// With skipCorrupt the block is marked and reported to the context instead of
					// failing the restore; the later check stages return early for it because it
					// is now corrupt.
					if (!skipCorrupt)
					{
						throw ex;
					}

					Logger.Trace(this, MethodBase.GetCurrentMethod(), $"corrupt block detected in VerifyTreatedChecksum at original source offset {block.OffsetInSource}");

					block.MarkCorrupted();
					ctx.CorruptedBlockEncountered(ex);
				});
			}

			// Runs unless verification is on without sandbox, i.e. whenever blocks are written out
			// or sandbox checks their plaintext.
			if (!verification || sandbox)
			{
				Statistics.BlocksWereDecompressed = true;

				if (restoreDescriptor.EncryptBlocks)
				{
					innerTube = new TubeDecrypt(innerTube, restoreDescriptor.EncKey, ctx, skipCorrupt);
					innerTube = new TubeBlockOperation(innerTube, "TrackDecryptedBlock", TrackDecryptedBlock);
				}

				// The compressed checksum is checked on the decrypted payload, so this stage is
				// added only when blocks are encrypted.
				if (sandbox && restoreDescriptor.EncryptBlocks)
				{
					innerTube = new TubeBlockOperation(innerTube, "VerifyCompressedChecksum", block =>
					{
						if (block == null || block.IsCorrupt)
						{
							return;
						}

						if (block.IsZero)
						{
							return;
						}

						if (block.Payload == null)
						{
							throw new DedupException(DedupException.Codes.BlockTest_PayloadIsNull);
						}

						if (block.CompressedChecksum == null)
						{
							throw new DedupException(DedupException.Codes.VerifyCompressedChecksum_CompressedChecksumIsNull);
						}

						if (block.CompressedChecksum.Length != 16)
						{
							throw new DedupException(DedupException.Codes.VerifyCompressedChecksum_CompressedChecksumLengthMismatch);
						}

						byte[] hash;
						using (var md5 = MD5.Create())
						{
							hash = md5.ComputeHash(block.Payload, 0, block.Payload.Length);
						}

						bool hashesMatch = !hash.Where((t, i) => t != block.CompressedChecksum[i]).Any();
						if (hashesMatch)
						{
							return;
						}

						var ex = new DedupException(DedupException.Codes.VerifyCompressedChecksum_CompressedChecksumMismatch);
						if (!skipCorrupt)
						{
							throw ex;
						}

						Logger.Trace(this, MethodBase.GetCurrentMethod(), $"corrupt block detected in VerifyCompressedChecksum at original source offset {block.OffsetInSource}");

						block.MarkCorrupted();
						ctx.CorruptedBlockEncountered(ex);
					});
				}

				// TrackPlaintextBlock follows decompression, so PlainBlocks records decompressed
				// payload sizes.
				innerTube = new TubeDecompress(innerTube, cfg.CompressionAlgorithm, ctx, skipCorrupt, true);
				innerTube = new TubeBlockOperation(innerTube, "TrackPlaintextBlock", TrackPlaintextBlock);

				if (sandbox)
				{
					innerTube = new TubeBlockOperation(innerTube, "VerifyPlaintextChecksum", block =>
					{
						if (block == null || block.IsCorrupt)
						{
							return;
						}

						if (block.IsZero)
						{
							return;
						}

						if (block.Payload == null)
						{
							throw new DedupException(DedupException.Codes.BlockTest_PayloadIsNull);
						}

						if (block.PlaintextChecksum == null)
						{
							throw new DedupException(DedupException.Codes.VerifyPlaintextChecksum_PlaintextChecksumIsNull);
						}

						if (block.PlaintextChecksum.Length != 16)
						{
							throw new DedupException(DedupException.Codes.VerifyPlaintextChecksum_PlaintextChecksumLengthMismatch);
						}

						byte[] hash;
						using (var md5 = MD5.Create())
						{
							hash = md5.ComputeHash(block.Payload, 0, block.Payload.Length);
						}

						bool hashesMatch = !hash.Where((t, i) => t != block.PlaintextChecksum[i]).Any();
						if (hashesMatch)
						{
							return;
						}

						DedupException ex = new DedupException(DedupException.Codes.VerifyPlaintextChecksum_PlaintextChecksumLengthMismatch);
						if (!skipCorrupt)
						{
							throw ex;
						}

						Logger.Trace(this, MethodBase.GetCurrentMethod(), $"corrupt block detected in VerifyPlaintextChecksum at original source offset {block.OffsetInSource}");

						block.MarkCorrupted();
						ctx.CorruptedBlockEncountered(ex);
					});
				}

				if (!verification && !sandbox)
				{
					// Only for a plain restore: a zero block carries its plaintext length in the
					// shared block's raw data offset, so it is moved into PlaintextLength and the
					// offset reset; e.g. an offset of 65536 becomes a plaintext length of 65536
					// with offset 0.
					innerTube = new TubeBlockOperation(innerTube, "SetPlaintextLength", block =>
					{
						if (block == null || block.IsCorrupt)
						{
							return;
						}

						if (block.IsZero)
						{
							block.PlaintextLength = (int)block.SharedBlock.RawDataFileOffset;
							block.SharedBlock.RawDataFileOffset = 0;
						}
					});
				}
			}

			// The chain sits behind a heap bridge, and TubeParallel joins it to the read-ahead
			// bridge with the configured degree of parallelism.
			Bridge bridgeHeap = new BridgeHeap(innerTube, cfg.BufferDegreeOfParallelism, cfg.DedupGetBlockTimeout);

			Tube tubeChannel = new TubeParallel(readAheadBridge, bridgeHeap, cfg.DegreeOfParallelism);

			// Verification only reads and checks blocks, so no writer is added and nothing reaches
			// the target.
			if (!verification)
			{
				tubeChannel = new TubeRestoreWriter(tubeChannel, target);
			}

			// excludeZeros is passed to progress reporting as well as to the reader.
			tubeChannel = new TubeFireProgress(tubeChannel, op, null, false, excludeZeros);

			InnerTube = tubeChannel;
		}

		/// <summary>
		/// Zero blocks are skipped by all three tracking callbacks, so the counters cover only
		/// blocks with real data.
		/// </summary>
		private void TrackTreatedBlock(BlockInfo block)
		{
			if (block.IsZero)
			{
				return;
			}

			Statistics.TreatedBlocks.AddValue(block.TreatedLength);
		}

		private void TrackDecryptedBlock(BlockInfo block)
		{
			if (block.IsZero)
			{
				return;
			}

			// Payload length here is the size after decryption, unlike the stored TreatedLength
			// counted on the reading side.
			Statistics.DecryptedBlocks.AddValue(block.Payload.Length);
		}

		private void TrackPlaintextBlock(BlockInfo block)
		{
			if (block.IsZero)
			{
				return;
			}

			Statistics.PlainBlocks.AddValue(block.Payload.Length);
		}

		/// <summary>Does nothing.</summary>
		/// <param name="block">The block to process.</param>
		protected override void ProcessBlock(BlockInfo block)
		{
			// No Op
		}

		protected override void CloseSelf(Lannoto.Common.Core.Deadline deadline)
		{
			// The base close runs first so the reader has finished before its FileSize is copied.
			base.CloseSelf(deadline);

			Statistics.FileSize = this.tubeRestoreReader.FileSize;
		}
	}
}
