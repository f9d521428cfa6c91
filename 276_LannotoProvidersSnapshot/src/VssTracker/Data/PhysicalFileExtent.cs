/*
 * Lists a file's extents as physical byte positions by sending FSCTL_GET_RETRIEVAL_POINTERS
 * through DeviceIoControl. Cluster numbers are turned into byte offsets using the caller's
 * bytes-per-cluster and base offset. On its first MoveNext the enumerator reads the file size; it
 * then fetches a batch of extents starting at a virtual cluster number and yields one
 * PhysicalFileExtent per extent. Each extent's virtual start is the previous extent's end, so
 * startingvcn carries the position across extents and across batches. Extents with no cluster on
 * disk come out with physical offset -1, which IsAllocated reports as false.
 */
using System;
using System.ComponentModel;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using Microsoft.Win32.SafeHandles;

using Lannoto.Providers.Snapshot.VssTracker.Providers;


namespace Lannoto.Providers.Snapshot.VssTracker.Data
{
    internal struct PhysicalFileExtent
    {
        public long VirtualOffset;
        public long Length;
        public long PhysicalOffset;


        /// <summary>
        /// Unallocated extents carry -1 as their physical offset, so any non-negative offset counts
        /// as allocated.
        /// </summary>
        public bool IsAllocated
        {
            get { return PhysicalOffset >= 0; }
        }


        public PhysicalFileExtent(long virtualOffset, long length, long physicalOffset)
        {
            VirtualOffset = virtualOffset;
            Length = length;
            PhysicalOffset = physicalOffset;
        }
    }

    internal class RetrievalPointersEnumerable : IEnumerable, IEnumerable<PhysicalFileExtent>
    {
        private readonly SafeFileHandle fileHandle;
        private readonly int bytespercluster;
        /// <summary>
        /// Byte offset added to every converted cluster position; it is passed unchanged to each
        /// enumerator.
        /// </summary>
        private readonly long pointerbase;

        public RetrievalPointersEnumerable(SafeFileHandle fileHandle, int bytespercluster, long pointerbase)
        {
            this.fileHandle = fileHandle;
            this.bytespercluster = bytespercluster;
            this.pointerbase = pointerbase;
        }


        public IEnumerator<PhysicalFileExtent> GetEnumerator()
        {
            return new AllocatedRangesEnumerator(this.fileHandle, this.bytespercluster, this.pointerbase);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return new AllocatedRangesEnumerator(this.fileHandle, this.bytespercluster, this.pointerbase);
        }


        private class AllocatedRangesEnumerator : IEnumerator<PhysicalFileExtent>, IDisposable, IEnumerator
        {
            private readonly SafeFileHandle fileHandle;
            private readonly int bytespercluster;
            private readonly long pointerbase;

            private PhysicalFileExtent current;

            private bool ended;

            private bool repeat;

            /// <summary>
            /// Output buffer size: one 16-byte header plus 4096 bytes of extents.
            /// </summary>
            private const int buffersize = 4096 + 16;

            /// <summary>
            /// The header takes 16 bytes (a uint padded before a long) and each extent takes 16
            /// bytes, so this holds (4112 - 16) / 16 = 256 extents, which is as many as one reply
            /// can carry.
            /// </summary>
            private readonly unsafe retrieval_pointers_buffer_extent[] extents = new retrieval_pointers_buffer_extent[(4096 + 16 - sizeof(retrieval_pointers_buffer_header)) / sizeof(retrieval_pointers_buffer_extent)];

            private int index;

            /// <summary>
            /// Virtual cluster where the next extent starts; it serves as the query input and
            /// advances to each extent's NextVcn.
            /// </summary>
            private long startingvcn;

            private uint extentsToRead;

            private long length;

            private bool first;

            public unsafe AllocatedRangesEnumerator(SafeFileHandle fileHandle, int bytespercluster, long pointerbase)
            {
                this.fileHandle = fileHandle;
                this.bytespercluster = bytespercluster;
                this.pointerbase = pointerbase;
                Reset();
            }


            public PhysicalFileExtent Current
            {
                get { return current; }
            }

            object IEnumerator.Current
            {
                get { return current; }
            }


