/*
 * Encrypts the payload of each block that needs treatment and passes other blocks on unchanged.
 * For each such block it builds four EncryptionIV bytes by XOR-ing pairs of bytes from the shared
 * block's plaintext checksum. It copies them over the start of the algorithm's IV and replaces the
 * payload with the ciphertext. EncryptionIV stays on the block, so the decrypting side can rebuild
 * the same IV. Session handlers clear the algorithm on cleanup and record the encrypt time on
 * shutdown.
 */
using Lannoto.Common.Encryption;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Store.Tubes;
using Lannoto.Common.Utils.Measurements;
using System;
using System.Security.Cryptography;

namespace Lannoto.Store.Operation.Providers.DataTransfer
{
    class TubeEncrypt : TubeSourceConnector<BlockInfo>
    {
        private readonly EncryptionKey encryptionKey;
        private readonly SymmetricAlgorithm algorithm;
        private readonly RandomNumberGenerator rng;
        private readonly TelemetryTimer timer;

        public TubeEncrypt(TubeSession session, ITubeSource<BlockInfo> innerTube, EncryptionKey encryptionKey)
            : base(session, innerTube)
        {
            this.encryptionKey = encryptionKey;
            this.timer = new TelemetryTimer();

            algorithm = encryptionKey.CreateAlgorithm();
            rng = new RNGCryptoServiceProvider();

            Session.CleanupEvent.AddHandler(OnCleanupEvent);
            Session.ShutdownEvent.AddHandler(OnShutdownEvent);
        }

        private void OnShutdownEvent(object sender, EventArgs args)
        {
            Session.Statistics.Add(new TimerMetric(SecondarySourceBackupMetrics.Encrypt, timer.Value));
        }

        private void OnCleanupEvent(object sender, EventArgs args)
        {
            // Errors while clearing the algorithm are swallowed so they cannot interrupt the rest
            // of the session's cleanup.
            try
            {
                algorithm?.Clear();
            }
            catch
            {
            }
        }

        protected override bool Process(ref BlockInfo block)
        {
            using (timer.StartTimedSection())
            {
                if (block.NeedsTreatment)
                {
                    // Example: if checksum byte 14 is 0x3C and byte 0 is 0x0F, IV byte 0 is 0x33.
                    // Identical plaintexts have identical checksums and so get identical IV bytes.
                    block.EncryptionIV[0] = (byte)(block.SharedBlock.PlaintextChecksum[14] ^ block.SharedBlock.PlaintextChecksum[0]);
                    block.EncryptionIV[1] = (byte)(block.SharedBlock.PlaintextChecksum[2] ^ block.SharedBlock.PlaintextChecksum[10]);
                    block.EncryptionIV[2] = (byte)(block.SharedBlock.PlaintextChecksum[7] ^ block.SharedBlock.PlaintextChecksum[5]);
                    block.EncryptionIV[3] = (byte)(block.SharedBlock.PlaintextChecksum[13] ^ block.SharedBlock.PlaintextChecksum[3]);

                    byte[] iv = algorithm.IV;

                    Buffer.BlockCopy(block.EncryptionIV, 0, iv, 0, 4);

                    // TransformFinalBlock processes the whole payload in one call. The returned
                    // array replaces the payload, and its length may differ from the input length.
                    using (ICryptoTransform encryptor = algorithm.CreateEncryptor(algorithm.Key, iv))
                        block.Payload = encryptor.TransformFinalBlock(block.Payload, 0, block.Payload.Length);
                }

                return true;
            }
        }
    }
}
