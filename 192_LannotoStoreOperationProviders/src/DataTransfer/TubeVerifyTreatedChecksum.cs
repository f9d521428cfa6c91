/*
 * Checks each block from an inner tube by hashing its payload with MD5 and comparing the result to
 * the block's treated checksum, throwing an OperationException on any mismatch. Time spent
 * checking is accumulated in one timer and added to the session statistics on shutdown. The hash
 * instance is released on session cleanup, so blocks must be processed before cleanup runs.
 */
using System;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Obs.SharedContracts;
using Lannoto.Common.Error;
using Lannoto.Common.Utils.Measurements;
using System.Security.Cryptography;
using System.Collections.Generic;
using Lannoto.Store.Tubes;
using Lannoto.Common.Core.Collections;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Common.Utils;
using System.IO;

namespace Lannoto.Store.Operation.Providers.DataTransfer
{
    enum CorruptionType
    {
        FailedTransfer,
        FailedDecompress,
        FailedDecrypt,
        ChecksumMismatch
    }

    internal class TubeVerifyTreatedChecksum : TubeSourceConnector<BlockInfo>
    {
        private HashAlgorithm algorithm;
        private TelemetryTimer timer;

        public TubeVerifyTreatedChecksum(TubeSession session, ITubeSource<BlockInfo> innerTube) : base(session, innerTube)
        {
            // A single MD5 instance is reused for every block; ComputeHash starts a fresh hash on
            // each call.
            algorithm = MD5.Create();
            timer = new TelemetryTimer();
            session.CleanupEvent.AddHandler(OnCleanupEvent);
            session.ShutdownEvent.AddHandler(OnShutdownEvent);
        }

        private void OnShutdownEvent(object sender, EventArgs args)
        {
            Session.Statistics.Add(new TimerMetric(SecondarySourceBackupMetrics.VerifyTreatedChecksum, timer.Value));
        }

        private void OnCleanupEvent(object sender, EventArgs args)
        {
            try
            {
                // The null check and reset let cleanup run more than once without failing.
                if (algorithm != null)
                {
                    algorithm.Clear();
                    algorithm = null;
                }
            }
            catch (Exception)
            {
            }
        }

        protected override bool Process(ref BlockInfo block)
        {
            using (timer.StartTimedSection())
            {
                var expectedChecksum = algorithm.ComputeHash(block.Payload);
                bool safe = ByteArray.EqualityComparer.Equals(block.TreatedChecksum, expectedChecksum);
                if (!safe)
                {
                    // The log carries the computed hash as hyphenated hex, next to the block,
                    // before the operation is aborted.
                    Tracer.Error($"Block treated checksum mismatch: {BitConverter.ToString(expectedChecksum)}", block, this);
                    throw new OperationException("CorruptedBlockOnPrimary", Array.Empty<string>());
                }
                return true;
            }
        }
    }
}
