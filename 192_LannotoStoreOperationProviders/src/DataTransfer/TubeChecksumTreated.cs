/*
 * Computes an MD5 hash over each block payload that needs treatment and records it, with the
 * payload length, as the block's treated checksum and length. Each instance keeps its own hash
 * object, which the session's cleanup event disposes. Its time spent hashing is added to the
 * session statistics on shutdown.
 */
using System;
using System.Security.Cryptography;

using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.Utils.Measurements;
using Lannoto.Store.Tubes;

namespace Lannoto.Store.Operation.Providers.DataTransfer
{
    internal class TubeChecksumTreated : TubeSourceConnector<BlockInfo>
    {
        /// <summary>
        /// Owned by this instance and not shared, because a HashAlgorithm instance cannot hash on
        /// several threads at once. It is null after cleanup, so Process must not run after the
        /// cleanup event.
        /// </summary>
        private HashAlgorithm Algorithm;
        private readonly TelemetryTimer timer;

        public TubeChecksumTreated(TubeSession session, ITubeSource<BlockInfo> innerTube)
            : base(session, innerTube)
        {
            this.timer = new TelemetryTimer();
            this.Algorithm = MD5.Create();
            session.CleanupEvent.AddHandler(this.OnCleanupEvent);
            session.ShutdownEvent.AddHandler(this.OnShutdownEvent);
        }

        private void OnShutdownEvent(object sender, EventArgs args)
        {
            this.Session.Statistics.Add(new TimerMetric(SecondarySourceBackupMetrics.ChecksumTreated, this.timer.Value));
        }

        private void OnCleanupEvent(object sender, EventArgs args)
        {
            try
            {
                // Errors while clearing are swallowed so that cleanup continues for other
                // handlers.
                this.Algorithm?.Clear();
                this.Algorithm = null;
            }
            catch
            {
            }
        }

        protected override bool Process(ref BlockInfo block)
        {
            using (this.timer.StartTimedSection())
            {
                // Blocks that do not need treatment pass through unchanged. Process always returns
                // true, so this stage does not filter blocks.
                if (block.NeedsTreatment)
                {
                    var hash = this.Algorithm.ComputeHash(block.Payload);
                    block.TreatedLength = block.Payload.Length;
                    block.TreatedChecksum = hash;
                }

                return true;
            }
        }
    }
}
