/*
 * Opens one version's delta data file for a restore and returns its blocks by lookup entry. The
 * constructor picks the primary or offsite base name from the process type. It then decides
 * whether this timestamp is the latest restore point and whether the data is treated. When both
 * are true it opens a PagingStream over the temp paging database; otherwise it opens a shared-read
 * AltFileStream. GetBlock reads either through the paging stream by original offset or straight
 * from the file by original or treated offset and length, checking lengths as it goes, and Dispose
 * closes whichever stream was opened.
 */
using System;
using System.IO;
using Lannoto.Base.Errors;
using Lannoto.Base.Streams;
using Lannoto.Contracts.Data;
using Lannoto.Contracts.Interfaces.Logging;
using static Lannoto.Providers.V6DT.Databases.Descriptors.Table;
using Lannoto.Providers.V6DT.Paging;

namespace Lannoto.Providers.V6DT.Filters
{
    internal sealed class StreamWrapper : IDisposable
    {
        /// <summary>
        /// The version timestamp passed to the constructor; it is also compared with the latest
        /// restore timestamp to set latestFile.
        /// </summary>
        public readonly string Timestamp;

        private readonly ILogProvider logger;

        private readonly AltFileStream stream;

        private readonly PagingStream pStream;
        private readonly string fileName;
        private readonly bool treated;
        private readonly bool latestFile;
        /// <summary>
        /// Position of the direct stream as this wrapper tracks it, used to skip seeks when reads
        /// follow each other.
        /// </summary>
        private long currentOffset;
        private bool disposed;

        public bool Treated => treated;

        public bool LatestFile => latestFile;

        public StreamWrapper(string timeStamp, ProcessDescriptor processDescriptor)
        {
            // A blank provider stands in when none is given, so trace calls in this class need no
            // null check.
            logger = processDescriptor.LogProvider ?? new BlankLogProvider();

            logger.Trace("StreamWrapper.ctor", "Creating new streamwrapper for timestamp: " + timeStamp);

            Timestamp = timeStamp;
            currentOffset = 0;

            // The three local RD process types read from the primary location; every other process
            // type uses the offsite name.
            var fileToOpen = processDescriptor.ProcessType == ProcessProperties.ProcessType.LocalRdRestore
                             || processDescriptor.ProcessType == ProcessProperties.ProcessType.LocalRdFileLevelRestore
                             || processDescriptor.ProcessType == ProcessProperties.ProcessType.LocalRdReadOnlySandbox
                ? processDescriptor.FileNames.Primary.Main.PrimaryNoTs
                : processDescriptor.FileNames.Offsite.Main.OffsiteNoTs;

            // fileName is built from this wrapper's own version timestamp, as the filters name
            // their delta files; the descriptor's version timestamp plays no part in it.
            if (timeStamp != null)
            {
                fileName = Lannoto.Contracts.Data.DataTransfer.BackupFileTypes.Delta_DataFile(fileToOpen +
                                                                       processDescriptor.TimestampProvider
                                                                           .GetDateTimeExtension(
                                                                               timeStamp, ""));
            }

            // The latest restore timestamp's extension, minus its first character, must equal this
            // wrapper's timestamp; with no latest timestamp set, the file is never the latest.
            latestFile = processDescriptor.InternalTimestamps.RestoreLatestTimestamp != null &&
                         processDescriptor.TimestampProvider
                             .GetDateTimeExtension(processDescriptor.InternalTimestamps
                                 .RestoreLatestTimestamp.Value)
                             .Substring(1) ==
                         timeStamp;

            // Data counts as treated when the restore treatment is not plaintext, or for any
            // server RD restore whatever its treatment.
            treated = !Lannoto.Contracts.Data.DataTransfer.Treatment.IsPlaintext(processDescriptor.Treatments.RestoreTreatment) ||
                      processDescriptor.ProcessType ==
                      ProcessProperties.ProcessType.ServerRdRestore;

            logger.Trace("StreamWrapper.ctor",
                "Latest = " + latestFile + ", treated = " + treated);

            // Only a file that is both the latest and treated goes through the paging database,
            // whose path again depends on the local RD process types; every other file is read
            // directly.
            if (latestFile && treated)
            {
                string pagingPath =
                    processDescriptor.ProcessType == ProcessProperties.ProcessType.LocalRdRestore
                    || processDescriptor.ProcessType == ProcessProperties.ProcessType.LocalRdFileLevelRestore
                    || processDescriptor.ProcessType == ProcessProperties.ProcessType.LocalRdReadOnlySandbox
                        ? processDescriptor.FileNames.Source.TempFolder.PagingDb
                        : processDescriptor.FileNames.Offsite.TempFolder.PagingDb;

                pStream = new PagingStream(new PagingStreamConfiguration(pagingPath, true, false, false),
                    new CacheConfiguration(Array.Empty<Range>()), fileName, processDescriptor.LogProvider,
                    null, false);
            }
            else
            {
                stream = new AltFileStream(fileName, AltFileStream.OpenMode.OpenReadShared, processDescriptor.LogProvider,
                    null);
            }

            logger.Trace("StreamWrapper.ctor", "Stream opened");
        }

