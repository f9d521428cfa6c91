using Lannoto.Common.Compression;
using Lannoto.Common.Core;
using Lannoto.Common.Core.Collections;
using Lannoto.Common.Encryption;
using Lannoto.Common.Error;
using Lannoto.Common.Tracing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Lannoto.Common.DataTransfer.Tubes
{
    /// <summary>
    /// A tube that writes blocks to a stream, optionally with per-block verification data and a checksum footer.
    /// </summary>
    internal class TubeExpressStreamWriter : TubeConnector
    {
        private System.IO.Stream stream;
        private readonly bool writeVerificationData;
        private long totalPlaintextSize;
        private readonly TubeExpressChecksum plaintextChecksumTube;
        private readonly TubeExpressChecksum treatedChecksumTube;
        private readonly TubeExpressStreamReader readerTube;
        private readonly bool leaveOpen;

        /// <summary>
        /// Creates a new express stream writer.
        /// </summary>
        /// <param name="innerTube">The InnerTube</param>
        /// <param name="stream">Stream to write to</param>
        /// <param name="writeVerificationData">Indicates the need for writing ExpressFooter and per-block IV</param>
        /// <param name="plaintextChecksumTube">Plaintext checksum tube, in case implicit footer writing is needed </param>
        /// <param name="treatedChecksumTube">Treated checksum tube, in case implicit footer writing is needed </param>
        /// <param name="readerTube">The matching reader, for verification in the no writing of verfiication data case</param>
        /// <param name="leaveOpen">Whether to leave the stream open at the end of the tube</param>
        public TubeExpressStreamWriter(Tube innerTube, System.IO.Stream stream, bool writeVerificationData, TubeExpressChecksum plaintextChecksumTube, TubeExpressChecksum treatedChecksumTube, TubeExpressStreamReader readerTube, bool leaveOpen = false) : base(innerTube)
        {
            this.stream = stream;
            this.writeVerificationData = writeVerificationData;
            this.plaintextChecksumTube = plaintextChecksumTube;
            this.treatedChecksumTube = treatedChecksumTube;
            this.readerTube = readerTube;
            this.leaveOpen = leaveOpen;
            this.totalPlaintextSize = 0;
        }

        /// <summary>
        /// A null block is skipped without writing anything, so it never adds to the plaintext
        /// total.
        /// </summary>
        protected override void ProcessBlock(BlockSource block)
        {
            if (block == null) return;

            if (writeVerificationData)
            {
                // The total is only tracked when verification data is written, because only the
                // footer uses it.
                totalPlaintextSize += block.PlaintextLength;
                // Each block gets a 4-byte length prefix in the machine's byte order, followed by
                // its IV, then the payload.
                stream.Write(BitConverter.GetBytes(block.Payload.Length), 0, sizeof(Int32));
                stream.Write(block.EncryptionIV, 0, block.EncryptionIV.Length);
            }

            stream.Write(block.Payload, 0, block.Payload.Length);
        }

        /// <summary>
        /// Add implicit footer for verification cases, or verify the reader's footer hashes otherwise.
        /// The format is BlockLength - IV - Block for each block.
        /// The footer is ExpressFooterMagic - OriginalLength (8 bytes) - FixedMagic (8 bytes) Pln Hash - Treated Hash
        /// </summary>
        private void OnClosing()
        {
            //Write footer for verification cases
            if (writeVerificationData && plaintextChecksumTube != null && treatedChecksumTube != null
                && plaintextChecksumTube.Hash != null && treatedChecksumTube.Hash != null)
            {
                // The footer is always exactly 256 bytes, and any unused tail stays zero. The
                // header takes 20 bytes, so the two hashes together must fit in 236 bytes or
                // BlockCopy throws. For example, two 32-byte hashes end at offset 84.
                byte[] data = new byte[256];

                // This copies exactly 4 bytes, so FooterSpecialLength must be at least 4 bytes
                // long.
                Buffer.BlockCopy(ChannelExpress.FooterSpecialLength, 0, data, 0, 4);
                Buffer.BlockCopy(BitConverter.GetBytes(totalPlaintextSize), 0, data, 4, 8);
                Buffer.BlockCopy(ChannelExpress.FixedMarker, 0, data, 4 + 8, 8);
                Buffer.BlockCopy(plaintextChecksumTube.Hash, 0, data, 4 + 8 + 8, plaintextChecksumTube.Hash.Length);
                int pos = 4 + 8 + 8 + plaintextChecksumTube.Hash.Length;
                Buffer.BlockCopy(treatedChecksumTube.Hash, 0, data, pos, treatedChecksumTube.Hash.Length);
                stream.Write(data, 0, data.Length);

            }
            else if (readerTube != null && plaintextChecksumTube != null && treatedChecksumTube != null
                    && readerTube.FooterPlaintextHash != null && readerTube.FooterTreatedHash != null
                    && plaintextChecksumTube.Hash != null && treatedChecksumTube.Hash != null)
            {
                // This holds only the first error found. Both mismatches are traced, but a treated
                // mismatch takes precedence over a plaintext one.
                string treatedError = null;
                if (!ByteArray.EqualityComparer.Equals(readerTube.FooterTreatedHash, treatedChecksumTube.Hash))
                {
                    Tracer.Fatal("Treated hash mismatch, for " + TelemetryFilename, this);
                    Tracer.Fatal("\tExpected checksum: " + BitConverter.ToString(readerTube.FooterTreatedHash), this);
                    Tracer.Fatal("\tComputed checksum: " + BitConverter.ToString(treatedChecksumTube.Hash), this);
                    treatedError = "ExpressTreatedChecksumMismatch";
                }
                if (!ByteArray.EqualityComparer.Equals(readerTube.FooterPlaintextHash, plaintextChecksumTube.Hash))
                {
                    Tracer.Fatal("Plaintext hash mismatch, for " + TelemetryFilename, this);
                    Tracer.Fatal("\tExpected checksum: " + BitConverter.ToString(readerTube.FooterPlaintextHash), this);
                    Tracer.Fatal("\tComputed checksum: " + BitConverter.ToString(plaintextChecksumTube.Hash), this);

                    // Keeps the treated error if both hashes differ.
                    treatedError = treatedError ?? "ExpressPlaintextChecksumMismatch";
                }
                if (treatedError != null)
                {
                    throw new DataTransferException(treatedError);
                }

            }
        }

        protected override void CloseSelf(Deadline deadline)
        {
            // Failures are gathered instead of thrown so the stream is still flushed and closed.
            // The footer is written or checked before the flush.
            Aggregator aggregator = null;
            try
            {
                OnClosing();
            }
            catch (Exception ex)
            {
                Aggregator.Aggregate(ref aggregator, ex);
            }

            if (stream != null)
            {
                try
                {
                    stream.Flush();
                }
                catch (Exception ex)
                {
                    Aggregator.Aggregate(ref aggregator, ex);
                }

                if (!leaveOpen)
                {
                    try
                    {
                        stream.Close();
                    }
                    catch (Exception ex)
                    {
                        Aggregator.Aggregate(ref aggregator, ex);
                    }
                }

                // Cleared so that closing again does not touch the stream.
                stream = null;
            }

            // If anything failed, this throws before base.CloseSelf runs, so inner tubes are not
            // closed on this path.
            Aggregator.ThrowIfAny(aggregator);

            base.CloseSelf(deadline);
        }
    }
}
