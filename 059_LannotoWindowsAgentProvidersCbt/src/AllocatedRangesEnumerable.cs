/*
 * Enumerates the allocated byte ranges of a file as VssTrackerRange values by issuing
 * FSCTL_QUERY_ALLOCATED_RANGES on a handle the caller supplies. The enumerable only holds the
 * handle. Each GetEnumerator call builds a separate enumerator with its own 256-entry output
 * buffer and its own query window. The enumerator pages through results lazily: it refills its
 * buffer when drained, returns one range per MoveNext, and moves the query start to the end of
 * each returned range so the next refill resumes after it. The file size is read once, on the
 * first MoveNext after construction or Reset.
 */
namespace Lannoto.WindowsAgent.Providers.Cbt
{
    using System.Collections;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Runtime.InteropServices;
    using Microsoft.Win32.SafeHandles;
    using Lannoto.WindowsAgent.Contracts.Data.Cbt;

    internal class AllocatedRangesEnumerable : IEnumerable, IEnumerable<VssTrackerRange>
    {
        /// <summary>
        /// The handle is not owned here: neither the enumerable nor its enumerators close it, so
        /// the caller must keep it open for the whole enumeration and dispose of it afterwards.
        /// </summary>
        private readonly SafeFileHandle fileHandle;

        public AllocatedRangesEnumerable(SafeFileHandle fileHandle)
        {
            this.fileHandle = fileHandle;
        }

        /// <summary>
        /// Each call returns an independent enumerator that starts at offset zero, so two loops
        /// over the same instance query the file separately.
        /// </summary>
        public IEnumerator<VssTrackerRange> GetEnumerator()
        {
            return new AllocatedRangesEnumerator(this.fileHandle);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return new AllocatedRangesEnumerator(this.fileHandle);
        }

        private class AllocatedRangesEnumerator : IEnumerator<VssTrackerRange>
        {
            /// <summary>
            /// Output buffer for the ioctl, sized to 4096 bytes: 4096 divided by 16 bytes per entry
            /// gives 256 ranges per call.
            /// </summary>
            private readonly unsafe FileAllocatedRangeBuffer[] buffer;
            private readonly SafeFileHandle fileHandle;
            private VssTrackerRange current;
            private bool ended;
            /// <summary>
            /// True while the file system may still hold ranges beyond those already buffered; it
            /// is cleared when a query succeeds outright or reports end of file.
            /// </summary>
            private bool repeat;
            /// <summary>
            /// Position of the next buffered entry to return; when index reaches maxIndex, the
            /// buffer must be refilled before anything else is returned.
            /// </summary>
            private int index;
            private int maxIndex;

            /// <summary>
            /// Input for the next query: the start offset, and the number of bytes from that offset
            /// to end of file.
            /// </summary>
            private FileAllocatedRangeBuffer allocatedrangebuffer;
            /// <summary>
            /// File size, or -1 until the first MoveNext reads it; the first flag selects that
            /// one-time read.
            /// </summary>
            private long length;
            private bool first;

            public unsafe AllocatedRangesEnumerator(SafeFileHandle fileHandle)
            {
                this.buffer = new FileAllocatedRangeBuffer[4096 / sizeof(FileAllocatedRangeBuffer)];

                this.fileHandle = fileHandle;

                this.Reset();
            }

            public VssTrackerRange Current
            {
                get
                {
                    return this.current;
                }
            }

            object IEnumerator.Current
            {
                get
                {
                    return this.current;
                }
            }

            /// <summary>
            /// There is nothing to release: the buffer is managed and the handle belongs to the
            /// caller.
            /// </summary>
            public void Dispose()
            {
            }

            public unsafe bool MoveNext()
            {
                if (this.ended)
                {
                    return false;
                }

                // only do this the first time we are called, otherwise we slow down need repeats..
                if (this.first)
                {
                    // The first window covers the whole file, because Reset set its offset to
                    // zero.
                    this.allocatedrangebuffer.Length = this.length = NativeMethods.GetFileSize(this.fileHandle);

                    this.first = false;
                }

                if (this.index >= this.maxIndex)
                {
                    if (this.repeat)
                    {
                        FileAllocatedRangeBuffer b = this.allocatedrangebuffer;
                        uint nOutBufferSize;
                        bool ioctl;

                        // The output array is pinned only for the call itself. The input is a
                        // local copy, so passing its address is valid.
                        fixed (FileAllocatedRangeBuffer* lpOutBuffer = buffer)
                        {
                            ioctl = NativeMethods.DeviceIoControl(
                                this.fileHandle,
                                NativeMethods.IoControlCode.FSCTL_QUERY_ALLOCATED_RANGES,
                                &b,
                                (uint)sizeof(FileAllocatedRangeBuffer),
                                lpOutBuffer,
                                (uint)(this.buffer.Length * sizeof(FileAllocatedRangeBuffer)),
                                out nOutBufferSize,
                                null);
                        }

                        // When the error is more data, the buffer holds a full batch and repeat
                        // stays true, so the next refill continues where this one stopped. Any
                        // other error except end of file is thrown.
                        if (!ioctl)
                        {
                            int error = Marshal.GetLastWin32Error();

                            // ERROR_HANDLE_EOF: no more ranges
                            if (error == 38)
                            {
                                this.repeat = false;
                                this.ended = true;
                                return false;
                            }

                            // ERROR_MORE_DATA
                            if (error != 234)
                            {
                                throw new Win32Exception(error, "An error occurred while fetching retrieval pointers");
                            }
                        }
                        else
                        {
                            // Success means every remaining range fitted, so no further query
                            // follows this batch.
                            this.repeat = false;
                        }

                        this.index = 0;

                        // nOutBufferSize counts bytes written; for example, 48 bytes gives 3
                        // entries.
                        this.maxIndex = (int)nOutBufferSize / sizeof(FileAllocatedRangeBuffer);

                        // do we have data? not sure if this is possible
                        if (this.maxIndex == 0)
                        {
                            this.ended = true;
                            return false;
                        }
                    }
                    else
                    {
                        // The final batch has been fully returned and no more data was signalled.
                        this.ended = true;
                        return false;
                    }
                }

                // Moves the next query window to just past this range. For example, a range at 0
                // with length 65536 makes the next query start at 65536 and cover the file length
                // minus 65536 bytes. This lets a more-data refill resume instead of returning the
                // same ranges again.
                this.allocatedrangebuffer.FileOffset = this.buffer[this.index].FileOffset + this.buffer[this.index].Length;
                this.allocatedrangebuffer.Length = this.length - this.allocatedrangebuffer.FileOffset;

                this.current = new VssTrackerRange(this.buffer[this.index].FileOffset, this.buffer[this.index].Length);

                this.index++;

                return true;
            }

            /// <summary>
            /// Restores the state of a new enumerator, including a fresh file-size read on the next
            /// MoveNext, so a reset enumeration starts again from offset zero.
            /// </summary>
            public void Reset()
            {
                this.allocatedrangebuffer = new FileAllocatedRangeBuffer()
                {
                    FileOffset = 0
                };

                this.index = 0;
                this.maxIndex = 0;
                this.repeat = true;
                this.ended = false;
                this.current = default(VssTrackerRange);

                this.length = -1;
                this.first = true;
            }

            // from winioctl.h
            private struct FileAllocatedRangeBuffer
            {
                /// <summary>
                /// The two 64-bit fields make each entry 16 bytes; both the buffer sizing and the
                /// entry count depend on that size.
                /// </summary>
                public long FileOffset;
                public long Length;
            }
        }
    }
}
