/*
 * Checks each block's payload against a stored checksum chosen by the caller, using an MD5 hash of
 * the payload. The Checksum delegate selects which stored value to compare, and the static getters
 * supply the compressed, plaintext or treated checksum for that purpose. On a mismatch, the
 * computed hash is traced, the block is marked corrupted, the callback is told ChecksumMismatch,
 * and Process returns false. Matching blocks pass on unchanged. Session handlers clear the hash
 * object and add the elapsed time under the given metric key.
 */
using Lannoto.Common.Core.Collections;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Common.Utils.Measurements;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Store.Tubes;
using System;
using System.Security.Cryptography;

namespace Lannoto.Store.Operation.Providers.DataTransfer
{
    class TubeVerifyBlockChecksum : TubeSourceConnector<BlockInfo>
    {
        /// <summary>
        /// The delegate's method name appears in the mismatch trace, so passing one of the static
        /// getters below gives a readable log entry.
        /// </summary>
        private readonly Func<BlockInfo, byte[]> Checksum;
        private HashAlgorithm Algorithm;
        private readonly MetricKey key;
        private readonly TelemetryTimer timer;
        private readonly Action<CorruptionType> onCorruptedBlock;

        public TubeVerifyBlockChecksum(TubeSession session, ITubeSource<BlockInfo> innerTube, Func<BlockInfo, byte[]> checksum, Action<CorruptionType> onCorruptedBlock, MetricKey key) : base(session, innerTube)
        {
            timer = new TelemetryTimer();
            Algorithm = MD5.Create();
            Checksum = checksum;
            this.key = key;
            Session.CleanupEvent.AddHandler(OnCleanupEvent);
            Session.CleanupEvent.AddHandler(OnShutdownEvent);
            this.onCorruptedBlock = onCorruptedBlock;
        }

        public static byte[] GetCompressedChecksum(BlockInfo block) => block.CompressedChecksum;
        public static byte[] GetPlaintextChecksum(BlockInfo block) => block.SharedBlock.PlaintextChecksum;
        public static byte[] GetTreatedChecksum(BlockInfo block) => block.TreatedChecksum;

        protected override bool Process(ref BlockInfo block)
        {
            using (timer.StartTimedSection())
            {
                // The hash covers the payload in its current form, so the chosen getter must match
                // this tube's stage: compressed, plaintext or treated.
                byte[] computedHash = Algorithm.ComputeHash(block.Payload);

                if (!ByteArray.EqualityComparer.Equals(Checksum(block), computedHash))
                {
                    Tracer.Error("Check " + Checksum.Method.Name + " block mismatch: " + BitConverter.ToString(computedHash), block, this);
                    block.MarkCorrupted();
                    // The callback is invoked without a null check, so callers must supply one.
                    onCorruptedBlock(CorruptionType.ChecksumMismatch);
                    return false;
                }

                return true;
            }
        }
        private void OnShutdownEvent(object sender, EventArgs args)
        {
            Session.Statistics.Add(
                new TimerMetric(key, timer.Value));
        }
        private void OnCleanupEvent(object sender, EventArgs args)
        {
            // Errors while clearing the hash object are swallowed so they cannot interrupt the
            // rest of the session's cleanup.
            try
            {
                Algorithm?.Clear();
                Algorithm = null;
            }
            catch
            {
            }
        }
    }
}
