/*
 * Tracks one file transfer in either direction. An upload assembles a file by writing chunks at
 * their offsets into a temporary file. A download serves chunks read back from a file whose path
 * was given at construction. Both directions add to one running byte counter, and the transfer
 * counts as done when that counter equals the expected total size. Locking on the instance
 * serializes SaveChunk and GetChunk. The upload file is created on the first saved chunk and
 * closed as soon as the counter reaches the total.
 */
using Lannoto.Base.IO;
using Lannoto.Base.Streams;
using Lannoto.Contracts.Data.Replication;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Resources.Strings;
using System;
using System.IO;

namespace Lannoto.Providers.Replication.Providers.Target.FileTransfer
{
    public class ReplicationFileTransferWorker : IDisposable
    {
        /// <summary>
        /// Fixed name inside the temporary folder; because the file is opened with CreateNew,
        /// creation fails if a file of this name is already there.
        /// </summary>
        private const string
            tempMappingFileName = "TempTransferMappingFile.altdb.altc";
        /// <summary>
        /// A non-null filePath sets the worker up for reads of an existing file, while null leaves
        /// it to create its own file on the first SaveChunk; crc is only stored, never checked
        /// here.
        /// </summary>
        public ReplicationFileTransferWorker(long totalSize, Func<ILogProvider, string, string, IPersistentTemporaryFolderProvider> getPersistentTemporaryFolderProvider, ILogProvider logger, uint crc, string filePath = null)
        {
            totalSizeInBytes = totalSize;
            this.getPersistentTemporaryFolderProvider = getPersistentTemporaryFolderProvider ?? throw new ArgumentNullException(nameof(getPersistentTemporaryFolderProvider));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            FilePath = filePath;
            Crc = crc;
        }

        /// <summary>
        /// Set either by the constructor or by the first SaveChunk, and not changed after that.
        /// </summary>
        public string FilePath { get; private set; }
        /// <summary>
        /// CRC of the temporary file being written. If the transfer manager is supplied with a filepath, this will be the CRC of the file at the supplied file path
        /// </summary>
        public readonly uint Crc;
        /// <summary>
        /// Exact equality: with a total of 1000, chunks of 600 and 400 make this true only after
        /// the second; a count that passes the total never reads as complete.
        /// </summary>
        public bool TransferComplete => totalSizeInBytes == totalTransferred;
        /// <summary>
        /// Callers already hold the same instance lock, and C# monitors are re-entrant, so locking
        /// again here does not block.
        /// </summary>
        public long IncrementTransferred(uint currentChunkSize)
        {
            lock (this)
            {
                totalTransferred += currentChunkSize;
                return totalTransferred;
            }
        }

        public bool SaveChunk(ReplicationMappingBlockDetails chunkDetails)
        {
            lock (this)
            {
                if (stream == null)
                {
                    // The folder is obtained only now, so a worker that never receives a chunk has
                    // no folder to delete later.
                    persistentTemporaryFolderProvider = getPersistentTemporaryFolderProvider(logger, FileAndFolderNames.DataTransferTemp, null);
                    // A worker built with a path is meant for reading, so writing into it is
                    // refused rather than replacing the path.
                    if (FilePath != null)
                    {
                        throw new InvalidOperationException($"FilePath already set {FilePath}");
                    }

                    FilePath = Paths.Combine(persistentTemporaryFolderProvider.FolderPath, tempMappingFileName);
                    // FileShare.None keeps any other handle from opening the file while chunks are
                    // still being written.
                    stream = new CompatibleFileStream(FilePath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);
                }

                // Seeking to each chunk's own offset lets chunks arrive in any order; completion
                // is judged by byte count, not by which offsets were covered.
                stream.Seek(chunkDetails.Offset, SeekOrigin.Begin);
                stream.Write(buffer: chunkDetails.Data, offset: 0, count: chunkDetails.Length);
                // The checked cast throws OverflowException instead of wrapping if the length does
                // not fit in a uint.
                IncrementTransferred(checked((uint)chunkDetails.Data.Length));

                // Closing on completion releases the exclusive handle and nulls the stream, so a
                // later GetChunk reopens the file read-only.
                if (TransferComplete)
                {
                    stream.Flush();
                    stream.Dispose();
                    stream = null;
                }

                return TransferComplete;
            }
        }

        public byte[] GetChunk(long offset, int size)
        {
            lock (this)
            {
                if (stream == null)
                {
                    if (FilePath == null)
                    {
                        throw new InvalidOperationException($"FilePath is not set {FilePath}");
                    }

                    stream = new CompatibleFileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                }

                // With a total of 1000, offset 900 and size 200 give 1100 and are rejected before
                // any read.
                if (offset + size > totalSizeInBytes)
                {
                    throw new InvalidOperationException($"Unable to read more than file size {totalSizeInBytes} offset {offset} lenght {size}");
                }

                stream.Seek(offset, SeekOrigin.Begin);
                var data = new byte[size];
                var bytesRead = stream.Read(data, 0, size);
                // A short read, such as from a file smaller than the recorded total, is treated as
                // an error instead of returning a partly filled buffer.
                if (bytesRead != size)
                {
                    throw new Exception($"Failed to read requested bytes {size} but read {bytesRead}");
                }

                // Reads advance the same counter as writes, so TransferComplete turns true once
                // the whole file has been served.
                IncrementTransferred(checked((uint)size));
                return data;
            }
        }

        public void DeletePersistentTemporaryFolder()
        {
            // Does nothing when no chunk was ever saved, since no folder was obtained.
            persistentTemporaryFolderProvider?.Delete();
        }

        /// <summary>
        /// Closes any open handle but leaves the temporary folder and file on disk; removing them
        /// is DeletePersistentTemporaryFolder's job.
        /// </summary>
        public void Dispose()
        {
            if (stream != null)
            {
                stream.Dispose();
            }
            stream = null;
            persistentTemporaryFolderProvider = null;
        }

        private readonly Func<ILogProvider, string, string, IPersistentTemporaryFolderProvider> getPersistentTemporaryFolderProvider;
        private readonly long totalSizeInBytes;
        private long totalTransferred;
        private IPersistentTemporaryFolderProvider persistentTemporaryFolderProvider;
        private readonly ILogProvider logger;
        private Stream stream;
    }
}
