/*
 * Keeps a bounded in-memory hash table that maps 16-byte keys to a raw data file id and offset.
 * Records are kept sorted inside 2048-byte blocks carved from 16 MiB chunks, with one primary
 * block per bucket (lh) and chained overflow blocks (ov); each header and record can carry a
 * CRC-8. Public calls take a shared operation lock plus a per-bucket bit lock. They escalate to an
 * exclusive lock to add or free overflow blocks, to split one bucket once load passes 80%, or to
 * prune about a fifth of the records when the memory cap blocks growth. The whole state can be
 * saved to, and loaded from, a compressed file.
 */
using Lannoto.Base.Streams;
using Lannoto.Contracts.Data.DataTransfer.Dedup;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.Deduplication.Utils;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

using static System.BitConverter;

namespace Lannoto.Providers.Deduplication.Stores.Databases {
    /// <summary>
    /// Record layout (29 bytes): 0-15 key, 16 access counter saturating at 255, 17 day byte from
    /// GetAgeByte, 18-19 raw data file id, 20-27 file offset whose bit 63 flags a failed sanity
    /// check, 28 CRC-8. Block header (19 bytes): 0-7 next overflow address or long.MaxValue at
    /// chain end, 8-15 parent address (bit 63 set when the parent is an overflow block), 16-17
    /// record count, 18 CRC-8. All multi-byte fields are little-endian via Conv.
    /// </summary>
    public class HashDB : IDisposable {

        /// <summary>
        /// Fixed little-endian conversions: every GetBytes and To* call flips bytes only on
        /// big-endian hosts, so in-block fields and saved files have one layout on every platform;
        /// the debugger steps over these helpers.
        /// </summary>
        [DebuggerStepThrough]
        private static class Conv {
            /// <summary>
            /// Swaps bytes pairwise from both ends of [offset, offset + length); for length 8 at
            /// offset 0 it swaps 0 with 7, 1 with 6, 2 with 5 and 3 with 4.
            /// </summary>
            private static void ReverseRegion(byte[] data, int offset, int length) {
                for (int x = offset, y = offset + length - 1; x < y; x++, y--) {
                    var temp = data[y];
                    data[y] = data[x];
                    data[x] = temp;
                }
            }

            public static byte[] GetBytes(ulong x) {
                var ret = BitConverter.GetBytes(x);
                if (!IsLittleEndian) ReverseRegion(ret, 0, 8);
                return ret;
            }

            /// <summary>
            /// On big-endian hosts the 8 bytes are reversed in place so BitConverter reads them in
            /// host order, then reversed back, so the caller's array is unchanged once the call
            /// returns.
            /// </summary>
            public static ulong ToUInt64(byte[] x, int offset) {
                if (!IsLittleEndian) ReverseRegion(x, offset, 8);
                ulong ret = BitConverter.ToUInt64(x, offset);
                if (!IsLittleEndian) ReverseRegion(x, offset, 8);
                return ret;
            }

            public static byte[] GetBytes(long x) {
                var ret = BitConverter.GetBytes(x);
                if (!IsLittleEndian) ReverseRegion(ret, 0, 8);
                return ret;
            }

            public static long ToInt64(byte[] x, int offset) {
                if (!IsLittleEndian) ReverseRegion(x, offset, 8);
                long ret = BitConverter.ToInt64(x, offset);
                if (!IsLittleEndian) ReverseRegion(x, offset, 8);
                return ret;
            }

            public static byte[] GetBytes(int x) {
                var ret = BitConverter.GetBytes(x);
                if (!IsLittleEndian) ReverseRegion(ret, 0, 4);
                return ret;
            }

            public static int ToInt32(byte[] x, int offset) {
                if (!IsLittleEndian) ReverseRegion(x, offset, 4);
                int ret = BitConverter.ToInt32(x, offset);
                if (!IsLittleEndian) ReverseRegion(x, offset, 4);
                return ret;
            }

            public static byte[] GetBytes(uint x) {
                var ret = BitConverter.GetBytes(x);
                if (!IsLittleEndian) ReverseRegion(ret, 0, 4);
                return ret;
            }

            public static uint ToUInt32(byte[] x, int offset) {
                if (!IsLittleEndian) ReverseRegion(x, offset, 4);
                uint ret = BitConverter.ToUInt32(x, offset);
                if (!IsLittleEndian) ReverseRegion(x, offset, 4);
                return ret;
            }

            public static byte[] GetBytes(ushort x) {
                var ret = BitConverter.GetBytes(x);
                if (!IsLittleEndian) ReverseRegion(ret, 0, 2);
                return ret;
            }

            public static ushort ToUInt16(byte[] x, int offset) {
                if (!IsLittleEndian) ReverseRegion(x, offset, 2);
                ushort ret = BitConverter.ToUInt16(x, offset);
                if (!IsLittleEndian) ReverseRegion(x, offset, 2);
                return ret;
            }

            public static byte[] GetBytes(short x) {
                var ret = BitConverter.GetBytes(x);
                if (!IsLittleEndian) ReverseRegion(ret, 0, 2);
                return ret;
            }

            public static short ToInt16(byte[] x, int offset) {
                if (!IsLittleEndian) ReverseRegion(x, offset, 2);
                short ret = BitConverter.ToInt16(x, offset);
                if (!IsLittleEndian) ReverseRegion(x, offset, 2);
                return ret;
            }

            public static byte[] GetBytes(float x) {
                var ret = BitConverter.GetBytes(x);
                if (!IsLittleEndian) ReverseRegion(ret, 0, 4);
                return ret;
            }

            public static float ToSingle(byte[] x, int offset) {
                if (!IsLittleEndian) ReverseRegion(x, offset, 4);
                float ret = BitConverter.ToSingle(x, offset);
                if (!IsLittleEndian) ReverseRegion(x, offset, 4);
                return ret;
            }

            public static byte[] GetBytes(double x) {
                var ret = BitConverter.GetBytes(x);
                if (!IsLittleEndian) ReverseRegion(ret, 0, 8);
                return ret;
            }

            public static double ToDouble(byte[] x, int offset) {
                if (!IsLittleEndian) ReverseRegion(x, offset, 8);
                double ret = BitConverter.ToDouble(x, offset);
                if (!IsLittleEndian) ReverseRegion(x, offset, 8);
                return ret;
            }

            public static byte[] GetBytes(char x) {
                var ret = BitConverter.GetBytes(x);
                if (!IsLittleEndian) ReverseRegion(ret, 0, 2);
                return ret;
            }

            public static char ToChar(byte[] x, int offset) {
                if (!IsLittleEndian) ReverseRegion(x, offset, 2);
                char ret = BitConverter.ToChar(x, offset);
                if (!IsLittleEndian) ReverseRegion(x, offset, 2);
                return ret;
            }

            /// <summary>
            /// A bool is a single byte, so no byte order applies.
            /// </summary>
            public static byte[] GetBytes(bool x) {
                return BitConverter.GetBytes(x);
            }

            public static bool ToBoolean(byte[] x, int offset) {
                return BitConverter.ToBoolean(x, offset);
            }
        }

        /// <summary>
        /// Hands out fixed-size blocks at rising byte addresses from a list of 16 MiB chunks,
        /// working as a stack: blocks are added and removed only at the top. An address splits into
        /// chunk index (address &gt;&gt; 24) and offset (address &amp; chunkmask); for example
        /// 0x1000800 is chunk 1, offset 0x800. The two callbacks check header and record checksums
        /// on access and during serialization.
        /// </summary>
        private class BlockMemoryManager {
            private readonly List<byte[]> chunkdata;
            /// <summary>
            /// Count of allocated chunks; public so HashDB can log it.
            /// </summary>
            public int Chunks;
            /// <summary>
            /// Byte address of the next free block, always a multiple of blocksize; every block
            /// below it is in use.
            /// </summary>
            private long location;
            private readonly ILogProvider logger;

            private readonly Action<byte[], int> headerCRC;
            private readonly Action<byte[], int> dataCRC;

            public long BlockCount {
                get {
                    // Blocks in use; for example a location of 3 MiB gives 3145728 >> 11 = 1536.
                    return location >> blocklog2;
                }
            }

            /// <summary>
            /// Bytes held by allocated chunks, for example 3 chunks give 50331648.
            /// </summary>
            public long MemoryUsage {
                get {
                    return Chunks * (long)chunksize;
                }
            }

            public BlockMemoryManager(Action<byte[], int> headerCRC, Action<byte[], int> dataCRC, ILogProvider logger) {
                this.logger = logger;
                // Null callbacks become no-ops, so GetBlock and the serializers can call them
                // without checks.
                this.headerCRC = headerCRC ?? ((x, y) => { });
                this.dataCRC = dataCRC ?? ((x, y) => { });
                chunkdata = new List<byte[]>();
            }

            /// <summary>
            /// Reserves the block at location. A new chunk is allocated only when location has run
            /// past the last chunk, and only if the caller's budget (maximumMemoryUsage -
            /// currentMemoryUsage) still has a whole chunk free. Otherwise it returns false with
            /// addr -1 and leaves location unchanged. memoryUsageDelta reports the 16 MiB the
            /// caller must add to its own tally. The block's bytes are not initialized here.
            /// </summary>
            public bool AddBlock(out byte[] buffer, out int bufferoffset, out long addr, long maximumMemoryUsage,
                long currentMemoryUsage, out int memoryUsageDelta) {
                memoryUsageDelta = 0;
                // For example, with Chunks = 2 and location = 32 MiB, location >> 24 is 2, so a
                // third chunk is needed.
                if (location >> chunklog2 >= Chunks) {
                    if (maximumMemoryUsage - currentMemoryUsage < chunksize) {
                        addr = -1;
                        buffer = null;
                        bufferoffset = -1;
                        return false;
                    }
                    buffer = new byte[chunksize];
                    chunkdata.Add(buffer);
                    memoryUsageDelta = chunksize;
                    Chunks++;
                } else {
                    // The chunk already exists (possibly the spare kept by RemoveBlock), so the
                    // block may still hold bytes from an earlier use.
                    buffer = chunkdata[(int)(location >> chunklog2)];
                }
                bufferoffset = (int)(location & chunkmask);
                addr = location;
                location += blocksize;
                return true;
            }

            /// <summary>
            /// Pops the top block and returns the change in chunk memory (0 or -chunksize) for the
            /// caller's tally. A chunk is dropped only when the new location is at or below the
            /// start of the second-to-last chunk, so one empty chunk stays allocated past the chunk
            /// holding location. For example, with Chunks = 3 and location falling to 16 MiB, chunk
            /// 2 is removed; at 16 MiB + 2048 nothing is freed.
            /// </summary>
            public long RemoveBlock() {
                location -= blocksize;
                if (location > (Chunks - 2) * chunksize) return 0;
                chunkdata.RemoveAt((int)((location >> chunklog2) + 1));
                Chunks--;
                return -chunksize;
            }

            /// <summary>
            /// Maps a byte address to its chunk and offset and checks the header checksum on every
            /// access, so a corrupted header throws before the caller uses it. No range check is
            /// made beyond the list index.
            /// </summary>
            [DebuggerStepThrough]
            public void GetBlock(long blockaddr, out byte[] buffer, out int bufferoffset) {
                buffer = chunkdata[(int)(blockaddr >> chunklog2)];
                bufferoffset = (int)(blockaddr & chunkmask);
                headerCRC(buffer, bufferoffset);
            }

            /// <summary>
            /// Returns the address of the top block (location - blocksize), which FreeOVBlocks
            /// moves into freed slots. With no block in use, the chunk index is -1 and the list
            /// lookup throws.
            /// </summary>
            public long GetLastBlock(out byte[] buffer, out int bufferoffset) {
                var ret = location - blocksize;
                buffer = chunkdata[(int)(ret >> chunklog2)];
                bufferoffset = (int)(ret & chunkmask);
                headerCRC(buffer, bufferoffset);

                return ret;
            }

            /// <summary>
            /// Writes Chunks (4 bytes) and location (8 bytes), then each in-use block as its
            /// 19-byte header followed by recordCount * 29 record bytes, so the unused tail of a
            /// block is not stored. Headers and records are checksum-checked before they are
            /// written, and the last chunk is walked only up to location.
            /// </summary>
            public void Serialize(Stream s) {
                Log(System.Reflection.MethodBase.GetCurrentMethod(), null, "chunks:                   {0}", Chunks);
                Log(System.Reflection.MethodBase.GetCurrentMethod(), null, "location:                 {0}", location);
                s.Write(Conv.GetBytes(Chunks), 0, 4);
                s.Write(Conv.GetBytes(location), 0, 8);
                for (long i = 0; i < Chunks; i++) {
                    var buffer = chunkdata[(int)i];
                    var start = i << chunklog2;
                    var end = start + chunksize;
                    if (end > location) end = location;
                    // Number of in-use blocks in this chunk: 8192 for a full chunk, fewer for the
                    // last one, whose end is clipped to location.
                    var blocks = (end - start) >> blocklog2;
                    int bufferoffset = 0;
                    for (int j = 0; j < blocks; j++) {
                        headerCRC(buffer, bufferoffset);
                        s.Write(buffer, bufferoffset, blockHeaderLength);
                        var recordCount = Conv.ToUInt16(buffer, bufferoffset + recordKeyLength);
                        var bufferoffset2 = bufferoffset + blockHeaderLength;
                        for (int x = 0; x < recordCount; x++) {
                            dataCRC(buffer, bufferoffset2);
                            bufferoffset2 += recordLength;
                        }
                        // Only used records are written; a block with 0 records contributes just
                        // its 19 header bytes.
                        s.Write(buffer, bufferoffset + blockHeaderLength, recordCount * recordLength);
                        bufferoffset += blocksize;
                    }
                }
                Log(System.Reflection.MethodBase.GetCurrentMethod(), null, "finished MemoryManager serialization");
            }

