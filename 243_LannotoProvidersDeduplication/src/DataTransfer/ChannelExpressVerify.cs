using System;
using System.IO;
using Lannoto.Base.Collections;
using Lannoto.Base.Streams;
using Lannoto.Base.Utilities;
using Lannoto.Contracts.Deduplication;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.Deduplication.Utils;
using static System.Reflection.MethodBase;
using Lannoto.Common.DataTransfer.Core;


namespace Lannoto.Providers.Deduplication.DataTransfer {
	/// <summary>
	///   Reads a stream and computes the treated hash
	///   Compares at termination (when CloseSelf is called)
	/// </summary>
	internal class ChannelExpressVerify : TubeConnector {
		/// <summary>
		/// Checks a stored stream: recomputes the treated hash over every block and compares it
		/// with the hash in the stream footer on close.
		/// </summary>
		private readonly TubeExpressChecksum      checksumTube;
		private readonly TubeExpressStreamReader  readerTube;
		private          bool verified = false;

		public ChannelExpressVerify(Stream sourceStream, string filename,
			ILogProvider logger, Telemetry telemetry = null,
			bool leaveSourceStreamOpen = false) : base(null) {
			// Reads are buffered 2 MiB at a time unless the caller already passed a buffered
			// stream.
			if (!(sourceStream is ReadBufferedStream)) {
				sourceStream = new ReadBufferedStream(
					sourceStream, 2 * 1024 * 1024, logger);
			}
			readerTube = new TubeExpressStreamReader(sourceStream, filename, telemetry,
				logger, leaveSourceStreamOpen);

			Tube terminalTube = readerTube;
			// Reads up to 4 blocks ahead so that hashing overlaps reading.
			terminalTube      = new BridgeReadAhead(terminalTube, 4);
			checksumTube      = new TubeExpressChecksum(terminalTube);
			terminalTube      = checksumTube;

			InnerTube = terminalTube;
		}

		/// <summary>
		///   This value is read after all blocks are processed
		/// </summary>
		public byte[] PlaintextHash => readerTube.FooterPlaintextHash;

		/// <summary>
		///   This value is read after all blocks are processed
		/// </summary>
		public byte[] ExpectedTreatedHash => readerTube.FooterTreatedHash;

		/// <summary>
		///   This value is read after all blocks are processed
		/// </summary>
		public byte[] ComputedTreatedHash => checksumTube.Hash;

		protected override void ProcessBlock(BlockInfo block) {
			//Not interested in the blocks, just comparing hash values
			//Block processing logic for this class occurs in CloseSelf
		}

		/// <summary>
		/// The footer hashes are only complete once every block has been read, so the comparison
		/// waits until close. The flag keeps repeated closes from comparing or throwing twice.
		/// </summary>
		protected override void CloseSelf(Lannoto.Common.Core.Deadline deadline) {
			if (verified == false) {
				verified = true;

				if (ByteArrayEqualityComparer.Instance.Equals(ExpectedTreatedHash,
					ComputedTreatedHash)) {
					Logger.Trace(this, GetCurrentMethod(),
						"Verified treated hash: "
						+ BitConverter.ToString(this.readerTube.FooterTreatedHash)
						+ " for " + TelemetryFilename);
				}
                else {
					Logger.Trace(this, GetCurrentMethod(),
						"Treated hash mismatch, for " + TelemetryFilename);
					Logger.Trace(this, GetCurrentMethod(),
						"\tExpected checksum: " + BitConverter.ToString(ExpectedTreatedHash));
					Logger.Trace(this, GetCurrentMethod(),
						"\tComputed checksum: " + BitConverter.ToString(ComputedTreatedHash));
					// A mismatch throws before base.CloseSelf, so the inner tubes are not closed
					// on this path.
					throw new Lannoto.Contracts.Deduplication.DedupException(
						Lannoto.Contracts.Deduplication.DedupException.Codes.HashMismatch);
				}
			}

			base.CloseSelf(deadline);
		}
	}
}
