/*
 * Writes the byte arrays arriving on InQueue to the destination file; a null array marks the end
 * of input. LocalSimpleWritePlain writes each array straight through. LocalSimpleWriteTreated
 * first writes an 8-byte file size, then gathers fragments in an 8 MB buffer, flushes it once it
 * holds 2 MB or more, and flushes the rest at the end. Initialize creates the destination folder
 * if missing and picks the open mode. If anything was written, Cleanup sets the end of file and
 * copies the reader's ReaderSourceTime onto the file, then stores the sizes under Offsite on the
 * server side or Primary otherwise. LocalSimpleRestore reuses the plain writer, but its Cleanup
 * only closes the stream.
 */
using System;
using System.IO;
using System.Reflection;
using Lannoto.Base.IO;
using Lannoto.Base.Streams;
using Lannoto.Providers.V6DT.Pipes;

namespace Lannoto.Providers.V6DT.Filters
{
    internal class LocalSimpleWriters
    {
        public class LocalSimpleWritePlain : Filter
        {
            protected AltFileStream Stream;
            /// <summary>
            /// Sum of the lengths of all arrays written. It serves as progress and is stored as
            /// both sizes in Cleanup.
            /// </summary>
            private long totalBytesWritten;

            public LocalSimpleWritePlain(ProcessDescriptor processDescriptor, PipeDescriptor pipeDescriptor) : base(
                processDescriptor, pipeDescriptor)
            {
            }

            public override void Initialize()
            {
                FilterTrace(MethodBase.GetCurrentMethod().Name,
                    "Opening file for writing: " + PipeDescriptor.FilesToOpen.Destination);

                if (!FolderOp.Exists(Paths.GetDirectoryName(PipeDescriptor.FilesToOpen.Destination)))
                {
                    FilterTrace(MethodBase.GetCurrentMethod().Name, "Creating folder...");
                    FolderOp.Create(Paths.GetDirectoryName(PipeDescriptor.FilesToOpen.Destination));
                }

                FilterTrace(MethodBase.GetCurrentMethod().Name, "Opening stream...");

                AltFileStream.OpenMode openMode;

                // With timestamps on, the mode is always CreateNewForWrite. Without them, an
                // existing destination gets OverwriteForWrite and a missing one CreateNewForWrite.
                if (ProcessDescriptor.Timestamps.UseTimestamps)
                    openMode = AltFileStream.OpenMode.CreateNewForWrite;
                else
                    openMode = FileOp.Exists(PipeDescriptor.FilesToOpen.Destination)
                        ? AltFileStream.OpenMode.OverwriteForWrite
                        : AltFileStream.OpenMode.CreateNewForWrite;

                Stream = new AltFileStream(PipeDescriptor.FilesToOpen.Destination, openMode,
                    ProcessDescriptor.LogProvider, PipeDescriptor.StreamOptions);

                FilterTrace(MethodBase.GetCurrentMethod().Name, "Initialised");
            }

            public override long GetProgress() => totalBytesWritten;

            internal override void Cleanup()
            {
                FilterTrace(MethodBase.GetCurrentMethod().Name, "Entered filter cleanup...");

                // Skipped when nothing was written, so an empty input leaves the file's end and
                // write time as opening left them.
                if (totalBytesWritten > 0)
                {
                    FileOp.SetEndOfFile(Stream.GetStreamHandle());
                    // ReaderSourceTime was set in the reader filter's Initialize, so the output
                    // takes the source file's last-modified time.
                    Stream.SetWriteFileTime(ProcessDescriptor.InternalTimestamps.ReaderSourceTime);
                    FilterTrace(MethodBase.GetCurrentMethod().Name, "Set end of file and last mod time");
                }

                Stream?.Close();

                // Sizes go under Offsite on the server side and under Primary on the client side.
                // This writer applies no treatment, so the plaintext and treated sizes both get
                // totalBytesWritten.
                if (ProcessDescriptor.WcfOptions.ServerSide)
                {
                    ProcessDescriptor.FileSizes.Offsite.LatestSizeUpdatedPlaintext = ProcessDescriptor.FileSizes.Offsite
                        .LatestSizeUpdatedTreated = totalBytesWritten;
                }
                else
                {
                    ProcessDescriptor.FileSizes.Primary.LatestSizeUpdatedPlaintext = ProcessDescriptor.FileSizes.Primary
                        .LatestSizeUpdatedTreated = totalBytesWritten;
                }

                FilterTrace(MethodBase.GetCurrentMethod().Name, "Cleanup complete.");
            }

