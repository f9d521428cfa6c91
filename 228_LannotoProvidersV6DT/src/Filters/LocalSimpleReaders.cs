/*
 * Reads a local source file from start to finish and puts it on the pipe's out queue as byte
 * arrays, in one of two ways. The plain reader cuts the file into chunks no larger than its read
 * buffer size. The treated reader skips an eight-byte prefix and then emits one whole fragment per
 * call, sized from that fragment's own header. Both record the source's last-modified time on the
 * process descriptor in Initialize, which opens the stream and must run before DoWork. Each DoWork
 * call reads one piece and sets BreakLoop at end of file, and Cleanup closes the stream.
 */
using System;
using System.IO;
using System.Reflection;
using Lannoto.Base.IO;
using Lannoto.Base.Streams;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Providers.V6DT.Pipes;

namespace Lannoto.Providers.V6DT.Filters
{
    internal class LocalSimpleReaders
    {
        /// <summary>
        /// Emits the file unchanged in sized chunks; Stream, BytesRead and TotalBytesRead are
        /// protected and carry the read position between DoWork calls.
        /// </summary>
        public class LocalSimpleReadPlain : ReaderFilter
        {
            protected AltFileStream Stream;
            protected int BytesRead;
            protected long TotalBytesRead;
            private int readBufferSize;

            public LocalSimpleReadPlain(ProcessDescriptor processDescriptor, PipeDescriptor pipeDescriptor) : base(
                processDescriptor, pipeDescriptor)
            {
            }

            public override void Initialize()
            {
                FilterTrace(MethodBase.GetCurrentMethod().Name, "Initialising filter");

                ProcessDescriptor.InternalTimestamps.ReaderSourceTime =
                    FileTime.GetFileLastModFileTime(PipeDescriptor.FilesToOpen.Source);

                FilterTrace(MethodBase.GetCurrentMethod().Name,
                    "Reader source time = " + ProcessDescriptor.InternalTimestamps.ReaderSourceTime);

                Stream = new AltFileStream(PipeDescriptor.FilesToOpen.Source, AltFileStream.OpenMode.OpenRead,
                    ProcessDescriptor.LogProvider, PipeDescriptor.StreamOptions);

                // Offsite runs use a fixed 128 KB chunk; all other runs take the stream's own
                // buffer size.
                readBufferSize = ProcessDescriptor.Options.Offsite ? 128 * 1024 : Stream.GetBufferSize();
                FilterTrace(MethodBase.GetCurrentMethod().Name,
                    "Initialised with read buffer size set at: " + readBufferSize);
            }

            internal override void Cleanup()
            {
                FilterTrace(MethodBase.GetCurrentMethod().Name, "Entered filter cleanup...");
                Stream?.Close();
                FilterTrace(MethodBase.GetCurrentMethod().Name, "Cleanup complete.");
            }

            public override long GetProgress() => TotalBytesRead;

            protected override int DoWork()
            {
                // Each chunk is the smaller of readBufferSize and the bytes left: a 300 KB file
                // with a 128 KB buffer yields 128 KB, 128 KB, then 44 KB. A fresh array is
                // allocated on every call because the previous one has already been enqueued and
                // reusing it would overwrite queued data.
                BytesRead = Stream.Read(WorkingBuffer = new byte[Stream.Length - TotalBytesRead >= readBufferSize ? readBufferSize : Stream.Length - TotalBytesRead], 0, WorkingBuffer.Length);

                if (BytesRead > 0)
                {
                    TotalBytesRead += BytesRead;

                    // A short read means the file gave less than its length promised; the error
                    // carries the source path, the offset where this chunk began and the count
                    // actually read.
                    if (BytesRead != WorkingBuffer.Length)
                    {
                        throw new Exception("ALTERR_DATA_FILTER_650|^|" + PipeDescriptor.FilesToOpen.Source + "|^|" + (TotalBytesRead - BytesRead) + "|^|" + BytesRead);
                    }

                    OutQueue.Enqueue(WorkingBuffer);
                }

                // The end is judged by the running total against the length, so an empty file asks
                // for a zero-length buffer, reads nothing and ends on the first call.
                if (TotalBytesRead >= Stream.Length)
                {
                    FilterTrace("DoWork", "Breaking loop: Reached end of file at: " + TotalBytesRead);
                    BreakLoop = true;
                }

                return BytesRead;
            }
        }

        /// <summary>
        /// Emits one stored fragment per call from a file laid out as an eight-byte prefix followed
        /// by fragments that each start with an eight-byte size header.
        /// </summary>
        public class LocalSimpleReadTreated : ReaderFilter
        {
            private AltFileStream stream;
            private int headerSize;
            private long realTotalBytesRead;
            private long theoreticalTotalBytesRead;
            private readonly byte[] headerBytes = new byte[8];

