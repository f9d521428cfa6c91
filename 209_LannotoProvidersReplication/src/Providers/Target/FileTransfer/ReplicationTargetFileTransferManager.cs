/*
 * Keeps the live file-transfer workers, each under a new Guid, and groups those Guids under a
 * caller-supplied session id string so a whole session can be ended at once.
 * CreateFileTransferSession registers a worker. SaveData, GetData and UploadedFileDetails each
 * look it up under the dictionary lock, then call it outside that lock, so separate transfers run
 * in parallel while each worker serializes its own calls. EndFileSession disposes a session's
 * workers and removes them from both maps. Wherever both locks are taken, sessionTransfers is
 * locked before fileTransferSessions.
 */
using Lannoto.Common.Encryption;
using Lannoto.Contracts.Data.Replication;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.OffsiteServer.Service.Interfaces.Replication;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
namespace Lannoto.Providers.Replication.Providers.Target.FileTransfer
{
    public class ReplicationTargetFileTransferManager : IReplicationTargetFileTransferManager
    {
        public ReplicationTargetFileTransferManager(Func<ILogProvider, string, string, IPersistentTemporaryFolderProvider> getPersistentTemporaryFolderProvider, ILogProvider logger)
        {
            if (getPersistentTemporaryFolderProvider == null)
            {
                throw new ArgumentNullException(nameof(getPersistentTemporaryFolderProvider));
            }

            if (logger == null)
            {
                throw new ArgumentNullException(nameof(logger));
            }

            this.getPersistentTemporaryFolderProvider = getPersistentTemporaryFolderProvider;
            this.logger = logger;
        }

        /// <summary>
        /// Each call makes a new Guid, so one session id can own several transfers; the returned
        /// Guid is the key for every later data call.
        /// </summary>
        public Guid CreateFileTransferSession(string sessionId, uint crc, long totalSizeInBytes, string filePath = null)
        {
            var guid = Guid.NewGuid();
            // Taking sessionTransfers first and fileTransferSessions inside it matches the order
            // in EndFileSession, so the two methods cannot deadlock against each other.
            lock (sessionTransfers)
            {
                // The first transfer for a session id creates its list; later ones append to it.
                if (!sessionTransfers.TryGetValue(sessionId, out var guids))
                { // session id not found in cache
                    guids = new List<Guid>();
                    sessionTransfers.Add(sessionId, guids);
                }

                guids.Add(guid);

                lock (fileTransferSessions)
                {
                    fileTransferSessions.Add(guid, new ReplicationFileTransferWorker(totalSizeInBytes, getPersistentTemporaryFolderProvider, logger, crc: crc, filePath: filePath));
                }
            }

            logger.Trace(this, MethodBase.GetCurrentMethod(), $"Created new file transfer session {guid}");
            return guid;
        }

        public bool SaveData(Guid fileTransferSessionId, ReplicationMappingBlockDetails chunk)
        {
            // The chunk's own CRC is checked before the session lookup, so a corrupt chunk is
            // never written or counted.
            if (!chunk.IsCRCValid)
            {
                logger.Trace(this, MethodBase.GetCurrentMethod(), $"Invalid file chunk offset: {chunk.Offset} CRC: {chunk.CRC}");
                throw new Exception("ALTERR_REPLICATIONTARGETFILEUPLOADER_001");
            }

            ReplicationFileTransferWorker worker;
            // Only the lookup runs under the shared lock; the write happens afterward under the
            // worker's own lock.
            lock (fileTransferSessions)
            {
                if (!fileTransferSessions.TryGetValue(fileTransferSessionId, out worker))
                {
                    logger.Trace(this, MethodBase.GetCurrentMethod(), $"Session not found {fileTransferSessionId} active");
                    throw new Exception("ALTERR_REPLICATIONTARGETFILEUPLOADER_002");
                }
            }

            // Returns true once this chunk brings the worker's byte count up to the declared
            // total.
            return worker.SaveChunk(chunkDetails: chunk);
        }
        public byte[] GetData(Guid fileTransferSessionId, long offset, int length)
        {
            ReplicationFileTransferWorker worker;
            lock (fileTransferSessions)
            {
                if (!fileTransferSessions.TryGetValue(fileTransferSessionId, out worker))
                {
                    logger.Trace(this, MethodBase.GetCurrentMethod(), $"Session not found {fileTransferSessionId} active");
                    throw new Exception("ALTERR_REPLICATIONTARGETFILEUPLOADER_003");
                }
            }

            // Offset and length are checked by the worker against the total size given when the
            // session was created.
            return worker.GetChunk(offset: offset, size: length);
        }

