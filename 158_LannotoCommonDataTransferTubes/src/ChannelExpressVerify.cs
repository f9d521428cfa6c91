/*
 * Reads an express stream end to end only to check it. The reader feeds a read-ahead bridge four
 * blocks deep, and a checksum tube hashes the treated bytes as they pass. On close, the computed
 * hash is compared with the treated hash from the footer, and a mismatch throws
 * ExpressTreatedChecksumMismatch. No decryption happens, so no key is needed.
 */
using Lannoto.Common.Core.Collections;
using System;
using System.IO;
using Lannoto.Common.Utils.IO;
using Lannoto.Common.Tracing;
using Lannoto.Common.Core;

namespace Lannoto.Common.DataTransfer.Tubes
{
    class ChannelExpressVerify : TubeConnector
    {
        private readonly TubeExpressStreamReader readerTube;
        private readonly TubeExpressChecksum checksumTube;

        /// <summary>
        /// Makes the comparison run at most once across repeated closes.
        /// </summary>
        private bool verified;

        public ChannelExpressVerify(
            Stream sourceStream, 
            string filename,
            Telemetry telemetry = null, 
            bool leaveSourceStreamOpen = false)
            : base(null)
        {
            if (!(sourceStream is ReadBufferedStream))
                sourceStream = new ReadBufferedStream(sourceStream, DataTransferConstants.DedupBufferSize);
                
            this.readerTube = new TubeExpressStreamReader(sourceStream, filename: filename, telemetry: telemetry, leaveOpen: leaveSourceStreamOpen);
            Tube tube = this.readerTube;
            tube = new BridgeReadAhead(tube, readAheadCount: 4);
            this.checksumTube = new TubeExpressChecksum(tube);
            tube = this.checksumTube;
            this.InnerTube = tube;
        }

        /// <summary>
        /// Read from the footer as stored.
        /// </summary>
        public byte[] PlaintextHash => readerTube.FooterPlaintextHash;

        public byte[] ExpectedTreatedHash => readerTube.FooterTreatedHash;

        public byte[] ComputedTreatedHash => checksumTube.Hash;

        protected override void ProcessBlock(BlockSource block)
        {
        }

        protected override void CloseSelf(Deadline deadline)
        {
            if (!this.verified)
            {
                // Set before comparing, so a close repeated after a mismatch skips the check and
                // goes on to base.CloseSelf.
                this.verified = true;
                // Compares the footer's hash with the one computed over every treated byte read.
                if (ByteArray.EqualityComparer.Equals(ExpectedTreatedHash, ComputedTreatedHash))
                {
                    Tracer.Info($"Verified treated hash: {BitConverter.ToString(readerTube.FooterTreatedHash)} for {this.TelemetryFilename}", this, "CloseSelf");
                }
                else
                {
                    Tracer.Fatal($"Treated hash mismatch, for {this.TelemetryFilename}", this, "CloseSelf");
                    Tracer.Fatal($"\tExpected checksum: {BitConverter.ToString(this.ExpectedTreatedHash)}", this, "CloseSelf");
                    Tracer.Fatal($"\tComputed checksum: {BitConverter.ToString(this.ComputedTreatedHash)}", this, "CloseSelf");
                    // Thrown before base.CloseSelf.
                    throw new DataTransferException("ExpressTreatedChecksumMismatch");
                }
            }
            base.CloseSelf(deadline);
        }
    }
}