            /// <summary>
            /// Reverses Serialize: it reads the 12-byte count header, then rebuilds each chunk
            /// block by block, checking every header and record checksum as it goes. The unused
            /// tail of each block stays zero in the freshly allocated chunk.
            /// </summary>
            public void Deserialize(Stream s) {
                var bytes = new byte[12];
                // A Read that returns fewer bytes than requested is treated as a truncated file
                // and is not retried.
                if (s.Read(bytes, 0, 12) != 12) throw new Exception("Failed to load header");
                Chunks = Conv.ToInt32(bytes, 0);
                location = Conv.ToInt64(bytes, 4);
                Log(System.Reflection.MethodBase.GetCurrentMethod(), null, "chunks:                   {0}", Chunks);
                Log(System.Reflection.MethodBase.GetCurrentMethod(), null, "location:                 {0}", location);
                chunkdata.Clear();
                for (long i = 0; i < Chunks; i++) {
                    var buffer = new byte[chunksize];
                    var start = i << chunklog2;
                    var end = start + chunksize;
                    if (end > location) end = location;
                    var blocks = (end - start) >> blocklog2;
                    int bufferoffset = 0;
                    for (int j = 0; j < blocks; j++) {
                        if (s.Read(buffer, bufferoffset, blockHeaderLength) !=
                            blockHeaderLength) throw new Exception("unexpected end of file");
                        headerCRC(buffer, bufferoffset);
                        // Record bytes to read for this block; for example 10 records take 290
                        // bytes.
                        var recordsize = Conv.ToUInt16(buffer, bufferoffset + recordKeyLength) * (int)recordLength;
                        var bufferoffset2 = bufferoffset + blockHeaderLength;
                        if (s.Read(buffer, bufferoffset2, recordsize) != recordsize) throw new Exception("unexpected end of file");
                        var count = Conv.ToUInt16(buffer, bufferoffset + recordKeyLength);
                        for (int x = 0; x < count; x++) {
                            dataCRC(buffer, bufferoffset2);
                            bufferoffset2 += recordLength;
                        }

                        bufferoffset += blocksize;
                    }

                    chunkdata.Add(buffer);
                }
                Log(System.Reflection.MethodBase.GetCurrentMethod(), null, "finished MemoryManager deserialization");
            }

            /// <summary>
            /// Trace logging that never throws. When a format string is given only the formatted
            /// text is traced; the exception object is passed on only when fmt is null.
            /// </summary>
            private void Log(MethodBase method, Exception ex, string fmt, params object[] data) {
                try {
                    if (ex == null) {
                        if (fmt != null) logger.Trace(this, method, string.Format(fmt, data));
                    } else {
                        if (fmt != null) logger.Trace(this, method, string.Format(fmt, data));
                        else logger.Trace(this, method, ex);
                    }
                } catch { }
            }
        }

        /// <summary>
        /// Two-word shift-xor generator with two roles. Seeded from a key by HashKey, it yields
        /// that key's fixed bit stream for choosing a bucket. As pruneRNG, it supplies the random
        /// draws for partial pruning, and its state is saved with the table.
        /// </summary>
        private struct RNG {
            public ulong State0;
            public ulong State1;

            public RNG(ulong s0, ulong s1) {
                State0 = s0;
                State1 = s1;
            }

            /// <summary>
            /// Advances the state with shifts of 23, 17 and 26 and returns the new second word plus
            /// the old second word; the same seed always gives the same sequence.
            /// </summary>
            public ulong Next() {
                ulong s1 = State0;
                ulong s0 = State1;
                State0 = s0;
                s1 ^= s1 << 23;
                State1 = s1 ^ s0 ^ (s1 >> 17) ^ (s0 >> 26);
                return State1 + s0;
            }
        }

        private const int blocklog2 = 11; //block size - 2048 bytes
        private const int chunklog2 = 24; //chunk size - 16 megabytes
        /// <summary>
        /// Record and key sizes; the class comment gives the byte layout.
        /// </summary>
        private const int recordLength = 29;
        private const int recordKeyLength = 16;
        /// <summary>
        /// Load factor: a split starts once recordCount exceeds this share of capacity.
        /// </summary>
        private const double occupancy = 0.8;
        /// <summary>
        /// 32 MiB, which is exactly the 16384 primary blocks that Initialize creates (16384 * 2048
        /// bytes = two chunks); hence the lower bound on maximumMemory.
        /// </summary>
        private const long initialMemory = 32L * 1024 * 1024;
        /// <summary>
        /// Share of recordCount that Prune aims to remove.
        /// </summary>
        private const double minPrunePercentage = 0.2;
        /// <summary>
        /// Written into saved files and checked on load.
        /// </summary>
        private const byte versionNumber = 2;

        /// <summary>
        /// 8-byte next address, 8-byte parent address, 2-byte record count, 1-byte checksum.
        /// </summary>
        private const int blockHeaderLength = 19;
        private const int blocksize = 1 << blocklog2;
        private const int chunksize = 1 << chunklog2;
        private const int blocksizemask = blocksize - 1;
        private const int chunkmask = chunksize - 1;
        /// <summary>
        /// Lookup table for a reflected, table-driven CRC-8 built from the constant shown. table[0]
        /// is 0 and CRC8 applies no final xor, so running CRC8 over data plus its stored checksum
        /// byte gives 0. That is how the Verify methods and FindKeyInBlock check a header or record
        /// in one pass.
        /// </summary>
        private static readonly byte[] crc8Table = Enumerable.Range(0, 256).Select(x => Enumerable.Repeat<byte>(0, 8).
            Aggregate((byte)x, (a, b) => (a & 1) == 1 ? (byte)((a >> 1) ^ 0xE7) : (byte)(a >> 1))).ToArray();
        /// <summary>
        /// Little-endian bytes of long.MaxValue, copied into a next or parent field to mark the end
        /// of a chain.
        /// </summary>
        private static readonly byte[] endofchainvaluebytes = Conv.GetBytes(long.MaxValue);
        private const long endofchainvalue = long.MaxValue;
        /// <summary>
        /// (2048 - 19) / 29 = 69 records per block; 2001 bytes hold records and 28 are slack.
        /// </summary>
        private const int recordsperblock = (blocksize - blockHeaderLength) / recordLength;
        /// <summary>
        /// Bit 63 marks a parent address that refers to an overflow block, or, in a record's offset
        /// field, a failed sanity check; addresses and validated offsets do not use it.
        /// </summary>
        private const long ovflagbit = 1L << 63;
        private const long ovflagmask = ~ovflagbit;
        /// <summary>
        /// Buckets per band at expansion level 0; Initialize starts with two bands (16384 primary
        /// blocks).
        /// </summary>
        private const long initialBlockCount = 8192;
        /// <summary>
        /// Layout of llock: bit 63 disposed, bit 62 exclusive holder, the lower bits count shared
        /// operation-lock holders.
        /// </summary>
        private const long disposedLockBit = long.MinValue;
        private const long writeLockBit = 1L << 62;
        /// <summary>
        /// Number of Sleep(0) spins a waiter makes before falling back to Sleep(1).
        /// </summary>
        private const uint sleepThreshold = 100;
        private const int lockSleepValue = 1;

        private long maximumMemory;
        /// <summary>
        /// Source of pruning draws; it starts at (1, 0) and is saved with the table.
        /// </summary>
        private RNG pruneRNG;
        /// <summary>
        /// Primary bucket blocks: bucket n lives at byte address n &lt;&lt; 11.
        /// </summary>
        private BlockMemoryManager lh;
        /// <summary>
        /// Overflow blocks chained off buckets; FreeOVBlocks keeps them packed below the store's
        /// location.
        /// </summary>
        private BlockMemoryManager ov;
        private long llock;
        /// <summary>
        /// Position within a band of the next bucket to split; positions below it already have
        /// currentExpansion + 1 bands.
        /// </summary>
        private long nextSplitPosition;
        /// <summary>
        /// 69 times the number of primary and overflow blocks allocated.
        /// </summary>
        private long capacity;
        /// <summary>
        /// Updated with Interlocked because inserts and deletes in different buckets run together
        /// under the shared lock.
        /// </summary>
        private long recordCount;
        /// <summary>
        /// Chunk bytes held by both stores, checked against maximumMemory before any chunk is
        /// allocated.
        /// </summary>
        private long memoryUsage;
        /// <summary>
        /// One bit per primary bucket, 64 per long: bucket n uses bit n &amp; 63 of word n &gt;&gt;
        /// 6.
        /// </summary>
        private long[] bucketLocks;
        /// <summary>
        /// Bands per position at the current level (2 or 3 between splits). When it reaches 4 it
        /// drops back to 2 and expansionLevel rises, because four bands of the old size equal two
        /// bands of the new size.
        /// </summary>
        private byte currentExpansion;
        private byte expansionLevel;
        /// <summary>
        /// When false, CRC8 returns 0, so every stored checksum is 0 and every check passes.
        /// </summary>
        private readonly bool errorDetectionEnabled;
        private readonly ILogProvider logger;

        /// <summary>
        /// Folds bytes [offset, offset + length) into current, which starts at 0xFF by default.
        /// </summary>
        private byte CRC8(byte[] buffer, int offset, int length, byte current = 0xFF) {
            if (!errorDetectionEnabled) return 0;
            for (int i = offset; i < offset + length; i++) current = HashDB.crc8Table[current ^ buffer[i]];
            return current;
        }

        /// <summary>
        /// Runs CRC8 over all 19 header bytes including the stored checksum; a correct header gives
        /// 0 (see crc8Table).
        /// </summary>
        private void VerifyBlockHeaderChecksum(byte[] buffer, int offset) {
            if (!errorDetectionEnabled) return;
            if (CRC8(buffer, offset, HashDB.blockHeaderLength) == 0) return;
            throw new CorruptedStateException("data structure corruption detected");
        }

        private void VerifyRecordChecksum(byte[] buffer, int offset) {
            if (!errorDetectionEnabled) return;
            if (CRC8(buffer, offset, HashDB.recordLength) == 0) return;
            throw new CorruptedStateException("data corruption detected");
        }

        /// <summary>
        /// Changes the cap under the exclusive lock; values below 32 MiB throw before any lock is
        /// taken. If memoryUsage already fits under the new cap, the data is kept and false is
        /// returned. Otherwise Initialize discards every record and rebuilds the empty table, and
        /// true is returned.
        /// </summary>
        public bool SetMaximumMemory(long newMaximumMemory) {
            if (newMaximumMemory < HashDB.initialMemory) throw new Exception("cannot set maximum memory to less than " + HashDB.initialMemory);
            AcquireOperationLock();
            // If escalation throws, either the shared lock is still held or it has been put back,
            // so the finally releases the shared lock in both cases.
            bool releaseOpLockInstead = true;
            try {
                EscalateOperationLockToExclusiveLock();
                releaseOpLockInstead = false;
                maximumMemory = newMaximumMemory;
                if (newMaximumMemory >= memoryUsage) return false;
                Initialize();
                return true;
            } finally {
                if (releaseOpLockInstead) ReleaseOperationLock();
                else ReleaseExclusiveLock();
            }
        }

        /// <summary>
        /// Takes a shared slot by CAS-incrementing the count in llock. It spins with Sleep(0) while
        /// an exclusive holder is present or the CAS races, and throws ObjectDisposedException once
        /// the disposed bit is set. Any number of callers may hold it at once.
        /// </summary>
        private void AcquireOperationLock() {
            while (true) {
                var currentState = Interlocked.Read(ref llock);
                if ((currentState & HashDB.disposedLockBit) != 0) throw new ObjectDisposedException("HashDB");
                if ((currentState & HashDB.writeLockBit) != 0) {
                    Thread.Sleep(0);
                    continue;
                }
                // The CAS fails if llock changed since it was read; the loop starts over so the
                // disposed and exclusive bits are checked again.
                if (Interlocked.CompareExchange(ref llock, currentState + 1, currentState) != currentState) {
                    Thread.Sleep(0);
                    continue;
                }
                break;
            }
        }

        private void ReleaseOperationLock() {
            Interlocked.Decrement(ref llock);
        }