            public void Dispose()
            {
            }

            public unsafe bool MoveNext()
            {
                if (this.ended)
                {
                    return false;
                }

                if (this.first)
                {
                    this.length = NativeMethods.GetFileSize(this.fileHandle);
                    this.first = false;
                }

                long extentlcn;
                long numbytesincurrentextent;
                long extentpos;
                long proposedvirtualoffset;

                if (this.index >= this.extentsToRead)
                {
                    if (this.repeat)
                    {
                        long currentvcn = this.startingvcn;

                        uint readBytes;
                        fixed (byte* outBufferPtr = new byte[buffersize])
                        {
                            // The input is the virtual cluster to start from. The reply begins
                            // with a header giving the starting cluster of the first returned
                            // extent and the number of extents.
                            if (!NativeMethods.DeviceIoControl(this.fileHandle, NativeMethods.IoControlCode.FSCTL_GET_RETRIEVAL_POINTERS, 
                                &currentvcn, sizeof(long), outBufferPtr, buffersize, &readBytes, null))
                            {
                                int err = Marshal.GetLastWin32Error();

                                // This error code ends the enumeration with no exception.
                                if (err == 38)
                                {
                                    this.repeat = false;
                                    this.ended = true;
                                    return false;
                                }

                                // Other failures throw. This one code is tolerated and leaves
                                // repeat true, so after this batch a new query starts at the last
                                // NextVcn.
                                if (err != 234)
                                {
                                    throw new Win32Exception(err, "An error occurred while fetching retrieval pointers");
                                }
                            }
                            else
                            {
                                this.repeat = false;
                            }

                            retrieval_pointers_buffer_header* header = (retrieval_pointers_buffer_header*) outBufferPtr;
                            this.startingvcn = header->StartingVcn;
                            this.extentsToRead = header->ExtentCount;

                            // A reply with no extents throws instead of ending the enumeration.
                            if (extentsToRead == 0)
                            {
                                throw new Exception();
                            }

                            // Extents begin directly after the header struct, and they are copied
                            // out before the pinned buffer is released.
                            retrieval_pointers_buffer_extent* currextent = (retrieval_pointers_buffer_extent*) (header + 1);

                            for (int i = 0; i < this.extentsToRead; i++)
                            {
                                this.extents[i] = currextent[i];
                            }

                            this.index = 0;
                        }
                    }
                    else
                    {
                        this.ended = true;
                        return false;
                    }
                }

                // The cluster count is this extent's end minus the point where the previous extent
                // ended.
                long numClustersInCurrentExtent = this.extents[this.index].NextVcn - this.startingvcn;
                extentlcn = this.extents[this.index].Lcn;
                extentpos = this.startingvcn * this.bytespercluster;
                numbytesincurrentextent = numClustersInCurrentExtent * this.bytespercluster;
                proposedvirtualoffset = extentpos + numbytesincurrentextent;
                // An extent that reaches past the file size is trimmed to end there. For example,
                // with 4096-byte clusters, a length of 10000 and an extent spanning clusters 0 to
                // 3, the 12288 bytes shrink to 10000.
                if (proposedvirtualoffset > this.length)
                {
                    numbytesincurrentextent -= (proposedvirtualoffset - this.length);
                }

                // An Lcn of -1 stays -1. Otherwise, for example, Lcn 100 with 4096-byte clusters
                // and pointerbase 0 gives physical offset 409600.
                this.current = new PhysicalFileExtent(extentpos, numbytesincurrentextent, extentlcn == -1 ? -1 : extentlcn * this.bytespercluster + this.pointerbase);

                this.startingvcn = this.extents[this.index].NextVcn;

                this.index++;

                return true;
            }

            public void Reset()
            {
                this.ended = false;
                this.repeat = true;
                this.index = 0;
                this.startingvcn = 0;
                this.extentsToRead = 0;
                this.first = true;
                this.length = -1;
            }


            private struct retrieval_pointers_buffer_header
            {
                public uint ExtentCount;
                public long StartingVcn;
            }

            private struct retrieval_pointers_buffer_extent
            {
                public long NextVcn;
                public long Lcn;
            }
        }
    } 
}