            protected override int DoWork()
            {
                WorkingBuffer = InQueue.Dequeue();

                // Null is the end-of-input marker. It sets BreakLoop and returns 0 without writing
                // anything.
                if (WorkingBuffer == null)
                {
                    BreakLoop = true;
                    return 0;
                }

                Stream.Write(WorkingBuffer, 0, WorkingBuffer.Length);
                totalBytesWritten += WorkingBuffer.Length;
                return WorkingBuffer.Length;
            }
        }

        public class LocalSimpleWriteTreated : Filter
        {
            protected AltFileStream Stream;
            private long realTotalBytesWritten;
            /// <summary>
            /// Set once the 8-byte size prefix has been written, so the prefix comes before the
            /// first fragment and only once. An input with no arrays before the null writes no
            /// prefix.
            /// </summary>
            protected bool WroteFileSize;
            /// <summary>
            /// Bytes held in OutputBuffer that have not yet been written to Stream.
            /// </summary>
            protected int InternalOffset;
            /// <summary>
            /// An 8 MB staging buffer, flushed once it holds 2 MB or more.
            /// </summary>
            protected byte[] OutputBuffer;
            /// <summary>
            /// The value written as the 8-byte prefix; Cleanup also stores it as the plaintext
            /// size.
            /// </summary>
            private long fileSizeToWrite;

            public LocalSimpleWriteTreated(ProcessDescriptor processDescriptor, PipeDescriptor pipeDescriptor) : base(
                processDescriptor, pipeDescriptor)
            {
            }

            public override void Initialize()
            {
                FilterTrace(MethodBase.GetCurrentMethod().Name, "Initialising filter");

                InternalOffset = 0;
                realTotalBytesWritten = 0;

                OutputBuffer = new byte[8 * 1024 * 1024];

                FilterTrace(MethodBase.GetCurrentMethod().Name,
                    "Opening file for writing: " + PipeDescriptor.FilesToOpen.Destination);

                if (!FolderOp.Exists(Paths.GetDirectoryName(PipeDescriptor.FilesToOpen.Destination)))
                {
                    FilterTrace(MethodBase.GetCurrentMethod().Name, "Creating folder...");
                    FolderOp.Create(Paths.GetDirectoryName(PipeDescriptor.FilesToOpen.Destination));
                }

                FilterTrace(MethodBase.GetCurrentMethod().Name, "Opening stream...");

                AltFileStream.OpenMode openMode;

                if (ProcessDescriptor.Timestamps.UseTimestamps)
                    openMode = AltFileStream.OpenMode.CreateNewForWrite;
                else
                    openMode = FileOp.Exists(PipeDescriptor.FilesToOpen.Destination)
                        ? AltFileStream.OpenMode.OverwriteForWrite
                        : AltFileStream.OpenMode.CreateNewForWrite;

                Stream = new AltFileStream(PipeDescriptor.FilesToOpen.Destination, openMode,
                    ProcessDescriptor.LogProvider, PipeDescriptor.StreamOptions);

                //used when writing the file size
                fileSizeToWrite = PipeDescriptor.PipeType == PipeProperties.PipeType.ClientSimpleBackup
                    ? ProcessDescriptor.FileSizes.Source.CommonSourceFileSize
                    : ProcessDescriptor.FileSizes.Primary.LatestSizeExistingPlaintext;

                FilterTrace(MethodBase.GetCurrentMethod().Name,
                    "Initialised with file size to write = " + fileSizeToWrite);
            }

            public override long GetProgress() => realTotalBytesWritten;