        /// <summary>
        /// Turns the caller's shared lock into the exclusive lock. If no one holds the exclusive
        /// bit, it claims the bit, waits for other shared holders to drain and returns false: no
        /// other exclusive section ran in between, so the chains the caller read are unchanged. If
        /// another thread holds the bit, it gives up its count, waits, claims the bit, drains and
        /// returns true: the table may have changed, so Write and Delete search again.
        /// </summary>
        private bool EscalateOperationLockToExclusiveLock() {
            uint numSleeps = HashDB.sleepThreshold;
            long currentState;

            while (true) {
                currentState = Interlocked.Read(ref llock);
                if ((currentState & HashDB.disposedLockBit) != 0) throw new ObjectDisposedException("HashDB");

                if ((currentState & HashDB.writeLockBit) == 0) {
                    // (count - 1) | writeLockBit gives up the caller's own shared count in the
                    // same step that claims exclusivity.
                    if (Interlocked.CompareExchange(ref llock, currentState - 1 | HashDB.writeLockBit, currentState) != currentState) {
                        Thread.Sleep(0);
                        continue;
                    }
                    // Waits for the remaining shared counts to reach zero, switching from Sleep(0)
                    // to Sleep(1) after 100 tries.
                    while ((Interlocked.Read(ref llock) & ~(HashDB.disposedLockBit | HashDB.writeLockBit)) != 0) {
                        if (numSleeps == 0) Thread.Sleep(HashDB.lockSleepValue);
                        else {
                            numSleeps--;
                            Thread.Sleep(0);
                        }
                    }
                    return false;
                }
                // Another thread is exclusive: the shared count is dropped so that thread's drain
                // can finish, and this thread waits for the bit to clear.
                if (Interlocked.CompareExchange(ref llock, currentState - 1, currentState) != currentState) {
                    Thread.Sleep(0);
                    continue;
                }
                break;
            }

            while (true) {
                currentState = Interlocked.Read(ref llock);
                if ((currentState & HashDB.disposedLockBit) != 0) {
                    // The caller's shared count is put back before throwing, because the caller's
                    // finally releases a shared lock in this case.
                    Interlocked.Increment(ref llock);
                    throw new ObjectDisposedException("HashDB");
                }
                if ((currentState & HashDB.writeLockBit) != 0) {
                    if (numSleeps == 0) Thread.Sleep(HashDB.lockSleepValue);
                    else {
                        numSleeps--;
                        Thread.Sleep(0);
                    }
                    continue;
                }
                // Claims the bit; after a lost race the spin budget is reset.
                if (Interlocked.CompareExchange(ref llock, currentState | HashDB.writeLockBit, currentState) != currentState) {
                    Thread.Sleep(0);
                    numSleeps = HashDB.sleepThreshold;
                    continue;
                }
                break;
            }

            numSleeps = HashDB.sleepThreshold;
            while ((Interlocked.Read(ref llock) & ~(HashDB.disposedLockBit | HashDB.writeLockBit)) != 0) {
                if (numSleeps == 0) Thread.Sleep(HashDB.lockSleepValue);
                else {
                    numSleeps--;
                    Thread.Sleep(0);
                }
            }
            return true;
        }

        /// <summary>
        /// Clears only bit 62 with a CAS loop, leaving the disposed bit and any shared counts
        /// unchanged.
        /// </summary>
        private void ReleaseExclusiveLock() {
            while (true) {
                var currentState = Interlocked.Read(ref llock);
                if (Interlocked.CompareExchange(ref llock, currentState & ~HashDB.writeLockBit, currentState)
                    != currentState) Thread.Sleep(0);
                else break;
            }
        }

        /// <summary>
        /// Sets this bucket's bit in bucketLocks, spinning while another thread holds it. For
        /// example, address 0x2A0800 is bucket 1345, bit 1 of word 21. If an exclusive request
        /// appears, the caller's shared count is dropped and retaken (which waits for that holder)
        /// and false is returned, because the table may have grown and the key's bucket must be
        /// recomputed.
        /// </summary>
        private bool AcquireBucketLock(long addr) {
            addr >>= blocklog2;
            long t = (long)1 << (int)(addr & 63);
            addr >>= 6;

            while (true) {
                // Checked on every spin: an escalating thread may hold this very bucket bit while
                // waiting for shared counts to drain, so keeping the count here would leave both
                // threads waiting.
                if ((Interlocked.Read(ref llock) & writeLockBit) != 0) {
                    Interlocked.Decrement(ref llock);
                    try {
                        AcquireOperationLock();
                    } catch {
                        // If retaking throws (disposed), the count is restored so the caller's
                        // finally can release it without making the count negative.
                        Interlocked.Increment(ref llock);
                        throw;
                    }

                    return false;
                }
                var currentState = Interlocked.Read(ref bucketLocks[addr]);
                if ((currentState & t) != 0) {
                    Thread.Sleep(0);
                    continue;
                }
                if (Interlocked.CompareExchange(ref bucketLocks[addr], currentState | t, currentState) != currentState) {
                    Thread.Sleep(0);
                    continue;
                }
                break;
            }
            return true;
        }

        /// <summary>
        /// Clears the bucket's bit with a CAS loop, because other bits in the same word can change
        /// at the same time.
        /// </summary>
        private void ReleaseBucketLock(long addr) {
            addr >>= blocklog2;
            long t = ~((long)1 << (int)(addr & 63));
            addr >>= 6;

            while (true) {
                var currentState = Interlocked.Read(ref bucketLocks[addr]);
                if (Interlocked.CompareExchange(ref bucketLocks[addr], currentState & t, currentState) != currentState) Thread.Sleep(0);
                else break;
            }
        }

        /// <summary>
        /// Sets the disposed bit so later lock attempts throw, then waits until all shared counts
        /// and any exclusive holder are gone.
        /// </summary>
        private void AbortAllOperations() {
            uint numSleeps = HashDB.sleepThreshold;
            while (true) {
                var currentState = Interlocked.Read(ref llock);
                if (Interlocked.CompareExchange(ref llock, currentState | HashDB.disposedLockBit, currentState) != currentState) Thread.Sleep(0);
                else break;
            }
            while ((Interlocked.Read(ref llock) & ~HashDB.disposedLockBit) != 0) {
                if (numSleeps == 0) Thread.Sleep(HashDB.lockSleepValue);
                else {
                    numSleeps--;
                    Thread.Sleep(0);
                }
            }
        }

        /// <summary>
        /// Under the exclusive lock, writes a fixed 93-byte header (layout constants, cap, prune
        /// RNG state, split state, counters, version), then the primary store and then the overflow
        /// store. Deserialize reads them back in that order at fixed offsets.
        /// </summary>
        private void Serialize(Stream s) {
            Log(MethodBase.GetCurrentMethod(), null, "acquiring operation lock");
            AcquireOperationLock();
            bool doOperationRelease = true;
            Log(MethodBase.GetCurrentMethod(), null, "acquired operation lock");
            try {
                Log(MethodBase.GetCurrentMethod(), null, "acquiring exclusive lock");
                EscalateOperationLockToExclusiveLock();
                doOperationRelease = false;
                Log(MethodBase.GetCurrentMethod(), null, "acquired exclusive lock");

                Log(MethodBase.GetCurrentMethod(), null, "blocklog2:                {0}", HashDB.blocklog2);
                Log(MethodBase.GetCurrentMethod(), null, "chunklog2:                {0}", HashDB.chunklog2);
                Log(MethodBase.GetCurrentMethod(), null, "recordLength:             {0}", HashDB.recordLength);
                Log(MethodBase.GetCurrentMethod(), null, "recordKeyLength:          {0}", HashDB.recordKeyLength);
                Log(MethodBase.GetCurrentMethod(), null, "occupancy:                {0}", HashDB.occupancy);
                Log(MethodBase.GetCurrentMethod(), null, "initialMemory:            {0}", HashDB.initialMemory);
                Log(MethodBase.GetCurrentMethod(), null, "minPrunePercentage:       {0}", HashDB.minPrunePercentage);
                Log(MethodBase.GetCurrentMethod(), null, "initialMemory:            {0}", HashDB.initialMemory);
                Log(MethodBase.GetCurrentMethod(), null, "maximumMemory:            {0}", maximumMemory);
                Log(MethodBase.GetCurrentMethod(), null, "pruneRNG.state0:          {0}", pruneRNG.State0);
                Log(MethodBase.GetCurrentMethod(), null, "pruneRNG.state1:          {0}", pruneRNG.State1);
                Log(MethodBase.GetCurrentMethod(), null, "nextSplitPosition:        {0}", nextSplitPosition);
                Log(MethodBase.GetCurrentMethod(), null, "capacity:                 {0}", capacity);
                Log(MethodBase.GetCurrentMethod(), null, "recordCount:              {0}", recordCount);
                Log(MethodBase.GetCurrentMethod(), null, "memoryUsage:              {0}", memoryUsage);
                Log(MethodBase.GetCurrentMethod(), null, "currentExpansion:         {0}", currentExpansion);
                Log(MethodBase.GetCurrentMethod(), null, "expansionLevel:           {0}", expansionLevel);
                Log(MethodBase.GetCurrentMethod(), null, "versionNumber:            {0}", HashDB.versionNumber);

                // Header offsets: 0 blocklog2, 1 chunklog2, 2 recordLength, 6 recordKeyLength, 10
                // occupancy, 18 initialMemory, 26 minPrunePercentage, 34 maximumMemory, 42 and 50
                // RNG state, 58 nextSplitPosition, 66 capacity, 74 recordCount, 82 memoryUsage, 90
                // currentExpansion, 91 expansionLevel, 92 version.
                s.WriteByte(HashDB.blocklog2);
                s.WriteByte(HashDB.chunklog2);
                s.Write(Conv.GetBytes(HashDB.recordLength), 0, 4);
                s.Write(Conv.GetBytes(HashDB.recordKeyLength), 0, 4);
                s.Write(Conv.GetBytes(HashDB.occupancy), 0, 8);
                s.Write(Conv.GetBytes(HashDB.initialMemory), 0, 8);
                s.Write(Conv.GetBytes(HashDB.minPrunePercentage), 0, 8);
                s.Write(Conv.GetBytes(maximumMemory), 0, 8);
                s.Write(Conv.GetBytes(pruneRNG.State0), 0, 8);
                s.Write(Conv.GetBytes(pruneRNG.State1), 0, 8);
                s.Write(Conv.GetBytes(nextSplitPosition), 0, 8);
                s.Write(Conv.GetBytes(capacity), 0, 8);
                s.Write(Conv.GetBytes(recordCount), 0, 8);
                s.Write(Conv.GetBytes(memoryUsage), 0, 8);
                s.WriteByte(currentExpansion);
                s.WriteByte(expansionLevel);
                s.WriteByte(HashDB.versionNumber);

                Log(MethodBase.GetCurrentMethod(), null, "Serializing lh blocks:");
                lh.Serialize(s);
                Log(MethodBase.GetCurrentMethod(), null, "Serializing ov blocks:");
                ov.Serialize(s);
                Log(MethodBase.GetCurrentMethod(), null, "Finished serialization");
            } finally {
                Log(MethodBase.GetCurrentMethod(), null, "releasing locks");
                if (doOperationRelease) ReleaseOperationLock();
                else ReleaseExclusiveLock();
                Log(MethodBase.GetCurrentMethod(), null, "released locks");
            }
        }

