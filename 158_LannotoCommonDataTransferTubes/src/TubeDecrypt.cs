/*
 * Decrypts each passing block's payload with an algorithm built from the key, replacing the first
 * four IV bytes with the block's own EncryptionIV; failures either rethrow or flag the block
 * corrupt.
 */
using System;
using System.Security.Cryptography;
using Lannoto.Common.Core;
using Lannoto.Common.Encryption;
using Lannoto.Common.Tracing;

namespace Lannoto.Common.DataTransfer.Tubes
{
    /// <summary>
    ///     Counterpart to TubeEncrypt
    /// </summary>
    internal class TubeDecrypt : TubeConnector
    {
        /// <summary>
        /// Created once in the constructor and used for every block; CloseSelf clears it and sets
        /// it to null.
        /// </summary>
        private SymmetricAlgorithm algorithm;
        private readonly bool skipCorrupted;
        private readonly RestoreContext ctx;

        public TubeDecrypt(Tube innerTube, EncryptionKey encryptionKey, RestoreContext ctx, bool skipCorrupted)
            : base(innerTube)
        {
            if (ctx == null)
                throw new ArgumentNullException("ctx");
            this.ctx = ctx;

            algorithm = encryptionKey.CreateAlgorithm();

            this.skipCorrupted = skipCorrupted;
        }

        protected override void CloseSelf(Deadline deadline)
        {
            if (algorithm != null)
            {
                algorithm.Clear();
                algorithm = null;
            }

            base.CloseSelf(deadline);
        }


        protected override void ProcessBlock(BlockSource block)
        {
            if (block == null || block.IsCorrupt || block.IsZero) return;
            try
            {
                // Create a decrypior to perform the stream transform.
                var iv = algorithm.IV;
                // Only the first four IV bytes vary per block; the rest come from the key's
                // algorithm and must match what TubeEncrypt used.
                Buffer.BlockCopy(block.EncryptionIV, 0, iv, 0, 4);

                using (ICryptoTransform decryptor = algorithm.CreateDecryptor(algorithm.Key, iv))
                {
                    // The whole payload is decrypted in one TransformFinalBlock call, with a new
                    // decryptor for each block.
                    block.Payload = decryptor.TransformFinalBlock(block.Payload, 0, block.Payload.Length);
                }
            }
            catch (Exception ex)
            {
                // When corrupt blocks are tolerated, the failure is logged with the block's source
                // offset, reported to the context, and the block is flagged instead of stopping
                // the pipeline.
                if (!skipCorrupted)
                    throw;

                Tracer.Warn(
                    string.Format("Corrupt block detected in TubeDecrypt at original source offset {0}",
                        block.OffsetInSource),
                    this,
                    "ProcessBlock");

                ctx.CorruptedBlockEncountered(ex);

                block.MarkCorrupted();
            }
        }
    }
}