            internal override void Cleanup()
            {
                FilterTrace(MethodBase.GetCurrentMethod().Name, "Entered filter cleanup...");

                // realTotalBytesWritten counts only flushed fragment bytes, so a file holding just
                // the 8-byte prefix is treated as empty here.
                if (realTotalBytesWritten > 0)
                {
                    FileOp.SetEndOfFile(Stream.GetStreamHandle());
                    Stream.SetWriteFileTime(ProcessDescriptor.InternalTimestamps.ReaderSourceTime);
                    FilterTrace(MethodBase.GetCurrentMethod().Name, "Set end of file and last mod time");
                }

                Stream?.Close();

                if (ProcessDescriptor.WcfOptions.ServerSide)
                {
                    // The plaintext size is the prefix value. The treated size is the flushed
                    // fragment bytes, which do not include the 8-byte prefix.
                    ProcessDescriptor.FileSizes.Offsite.LatestSizeUpdatedPlaintext = fileSizeToWrite;
                    ProcessDescriptor.FileSizes.Offsite.LatestSizeUpdatedTreated = realTotalBytesWritten;
                }
                else
                {
                    ProcessDescriptor.FileSizes.Primary.LatestSizeUpdatedPlaintext = fileSizeToWrite;
                    ProcessDescriptor.FileSizes.Primary.LatestSizeUpdatedTreated = realTotalBytesWritten;
                }

                FilterTrace(MethodBase.GetCurrentMethod().Name, "Cleanup complete.");
            }

            /// <summary>
            /// Copies WorkingBuffer after any bytes already held and writes the batch once it
            /// reaches 2 MB; with finalTail set, it writes whatever is held instead. InternalOffset
            /// is below 2 MB before each copy, so a fragment of up to 6 MB always fits in the 8 MB
            /// buffer. Buffer.BlockCopy throws if a larger one would overrun it.
            /// </summary>
            protected virtual void HandleFragment(bool finalTail = false)
            {
                if (finalTail)
                {
                    FilterTrace("DoWork", "Checking tail bytes: internal offset = " + InternalOffset);

                    // On the tail call nothing is written if the last flush left the buffer empty.
                    if (InternalOffset > 0)
                    {
                        realTotalBytesWritten += InternalOffset;
                        Stream.Write(OutputBuffer, 0, InternalOffset);
                        InternalOffset = 0;
                    }

                    FilterTrace("DoWork", "Returning final tail handle fragment");
                    return;
                }

                Buffer.BlockCopy(WorkingBuffer, 0, OutputBuffer, InternalOffset, WorkingBuffer.Length);
                InternalOffset += WorkingBuffer.Length;

                // With 1 MB fragments, the second copy brings InternalOffset to 2 MB, both are
                // written in one call and the offset resets. A 3 MB fragment is flushed as soon as
                // it is copied.
                if (InternalOffset >= 2 * 1024 * 1024)
                {
                    realTotalBytesWritten += InternalOffset;
                    Stream.Write(OutputBuffer, 0, InternalOffset);
                    InternalOffset = 0;
                }
            }

            protected override int DoWork()
            {
                WorkingBuffer = InQueue.Dequeue();

                if (WorkingBuffer != null)
                {
                    // The prefix goes straight to Stream, bypassing OutputBuffer and
                    // realTotalBytesWritten.
                    if (!WroteFileSize)
                    {
                        WroteFileSize = true;

                        FilterTrace("DoWork", "Writing file size: " + fileSizeToWrite);

                        Stream.Write(BitConverter.GetBytes(fileSizeToWrite), 0, sizeof(long));
                    }

                    HandleFragment(false);
                }
                else
                {
                    // The held tail is flushed before BreakLoop is set, so bytes buffered below
                    // the 2 MB mark still reach the file.
                    HandleFragment(true);
                    BreakLoop = true;
                }

                return (int)Stream.GetBytesWritten();
            }
        }

        /// <summary>
        /// Opens and writes exactly as the plain writer does. Its Cleanup only closes the stream,
        /// so it sets no end of file, no write time and no FileSizes entry.
        /// </summary>
        public class LocalSimpleRestore : LocalSimpleWritePlain
        {
            public LocalSimpleRestore(ProcessDescriptor processDescriptor, PipeDescriptor pipeDescriptor) : base(
                processDescriptor, pipeDescriptor)
            {
            }

            internal override void Cleanup()
            {
                FilterTrace(MethodBase.GetCurrentMethod().Name, "Entered filter cleanup...");
                Stream?.Close();
                FilterTrace(MethodBase.GetCurrentMethod().Name, "Cleanup complete.");
            }
        }
    }
}