        /// <summary>
        /// Replaces the whole table from a stream under the exclusive lock. The stored layout
        /// constants and version must equal this build's values, or it throws. On any failure the
        /// table is rebuilt empty before the exception is rethrown, so a bad file does not leave a
        /// partly loaded table.
        /// </summary>
        private void Deserialize(Stream s) {
            Log(MethodBase.GetCurrentMethod(), null, "acquiring operation lock");
            AcquireOperationLock();
            bool doOperationRelease = true;
            Log(MethodBase.GetCurrentMethod(), null, "acquired operation lock");
            try {
                Log(MethodBase.GetCurrentMethod(), null, "acquiring exclusive lock");
                EscalateOperationLockToExclusiveLock();
                doOperationRelease = false;
                Log(MethodBase.GetCurrentMethod(), null, "acquired exclusive lock");
                var bytes = new byte[93];
                if (s.Read(bytes, 0, bytes.Length) != bytes.Length) throw new Exception("could not read file header");
                if (bytes[0] != HashDB.blocklog2) throw new Exception("block size does not match");
                if (bytes[1] != HashDB.chunklog2) throw new Exception("chunk size does not match");
                if (Conv.ToInt32(bytes, 2) != HashDB.recordLength) throw new Exception("record length does not match");
                if (Conv.ToInt32(bytes, 6) != HashDB.recordKeyLength) throw new Exception("record key length does not match");
                if (Conv.ToDouble(bytes, 10) != HashDB.occupancy) throw new Exception("occupancy does not match");
                if (Conv.ToInt64(bytes, 18) != HashDB.initialMemory) throw new Exception("initial memory does not match");
                if (Conv.ToDouble(bytes, 26) != HashDB.minPrunePercentage) throw new Exception("min prune percenteage does not match");
                // Only the layout constants and the version are validated; the other header fields
                // are taken as stored.
                if (bytes[92] != HashDB.versionNumber) throw new Exception("invalid version number in saved file");

                Log(MethodBase.GetCurrentMethod(), null, "blocklog2:                {0}", HashDB.blocklog2);
                Log(MethodBase.GetCurrentMethod(), null, "chunklog2:                {0}", HashDB.chunklog2);
                Log(MethodBase.GetCurrentMethod(), null, "recordLength:             {0}", HashDB.recordLength);
                Log(MethodBase.GetCurrentMethod(), null, "recordKeyLength:          {0}", HashDB.recordKeyLength);
                Log(MethodBase.GetCurrentMethod(), null, "occupancy:                {0}", HashDB.occupancy);
                Log(MethodBase.GetCurrentMethod(), null, "initialMemory:            {0}", HashDB.initialMemory);
                Log(MethodBase.GetCurrentMethod(), null, "minPrunePercentage:       {0}", HashDB.minPrunePercentage);
                Log(MethodBase.GetCurrentMethod(), null, "versionNumber:            {0}", HashDB.versionNumber);

                // The saved memoryUsage is checked against the cap currently set on this instance;
                // only after that check is maximumMemory replaced by the saved cap.
                memoryUsage = Conv.ToInt64(bytes, 82);
                Log(MethodBase.GetCurrentMethod(), null, "memoryUsage:              {0}", memoryUsage);
                if (memoryUsage > maximumMemory) throw new InsufficientMemoryException("db is too big for the current memory limit");
                maximumMemory = Conv.ToInt64(bytes, 34);
                pruneRNG.State0 = Conv.ToUInt64(bytes, 42);
                pruneRNG.State1 = Conv.ToUInt64(bytes, 50);
                nextSplitPosition = Conv.ToInt64(bytes, 58);
                capacity = Conv.ToInt64(bytes, 66);
                recordCount = Conv.ToInt64(bytes, 74);
                currentExpansion = bytes[90];
                expansionLevel = bytes[91];

                Log(MethodBase.GetCurrentMethod(), null, "initialMemory:            {0}", initialMemory);
                Log(MethodBase.GetCurrentMethod(), null, "maximumMemory:            {0}", maximumMemory);
                Log(MethodBase.GetCurrentMethod(), null, "pruneRNG.state0:          {0}", pruneRNG.State0);
                Log(MethodBase.GetCurrentMethod(), null, "pruneRNG.state1:          {0}", pruneRNG.State1);
                Log(MethodBase.GetCurrentMethod(), null, "nextSplitPosition:        {0}", nextSplitPosition);
                Log(MethodBase.GetCurrentMethod(), null, "capacity:                 {0}", capacity);
                Log(MethodBase.GetCurrentMethod(), null, "recordCount:              {0}", recordCount);
                Log(MethodBase.GetCurrentMethod(), null, "currentExpansion:         {0}", currentExpansion);
                Log(MethodBase.GetCurrentMethod(), null, "expansionLevel:           {0}", expansionLevel);

                Log(MethodBase.GetCurrentMethod(), null, "deserializing lh blocks");
                lh.Deserialize(s);
                Log(MethodBase.GetCurrentMethod(), null, "deserializing ov blocks");
                ov.Deserialize(s);

                Log(MethodBase.GetCurrentMethod(), null, "recreating bucket locks");
                // Bucket-lock words for the loaded primary block count, rounded up: 16384 blocks
                // need 256 words, 16385 need 257.
                long count = lh.BlockCount / 64;
                if ((lh.BlockCount % 64) != 0) count++;
                bucketLocks = new long[count];

                Log(MethodBase.GetCurrentMethod(), null, "deserialization finished successfully");
            } catch (Exception e) {
                Log(MethodBase.GetCurrentMethod(), e, "an error occurred while reading from the file. Reinitializing HashDB");
                // Runs while the exclusive lock is still held, before the finally releases it.
                Initialize();
                throw;
            } finally {
                Log(MethodBase.GetCurrentMethod(), null, "releasing locks");
                if (doOperationRelease) ReleaseOperationLock();
                else ReleaseExclusiveLock();
                Log(MethodBase.GetCurrentMethod(), null, "released locks");
            }
        }

        public long MaximumMemory {
            get {
                return maximumMemory;
            }
        }

        /// <summary>
        /// Read under the shared lock, so it throws ObjectDisposedException after Dispose.
        /// </summary>
        public long MemoryUsage {
            get {
                AcquireOperationLock();
                Log(MethodBase.GetCurrentMethod(), null, "acquired operation lock");
                try {
                    return memoryUsage;
                } finally {
                    Log(MethodBase.GetCurrentMethod(), null, "releasing locks");
                    ReleaseOperationLock();
                    Log(MethodBase.GetCurrentMethod(), null, "released locks");
                }
            }
        }

        /// <summary>
        /// Discards every record and rebuilds the empty 16384-bucket table under the exclusive
        /// lock; the memory cap is kept.
        /// </summary>
        public void Reset() {
            Log(MethodBase.GetCurrentMethod(), null, "acquiring operation lock");
            AcquireOperationLock();
            bool doOperationRelease = true;
            Log(MethodBase.GetCurrentMethod(), null, "acquired operation lock");
            try {
                Log(MethodBase.GetCurrentMethod(), null, "acquiring exclusive lock");
                EscalateOperationLockToExclusiveLock();
                doOperationRelease = false;
                Log(MethodBase.GetCurrentMethod(), null, "acquired exclusive lock");
                Initialize();
            } finally {
                Log(MethodBase.GetCurrentMethod(), null, "releasing locks");
                if (doOperationRelease) ReleaseOperationLock();
                else ReleaseExclusiveLock();
                Log(MethodBase.GetCurrentMethod(), null, "released locks");
            }
        }

        /// <summary>
        /// Registers Serialize as the adaptor's write method, then passes the adaptor, file name
        /// and compression choice to ChannelExpress.Compress with Math.Min(ProcessorCount, 8),
        /// which is 8 on a 16-core machine. The byte array Compress returns is passed back
        /// unchanged.
        /// </summary>
        public byte[] WriteToFile(string filename, CompressionAlgorithm compression) {
            Log(MethodBase.GetCurrentMethod(), null, "Saving HashDB to file:    {0}", filename);
            Log(MethodBase.GetCurrentMethod(), null, "Compression Algorithm:    {0}", compression);
            using (var adaptor = new StreamAdaptor(21)) {
                adaptor.SetWriteMethod(() => Serialize(adaptor));
                return ChannelExpress.Compress(adaptor, filename, Math.Min(Environment.ProcessorCount, 8),
                    compression, null, null, logger, true);
            }
        }

        /// <summary>
        /// Mirrors WriteToFile: the ChannelExpress.Decompress call is registered as the adaptor's
        /// write method, filling the adaptor from the file, while Deserialize consumes the adaptor.
        /// The decompressor's byte array result is captured by the lambda and returned.
        /// </summary>
        public byte[] ReadFromFile(string filename, CompressionAlgorithm compression) {
            byte[] ret = null;
            Log(MethodBase.GetCurrentMethod(), null, "Loading HashDB from file: {0}", filename);
            Log(MethodBase.GetCurrentMethod(), null, "Compression Algorithm:    {0}", compression);
            using (var adaptor = new StreamAdaptor(21)) {
                adaptor.SetWriteMethod(() => ret = ChannelExpress.Decompress(filename, adaptor, Math.Min(Environment.ProcessorCount, 8), compression,
                    null, null, logger, true));
                Deserialize(adaptor);
            }
            return ret;
        }

        /// <summary>
        /// Looks up a 16-byte key under the shared lock and its bucket lock. A hit is not
        /// read-only: it raises the access counter (up to 255), sets the day byte to today and
        /// rewrites the record checksum, which is why the bucket lock is taken. A miss returns
        /// NotPresent with the key copied.
        /// </summary>
        public BlockDedup LookupBlock(byte[] key) {
            try {
                if (key == null) throw new ArgumentNullException("key");
                if (key.Length != recordKeyLength) throw new ArgumentException("key");
                // Stays -1 unless Find has assigned the bucket address, so the finally releases a
                // bucket lock only if one was taken.
                long blockaddr = -1;
                AcquireOperationLock();
                try {
                    // SanityCheckCount starts at 0 and is overwritten on a hit.
                    var ret = new BlockDedup { PlaintextChecksum = new byte[recordKeyLength], SanityCheckCount = 0 };
                    Buffer.BlockCopy(key, 0, ret.PlaintextChecksum, 0, recordKeyLength);

                    var position = Find(key, 0, out blockaddr, out _, out _, out byte[] chunk, out int chunkoffset, true);
                    if (position < 0) {
                        ret.State = BlockDedup.Status.NotPresent;
                        return ret;
                    }

                    // Record offset: the header, then 29 bytes per earlier record; position 2 in a
                    // block at offset 0 starts at byte 77.
                    int recordoffset = chunkoffset + blockHeaderLength + recordLength * position;
                    byte age = chunk[recordoffset + recordKeyLength];
                    // Access counter plus one (saturating at 255), day byte refreshed, then the
                    // checksum over bytes 0-27 recomputed so later checks pass.
                    chunk[recordoffset + recordKeyLength] = age < 0xFF ? (byte)(age + 1) : age;
                    chunk[recordoffset + recordKeyLength + 1] = GetAgeByte();
                    chunk[recordoffset + recordLength - 1] = CRC8(chunk, recordoffset, recordLength - 1);
                    ret.State = BlockDedup.Status.Present;
                    ret.RawDataFileId = Conv.ToUInt16(chunk, recordoffset + recordKeyLength + 2);
                    ret.RawDataFileOffset = Conv.ToInt64(chunk, recordoffset + recordKeyLength + 4);

                    // Bit 63 of the stored offset is the failed-sanity flag written by TrackBlock;
                    // it is masked off so callers get the plain offset.
                    if ((ret.RawDataFileOffset & ovflagbit) != 0) {
                        ret.RawDataFileOffset &= ovflagmask;
                        ret.SanityCheckCount = BlockDedup.SanityCheckStatus.AllSanityCheckFailed;
                    } else ret.SanityCheckCount = BlockDedup.SanityCheckStatus.SanityCheckNotAttempted;
                    return ret;
                } finally {
                    if (blockaddr != -1) ReleaseBucketLock(blockaddr);
                    ReleaseOperationLock();
                }
            } catch {
                // Logs the key as hex, then rethrows the original exception.
                Log(MethodBase.GetCurrentMethod(), null, "ERROR");
                Log(MethodBase.GetCurrentMethod(), null, "key:        {0}", key == null ? "null" : BitConverter.ToString(key));
                throw;
            }
        }

        /// <summary>
        /// Validates the block and packs it into a 29-byte record (key, file id at byte 18, offset
        /// at byte 20 with bit 63 set when all sanity checks failed), then upserts it. Write fills
        /// in the access counter (byte 16), today's day byte (byte 17) and the checksum (byte 28).
        /// </summary>
        public void TrackBlock(BlockDedup block) {
            try {
                if (block == null) throw new ArgumentNullException("block");
                if (block.PlaintextChecksum == null) throw new Exception("block cannot have a null plaintext checksum");
                if (block.PlaintextChecksum.Length != recordKeyLength) throw new Exception("block plaintext checksum must be " + recordKeyLength + " bytes long");
                if (block.RawDataFileId < 0 || block.RawDataFileId > 0xFFFF) throw new Exception("raw data file id out of range");
                if (block.RawDataFileOffset < 0) throw new Exception("raw data file offset cannot be < 0");
                var record = new byte[recordLength];

                Buffer.BlockCopy(block.PlaintextChecksum, 0, record, 0, recordKeyLength);
                Buffer.BlockCopy(Conv.GetBytes((ushort)block.RawDataFileId), 0, record, 18, 2);
                // The offset was checked to be non-negative above, so bit 63 is free to carry the
                // flag.
                Buffer.BlockCopy(Conv.GetBytes(block.RawDataFileOffset |
                    (block.SanityCheckCount == BlockDedup.SanityCheckStatus.AllSanityCheckFailed ? 1L : 0) << 63), 0, record, 20, 8);

                // With overwrite true, an existing record for the key is replaced; it keeps its
                // access counter plus one and any flag already set.
                Write(record, true);
            } catch {
                Log(MethodBase.GetCurrentMethod(), null, "ERROR");
                if (block == null) Log(MethodBase.GetCurrentMethod(), null, "block:      null");
                else {
                    var sb = new System.Text.StringBuilder("BlockDedup\n");
                    block.LogTo(sb);
                    Log(MethodBase.GetCurrentMethod(), null, "block:      {0}", sb.ToString());
                }
                throw;
            }
        }

        /// <summary>
        /// Removes the key's record if present; a missing key is ignored without error.
        /// </summary>
        public void UntrackBlock(byte[] plaintextChecksum) {
            try {
                if (plaintextChecksum == null) throw new ArgumentNullException("plaintextChecksum");
                if (plaintextChecksum.Length != recordKeyLength) throw new Exception(string.Format("plaintext checksum must be {0} bytes long",
                    recordKeyLength));
                Delete(plaintextChecksum, false);
            } catch {
                Log(MethodBase.GetCurrentMethod(), null, "ERROR");
                Log(MethodBase.GetCurrentMethod(), null, "plaintext checksum: {0}", plaintextChecksum == null ? "null" : BitConverter.ToString(plaintextChecksum));
                throw;
            }
        }

