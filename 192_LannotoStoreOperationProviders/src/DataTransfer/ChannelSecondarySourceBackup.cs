/*
 * Runs blocks through a staged backup pipeline built in the constructor. Put and CompletePut feed
 * the first queue. Pump1-2 moves blocks from that queue, read through TubeReadBlockFromMapping,
 * into the second queue. Pump2-3 moves them, with payloads loaded by TubeLoadPayload, into the
 * third. Pump3-4 drains the third queue through degreeOfParallelism parallel chains into the
 * fourth queue, which Fetch reads. Each chain verifies the treated checksum and, when a key is
 * given, also encrypts and checksums the new bytes. Put and CompletePut call Session.ThrowIfError
 * before rethrowing a cancellation.
 */
using System;

using Lannoto.Common.DataTransfer.Core;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Common.Encryption;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Common.Utils.Measurements;
using Lannoto.Store.Tubes;

namespace Lannoto.Store.Operation.Providers.DataTransfer
{
    internal class ChannelSecondarySourceBackup : Tube, ITubeSource<BlockInfo>, ITubeSink<BlockInfo>
            
    {
        /// <summary>
        /// Head of the pipeline, which is queue1. Only Put and CompletePut write to it.
        /// </summary>
        private TubeQueue<BlockInfo> tubeInitialSink;

        /// <summary>
        /// Tail of the pipeline, which is queue4. Only Fetch reads from it.
        /// </summary>
        private ITubeSource<BlockInfo> tubeFinalSource;

        public ChannelSecondarySourceBackup(
            TubeSession session,
            IStoreRestoreSession storeRestoreSession, 
            EncryptionKey encryptionKey,
            int degreeOfParallelism,
            int bufferDegreeOfParallelism)
            : base(session)
        {
            // A null key only leaves the encrypt and checksum stages out of each parallel chain
            // below. Nothing else in the pipeline changes.
            if (encryptionKey == null)
            {
                Tracer.Info("Not encrypting blocks (already encrypted)", this);
            }
            else
            {
                Tracer.Info("Encrypting blocks", this);
            }

            var queue1 = new TubeQueue<BlockInfo>(session, bufferDegreeOfParallelism, SecondarySourceBackupMetrics.Queue1);
            tubeInitialSink = queue1;
            ITubeSource<BlockInfo> from1 = queue1;
            // Each stage wraps the source before it, so fetching from from1 pulls from queue1 and
            // passes each block through the mapping read.
            from1 = new TubeReadBlockFromMapping(session, from1, storeRestoreSession);

            var queue2 = new TubeQueue<BlockInfo>(session, bufferDegreeOfParallelism, SecondarySourceBackupMetrics.Queue2);
            ITubeSource<BlockInfo> from2 = queue2;
            from2 = new TubeLoadPayload(session, from2, storeRestoreSession);

            var queue3 = new TubeQueue<BlockInfo>(session, bufferDegreeOfParallelism, SecondarySourceBackupMetrics.Queue3);
            // Every chain reads the same queue3. For example, degreeOfParallelism 4 gives four
            // independent verify chains that Pump3-4 drains into queue4.
            var fromPipes = new ITubeSource<BlockInfo>[degreeOfParallelism];
            for (int n = 0; n < fromPipes.Length; n++)
            {
                fromPipes[n] = new TubeVerifyTreatedChecksum(session, queue3);
                if (encryptionKey != null)
                {
                    // Encrypting before TubeChecksumTreated means the treated checksum and length
                    // are taken from the encrypted payload.
                    fromPipes[n] = new TubeEncrypt(session, fromPipes[n], encryptionKey);
                    fromPipes[n] = new TubeChecksumTreated(session, fromPipes[n]);
                }
            }

            var queue4 = new TubeQueue<BlockInfo>(session, bufferDegreeOfParallelism,
                SecondarySourceBackupMetrics.Queue4);
            ITubeSource<BlockInfo> fromFinal = queue4;

            // The pumps are not kept in fields. Each one is constructed with its source, its
            // target queue and a name.
            new Pump<BlockInfo>(session, from1, queue2) {Name = "Pump1-2"};
            new Pump<BlockInfo>(session, from2, queue3) {Name = "Pump2-3"};
            new Pump<BlockInfo>(session, fromPipes, queue4) {Name = "Pump3-4"};

            tubeFinalSource = fromFinal;
        }

        /// <summary>
        /// Reads both parallelism values from the concurrency settings and passes them to the main
        /// constructor.
        /// </summary>
        public ChannelSecondarySourceBackup(
            TubeSession session,
            IStoreRestoreSession storeRestoreSession,
            EncryptionKey encryptionKey,
            IConcurrencyConfig concurrencyConfig)
            : this(session, storeRestoreSession, encryptionKey, concurrencyConfig.DegreeOfParallelism, concurrencyConfig.BufferDegreeOfParallelism)
        {
        }

        public void Put(BlockInfo item)
        {
            try
            {
                tubeInitialSink.Put(item);
            }
            catch (OperationCanceledException ex)
            {
                Tracer.Info("Put error", ex, TraceCaller, "Put");
                // Gives the session the chance to raise its own recorded error in place of the
                // cancellation. If the call returns normally, the original exception is rethrown
                // with its stack intact.
                Session.ThrowIfError();
                throw;
            }
        }

        public void CompletePut()
        {
            try
            {
                tubeInitialSink.CompletePut();
            }
            catch (OperationCanceledException ex)
            {
                Tracer.Info("CompletePut error", ex, TraceCaller, "CompletePut");
                Session.ThrowIfError();
                throw;
            }
        }

        /// <summary>
        /// Delegates straight to queue4. Fetch does not get the cancellation handling that Put and
        /// CompletePut have.
        /// </summary>
        public bool Fetch(out BlockInfo item)
        {
            return tubeFinalSource.Fetch(out item);
        }
    }
}
