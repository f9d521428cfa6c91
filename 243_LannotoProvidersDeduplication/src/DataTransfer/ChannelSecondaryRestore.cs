/*
 * Restores a file from a secondary target by asking a provider for blocks and feeding the replies
 * into a processing pipeline. Run subscribes to the provider's BlockReceived event. A worker
 * thread then requests each mapped block by file id and offset, and finishes with a -1,-1 request.
 * RestoreOnBlockReceived fans each reply out into one BlockInfo per destination offset and
 * enqueues them on the TubeSecondaryReader. The constructor builds the pipeline behind that
 * reader; the sandbox and verification flags choose which checksum, decrypt, decompress and write
 * stages it has. The worker and the handler share mappingData and blockerror.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using Lannoto.Base.Utilities;
using Lannoto.Base.Utilities.Threading;
using Lannoto.Contracts.Data.DataStructures;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;
using Lannoto.Contracts.Deduplication;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.OffsiteServer.Data;
using Lannoto.Contracts.OffsiteServer.Interfaces;
// The events of ISecondaryTargetRestoreProvider carry the Store types.
using SecondaryProgressEventArgs = Lannoto.Store.Buses.SecondaryProgressEventArgs;
using BlockTransferRestore = Lannoto.Store.Contracts.BlockTransferRestore;
using Lannoto.Providers.Deduplication.Operations;
using Lannoto.Providers.Deduplication.Stores.Contexts;
using Lannoto.Providers.Deduplication.Utils;
using Lannoto.Common.DataTransfer.Core;


namespace Lannoto.Providers.Deduplication.DataTransfer {
	internal class ChannelSecondaryRestore : TubeConnector {
		private readonly ISecondaryTargetRestoreProvider                        restore;
		/// <summary>
		/// Keyed by the offset that the provider echoes back as FileOffset. Each value holds the
		/// block source and every destination offset that reuses that block. Entries are removed as
		/// replies arrive, so anything left at end of data was never answered.
		/// </summary>
		private readonly SortedDictionary<long, LannotoTuple<BlockSource, long[]>> mappingData;
		private readonly TubeSecondaryReader                                    reader;
		/// <summary>
		/// Set by the event handler when it fails; the worker checks it after each request and
		/// stops asking for more blocks.
		/// </summary>
		private bool                                             blockerror;
		private bool                                             eventSubscribed;
		/// <summary>
		/// Guards eventSubscribed, so the handler is removed only once, whether Run's finally or
		/// the end marker gets there first.
		/// </summary>
		private readonly object                                  eventlockobj = new object();

		public ChannelSecondaryRestore(ISecondaryTargetRestoreProvider secondaryTargetRestoreProvider,
			RestoreDescriptor restoreDescriptor, IConfigurationProvider cfg,
			SortedDictionary<long, LannotoTuple<BlockSource, long[]>> mappingData,
			ITargetDescriptor target, Operation op,
			IControlEvents    control, ILogProvider   logger, Telemetry telemetry,
			bool              sandbox, bool           verification, RestoreContext ctx,
			bool excludeZeros = true, bool skipCorrupt = false) : base(null) {
			// ctx is handed to the reader, decrypt and decompress tubes and captured by the
			// checksum stages to report corrupt blocks, so it is checked before any of them is
			// built.
			if (ctx == null) { throw new ArgumentNullException(nameof(ctx)); }
			Logger         = logger ?? BlankLogProvider.Instance;
			this.mappingData = mappingData;
			restore          = secondaryTargetRestoreProvider;

			Logger.Trace(this, MethodBase.GetCurrentMethod(),
				$"ExcludeZeros set to: {excludeZeros}");

			// The reader is wrapped in TubeControl, which takes the control events and the block
			// timeout, and then in a read-ahead bridge sized by BufferDegreeOfParallelism.
			BridgeReadAhead   readahead =
				new BridgeReadAhead(
					new TubeControl(reader = new TubeSecondaryReader(Logger,
						target.DestinationPath, telemetry, ctx, skipCorrupt), control,
						cfg.DedupSecondaryBlockTimeout),
					cfg.BufferDegreeOfParallelism, cfg.DedupSecondaryBlockTimeout);
			// Starts as null, and each stage below wraps the one before it. Resulting stages:
			// verification only gets the treated check; sandbox gets the treated check, decrypt
			// and compressed check (when encrypted), decompress and the plaintext check; a plain
			// restore gets decrypt, decompress and SetPlaintextLength.
			TubeConnector tube = null;
			if (sandbox || verification) {
				tube = new TubeBlockOperation(tube, "VerifyTreatedChecksum",
					block => {
						// Blocks already marked corrupt, and zero blocks, carry no stored payload
						// to hash, so they pass through unchecked.
						if (block == null || block.IsCorrupt) return;
						if (block.IsZero) return;
						if (block.Payload == null)
							throw new DedupException(
								DedupException.Codes.BlockHashDoNotMatch);
						if (block.TreatedChecksum == null) {
							throw new Exception("Found a block without a " +
							                    "treated checksum");
						}
						// 16 bytes is the length of an MD5 digest, which the comparison below
						// depends on.
						if (block.TreatedChecksum.Length != 16) {
							throw new Exception("found a block with a " +
							                    "treated checksum of invalid size");
						}
						byte[] calcTreated;
						using (var md5 = MD5.Create()) {
							calcTreated = md5.ComputeHash(block.Payload, 0,
								block.Payload.Length);
						}
						// Returns when no byte differs: Where compares byte i of the computed hash
						// with byte i of the stored checksum, and both are 16 bytes long.
						if (!calcTreated.Where((t, i) => t
							   != block.TreatedChecksum[i]).Any()) return;
						Exception e = new Exception("mismatched treated checksum");
						// With skipCorrupt set, the block is marked corrupt and reported to ctx
						// instead of failing the restore; later stages then skip it through
						// IsCorrupt.
						if (!skipCorrupt) {
							throw e;
						}
						Logger.Trace(this, MethodBase.GetCurrentMethod(),
							$"corrupt block detected in "
						  + $"VerifyTreatedChecksum at original "
						  + $"source offset { block.OffsetInSource }");
						block.MarkCorrupted();
						ctx.CorruptedBlockEncountered(e);
					});
			}

			// Runs for a plain restore and for sandbox; verification on its own stops after the
			// treated checksum.
			if (!verification || sandbox) {
				if (restoreDescriptor.EncryptBlocks) {
					tube = new TubeDecrypt(tube, restoreDescriptor.EncKey, ctx,
						skipCorrupt);
				}
				// The compressed checksum is checked after decrypt, so it only applies when blocks
				// were encrypted.
				if (sandbox && restoreDescriptor.EncryptBlocks) {
					tube = new TubeBlockOperation(tube,
						"VerifyCompressedChecksum",
						block => {
							if (block == null || block.IsCorrupt) return;
							if (block.IsZero) return;
							if (block.Payload == null)
								throw new DedupException(DedupException.Codes.BlockHashDoNotMatch);
							if (block.CompressedChecksum == null) {
								throw new DedupException(DedupException.Codes
									   .BlockHasNoCompressedHash);
							}
							if (block.CompressedChecksum.Length != 16) {
								throw new DedupException(DedupException.Codes
									   .BlockCompressedChecksumSizeMismatch);
							}
							byte[] calcCompressed;
							using (var md5 = MD5.Create()) {
								calcCompressed = md5.ComputeHash(block.Payload, 0,
									block.Payload.Length);
							}
							if (!calcCompressed.Where((t, i) => t
								   != block.CompressedChecksum[i]).Any()) return;
							var e = new DedupException(DedupException
							   .Codes.CompressedChecksumMismatch);
							if (!skipCorrupt) {
								throw e;
							}
							Logger
							  .Trace(this, MethodBase.GetCurrentMethod(),
								$"corrupt block detected in "
							  + "VerifyCompressedChecksum "
							  + "at original source offset "
							  + $"{ block.OffsetInSource }");
							block.MarkCorrupted();
							ctx.CorruptedBlockEncountered(e);
						});
				}

				// Decompression runs for every non-verification restore, whether or not the blocks
				// were encrypted.
				tube = new TubeDecompress(tube, cfg.CompressionAlgorithm, ctx,
					skipCorrupt, true);
				if (sandbox) {
					tube = new TubeBlockOperation(tube,
						"VerifyPlaintextChecksum",
						block => {
							if (block == null || block.IsCorrupt) return;
							if (block.IsZero) return;
							if (block.Payload == null) {
								throw new DedupException(DedupException.Codes
									   .BlockHashDoNotMatch);
							}
							if (block.PlaintextChecksum == null) {
								throw new DedupException(
									DedupException.Codes
										.BlockHasNoPlaintextHash);
							}
							if (block.PlaintextChecksum.Length != 16) {
								throw new DedupException(DedupException.Codes
									   .BlockPlaintextChecksumSizeMismatch);
							}
							byte[] calcPlaintext;
							using (var md5 = MD5.Create()) {
								calcPlaintext = md5.ComputeHash(block.Payload, 0,
									block.Payload.Length);
							}
							if (!calcPlaintext.Where((t, i) => t
								   != block.PlaintextChecksum[i]).Any()) return;
							var e = new DedupException(DedupException.Codes
								.PlaintextChecksumMismatch);
							if (!skipCorrupt) throw e;
							Logger
							  .Trace(this, MethodBase.GetCurrentMethod(),
								$"corrupt block detected in "
							  + $"VerifyPlaintextChecksum at original "
							  + $"source offset { block.OffsetInSource}");
							block.MarkCorrupted();
							ctx.CorruptedBlockEncountered(e);
						});
				}
				// Only a plain restore records the decompressed payload length; zero blocks keep
				// the length taken from the mapping.
				if (!verification && sandbox == false) {
					tube = new TubeBlockOperation(tube, "SetPlaintextLength",
						block => {
							if (block == null || block.IsCorrupt) return;
							if (!block.IsZero) {
								block.PlaintextLength = block.Payload.Length;
							}
						});
				}
			}

			// BridgeHeap wraps the stage chain, and TubeParallel runs it with DegreeOfParallelism
			// workers fed from the read-ahead.
			Bridge bridge    = new BridgeHeap(tube,
				cfg.BufferDegreeOfParallelism, cfg.DedupSecondaryBlockTimeout);
			Tube   parallel  = new TubeParallel(readahead, bridge,
				cfg.DegreeOfParallelism);
			// Sandbox runs still write to the target; only verification skips the writer.
			if (!verification) { parallel = new TubeRestoreWriter(parallel,
				target); }
			parallel = new TubeFireProgress(parallel, op, null, true,
				excludeZeros);

			InnerTube = parallel;
		}

		protected override void ProcessBlock(BlockInfo block) {
		}

		public void PutError(Exception ex) {
			reader.PutError(ex, Deadline.Infinite);
		}

		/// <summary>
		/// The subscription is made before the worker starts, so that no reply is missed. Run(null)
		/// then drives the pipeline on the calling thread until the reader ends, and the finally
		/// block always removes the handler.
		/// </summary>
		public void Run() {
			try {
				lock (this.eventlockobj) {
					this.restore.BlockReceived += this.RestoreOnBlockReceived;
					this.eventSubscribed       = true;
				}
				Thread worker = Threads.Create(x => {
					try {
						var sourceBlock = (KeyValuePair<long, 
							LannotoTuple< BlockSource, long[]>>[])x;
						// With an empty mapping nothing is requested, and no end request is sent
						// either, so the end-of-data null is enqueued here directly.
						if (sourceBlock.Length == 0) {
							this.reader.Enqueue(null);
						} else {
							foreach (var d in sourceBlock) {
								this.restore.RequestBlock(
									d.Value.Item1.SourceFileId,
									d.Value.Item1.OffsetInSource);
								// Stops requesting once the handler has failed.
								if (blockerror) { return; }
							}
							// The -1,-1 request asks the provider for the end marker that the
							// handler checks for.
							this.restore.RequestBlock(-1, -1);
						}
					}
					catch(Exception e) {
						// A worker failure is pushed into the reader and its queue is closed, so
						// Run(null) ends instead of waiting for blocks that will never come.
						Logger.Trace(this, MethodBase.GetCurrentMethod(), e);
						try {
							this.reader.PutError(e, Deadline.Infinite);
						}
						catch (Exception putErr) {
							Logger.Trace(this, MethodBase.GetCurrentMethod(),
								"Failed to Put Error", putErr);
						}
						reader.CloseQueue();
					}
				}, "ChannelSecondaryRestoreRun");
				// The worker gets a copy of the entries, because the handler removes entries from
				// mappingData while the worker is still iterating.
				worker.Start(this.mappingData.ToArray());
				Run(null);
				worker.Join();
			}
			finally {
				lock (this.eventlockobj) {
					if (this.eventSubscribed) {
						this.restore.BlockReceived -= this.RestoreOnBlockReceived;
						this.eventSubscribed       =  false;
					}
				}
			}
		}

		/// <summary>
		/// Block received from opposite dedup communication.
		/// A block with file id and offset of -1 denotes end of data.
		/// </summary>
		/// <param name="sender">black box not available</param>
		/// <param name="blockTransferRestore">block to enqueue
		/// for main thread to process.</param>
		private void RestoreOnBlockReceived(object sender,
		   BlockTransferRestore blockTransferRestore) {
			try {
				if (blockTransferRestore == null) {
					throw new ArgumentNullException(
						nameof(blockTransferRestore));
				}
				// At end of data, any entry still in mappingData means a requested block never
				// arrived, which is reported as InvalidBlocksSentForRestore. Otherwise a null
				// entry ends the reader.
				if (blockTransferRestore.FileId   == -1
				 && blockTransferRestore.FileOffset == -1) {
					Exception exception = null;
					if (this.mappingData.Count != 0) {
						exception = new DedupException(
							DedupException.Codes
								.InvalidBlocksSentForRestore);
						this.reader.PutError(exception, Deadline.Infinite);
					}
					else {
						reader.Enqueue(null);
					}

					// Unsubscribes here so later events are not handled; the same lock as Run's
					// finally keeps the removal to one.
					lock (this.eventlockobj) {
						if (this.eventSubscribed) {
							this.restore.BlockReceived
								-= this.RestoreOnBlockReceived;
							this.eventSubscribed = false;
						}
					}

					// Thrown only after unsubscribing; the catch below puts the error into the
					// reader and sets blockerror.
					if (exception != null) {
						throw exception;
					}
				}
				else if (this.mappingData.TryGetValue(
					blockTransferRestore.FileOffset, out var returnValue)) {
					// Replies whose offset is not in mappingData are ignored. PlaintextLength
					// selects the case: -1 gives every destination offset a zero payload marked
					// corrupt, 0 gives zero blocks, and any other value shares the returned
					// payload. For example, offsets {0, 8192} with length 4096 enqueue two
					// BlockInfo objects using one SharedBlock and one payload.
					if (blockTransferRestore.PlaintextLength == -1) {
						var  offsets = returnValue.Item2;
						var sharedBlock = new Lannoto.Common.DataTransfer.Core.BlockShared {
							PlaintextChecksum = null,
							TreatedChecksum   = null,
							TreatedLength     = 0,
							PlaintextLength   = returnValue.Item1.PlaintextLength
						};
						// Select is lazy; the foreach below builds each block, marks it and
						// enqueues it.
						var blocks = offsets.Select(offset =>
							new BlockInfo {
									SharedBlock = sharedBlock,
									OffsetInSource = offset,
									Payload = BlockInfo.ZeroBlockPayload,
									SourceFileId = blockTransferRestore.FileId
								}
						);
						foreach (var blockSource in blocks) {
							blockSource.MarkCorrupted();
							this.reader.Enqueue(blockSource);
						}
					} else if (blockTransferRestore.PlaintextLength == 0) {
						var  offsets = returnValue.Item2;
						var sharedBlock = new Lannoto.Common.DataTransfer.Core.BlockShared {
							PlaintextChecksum = null,
							TreatedChecksum   = null,
							TreatedLength     = 0,
							PlaintextLength   = returnValue.Item1.PlaintextLength
						};
						foreach (var offset in offsets) {
							this.reader.Enqueue(new BlockInfo {
								SharedBlock = sharedBlock,
								OffsetInSource = offset,
								Payload = BlockInfo.ZeroBlockPayload,
								SourceFileId = blockTransferRestore.FileId
							});
						}
					}
					else {
						// All destination offsets share one SharedBlock and the same Payload
						// array, so the payload is decrypted and decompressed per BlockInfo, not
						// copied.
						var offsets = returnValue.Item2;
						var sharedBlock = new Lannoto.Common.DataTransfer.Core.BlockShared {
							PlaintextChecksum = blockTransferRestore
							.PlaintextChecksum,
							TreatedChecksum = blockTransferRestore.TreatedChecksum,
							TreatedLength   = blockTransferRestore.TreatedLength,
							PlaintextLength = blockTransferRestore.PlaintextLength
						};
						foreach (var offset in offsets) {
							this.reader.Enqueue(new BlockInfo {
								SharedBlock = sharedBlock,
								SourceFileId = blockTransferRestore.FileId,
								OffsetInSource = offset,
								Payload = blockTransferRestore.Payload,
								EncryptionIV = blockTransferRestore.EncryptionIV,
								CompressedChecksum = blockTransferRestore
									.CompressedChecksum
							});
						}
					}
					// The removal lets the end-marker check see only unanswered entries, and makes
					// a second reply for the same offset a no-op.
					this.mappingData.Remove(blockTransferRestore.FileOffset);
				}
			}
			catch (Exception ex) {
				// Handler errors go to the reader so the pipeline fails. blockerror is set so the
				// worker stops requesting, and the exception is rethrown to the code that raised
				// the event.
				try {
					Logger.Trace(this, MethodBase.GetCurrentMethod(),
						"Error in block receive thread", ex);
					this.reader.PutError(ex, Deadline.Infinite);
				}
				catch (Exception exception) {
					Logger.Trace(this, MethodBase.GetCurrentMethod(),
						"Failed to transfer exception", exception);
				}

				this.blockerror = true;
				throw;
			}
		}
	}
}