        public byte[] GetBlock(RestoreLookup restoreEntry)
        {
            byte[] buffer;

            if (pStream != null)
            {
                // The paging stream returns the whole block stored at the original offset. Its
                // first four bytes give the body size, and the block must be that size plus an 8-
                // or 12-byte header.
                buffer = pStream.ReadBlock(restoreEntry.OrigOffset);

                int headerTotalSize = BitConverter.ToInt32(buffer, 0);

                Enforce.Condition(buffer.Length == headerTotalSize + 8 || buffer.Length == headerTotalSize + 12,
                    "ALTERR_DATA_FILTER_653|^|" + fileName +
                    "|^|Header size = " + BitConverter.ToInt32(buffer, 0) + ", buffer size returned = " + buffer.Length +
                    ", original offset = " + restoreEntry.OrigOffset);

                return buffer;
            }

            // The latest file uses the original offset and length from the lookup entry; older
            // files use the treated offset and length.
            if (latestFile)
            {
                // Seeks are relative to the tracked offset. After reading 1000 bytes from offset
                // 0, an entry at offset 1000 needs no seek, while one at 5000 moves forward 4000.
                if (currentOffset != restoreEntry.OrigOffset)
                {
                    currentOffset = stream.Seek(restoreEntry.OrigOffset - currentOffset, SeekOrigin.Current);
                }

                var bytesRead = stream.Read(buffer = new byte[restoreEntry.OrigLength], 0,
                    restoreEntry.OrigLength);

                currentOffset += bytesRead;

                Enforce.Condition(bytesRead == restoreEntry.OrigLength,
                    "ALTERR_DATA_FILTER_654|^|" + fileName + ", original offset = " + restoreEntry.OrigOffset);
            }
            else
            {
                if (currentOffset != restoreEntry.TreatedOffset)
                {
                    currentOffset = stream.Seek(restoreEntry.TreatedOffset - currentOffset, SeekOrigin.Current);
                }

                var bytesRead = stream.Read(buffer = new byte[restoreEntry.TreatedLength], 0,
                    restoreEntry.TreatedLength);

                currentOffset += bytesRead;

                Enforce.Condition(bytesRead == restoreEntry.TreatedLength, "ALTERR_DATA_FILTER_655|^|" +
                                                                           fileName +
                                                                           "|^|Restore database length = " +
                                                                           restoreEntry.TreatedLength +
                                                                           ", bytes read = " + bytesRead +
                                                                           ", original offset = " +
                                                                           restoreEntry.OrigOffset);
                // Compares the bytes read with the first header value plus 8 or 12, the same size
                // rule as the paging path, with treated passed as the first argument.
                Enforce.Condition(treated, bytesRead ==
                                           BitConverter.ToInt32(buffer, 0) + 8 ||
                                           bytesRead ==
                                           BitConverter.ToInt32(buffer, 0) + 12, "ALTERR_DATA_FILTER_656|^|" + fileName +
                                                                        "|^|Header length = " +
                                                                        BitConverter.ToInt32(buffer, 0) +
                                                                        ", bytes read = " +
                                                                        bytesRead + ", original offset = " +
                                                                        restoreEntry.OrigOffset);
            }

            return buffer;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The finalizer runs the same close path for a wrapper that was never disposed.
        /// </summary>
        ~StreamWrapper()
        {
            Dispose(false);
        }

        /// <summary>
        /// The trace runs on every call, but the disposed flag keeps the streams from being closed
        /// twice.
        /// </summary>
        private void Dispose(bool disposing)
        {
            logger.Trace("StreamWrapper.Dispose", "Disposing");

            if (disposed)
            {
                return;
            }

            stream?.Close();
            pStream?.Close();

            disposed = true;
        }
    }
}