        /// <summary>
        /// returns the local path to the fully transferred temporary file
        /// </summary>
        /// <param name="fileTransferSessionId"></param>
        /// <returns></returns>
        public Tuple<string, uint> UploadedFileDetails(Guid fileTransferSessionId)
        {
            ReplicationFileTransferWorker worker;
            lock (fileTransferSessions)
            {
                if (!fileTransferSessions.TryGetValue(fileTransferSessionId, out worker))
                {
                    logger.Trace(this, MethodBase.GetCurrentMethod(), $"Session not found {fileTransferSessionId} active");
                    throw new Exception("ALTERR_REPLICATIONTARGETFILEUPLOADER_004");
                }
            }

            // FilePath is still null if an upload never saved a chunk, and Crc is the value
            // supplied at creation, not one computed from the file.
            return Tuple.Create(worker.FilePath, worker.Crc);
        }

        /// <summary>
        /// successful defaults to false, so the temporary folders survive unless the caller states
        /// that the transfer succeeded.
        /// </summary>
        public void EndFileSession(string sessionId, bool successful = false)
        {
            try
            {
                lock (sessionTransfers)
                {
                    // An unknown session id does nothing and logs nothing.
                    if (sessionTransfers.TryGetValue(sessionId, out var guids))
                    {
                        lock (fileTransferSessions)
                        {
                            foreach (var guid in guids)
                            {
                                if (fileTransferSessions.TryGetValue(guid, out ReplicationFileTransferWorker worker))
                                {
                                    // The temporary folder is only deleted after a successful transfer,
                                    // so a failed transfer can still be retried manually.

                                    if (successful)
                                    {
                                        // Runs before Dispose, because Dispose drops the worker's
                                        // reference to the folder.
                                        worker.DeletePersistentTemporaryFolder();
                                    }

                                    worker.Dispose();
                                    // Removing during the loop is allowed because the loop walks
                                    // the Guid list, not the dictionary being changed.
                                    fileTransferSessions.Remove(guid);
                                    logger.Trace(this, MethodBase.GetCurrentMethod(), $"Ended file transfer session {guid}");
                                }
                            }
                        }
                        // The session entry is removed only after every listed worker has been
                        // handled.
                        sessionTransfers.Remove(sessionId);
                        logger.Trace(this, MethodBase.GetCurrentMethod(), $"Ended session id " + sessionId);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged as a warning and not rethrown; workers not yet handled
                // in the loop, and the session entry, stay registered.
                logger.TraceWarning(this, MethodBase.GetCurrentMethod(), "Failed to dispose temporary folder for " + sessionId, ex);
            }
        }

        /// <summary>
        /// Throws InvalidOperationException for a Guid not currently registered.
        /// </summary>
        private void CheckSession(Guid fileTransferSessionId)
        {
            lock (fileTransferSessions)
            {
                if (!fileTransferSessions.ContainsKey(fileTransferSessionId))
                {
                    throw new InvalidOperationException($"Session not initialised {fileTransferSessionId}");
                }
            }
        }

        private readonly Func<ILogProvider, string, string, IPersistentTemporaryFolderProvider> getPersistentTemporaryFolderProvider;
        private readonly ILogProvider logger;
        /// <summary>
        /// Maps each transfer Guid to its worker; it is also the inner lock.
        /// </summary>
        private readonly Dictionary<Guid, ReplicationFileTransferWorker> fileTransferSessions = new Dictionary<Guid, ReplicationFileTransferWorker>();
        /// <summary>
        /// Maps a session id to the Guids of its transfers; it is also the outer lock.
        /// </summary>
        private readonly Dictionary<string, List<Guid>> sessionTransfers = new Dictionary<string, List<Guid>>();
    }
}
