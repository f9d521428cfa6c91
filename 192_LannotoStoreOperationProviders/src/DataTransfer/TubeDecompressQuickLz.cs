/*
 * Decompresses each block payload with QuickLz in place and times the work for the session
 * statistics reported on shutdown. When decompression throws, the block is logged, reported
 * through the optional callback as FailedDecompress and marked corrupted. Process then returns
 * false instead of true.
 */
using System;

using Lannoto.Common.Compression.QuickLz;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Common.Utils.Measurements;
using Lannoto.Store.Tubes;

namespace Lannoto.Store.Operation.Providers.DataTransfer
{
    internal class TubeDecompressQuickLz : TubeSourceConnector<BlockInfo>
    {
        /// <summary>
        /// Optional, and may be null. It is called once for each block that fails to decompress.
        /// </summary>
        private readonly Action<CorruptionType> onCorruptedBlock;
        private readonly TelemetryTimer timer;

        public TubeDecompressQuickLz(TubeSession session, ITubeSource<BlockInfo> innerTube, Action<CorruptionType> onCorruptedBlock) : base(session, innerTube)
        {
            this.timer = new TelemetryTimer();
            this.onCorruptedBlock = onCorruptedBlock;

            session.ShutdownEvent.AddHandler(this.OnShutdownEvent);
        }

        private void OnShutdownEvent(object sender, EventArgs args)
        {
            this.Session.Statistics.Add(new TimerMetric(SecondaryRestoreMetrics.DecompressQuickLz, this.timer.Value));
        }

        protected override bool Process(ref BlockInfo block)
        {
            using (this.timer.StartTimedSection())
            {
                try
                {
                    // The compressed payload is replaced by the decompressed bytes. On failure the
                    // assignment does not happen and the payload stays as it was.
                    block.Payload = QuickLz.Decompress(block.Payload);
                    return true;
                }
                catch (Exception ex)
                {
                    Tracer.Warn("Failed to decompress block", block, ex, TraceCaller, "Process");
                    // Every exception type is reported the same way, as
                    // CorruptionType.FailedDecompress.
                    this.onCorruptedBlock?.Invoke(CorruptionType.FailedDecompress);
                    block.MarkCorrupted();
                    return false;
                }
            }
        }
    }
}
