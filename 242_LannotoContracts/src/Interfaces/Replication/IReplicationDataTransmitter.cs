using System;
using System.Collections.Generic;
using System.Threading;
using Lannoto.Contracts.Data.Replication;
using Lannoto.Contracts.Data.Replication.Statistics;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.OptionSupport;

namespace Lannoto.Contracts.Interfaces.Replication
{
    /// <summary>
    /// Sends replication blocks one file at a time through a worker thread.
    /// </summary>
    public interface IReplicationDataTransmitter : IDisposable
    {
        /// <summary>
        /// Maps keys to file ids; set this before files are started.
        /// </summary>
        void SetMappings(Dictionary<string, ulong> mappings);
        /// <summary>
        /// Starts a new file.
        /// </summary>
        /// <param name="originalPath">The local path of the original file.</param>
        /// <returns>The assigned file id of the newly opened file.</returns>
        ulong StartFile(string originalPath);

        /// <summary>
        /// Blocks go to the file most recently opened by StartFile.
        /// </summary>
        void SendReplicationBlock(ReplicationBlockDetails blockDetails);

        /// <summary>
        /// Ends the current file, waits until all outstanding operations for the file have been managed.
        /// Reports block operation size, block operation time, file processing time, file file size.
        /// </summary>
        ReplicationDataTransmitterStatisticsSummary EndCurrentFile();

        /// <summary>
        /// Spawn a worker thread to process queued blocks.
        /// </summary>
        void OpenWorkerThread();

        /// <summary>
        /// Completes the adding of queue messages and waits for the worker thread to complete processing then terminates it.
        /// After termination of the worker thread the next session can be serviced.
        /// </summary>
        void CloseWorkerThread();

        /// <summary>
        /// Gets the first error.
        /// </summary>
        /// <value>The first error.</value>
        Exception FirstError { get; }

        /// <summary>
        /// Upload and download of the mapping file between the two sides.
        /// </summary>
        void UploadMappingFile(string mappingFilePath);
        void DownloadMappingFile(string downloadPath);
    }

    /// <summary>
    /// Creates and releases transmitters.
    /// </summary>
    public interface IReplicationDataTransmitterFactory
    {
        /// <summary>
        /// The cancellation token and logger are passed into the transmitter this creates.
        /// </summary>
        IReplicationDataTransmitter CreateReplicationDataTransmitter(
            string sessionId, Guid replicationSessionId, IReplicationControllerOptions replicationControllerOptions,
            string serverAddress, string userName, string password, int serverPort, CancellationToken cancellationToken, ILogProvider logger);

        /// <summary>
        /// Every transmitter created here should be released through this method.
        /// </summary>
        void Release(IReplicationDataTransmitter replicationDataTransmitter);
    }
}