        /// <summary>
        /// Removes the key's record only if its stored file id and offset (flag bit ignored) equal
        /// the given values; otherwise, or if the key is absent, nothing changes.
        /// </summary>
        public void UntrackBlockExact(byte[] plaintextChecksum, ushort rawDataFileID, long rawDataFileOffset) {
            try {
                if (rawDataFileOffset < 0) throw new Exception("raw data file offset cannot be < 0");
                if (plaintextChecksum == null) throw new ArgumentNullException("plaintextChecksum");
                if (plaintextChecksum.Length != recordKeyLength) throw new Exception(string.Format("plaintext checksum must be {0} bytes long",
                    recordKeyLength));
                DeleteExact(plaintextChecksum, rawDataFileID, rawDataFileOffset, false);
            } catch {
                Log(MethodBase.GetCurrentMethod(), null, "ERROR");
                Log(MethodBase.GetCurrentMethod(), null, "plaintext checksum:   {0}", plaintextChecksum == null ? "null" : BitConverter.ToString(plaintextChecksum));
                Log(MethodBase.GetCurrentMethod(), null, "raw data file id:     {0}", rawDataFileID);
                Log(MethodBase.GetCurrentMethod(), null, "raw data file offset: {0}", rawDataFileOffset);
                throw;
            }
        }

        /// <summary>
        /// Builds two 64-bit multiply-xor hashes over the 16 key bytes, one reading forwards and
        /// one backwards, and uses them as RNG state. Each key therefore gets a fixed bit stream,
        /// and GetBlockNumber maps it to the same bucket for the same table state.
        /// </summary>
        private static RNG HashKey(byte[] chunk, int chunkoffset) {
            ulong v0 = 0xCBF29CE484222325;
            ulong v1 = 0xCBF29CE484222325;
            for (int i = 0; i < recordKeyLength; i++) {
                v0 *= 0x100000001B3;
                v1 *= 0x100000001B3;
                v0 ^= chunk[chunkoffset + i];
                v1 ^= chunk[chunkoffset + recordKeyLength - i - 1];
            }
            return new RNG(v0, v1);
        }

        /// <summary>
        /// Maps a key to its primary bucket. The first draw picks one of the 16384 level-0 buckets.
        /// Each expansion level then uses two bits, moving the key up a band when they are 2 or 3,
        /// so after the loop ret lies in the first two bands of size blockRange = 8192 &lt;&lt;
        /// expansionLevel. Positions with three or four bands then make one more draw below that
        /// band count.
        /// </summary>
        private long GetBlockNumber(byte[] chunk, int chunkoffset) {
            var rng = HashKey(chunk, chunkoffset);
            long ret = (long)rng.Next() & 0x3FFF;
            long blockRange = 8192;
            int randIndex = 32;
            // rand holds 32 two-bit draws; randIndex counts how many remain before the next Next()
            // call.
            ulong rand = rng.Next();
            for (int i = 1; i <= expansionLevel; i++) {
                if (randIndex == 0) {
                    randIndex = 32;
                    rand = rng.Next();
                }
                byte c;
                // For example, at level 1 a level-0 bucket 5000 stays 5000 for bits 0 or 1 and
                // becomes 21384 or 29576 for bits 2 or 3.
                if ((c = (byte)(rand & 3)) >= 2) ret = c * blockRange + (ret & blockRange - 1);
                blockRange <<= 1;
                rand >>= 2;
                randIndex--;
            }
            // Positions below nextSplitPosition were split in this pass and so have one more band.
            // For example, at level 0 with currentExpansion 2 and nextSplitPosition 100, position
            // 50 has 3 bands: a draw of 3 is rejected and drawn again, 2 sends the key to 16434,
            // and 0 or 1 leaves it in place. Adding a band therefore moves keys only into the new
            // band, and four bands match the next level.
            byte ce = (ret & (blockRange - 1)) < nextSplitPosition ? (byte)(currentExpansion + 1) : currentExpansion;
            byte mce = ce;
            // With two bands the level loop alone decides the bucket.
            if (ce <= 2) return ret;
            byte c2;
            do {
                if (randIndex == 0) {
                    rand = rng.Next();
                    randIndex = 32;
                }
                c2 = (byte)(rand & 3);
                randIndex--;
                rand >>= 2;
            } while (c2 >= mce);
            if (c2 >= 2) ret = (ret & blockRange - 1) + blockRange * c2;
            return ret;
        }

        /// <summary>
        /// Adds one primary bucket and spreads the records of every bucket at position og_nsp over
        /// those buckets and the new one, under the exclusive lock. The split state is advanced
        /// first, so GetBlockNumber already returns the new mapping. Before any record moves, it
        /// allocates the new block and enough overflow blocks for the case where every record
        /// moves. If any allocation fails, all changes are undone and, when prune is set, Prune
        /// runs instead.
        /// </summary>
        private void SplitBlock(bool prune) {
            long og_nsp = nextSplitPosition;
            byte og_el = expansionLevel;
            byte og_ce = currentExpansion;
            // For example, at level 0 the split of position 8191 wraps nextSplitPosition to 0 and
            // raises currentExpansion from 2 to 3; after the pass with 3 bands it reaches 4, which
            // becomes 2 bands at level 1.
            nextSplitPosition++;
            if (nextSplitPosition >= initialBlockCount * (1L << expansionLevel)) {
                nextSplitPosition = 0;
                currentExpansion++;
            }
            if (currentExpansion >= 4) {
                currentExpansion = 2;
                expansionLevel++;
            }

            var chainbuildlist = new List<long>();

            // One past the last source bucket. The sources are og_nsp, og_nsp + B, and so on
            // (og_ce of them, B = 8192 << og_el). The table holds og_ce * B + og_nsp buckets, so
            // the new primary block lands exactly at endOfBuckets.
            long endOfBuckets = og_nsp + og_ce * initialBlockCount * (1L << og_el);

            ushort destRecordCount = 0;
            // The new primary block is also the first destination block.
            if (!AddBlock(out byte[] destBuffer, out int destBufferOffset, out long destBlockAddr)) {
                nextSplitPosition = og_nsp;
                expansionLevel = og_el;
                currentExpansion = og_ce;
                if (prune) Prune();
                return;
            }
            // Counts records, not bytes, across every source chain.
            long ovmemoryusageneeded = 0;
            for (long i = og_nsp; i < endOfBuckets; i += initialBlockCount * (1L << og_el)) {
                lh.GetBlock(i << blocklog2, out byte[] srcBuf, out int srcBufOff);
                ovmemoryusageneeded += Conv.ToUInt16(srcBuf, srcBufOff + recordKeyLength);
                long nxtsrc;
                while ((nxtsrc = Conv.ToInt64(srcBuf, srcBufOff)) != endofchainvalue) {
                    ov.GetBlock(nxtsrc, out srcBuf, out srcBufOff);
                    ovmemoryusageneeded += Conv.ToUInt16(srcBuf, srcBufOff + recordKeyLength);
                }
            }
            if (ovmemoryusageneeded > 0) {
                // Overflow blocks needed beyond the new primary block; for example 150 records
                // need ceil(150 / 69) = 3 blocks, minus the primary block, so 2.
                long ovblockcountrequired = ovmemoryusageneeded / recordsperblock;
                if (ovmemoryusageneeded % recordsperblock != 0) ovblockcountrequired++;
                ovblockcountrequired--;
                var bufToInit = destBuffer;
                int bufToInitOff = destBufferOffset;
                long tmpAddr = destBlockAddr;
                for (int i = 0; i < ovblockcountrequired; i++) {
                    // The first new block hangs off the new primary block (parent flag clear);
                    // later ones hang off the previous overflow block.
                    if (!AllocateOVBlock(tmpAddr, i > 0, out byte[] newBlkDataBuf, out int newBlkDataBufOff, out long newBlkAddr)) {
                        // Undo: collect the partial chain already linked from the new primary
                        // block, free it, pop the primary block and restore the split state.
                        long delblkaddr = Conv.ToInt64(destBuffer, destBufferOffset);
                        while (delblkaddr != endofchainvalue) {
                            chainbuildlist.Add(delblkaddr);
                            ov.GetBlock(delblkaddr, out var tmpbuf, out var tmpofs);
                            delblkaddr = Conv.ToInt64(tmpbuf, tmpofs);
                        }
                        FreeOVBlocks(chainbuildlist);
                        capacity -= recordsperblock;
                        memoryUsage += lh.RemoveBlock();
                        nextSplitPosition = og_nsp;
                        expansionLevel = og_el;
                        currentExpansion = og_ce;
                        if (prune) Prune();
                        return;
                    }
                    // Link the new block into the previous one and reseal that header's checksum.
                    Buffer.BlockCopy(Conv.GetBytes(newBlkAddr), 0, bufToInit, bufToInitOff, 8);
                    bufToInit[bufToInitOff + blockHeaderLength - 1] = CRC8(bufToInit, bufToInitOff, blockHeaderLength - 1);
                    bufToInit = newBlkDataBuf;
                    bufToInitOff = newBlkDataBufOff;
                    tmpAddr = newBlkAddr;
                }
            }
            for (long i = og_nsp; i < endOfBuckets; i += initialBlockCount * (1L << og_el)) {
                // Each source chain is rewritten in place. keepBuf and keepRecordCount trail the
                // read position srcBuf, so kept records always land in a block that has already
                // been read. The primary block is cut from its chain first; origSrcOVAddr walks
                // the original chain, while srcOVAddr marks the next original block free for reuse
                // as a keep block.
                lh.GetBlock(i << blocklog2, out byte[] keepBuf, out int keepBufOff);
                byte[] srcBuf = keepBuf;
                int srcBufOff = keepBufOff;
                ushort keepRecordCount = 0;
                long srcOVAddr = Conv.ToInt64(srcBuf, srcBufOff), origSrcOVAddr = srcOVAddr;

                Buffer.BlockCopy(endofchainvaluebytes, 0, keepBuf, keepBufOff, 8);
                keepBuf[keepBufOff + blockHeaderLength - 1] = CRC8(keepBuf, keepBufOff, blockHeaderLength - 1);
                while (true) {
                    ushort srcRecordCount = Conv.ToUInt16(srcBuf, srcBufOff + recordKeyLength);
                    // The source block's count is zeroed before its records are read, since the
                    // block may be reused as a keep block; its record bytes stay in place until
                    // overwritten.
                    srcBuf[srcBufOff + recordKeyLength] = 0;
                    srcBuf[srcBufOff + recordKeyLength + 1] = 0;
                    srcBuf[srcBufOff + blockHeaderLength - 1] = CRC8(srcBuf, srcBufOff, blockHeaderLength - 1);
                    int srcRecordOffset = srcBufOff + blockHeaderLength;
                    for (int srcRecord = 0; srcRecord < srcRecordCount; srcRecord++, srcRecordOffset += recordLength) {
                        var index = GetBlockNumber(srcBuf, srcRecordOffset);
                        // A result equal to i keeps the record in source bucket i; every other
                        // record goes to the new bucket's chain.
                        if (index == i) {
                            // Keep block full: reuse the next block of the original chain as the
                            // next keep block, link it in and cut the chain after it. The switch
                            // happens only when another record must be kept, after that record's
                            // block has been read.
                            if (keepRecordCount == recordsperblock) {
                                Buffer.BlockCopy(Conv.GetBytes(srcOVAddr), 0, keepBuf, keepBufOff, 8);
                                keepBuf[keepBufOff + blockHeaderLength - 1] = CRC8(keepBuf, keepBufOff, blockHeaderLength - 1);
                                ov.GetBlock(srcOVAddr, out keepBuf, out keepBufOff);
                                srcOVAddr = Conv.ToInt64(keepBuf, keepBufOff);
                                Buffer.BlockCopy(endofchainvaluebytes, 0, keepBuf, keepBufOff, 8);
                                keepBuf[keepBufOff + blockHeaderLength - 1] = CRC8(keepBuf, keepBufOff, blockHeaderLength - 1);
                                keepRecordCount = 0;
                            }
                            // Binary insertion keeps each block sorted, as FindKeyInBlock
                            // requires; source blocks are sorted only one by one.
                            var position = FindKeyInBlock(srcBuf, srcRecordOffset, keepRecordCount, keepBuf, keepBufOff);
                            AddRecordToBlock(keepBuf, keepBufOff, srcBuf, srcRecordOffset, -(position + 1), ref keepRecordCount);
                        } else {
                            // Destination block full: move to the next block of the pre-allocated
                            // chain.
                            if (destRecordCount == recordsperblock) {
                                destRecordCount = 0;
                                destBlockAddr = Conv.ToInt64(destBuffer, destBufferOffset);
                                ov.GetBlock(destBlockAddr, out destBuffer, out destBufferOffset);
                            }
                            var position = FindKeyInBlock(srcBuf, srcRecordOffset, destRecordCount, destBuffer, destBufferOffset);
                            AddRecordToBlock(destBuffer, destBufferOffset, srcBuf, srcRecordOffset, -(position + 1), ref destRecordCount);
                        }
                    }
                    // origSrcOVAddr was read before the block could be reused and overwritten, so
                    // the walk follows the original chain.
                    if (origSrcOVAddr == endofchainvalue) break;
                    ov.GetBlock(origSrcOVAddr, out srcBuf, out srcBufOff);
                    origSrcOVAddr = Conv.ToInt64(srcBuf, srcBufOff);
                }
                // Original overflow blocks not reused for kept records are queued for freeing.
                while (srcOVAddr != endofchainvalue) {
                    chainbuildlist.Add(srcOVAddr);
                    ov.GetBlock(srcOVAddr, out keepBuf, out keepBufOff);
                    srcOVAddr = Conv.ToInt64(keepBuf, keepBufOff);
                }
            }
            // Cut the pre-allocated destination chain after the block in use and queue the unused
            // rest for freeing.
            destBlockAddr = Conv.ToInt64(destBuffer, destBufferOffset);
            Buffer.BlockCopy(endofchainvaluebytes, 0, destBuffer, destBufferOffset, 8);
            destBuffer[destBufferOffset + blockHeaderLength - 1] = CRC8(destBuffer, destBufferOffset, blockHeaderLength - 1);
            while (destBlockAddr != endofchainvalue) {
                chainbuildlist.Add(destBlockAddr);
                ov.GetBlock(destBlockAddr, out destBuffer, out destBufferOffset);
                destBlockAddr = Conv.ToInt64(destBuffer, destBufferOffset);
            }
            FreeOVBlocks(chainbuildlist);
        }

