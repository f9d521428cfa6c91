/*
 * Serves unmanaged memory that is released all at once, never per allocation. Alloc bumps a
 * pointer through 64 KB blocks from Marshal.AllocHGlobal, each headed by a link to the next block.
 * A request that does not fit the current block and exceeds 256 bytes gets its own block in a
 * second linked list. Empty frees both lists and resets the pool for reuse; Dispose and the
 * finalizer call it.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Lannoto.WindowsAgent.Providers.NTFSParser
{
    [DesignerCategory("")]
    public class PoolHelper : IDisposable
    {
        const uint CHUNK_SIZE = 64 * 1024;
        const uint CHUNK_LARGE_ALLOC_SIZE = 256;
        struct Chunk
        {
            unsafe public Chunk* Next;
        }
        struct LargeAllocation
        {
            unsafe public LargeAllocation* Next;
        }

        /// <summary>
        /// Head and tail of the block list; new blocks are appended at the tail.
        /// </summary>
        unsafe Chunk* ChunkStart;
        unsafe Chunk* ChunkLast;
        /// <summary>
        /// Free range inside the newest block; null until the first block exists.
        /// </summary>
        unsafe byte* _Front;
        unsafe byte* _End;
        unsafe LargeAllocation* LargeAllocationStart;
        unsafe LargeAllocation* LargeAllocationLast;

        unsafe public PoolHelper()
        {
            ChunkStart = null;
            ChunkLast = null;
            _Front = null;
            _End = null;

            LargeAllocationStart = null;
            LargeAllocationLast = null;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            Empty();
        }

        ~PoolHelper()
        {
            Dispose(false);
        }

        unsafe public void Empty()
        {
            Chunk* nextChunk;
            for (Chunk* chunk = ChunkStart; chunk != null; chunk = nextChunk)
            {
                // Next is read first because the header lives inside the memory being freed.
                // Pointers returned by Alloc become invalid here.
                nextChunk = chunk->Next;
                Marshal.FreeHGlobal(new IntPtr(chunk));
            }
            LargeAllocation* nextLargeAlloc;
            for (LargeAllocation* largeAlloc = LargeAllocationStart; largeAlloc != null; largeAlloc = nextLargeAlloc)
            {
                nextLargeAlloc = largeAlloc->Next;
                Marshal.FreeHGlobal(new IntPtr(largeAlloc));
            }

            ChunkStart = null;
            ChunkLast = null;
            _Front = null;
            _End = null;

            LargeAllocationStart = null;
            LargeAllocationLast = null;
        }

        unsafe private void AddChunk()
        {
            Chunk* newChunk = (Chunk*)(Marshal.AllocHGlobal((IntPtr)CHUNK_SIZE));
            if (ChunkStart != null)
                ChunkLast->Next = newChunk;
            else
                ChunkStart = newChunk;
            newChunk->Next = null;
            ChunkLast = newChunk;
            // Usable space starts past the header, so a block holds 64 KB minus the header size.
            _Front = (byte*)(newChunk + 1);
            _End = (byte*)(newChunk) + CHUNK_SIZE;
        }
        unsafe private void* LargeAllocationAlloc(ulong size)
        {
            LargeAllocation* newLargeAloc = (LargeAllocation*)(Marshal.AllocHGlobal((IntPtr)(long)(SafeUIntPtrHelper.Add((ulong)sizeof(LargeAllocation), size))));
            if (LargeAllocationStart != null)
                LargeAllocationLast->Next = newLargeAloc;
            else
                LargeAllocationStart = newLargeAloc;
            newLargeAloc->Next = null;
            LargeAllocationLast = newLargeAloc;
            // The caller's bytes follow the header, so the returned pointer skips it.
            return (void*)(newLargeAloc + 1);
        }
        unsafe public void* Alloc(ulong size)
        {
            size = SafeUIntPtrHelper.Ceil8(size);

            // Null bounds make the first call take this branch; a request ending exactly at _End
            // also counts as not fitting.
            if (SafeUIntPtrHelper.Add((ulong)_Front, size) >= (ulong)_End)
            {
                // With 100 bytes left, a 512-byte request gets its own block, while a 200-byte one
                // starts a new block and abandons those 100 bytes.
                if (size > CHUNK_LARGE_ALLOC_SIZE)
                {
                    return LargeAllocationAlloc(size);
                }
                AddChunk();
            }

            void* result = _Front;
            _Front += size;
            return result;
        }
    }
}
