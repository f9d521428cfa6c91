/*
 * Downloads the stored form of each non-blank block from a remote repository, keyed by its
 * plaintext checksum. It parses a 64-byte header to fill the block's fields, then reads exactly
 * the treated length as payload. Failures inside one attempt surface as InvalidOperationException,
 * which ProcessBlock treats as retryable. Once the retry budget is used up, the block gets the
 * zero payload with its checksums cleared instead of failing the pipeline. Exceptions of other
 * types are not caught and propagate.
 */
using Lannoto.Common.DataTransfer.Core;
namespace Lannoto.Providers.Deduplication.DataTransfer
{
	using System;
	using System.Diagnostics;
	using System.IO;
	using System.Linq;
	using System.Reflection;
	using Lannoto.Base.Collections;
	using Lannoto.Base.Streams;
	using Lannoto.Base.Utilities;
	using Lannoto.Base.Utilities.Hashes;
	using Lannoto.Common.Core;
	using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;
	using Lannoto.Contracts.Deduplication;
	using Lannoto.Contracts.Interfaces.Logging;
	using Lannoto.Providers.Deduplication.Stores.Databases;

	/// <inheritdoc />
	/// <summary>
	/// Cloud Actions.
	/// TubeCloudFetchPayload will download the block from the remote repository.
	/// </summary>
	internal class TubeCloudFetchPayload : TubeConnector
	{
		private readonly IDownloadBlock downloadCloudBlock;
		/// <summary>
		/// Number of extra attempts after the first; zero or less means a single attempt.
		/// </summary>
		private readonly int azureProcessFailBlockRetries;

		public TubeCloudFetchPayload(Tube innerTube, IDownloadBlock downloadBlock, int azureProcessFailBlockRetries)
			: base(innerTube)
		{
			this.downloadCloudBlock = downloadBlock;
			this.azureProcessFailBlockRetries = azureProcessFailBlockRetries;
		}

		protected override void ProcessBlock(BlockInfo block)
		{
			// retryCount counts attempts, so a block gets azureProcessFailBlockRetries + 1 tries;
			// e.g. with 2, attempts 1 and 2 fail and retry, and after attempt 3 fails, 3 > 2 so
			// the block is blanked.
			int retryCount = 0;
			bool retry;
			do
			{
				try
				{
					retryCount++;
					retry = false;
					ProcessBlockOnce(block);
					if (retryCount > 1)
					{
						Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Retry Succeeded");
					}
				}
				catch (InvalidOperationException e)
				{
					retry = retryCount <= azureProcessFailBlockRetries;
					if (!retry)
					{
						Logger.TraceWarning(this, MethodBase.GetCurrentMethod(), $"Set block to zeroes with Offset Source: {block.OffsetInSource}, Plaintext Length: {block.PlaintextLength}", e);
						this.SetBlockBlankData(block);
					}
					else
					{
						Logger.TraceWarning(this, MethodBase.GetCurrentMethod(), $"Retrying to process the block for the {retryCount} / {azureProcessFailBlockRetries}", e);
					}
				}
			}
			while (retry);
		}

		protected void ProcessBlockOnce(BlockInfo block)
		{
			if (block == null || block.IsBlank)
			{
				return;
			}

			using (var ms = new MemoryStream())
			{
				// The whole stored block is buffered in memory so header, payload and any trailing
				// bytes can be checked by position.
				this.downloadCloudBlock.DownloadBlock(block.PlaintextChecksum, ms);
				ms.Position = 0;

				var headerBuffer = new byte[64];
				// The header is a fixed 64 bytes; a short read means the stored block is
				// truncated.
				int byteCount = ms.Read(headerBuffer, 0, headerBuffer.Length);
				if (byteCount != headerBuffer.Length)
				{
					Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Header: Read {byteCount} bytes instead of {headerBuffer.Length}: {BitConverter.ToString(headerBuffer, 0, byteCount)}");
					throw new InvalidOperationException("Incomplete block header");
				}

				// Any parse error is rethrown as InvalidOperationException so it takes the retry
				// path.
				try
				{
					RawDataFile.PopulateBlockFromHeader(block, headerBuffer, Logger);
					//need the treated length to update the stream position to point to the start of the payload
				}
				catch (Exception e)
				{
					this.VerifyAndTraceHeader("Failed to parse header", headerBuffer, block);
					throw new InvalidOperationException("Header miss-match", e);
				}

				// The payload is sized from the TreatedLength just parsed and must be read in
				// full.
				block.Payload = new byte[block.TreatedLength];
				byteCount = ms.Read(block.Payload, 0, block.TreatedLength);
				if (byteCount != block.TreatedLength)
				{
					Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Payload: Read {byteCount} bytes instead of {block.TreatedLength}");
					this.VerifyAndTraceHeader("Block header", headerBuffer, block);
					throw new InvalidOperationException("Incomplete block payload");
				}
				else
				{
					// Trailing bytes after the payload are tolerated only when the MD5 of the
					// payload still equals TreatedChecksum; otherwise the attempt fails and is
					// retried.
					if (ms.Position != ms.Length)
					{
						Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Extra block data detected: Position={ms.Position}, length={ms.Length}");
						this.VerifyAndTraceHeader("Block header", headerBuffer, block);
						var buffer64 = new byte[64];
						byteCount = ms.Read(buffer64, 0, buffer64.Length);
						Logger.Trace(this, MethodBase.GetCurrentMethod(), "Extra: " + BitConverter.ToString(buffer64, 0, byteCount));
						Logger.Trace(this, MethodBase.GetCurrentMethod(), "Block Payload: " + BitConverter.ToString(block.Payload.Take(100).ToArray()));
						using (var md5 = System.Security.Cryptography.MD5.Create())
						{
							byte[] newChecksum = md5.ComputeHash(block.Payload);
							if (!ByteArrayEqualityComparer.Instance.Equals(newChecksum, block.TreatedChecksum))
							{
								Logger.Trace(this, MethodBase.GetCurrentMethod(), "Computed treated checksum: " + BitConverter.ToString(newChecksum));
								throw new InvalidOperationException("Block contains extra data");
							}

							Logger.Trace(this, MethodBase.GetCurrentMethod(), "Treated Checksum matched, ignoring extra bytes");
						}
					}
				}
			}
		}

		protected void VerifyAndTraceHeader(string message, byte[] header, BlockInfo block)
		{
			Logger.Trace(this, MethodBase.GetCurrentMethod(), $"{message} ({block}): {BitConverter.ToString(header)}");
			// A header whose CRC over all 64 bytes comes out 0 is logged as verified; the result
			// is only logged and does not change control flow.
			uint computedCrc = CRC32Builder.ComputeChecksum(header, 0, header.Length, 0xFFFFFFFF); // Should be 0
			Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Computed CRC: {computedCrc:X8} {(computedCrc == 0 ? "Verified" : "*** INVALID ***")}");
		}

		protected void SetBlockBlankData(BlockInfo block)
		{
			// Both checksums are cleared because they no longer describe the substituted zero
			// payload.
			block.Payload = BlockInfo.ZeroBlockPayload;
			block.TreatedChecksum = null;
			block.PlaintextChecksum = null;
		}
	}
}