        /// <summary>
        /// Unsigned byte-by-byte comparison of key with the record key at chunkoffset +
        /// recordIndex: -1 if key sorts first, 1 if it sorts after, 0 if equal.
        /// </summary>
        private static int CompareKeys(byte[] chunk, int chunkoffset, int recordIndex, byte[] key, int keyoffset) {
            for (int i = 0; i < recordKeyLength; i++) {
                if (key[i + keyoffset] < chunk[chunkoffset + i + recordIndex]) return -1;
                else if (key[i + keyoffset] > chunk[chunkoffset + i + recordIndex]) return 1;
            }
            return 0;
        }

        /// <summary>
        /// Binary search over the first blockRecordCount sorted records of a block. It returns the
        /// index on a hit, otherwise -(insertion index + 1). For example, searching D among A, C, E
        /// returns -3, and callers get insertion index 2 back with -(r + 1). Each probed record's
        /// checksum is checked, and a count of 0 returns -1 at once.
        /// </summary>
        private int FindKeyInBlock(byte[] key, int keyoffset, ushort blockRecordCount, byte[] chunk, int chunkoffset) {
            int max = blockRecordCount - 1;
            int min = 0;
            while (min <= max) {
                int mid = (min + ((max - min) >> 1));
                if (CRC8(chunk, chunkoffset + mid * recordLength + blockHeaderLength, recordLength) != 0)
                    throw new CorruptedStateException("data corruption detected");
                int comp = CompareKeys(chunk, chunkoffset, mid * recordLength + blockHeaderLength, key, keyoffset);
                if (comp == -1) {
                    max = mid - 1;
                } else if (comp == 1) {
                    min = mid + 1;
                } else {
                    return mid;
                }
            }
            return -(min + 1);
        }

        /// <summary>
        /// Inserts a 29-byte record at index, shifting later records up one slot, then rewrites the
        /// count and header checksum. The caller must ensure the block has a free slot (count below
        /// 69); nothing here checks it.
        /// </summary>
        private void AddRecordToBlock(byte[] chunk, int chunkoffset, byte[] record, int recordoffset, int index, ref ushort blockRecordCount) {
            int offset = index * recordLength + blockHeaderLength + chunkoffset;
            if (index < blockRecordCount) Buffer.BlockCopy(chunk, offset, chunk, (int)(offset + recordLength), (int)((blockRecordCount - index) * recordLength));
            Buffer.BlockCopy(record, (int)recordoffset, chunk, (int)offset, (int)recordLength);
            blockRecordCount++;
            chunk[chunkoffset + recordKeyLength] = (byte)(blockRecordCount & 0xff);
            chunk[chunkoffset + recordKeyLength + 1] = (byte)(blockRecordCount >> 8);
            chunk[chunkoffset + blockHeaderLength - 1] = CRC8(chunk, chunkoffset, blockHeaderLength - 1);
        }

        /// <summary>
        /// Shifts the records after index down one slot (none when index is the last), then
        /// rewrites the count and header checksum; the vacated last slot is not cleared.
        /// </summary>
        private void RemoveRecordFromBlock(byte[] chunk, int chunkoffset, int index, ref ushort blockRecordCount) {
            if (index < blockRecordCount - 1) {
                int offset = index * recordLength + blockHeaderLength + chunkoffset;
                Buffer.BlockCopy(chunk, (int)(offset + recordLength), chunk, (int)(offset), (int)((blockRecordCount - index - 1) * recordLength));
            }
            blockRecordCount--;
            chunk[chunkoffset + recordKeyLength] = (byte)(blockRecordCount & 0xff);
            chunk[chunkoffset + recordKeyLength + 1] = (byte)(blockRecordCount >> 8);
            chunk[chunkoffset + blockHeaderLength - 1] = CRC8(chunk, chunkoffset, blockHeaderLength - 1);
        }

        /// <summary>
        /// Locates a key: computes its bucket, repeating when AcquireBucketLock reports that the
        /// table changed, then binary-searches the primary block and each overflow block in chain
        /// order. A hit returns the index plus the chunk, offset and count of the block holding it.
        /// A miss returns the negative insertion result for the chain's last block. ovaddr is that
        /// block's overflow address, or long.MaxValue for the primary block.
        /// </summary>
        private int Find(byte[] key, int keyoffset, out long addr, out long ovaddr,
                out ushort blockRecordCount, out byte[] chunk, out int chunkoffset, bool acquirebucketlock) {
            long _addr;

            // addr is stored before the chain is walked, so if a checksum check throws, callers
            // still see the address and release the bucket lock.
            do { _addr = GetBlockNumber(key, keyoffset) << blocklog2; } while (acquirebucketlock && !AcquireBucketLock(_addr));
            addr = _addr;

            lh.GetBlock((long)addr, out chunk, out chunkoffset);
            long ovaddrtmp = Conv.ToInt64(chunk, chunkoffset);
            blockRecordCount = Conv.ToUInt16(chunk, chunkoffset + recordKeyLength);
            ovaddr = endofchainvalue;

            while (true) {
                int ret = FindKeyInBlock(key, keyoffset, blockRecordCount, chunk, chunkoffset);
                if (ret >= 0) return ret;
                if (ovaddrtmp == endofchainvalue) return ret;

                ov.GetBlock(ovaddrtmp, out chunk, out chunkoffset);
                ovaddr = ovaddrtmp;
                ovaddrtmp = Conv.ToInt64(chunk, chunkoffset);
                blockRecordCount = Conv.ToUInt16(chunk, chunkoffset + recordKeyLength);
            }
        }

        /// <summary>
        /// Scales today's zero-based day of the year onto 0-255 with a 24-bit fixed-point multiply:
        /// day index 0 gives 0, 182 gives 127 and 365 gives 255, and 365 * 11721075 still fits in a
        /// uint.
        /// </summary>
        private static byte GetAgeByte() {
            const uint multiplier = 11721075;
            return (byte)((uint)(DateTime.UtcNow.DayOfYear - 1) * multiplier >> chunklog2);
        }

        /// <summary>
        /// Upserts a record under the shared lock and the bucket lock. If the key is new and the
        /// chain's last block is full, it escalates to add an overflow block, pruning and searching
        /// again when memory runs out. If recordCount then exceeds 80% of capacity, it escalates
        /// (unless already exclusive) and splits one bucket. The data array is modified: counter,
        /// day byte, offset flag and checksum are filled in.
        /// </summary>
        private void Write(byte[] data, bool overwrite) {
            long firstaddr = -1;
            AcquireOperationLock();
            bool doOperationRelease = true;
            bool concretedatanow = false;

            // Byte 17 gets today's day byte on every insert and every overwrite.
            data[recordKeyLength + 1] = GetAgeByte();

            try {
                int position;
                long lastaddr;
                ushort blockRecordCount;
                byte[] chunk;
                int chunkoffset;
                long rc;

                while (true) {
                    position = Find(data, 0, out firstaddr, out lastaddr,
                        out blockRecordCount, out chunk, out chunkoffset, doOperationRelease);
                    // The search ends when the key exists or the last block has room; only a new
                    // key meeting a full last block needs a new overflow block.
                    if (position >= 0 || blockRecordCount != recordsperblock) break;

                    if (doOperationRelease) {
                        // If escalation had to wait, the chain may have changed: release the
                        // bucket lock and search again, now without bucket locks, since the
                        // exclusive holder runs alone.
                        concretedatanow = EscalateOperationLockToExclusiveLock();
                        if (concretedatanow) {
                            doOperationRelease = false;
                            ReleaseBucketLock(firstaddr);
                            firstaddr = -1;
                            continue;
                        }
                        // Escalated without waiting: the chain read above is still valid and the
                        // bucket lock is no longer needed.
                        ReleaseBucketLock(firstaddr);
                        doOperationRelease = false;
                    }

                    // The new block's parent is the last overflow block if there is one, else the
                    // primary block. Its address is linked into the old last block, and the record
                    // is inserted at index 0.
                    if (lastaddr != endofchainvalue ? AllocateOVBlock(lastaddr, true, out byte[] newChunk, out int newChunkOffset, out long naddr) :
                        AllocateOVBlock(firstaddr, false, out newChunk, out newChunkOffset, out naddr)) {
                        Buffer.BlockCopy(Conv.GetBytes(naddr), 0, chunk, chunkoffset, 8);
                        chunk[chunkoffset + blockHeaderLength - 1] = CRC8(chunk, chunkoffset, blockHeaderLength - 1);
                        chunk = newChunk;
                        chunkoffset = newChunkOffset;
                        blockRecordCount = 0;
                        position = -1;
                        break;
                    }
                    // No memory for a block: Prune drops records across all buckets, then the
                    // search repeats.
                    Prune();
                    firstaddr = -1;
                }

                if (position >= 0) {
                    if (!overwrite) throw new Exception("key already exists");
                    int recordoffset = chunkoffset + position * recordLength + blockHeaderLength;
                    byte age = chunk[recordoffset + recordKeyLength];
                    // The counter comes from the stored record plus one, saturating: 254 becomes
                    // 255, and 255 stays 255.
                    data[recordKeyLength] = age < 0xFF ? (byte)(age + 1) : age;
                    // The stored failed-sanity flag (bit 63) is ORed into the new offset, so a
                    // flag, once set, survives overwrites.
                    Buffer.BlockCopy(Conv.GetBytes((Conv.ToInt64(chunk, recordoffset + recordKeyLength + 4) & ovflagbit) | Conv.ToInt64(data, recordKeyLength + 4)), 0, data, recordKeyLength + 4, 8);
                    data[data.Length - 1] = CRC8(data, 0, recordLength - 1);
                    Buffer.BlockCopy(data, 0, chunk, recordoffset, recordLength);
                    rc = Interlocked.Read(ref recordCount);
                } else {
                    // A new record starts with access counter 0.
                    data[recordKeyLength] = 0;
                    data[data.Length - 1] = CRC8(data, 0, recordLength - 1);
                    AddRecordToBlock(chunk, chunkoffset, data, 0, -(position + 1), ref blockRecordCount);
                    rc = Interlocked.Increment(ref recordCount);
                }

                // For example, with 16384 blocks, capacity is 1130496 and the limit truncates to
                // 904396, so inserting the 904397th record starts a split.
                if (rc > (long)(capacity * occupancy)) {
                    if (doOperationRelease) {
                        concretedatanow = EscalateOperationLockToExclusiveLock();
                        doOperationRelease = false;
                    }

                    // A failed split may prune only when this call escalated without waiting.
                    SplitBlock(!concretedatanow);
                }
            } finally {
                // The bucket lock is released only while firstaddr holds an address; then either
                // the shared or the exclusive lock is released, depending on whether escalation
                // happened.
                if (firstaddr != -1) ReleaseBucketLock(firstaddr);
                if (doOperationRelease) ReleaseOperationLock();
                else ReleaseExclusiveLock();
            }
        }