            public LocalSimpleReadTreated(ProcessDescriptor processDescriptor, PipeDescriptor pipeDescriptor) : base(
                processDescriptor, pipeDescriptor)
            {
            }

            public override void Initialize()
            {
                FilterTrace(MethodBase.GetCurrentMethod().Name, "Initialising filter");

                headerSize = 0;

                // The header length is added to each fragment's declared size. It is 12 when the
                // primary treatment is encrypted and 8 otherwise, and always 12 for server
                // restores. Any other pipe type leaves it at 0.
                switch (PipeDescriptor.PipeType)
                {
                    case PipeProperties.PipeType.LocalSimpleRestore:
                        headerSize = Lannoto.Contracts.Data.DataTransfer.Treatment.IsEncrypted(ProcessDescriptor.Treatments.PrimaryTreatment)
                            ? 12
                            : 8;
                        break;

                    case PipeProperties.PipeType.ClientSimpleBackup:
                        headerSize = Lannoto.Contracts.Data.DataTransfer.Treatment.IsEncrypted(ProcessDescriptor.Treatments.PrimaryTreatment)
                            ? 12
                            : 8;
                        break;

                    case PipeProperties.PipeType.ServerSimpleRestore:
                        headerSize = 12;
                        break;
                }

                ProcessDescriptor.InternalTimestamps.ReaderSourceTime =
                    FileTime.GetFileLastModFileTime(PipeDescriptor.FilesToOpen.Source);

                FilterTrace(MethodBase.GetCurrentMethod().Name,
                    "Reader source time = " + ProcessDescriptor.InternalTimestamps.ReaderSourceTime);

                stream = new AltFileStream(PipeDescriptor.FilesToOpen.Source,
                    AltFileStream.OpenMode.OpenRead, ProcessDescriptor.LogProvider, PipeDescriptor.StreamOptions);

                //skip the file size
                stream.Seek(sizeof(long), SeekOrigin.Begin);
                // The skipped prefix is counted so that realTotalBytesRead matches the stream
                // position for the end-of-file test and for progress.
                realTotalBytesRead = sizeof(long);

                FilterTrace(MethodBase.GetCurrentMethod().Name, "Initialised");
            }

            internal override void Cleanup()
            {
                FilterTrace(MethodBase.GetCurrentMethod().Name, "Entered filter cleanup...");
                stream?.Close();
                FilterTrace(MethodBase.GetCurrentMethod().Name, "Cleanup complete.");
            }

            /// <summary>
            /// Progress is either the sum of the headers' theoretical sizes or the real bytes
            /// consumed, including the eight-byte prefix.
            /// </summary>
            public override long GetProgress() => PipeDescriptor.ProgressTheoreticalBytes
                ? theoreticalTotalBytesRead
                : realTotalBytesRead;

            protected override int DoWork()
            {
                //read fragment size
                var bytesRead = stream.Read(headerBytes, 0, sizeof(long));

                // A partial header of one to seven bytes means the file is truncated; reading zero
                // bytes is the normal end.
                if (bytesRead != sizeof(long) && bytesRead != 0)
                {
                    throw new Exception("ALTERR_DATA_FILTER_651|^|" + ProcessDescriptor.Files.SourceFile);
                }

                if (bytesRead == 0)
                {
                    FilterTrace("DoWork", "Breaking loop: Reached end of file at: " + realTotalBytesRead);
                    BreakLoop = true;
                    return 0;
                }

                // The header holds two 32-bit values: the fragment's stored size, then its
                // theoretical size, which is used only for progress.
                int totalExpectedSize = BitConverter.ToInt32(headerBytes, 0);
                int theoreticalSize = BitConverter.ToInt32(headerBytes, 4);

                //move back header size and read full bufffer
                stream.Seek(- sizeof(long), SeekOrigin.Current);
                // The header is read again as part of the fragment, so the buffer holds the header
                // plus the body. A declared size of 1000 with headerSize 8 reads 1008 bytes.
                bytesRead = stream.Read(WorkingBuffer = new byte[totalExpectedSize + headerSize], 0,
                    totalExpectedSize + headerSize);

                realTotalBytesRead += bytesRead;
                theoreticalTotalBytesRead += theoreticalSize;

                if (bytesRead != WorkingBuffer.Length)
                {
                    FilterTrace("DoWork", "Expected bytes = " + WorkingBuffer.Length + ", read bytes = " + bytesRead);
                    throw new Exception("ALTERR_DATA_FILTER_652|^|" + ProcessDescriptor.Files.SourceFile);
                }

                OutQueue.Enqueue(WorkingBuffer);

                if (realTotalBytesRead >= stream.Length)
                {
                    FilterTrace("DoWork", "Breaking loop: Reached end of file at: " + realTotalBytesRead);
                    BreakLoop = true;
                }

                return bytesRead;
            }
        }
    }
}
