/*
 * Decrypts each block's payload as it moves through the tube chain, using a symmetric algorithm
 * built from the supplied key. Process writes the block's four stored EncryptionIV bytes over the
 * start of the algorithm's IV and runs a one-shot decryptor over the whole payload. Any exception
 * is traced, the block is marked corrupted, the optional callback is told FailedDecrypt, and
 * Process returns false instead of rethrowing. Handlers attached to the session clear the
 * algorithm and add the accumulated decrypt time to the session statistics.
 */
using Lannoto.Common.Encryption;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Store.Tubes;
using Lannoto.Common.Utils.Measurements;
using System;
using System.Security.Cryptography;

namespace Lannoto.Store.Operation.Providers.DataTransfer
{
    class TubeDecrypt : TubeSourceConnector<BlockInfo>
    {
        private readonly Action<CorruptionType> onCorruptedBlock;
        /// <summary>
        /// Not readonly so the cleanup handler can clear the algorithm and drop the reference.
        /// </summary>
        private SymmetricAlgorithm algorithm;
        private readonly TelemetryTimer timer;

        public TubeDecrypt(TubeSession session, ITubeSource<BlockInfo> innerTube, EncryptionKey encryptionKey, Action<CorruptionType> onCorruptedBlock)
            : base(session, innerTube)
        {
            algorithm = encryptionKey.CreateAlgorithm();
            timer = new TelemetryTimer();

            Session.CleanupEvent.AddHandler(OnCleanupEvent);
            Session.CleanupEvent.AddHandler(OnShutdownEvent);
            this.onCorruptedBlock = onCorruptedBlock;
        }

        protected override bool Process(ref BlockInfo block)
        {
            using (timer.StartTimedSection())
            {
                try
                {
                    // Only the first four IV bytes vary per block. The rest keep the algorithm's
                    // own IV value, so they must match what the encrypting side used.
                    byte[] iv = algorithm.IV;

                    Buffer.BlockCopy(block.EncryptionIV, 0, iv, 0, 4);

                    using (ICryptoTransform decryptor = algorithm.CreateDecryptor(algorithm.Key, iv))
                        block.Payload = decryptor.TransformFinalBlock(block.Payload, 0, block.Payload.Length);

                    return true;
                }
                catch (Exception ex)
                {
                    Tracer.Warn("Failed to decrypt block", block, ex);
                    block.MarkCorrupted();
                    // The null-conditional call makes the corruption callback optional for this
                    // tube.
                    onCorruptedBlock?.Invoke(CorruptionType.FailedDecrypt);
                    return false;
                }
            }
        }

        private void OnShutdownEvent(object sender, EventArgs args)
        {
            Session.Statistics.Add(new TimerMetric(SecondaryRestoreMetrics.Decrypt, timer.Value));
        }

        private void OnCleanupEvent(object sender, EventArgs args)
        {
            if (algorithm != null)
            {
                algorithm.Clear();
                algorithm = null;
            }
        }
    }
}