        /// <summary>
        /// Removes a key's record under the shared lock and the bucket lock, then keeps the chain
        /// packed: each later block gives its last record to the block before it, so only the final
        /// block shrinks. If that leaves the final overflow block empty, the exclusive lock is
        /// taken to unlink and free it.
        /// </summary>
        private void Delete(byte[] key, bool failIfNotExists) {
            long firstaddr = -1;
            AcquireOperationLock();
            bool doOperationRelease = true;
            try {
                int ret = Find(key, 0, out firstaddr, out long lastaddr,
                    out ushort blockRecordCount, out byte[] chunk, out int chunkoffset, true);
                if (ret < 0) {
                    if (failIfNotExists) throw new Exception("tried to delete a nonexistent record");
                    else return;
                }
                RemoveRecordFromBlock(chunk, chunkoffset, ret, ref blockRecordCount);
                Interlocked.Decrement(ref recordCount);

                //collapse chain
                long ovaddr = Conv.ToInt64(chunk, chunkoffset);
                // For example, removing from the primary block of a chain primary, A, B moves A's
                // last record into the primary block and B's last record into A, so only B is one
                // record shorter.
                while (ovaddr != endofchainvalue) {
                    ov.GetBlock(ovaddr, out byte[] buffer, out int bufferoffset);
                    ushort obRecordCount = Conv.ToUInt16(buffer, bufferoffset + recordKeyLength);
                    int offset = (int)((obRecordCount - 1) * recordLength + bufferoffset + blockHeaderLength);
                    // The moved record is the next block's largest key; it goes in by binary
                    // search into the current block, which has just lost a record and so has room.
                    var index = -(FindKeyInBlock(buffer, offset, blockRecordCount, chunk, chunkoffset) + 1);
                    AddRecordToBlock(chunk, chunkoffset, buffer, offset, index, ref blockRecordCount);
                    RemoveRecordFromBlock(buffer, bufferoffset, (int)(obRecordCount - 1), ref obRecordCount);
                    chunk = buffer;
                    chunkoffset = bufferoffset;
                    blockRecordCount = obRecordCount;
                    ovaddr = Conv.ToInt64(chunk, chunkoffset);
                }

                lh.GetBlock(firstaddr, out chunk, out chunkoffset);
                while (true) {
                    ovaddr = Conv.ToInt64(chunk, chunkoffset);
                    if (ovaddr == endofchainvalue) break;
                    ov.GetBlock(ovaddr, out byte[] buffer, out int bufferoffset);
                    // Only the final block shrinks in the collapse, so an empty block found here
                    // ends the chain and is unlinked from its parent.
                    if (Conv.ToUInt16(buffer, bufferoffset + recordKeyLength) == 0) {
                        if (doOperationRelease) {
                            bool waited = EscalateOperationLockToExclusiveLock();
                            doOperationRelease = false;
                            // If escalation had to wait, the chain is read again from the primary
                            // block, because another exclusive section may have changed it.
                            if (waited) {
                                lh.GetBlock(firstaddr, out chunk, out chunkoffset);
                                continue;
                            }
                        }
                        Buffer.BlockCopy(endofchainvaluebytes, 0, chunk, chunkoffset, 8);
                        chunk[chunkoffset + blockHeaderLength - 1] = CRC8(chunk, chunkoffset, blockHeaderLength - 1);
                        FreeOVBlocks(new List<long> { ovaddr });
                        break;
                    }
                    chunk = buffer;
                    chunkoffset = bufferoffset;
                }
            } finally {
                if (firstaddr != -1) ReleaseBucketLock(firstaddr);
                if (doOperationRelease) ReleaseOperationLock();
                else ReleaseExclusiveLock();
            }
        }

        /// <summary>
        /// Same steps as Delete, run only when the stored file id and offset match the given
        /// values.
        /// </summary>
        private void DeleteExact(byte[] key, ushort rawDataFileID, long rawDataFileOffset, bool failIfNotExists) {
            long firstaddr = -1;
            AcquireOperationLock();
            bool doOperationRelease = true;
            try {
                int ret = Find(key, 0, out firstaddr, out long lastaddr,
                    out ushort blockRecordCount, out byte[] chunk, out int chunkoffset, true);
                if (ret < 0) {
                    if (failIfNotExists) throw new Exception("tried to delete a nonexistent record");
                    else return;
                }
                int recordoffset = chunkoffset + blockHeaderLength + recordLength * ret;
                long dataOffset = Conv.ToInt64(chunk, recordoffset + recordKeyLength + 4) & long.MaxValue;
                // The stored offset is compared with bit 63 masked off, so a flagged record still
                // matches its plain offset.
                if (Conv.ToUInt16(chunk, recordoffset + recordKeyLength + 2) != rawDataFileID || rawDataFileOffset != dataOffset) {
                    if (failIfNotExists) throw new Exception("tried to delete a nonexistent record");
                    else return;
                }
                RemoveRecordFromBlock(chunk, chunkoffset, ret, ref blockRecordCount);
                Interlocked.Decrement(ref recordCount);

                //collapse chain
                long ovaddr = Conv.ToInt64(chunk, chunkoffset);
                while (ovaddr != endofchainvalue) {
                    ov.GetBlock(ovaddr, out byte[] buffer, out int bufferoffset);
                    ushort obRecordCount = Conv.ToUInt16(buffer, bufferoffset + recordKeyLength);
                    int offset = (int)((obRecordCount - 1) * recordLength + bufferoffset + blockHeaderLength);
                    var index = -(FindKeyInBlock(buffer, offset, blockRecordCount, chunk, chunkoffset) + 1);
                    AddRecordToBlock(chunk, chunkoffset, buffer, offset, index, ref blockRecordCount);
                    RemoveRecordFromBlock(buffer, bufferoffset, (int)(obRecordCount - 1), ref obRecordCount);
                    chunk = buffer;
                    chunkoffset = bufferoffset;
                    blockRecordCount = obRecordCount;
                    ovaddr = Conv.ToInt64(chunk, chunkoffset);
                }

                lh.GetBlock(firstaddr, out chunk, out chunkoffset);
                while (true) {
                    ovaddr = Conv.ToInt64(chunk, chunkoffset);
                    if (ovaddr == endofchainvalue) break;
                    ov.GetBlock(ovaddr, out byte[] buffer, out int bufferoffset);
                    if (Conv.ToUInt16(buffer, bufferoffset + recordKeyLength) == 0) {
                        if (doOperationRelease) {
                            bool waited = EscalateOperationLockToExclusiveLock();
                            doOperationRelease = false;
                            if (waited) {
                                lh.GetBlock(firstaddr, out chunk, out chunkoffset);
                                continue;
                            }
                        }
                        Buffer.BlockCopy(endofchainvaluebytes, 0, chunk, chunkoffset, 8);
                        chunk[chunkoffset + blockHeaderLength - 1] = CRC8(chunk, chunkoffset, blockHeaderLength - 1);
                        FreeOVBlocks(new List<long> { ovaddr });
                        break;
                    }
                    chunk = buffer;
                    chunkoffset = bufferoffset;
                }
            } finally {
                if (firstaddr != -1) ReleaseBucketLock(firstaddr);
                if (doOperationRelease) ReleaseOperationLock();
                else ReleaseExclusiveLock();
            }
        }

        /// <summary>
        /// Appends a primary block, charges any new chunk to memoryUsage, writes an empty header
        /// and adds 69 to capacity. Any failure, including an exception, returns false with addr
        /// -1.
        /// </summary>
        private bool AddBlock(out byte[] buffer, out int bufferoffset, out long addr) {
            try {
                if (!lh.AddBlock(out buffer, out bufferoffset, out addr, maximumMemory, memoryUsage, out int memoryUsageDelta)) return false;
                memoryUsage += memoryUsageDelta;

                // Next (bytes 0-7) and parent (bytes 8-15) both get the end marker, since a
                // primary block has no parent.
                Buffer.BlockCopy(endofchainvaluebytes, 0, buffer, bufferoffset, 8);
                Buffer.BlockCopy(endofchainvaluebytes, 0, buffer, bufferoffset + 8, 8);
                buffer[bufferoffset + recordKeyLength] = 0;
                buffer[bufferoffset + recordKeyLength + 1] = 0;
                buffer[bufferoffset + blockHeaderLength - 1] = CRC8(buffer, bufferoffset, blockHeaderLength - 1);
                capacity += recordsperblock;

                // addr >> 17 is the bucket-lock word (block index addr >> 11, then >> 6). For
                // example, the block at 131072 (block 64) needs word 1. Blocks are added one at a
                // time, so one doubling is always enough.
                if (addr >> 17 >= bucketLocks.Length) Array.Resize(ref bucketLocks, bucketLocks.Length * 2);

                return true;
            } catch {
                buffer = null;
                bufferoffset = -1;
                addr = -1;
                return false;
            }
        }

        //parameters
        // prevaddr - address of last block in chain - can be a ov chunk or a lh chunk
        // ovaddr - flag to indicate whether the prevaddr is a ov chunk
        // buffer, bufferoffset, addr - output for newly-allocated ov chunk
        private bool AllocateOVBlock(long prevaddr, bool ovaddr, out byte[] buffer, out int bufferoffset, out long addr) {
            // Appends an overflow block and writes its header: no next block, a parent address
            // with bit 63 set when the parent is an overflow block, and count 0. The caller still
            // has to store the new address in the parent's next field. Failure returns false with
            // addr -1.
            try {
                if (!ov.AddBlock(out buffer, out bufferoffset, out addr, maximumMemory, memoryUsage, out int memoryUsageDelta)) return false;
                memoryUsage += memoryUsageDelta;

                Buffer.BlockCopy(endofchainvaluebytes, 0, buffer, bufferoffset, 8);
                // Bit 63 tells FreeOVBlocks which store holds the parent when it must repoint the
                // parent's next field.
                Buffer.BlockCopy(Conv.GetBytes(prevaddr | (ovaddr ? ovflagbit : 0)), 0,
                    buffer, bufferoffset + 8, 8);
                buffer[bufferoffset + recordKeyLength] = 0;
                buffer[bufferoffset + recordKeyLength + 1] = 0;
                buffer[bufferoffset + blockHeaderLength - 1] = CRC8(buffer, bufferoffset, blockHeaderLength - 1);
                capacity += recordsperblock;

                return true;
            } catch {
                buffer = null;
                bufferoffset = -1;
                addr = -1;
                return false;
            }
        }

        /// <summary>
        /// Frees overflow blocks by compaction, because the store can only drop its top block. For
        /// each address, the current top block is copied into the freed slot, and its parent's next
        /// pointer and its child's parent pointer are redirected to that slot. If the top block is
        /// itself still waiting in the list, it is dropped as is and the freed slot takes its place
        /// in the list. The list is modified.
        /// </summary>
        private void FreeOVBlocks(List<long> addresses) {
            for (int i = 0; i < addresses.Count; i++) {
                var blockaddr = addresses[i];
                var last = ov.GetLastBlock(out byte[] lastbuffer, out int lastbufferoffset);
                int k = i;
                // Looks for the top block among the addresses not yet processed.
                for (; k < addresses.Count; k++) if (addresses[k] == last) break;
                if (k == addresses.Count) {
                    ov.GetBlock(blockaddr, out byte[] buffer, out int bufferoffset);
                    // Copies the whole 2048-byte top block over the freed slot.
                    Buffer.BlockCopy(lastbuffer, lastbufferoffset, buffer, bufferoffset, blocksize);
                    // The parent field's bit 63 says whether the parent sits in the overflow store
                    // or the primary store.
                    long parent = Conv.ToInt64(buffer, bufferoffset + 8);
                    if ((parent & ovflagbit) != 0) ov.GetBlock(parent & ovflagmask, out lastbuffer, out lastbufferoffset);
                    else lh.GetBlock(parent, out lastbuffer, out lastbufferoffset);
                    // Points the parent's next field at the slot and reseals its checksum.
                    Buffer.BlockCopy(Conv.GetBytes(blockaddr), 0, lastbuffer, lastbufferoffset, 8);
                    lastbuffer[lastbufferoffset + blockHeaderLength - 1] = CRC8(lastbuffer, lastbufferoffset, blockHeaderLength - 1);
                    // If the moved block has a successor, that successor's parent field is set to
                    // the slot with bit 63 set.
                    long child = Conv.ToInt64(buffer, bufferoffset);
                    if (child != endofchainvalue) {
                        ov.GetBlock(child, out lastbuffer, out lastbufferoffset);
                        Buffer.BlockCopy(Conv.GetBytes(blockaddr | ovflagbit), 0, lastbuffer, lastbufferoffset + 8, 8);
                        lastbuffer[lastbufferoffset + blockHeaderLength - 1] = CRC8(lastbuffer, lastbufferoffset, blockHeaderLength - 1);
                    }
                } else addresses[k] = blockaddr;
                // Either way one block leaves the top of the store, so capacity and memoryUsage
                // shrink here; when k == i the top block was the one to free.
                capacity -= recordsperblock;
                memoryUsage += ov.RemoveBlock();
            }
        }

        private void Log(MethodBase method, Exception ex, string fmt, params object[] data) {
            try {
                if (ex == null) {
                    if (fmt != null) logger.Trace(this, method, string.Format(fmt, data));
                } else {
                    if (fmt != null) logger.Trace(this, method, string.Format(fmt, data));
                    else logger.Trace(this, method, ex);
                }
            } catch { }
        }

        /// <summary>
        /// Creates the empty table. The default cap is 2 GiB, a cap below 32 MiB throws, and a null
        /// logger is replaced by BlankLogProvider.
        /// </summary>
        public HashDB(ILogProvider logger, long maximumMemory = 2147483648, bool errorDetectionEnabled = true) {
            this.logger = logger ?? new BlankLogProvider();
            if (maximumMemory < initialMemory) throw new ArgumentOutOfRangeException("maximumMemory cannot be smaller than " + initialMemory);
            this.errorDetectionEnabled = errorDetectionEnabled;
            this.maximumMemory = maximumMemory;
            Initialize();
        }

