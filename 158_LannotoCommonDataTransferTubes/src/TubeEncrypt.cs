/*
 * Encrypts each passing block flagged NeedsTreatment and stores a four-byte per-block IV on the
 * block for TubeDecrypt. The algorithm and random generator are thread-static, so each worker
 * thread must call OpenOnWorkerThread before processing and CloseOnWorkerThread afterwards.
 */
using System;
using System.Security.Cryptography;
using Lannoto.Common.Core;
using Lannoto.Common.Encryption;

namespace Lannoto.Common.DataTransfer.Tubes
{
    internal class TubeEncrypt : TubeConnector
    {
        private EncryptionKey encryptionKey;

        /// <summary>
        /// Thread-static, so each worker thread holds its own instance; the fields are shared by
        /// every TubeEncrypt on that thread.
        /// </summary>
        [ThreadStatic] private static SymmetricAlgorithm algorithm;
        [ThreadStatic] private static RandomNumberGenerator rng;

        public TubeEncrypt(Tube innerTube, EncryptionKey encryptionKey)
            : base(innerTube)
        {
            this.encryptionKey = encryptionKey;
        }

        protected internal override void OpenOnWorkerThread()
        {
            base.OpenOnWorkerThread();

            algorithm = encryptionKey.CreateAlgorithm();
            rng = new RNGCryptoServiceProvider();
        }

        protected internal override void CloseOnWorkerThread()
        {
            base.CloseOnWorkerThread();

            if (algorithm != null)
            {
                algorithm.Clear();
                algorithm = null;
            }
            rng = null;
        }

        /// <summary>
        /// Because the field is thread-static, this clears only the instance belonging to the
        /// thread that calls Close.
        /// </summary>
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
            if (block != null && block.NeedsTreatment)
            {
                // Without a plaintext checksum the IV is random; otherwise each of its four bytes
                // is the XOR of two checksum bytes, so blocks with equal checksums get equal IVs
                // and, under the same key, equal ciphertext. The checksum must have at least 15
                // bytes.
                if (block.SharedBlock.PlaintextChecksum == null)
                {
                    block.EncryptionIV = new byte[4];
                    rng.GetBytes(block.EncryptionIV);
                }
                else
                {
                    block.EncryptionIV = new[]
                    {
                        (byte) (block.SharedBlock.PlaintextChecksum[14] ^ block.SharedBlock.PlaintextChecksum[00]),
                        (byte) (block.SharedBlock.PlaintextChecksum[02] ^ block.SharedBlock.PlaintextChecksum[10]),
                        (byte) (block.SharedBlock.PlaintextChecksum[07] ^ block.SharedBlock.PlaintextChecksum[05]),
                        (byte) (block.SharedBlock.PlaintextChecksum[13] ^ block.SharedBlock.PlaintextChecksum[03])
                    };
                }

                // Create an encryptor to perform the stream transform.
                var iv = algorithm.IV;
                // Only the first four bytes of the algorithm's IV are replaced by the block's IV,
                // matching what TubeDecrypt rebuilds.
                Buffer.BlockCopy(block.EncryptionIV, 0, iv, 0, 4);
                using (ICryptoTransform encryptor = algorithm.CreateEncryptor(
                    algorithm.Key,
                    iv))
                {
                    block.Payload = encryptor.TransformFinalBlock(block.Payload, 0, block.Payload.Length);
                }
            }
        }
    }
}