        /// <summary>
        /// Resets all state to the empty 16384-bucket table with new block stores, dropping any
        /// previous blocks. The 16384 primary blocks take exactly two chunks (32 MiB), which every
        /// permitted cap covers. Except during construction, callers hold the exclusive lock.
        /// </summary>
        private void Initialize() {
            Log(MethodBase.GetCurrentMethod(), null, "Initializing HashDB " + (errorDetectionEnabled ? "with" : "without") + " error detection");
            lh = new BlockMemoryManager(VerifyBlockHeaderChecksum, VerifyRecordChecksum, logger);
            // Both stores use the same checksum callbacks, so errorDetectionEnabled governs both.
            ov = new BlockMemoryManager(VerifyBlockHeaderChecksum, VerifyRecordChecksum, logger);
            nextSplitPosition = 0;
            currentExpansion = 2;
            expansionLevel = 0;
            capacity = 0;
            recordCount = 0;
            bucketLocks = new long[1];
            // A fixed prune seed makes the pruning draws of a fresh table the same on every run.
            pruneRNG = new RNG(1, 0);
            memoryUsage = 0;
            // 16384 blocks form two bands of 8192, matching currentExpansion 2 at level 0.
            for (int n = 0; n < initialBlockCount * 2; n++)
                if (!AddBlock(out _, out _, out _)) throw new InsufficientMemoryException();

            Log(MethodBase.GetCurrentMethod(), null, "blocklog2:                {0}", HashDB.blocklog2);
            Log(MethodBase.GetCurrentMethod(), null, "chunklog2:                {0}", HashDB.chunklog2);
            Log(MethodBase.GetCurrentMethod(), null, "recordLength:             {0}", HashDB.recordLength);
            Log(MethodBase.GetCurrentMethod(), null, "recordKeyLength:          {0}", HashDB.recordKeyLength);
            Log(MethodBase.GetCurrentMethod(), null, "occupancy:                {0}", HashDB.occupancy);
            Log(MethodBase.GetCurrentMethod(), null, "initialMemory:            {0}", HashDB.initialMemory);
            Log(MethodBase.GetCurrentMethod(), null, "minPrunePercentage:       {0}", HashDB.minPrunePercentage);
            Log(MethodBase.GetCurrentMethod(), null, "initialMemory:            {0}", HashDB.initialMemory);
            Log(MethodBase.GetCurrentMethod(), null, "maximumMemory:            {0}", maximumMemory);
            Log(MethodBase.GetCurrentMethod(), null, "pruneRNG.state0:          {0}", pruneRNG.State0);
            Log(MethodBase.GetCurrentMethod(), null, "pruneRNG.state1:          {0}", pruneRNG.State1);
            Log(MethodBase.GetCurrentMethod(), null, "nextSplitPosition:        {0}", nextSplitPosition);
            Log(MethodBase.GetCurrentMethod(), null, "capacity:                 {0}", capacity);
            Log(MethodBase.GetCurrentMethod(), null, "recordCount:              {0}", recordCount);
            Log(MethodBase.GetCurrentMethod(), null, "memoryUsage:              {0}", memoryUsage);
            Log(MethodBase.GetCurrentMethod(), null, "currentExpansion:         {0}", currentExpansion);
            Log(MethodBase.GetCurrentMethod(), null, "expansionLevel:           {0}", expansionLevel);
            Log(MethodBase.GetCurrentMethod(), null, "versionNumber:            {0}", HashDB.versionNumber);

            Log(MethodBase.GetCurrentMethod(), null, "lh chunks:                {0}", lh.Chunks);
            Log(MethodBase.GetCurrentMethod(), null, "lh location:              {0}", (long)lh.BlockCount << blocklog2);
            Log(MethodBase.GetCurrentMethod(), null, "ov chunks:                {0}", ov.Chunks);
            Log(MethodBase.GetCurrentMethod(), null, "ov location:              {0}", (long)ov.BlockCount << blocklog2);

            Log(MethodBase.GetCurrentMethod(), null, "Finished initializing HashDB");
        }

        /// <summary>
        /// Sets the disposed bit and waits for every operation in progress to finish before
        /// dropping the stores; later calls that take a lock throw ObjectDisposedException.
        /// </summary>
        public void Dispose() {
            Log(MethodBase.GetCurrentMethod(), null, "disposing");
            AbortAllOperations();
            // The stores are dropped only after all lock holders are gone.
            lh = null;
            ov = null;
            Log(MethodBase.GetCurrentMethod(), null, "disposed");
        }

        /// <summary>
        /// Sorts record indices into List by the 16-byte keys at index * 29, in ascending order.
        /// The parameter names are swapped relative to the interface, but Compare(a, b) still
        /// returns -1 when key a sorts before key b.
        /// </summary>
        private class PruneComparer : IComparer<int> {
            public byte[] List;
            public int Compare(int y, int x) {
                return CompareKeys(List, x * recordLength, 0, List, y * recordLength);
            }
        }

        /// <summary>
        /// Counts records by (access counter, day byte) over every primary bucket and its chain.
        /// </summary>
        private long[,] BuildHistogram() {
            Log(System.Reflection.MethodBase.GetCurrentMethod(), null, "building histogram");
            var histogram = new long[256, 256];
            // firstZone is currentExpansion * B + nextSplitPosition, which is the number of
            // primary buckets.
            long firstZone = nextSplitPosition + currentExpansion * initialBlockCount * (1L << expansionLevel);
            for (long pos = 0; pos < firstZone; pos++) {
                lh.GetBlock(pos << blocklog2, out byte[] buffer, out int bufferoffset);
                while (true) {
                    long nextblockaddr = Conv.ToInt64(buffer, bufferoffset);
                    ushort records = Conv.ToUInt16(buffer, bufferoffset + recordKeyLength);
                    // Skips the 19-byte header and the 16 key bytes, so offset points at the
                    // counter (byte 16) and offset + 1 at the day byte.
                    bufferoffset += 35;
                    for (int i = 0; i < records; i++) {
                        int offset = bufferoffset + i * recordLength;
                        histogram[buffer[offset], buffer[offset + 1]]++;
                    }
                    if (nextblockaddr == endofchainvalue) break;
                    ov.GetBlock(nextblockaddr, out buffer, out bufferoffset);
                }
            }
            Log(System.Reflection.MethodBase.GetCurrentMethod(), null, "finished building histogram");
            return histogram;
        }

        /// <summary>
        /// Removes about 20% of the records, least used and oldest first, while its callers hold
        /// the exclusive lock. Histogram cells are ranked by access counter (lowest first), then by
        /// day byte from oldest to newest, starting just after today. Whole cells are taken until
        /// the next cell would pass the remaining target, and that boundary cell is thinned at
        /// random. Each bucket is then rewritten with its kept records sorted, and emptied overflow
        /// blocks are freed.
        /// </summary>
        private void Prune() {
            Log(System.Reflection.MethodBase.GetCurrentMethod(), null, "starting pruning");
            // (today - 255) & 0xFF equals today + 1 mod 256, the oldest day byte in circular
            // order; for example today 127 gives 128.
            int curAge = unchecked(GetAgeByte() - 255) & 0xFF;
            var histogram = BuildHistogram();

            // Target count; for example, 1000000 records give 200000.
            long remCount = (long)(recordCount * minPrunePercentage);
            int epos = -1, age = -1;
            long chance = 0, newRemCount = remCount;
            int rangeend = -1, rangestart = -1;
            if (newRemCount > 0) {
                for (int i = 0; i < 256 && newRemCount != 0; i++) {
                    for (int n = 0, j = curAge; n < 256; n++, j = (j + 1) & 0xFF) {
                        var v = histogram[i, j];
                        // The whole cell fits in the remaining target: all of it is removed, and
                        // it becomes the end of the fully removed range (counter rangeend, day
                        // bytes curAge through rangestart).
                        if (v < newRemCount) {
                            newRemCount -= v;
                            rangeend = i;
                            rangestart = j;
                        } else {
                            // Boundary cell: chance of its v records are removed at random.
                            chance = newRemCount;
                            epos = i;
                            age = j;
                            newRemCount = 0;
                        }
                        if (newRemCount == 0) break;
                    }
                }
            }

            ulong pruneageChance = 0;
            // The removal probability as a share of the ulong range; needing 50 of 200 records
            // gives about 0.25 * ulong.MaxValue, which is compared with pruneRNG.Next().
            if (epos != -1) pruneageChance = (ulong)(((double)chance) / histogram[epos, age] * ulong.MaxValue);

            // Kept records of one bucket are gathered here: 690 slots (ten blocks' worth) at
            // first, doubled whenever full.
            long pruneCount = 0, pagesize = 690 * recordLength; //pagesize must be a multiple of recordLength (29 bytes)
            var pagebuf = new byte[pagesize];
            var sorted = new int[pagesize / recordLength];

            var comparer = new PruneComparer { List = pagebuf };
            var ovBlocksToRemove = new List<long>() { Capacity = 32 };

            long maxPos = lh.BlockCount;

            // maxPos is read before the loop; pruning adds no primary blocks.
            for (long pos = 0; pos < maxPos; pos++) {
                ovBlocksToRemove.Clear();
                int keptCount = 0;
                lh.GetBlock(pos << blocklog2, out byte[] curBlock, out int curBlockOffset);
                while (true) {
                    long ovaddr = Conv.ToInt64(curBlock, curBlockOffset);
                    ushort recordCount = Conv.ToUInt16(curBlock, curBlockOffset + recordKeyLength);
                    int offset = curBlockOffset + blockHeaderLength;
                    for (int i = 0; i < recordCount; i++) {
                        bool remove = false;
                        //random filter
                        byte recage0 = curBlock[offset + recordKeyLength];
                        byte recage1 = curBlock[offset + recordKeyLength + 1];
                        // Same ranking as the histogram scan: the boundary cell goes at random,
                        // counters below rangeend go entirely, and counter rangeend goes for day
                        // bytes in the circular range from curAge to rangestart, which wraps past
                        // 255 when rangestart < curAge.
                        if (recage0 == epos && recage1 == age) {
                            if (pruneRNG.Next() < pruneageChance) remove = true;
                        } else if (rangeend != -1) {
                            if (recage0 < rangeend) remove = true;
                            else if (recage0 == rangeend) {
                                if (rangestart >= curAge) {
                                    if (recage1 >= curAge && recage1 <= rangestart) remove = true;
                                } else {
                                    if (recage1 >= curAge || recage1 <= rangestart) remove = true;
                                }
                            }
                        }
                        if (!remove) {
                            // pagebuf and sorted grow together, and the comparer is pointed at the
                            // new buffer.
                            if (keptCount == sorted.Length) {
                                Array.Resize(ref pagebuf, pagebuf.Length * 2);
                                Array.Resize(ref sorted, sorted.Length * 2);
                                comparer.List = pagebuf;
                            }
                            Buffer.BlockCopy(curBlock, offset, pagebuf, keptCount * recordLength, recordLength);
                            sorted[keptCount] = keptCount;
                            keptCount++;
                        } else pruneCount++;
                        offset += recordLength;
                    }
                    if (ovaddr == endofchainvalue) break;
                    ov.GetBlock(ovaddr, out curBlock, out curBlockOffset);
                }
                // Sorting all kept records of the bucket leaves the rewritten chain sorted across
                // its blocks, not just within each block.
                Array.Sort(sorted, 0, keptCount, comparer);
                int tmpnum = 0;
                lh.GetBlock(pos << blocklog2, out curBlock, out curBlockOffset);
                long nxtOVBlock = Conv.ToInt64(curBlock, curBlockOffset);
                while (true) {
                    // Fills the primary block, then reuses the chain's overflow blocks in order,
                    // 69 records each; kept records never exceed what the chain already held.
                    int insnum = keptCount <= recordsperblock ? keptCount : recordsperblock;
                    int offset = curBlockOffset + blockHeaderLength;
                    for (int i = 0; i < insnum; i++) {
                        Buffer.BlockCopy(pagebuf, sorted[tmpnum] * recordLength, curBlock, offset, recordLength);
                        offset += recordLength;
                        tmpnum++;
                    }
                    Buffer.BlockCopy(Conv.GetBytes((ushort)insnum), 0, curBlock, curBlockOffset + recordKeyLength, 2);
                    curBlock[curBlockOffset + blockHeaderLength - 1] = CRC8(curBlock, curBlockOffset, blockHeaderLength - 1);
                    keptCount -= insnum;
                    if (keptCount == 0 || nxtOVBlock == endofchainvalue) break;
                    ov.GetBlock(nxtOVBlock, out curBlock, out curBlockOffset);
                    nxtOVBlock = Conv.ToInt64(curBlock, curBlockOffset);
                }
                // Cuts the chain after the last filled block and frees the rest; FreeOVBlocks may
                // move other buckets' blocks, but it repoints their links before later buckets are
                // walked.
                Buffer.BlockCopy(endofchainvaluebytes, 0, curBlock, curBlockOffset, 8);
                curBlock[curBlockOffset + blockHeaderLength - 1] = CRC8(curBlock, curBlockOffset, blockHeaderLength - 1);
                while (nxtOVBlock != endofchainvalue) {
                    ovBlocksToRemove.Add(nxtOVBlock);
                    ov.GetBlock(nxtOVBlock, out curBlock, out curBlockOffset);
                    nxtOVBlock = Conv.ToInt64(curBlock, curBlockOffset);
                }
                FreeOVBlocks(ovBlocksToRemove);
            }

            // The field is reduced here, not the per-block local of the same name inside the loop.
            recordCount -= pruneCount;
            Log(System.Reflection.MethodBase.GetCurrentMethod(), null, "untracked: {0} records", new object[] { pruneCount });
            Log(System.Reflection.MethodBase.GetCurrentMethod(), null, "remaining: {0} records", new object[] { recordCount });
            Log(System.Reflection.MethodBase.GetCurrentMethod(), null, "finished pruning");
        }
    }
}
