/*
 * Keeps an in-memory map from block hash bytes to tracked block records (PPF id, address, age
 * byte, saturating reference count, sanity flag) that deduplication lookups use. TrackBlock
 * inserts or merges records, and LookupBlock bumps the count and age of a hit. Those two run on
 * the concurrent dictionary with per-record locks, while untracking, reset, save and prune
 * serialize on one shared lock. SaveToDisk writes a header, length-prefixed compressed MessagePack
 * batches and a footer, and returns a SHA-1 of the bytes; LoadFromDisk reads that layout back,
 * merges it into the map and clears everything if the footer or checksum is wrong. Once the count
 * reaches the configured limit, Prune removes low-reference-count blocks, oldest age first, until
 * 90% of the limit remains.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Lannoto.Common.Core;
using Lannoto.Common.Core.Collections;
using Lannoto.Common.Tracing;
using Lannoto.Common.Utils.IO;
using Lannoto.Store.Contracts.Blocks;
using Lannoto.Store.Contracts.Intervals;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Kernel.Utilities;
using Lannoto.Store.Services.Contracts;
using Lannoto.Store.Utils;

namespace Lannoto.Store.Services.Server.Deduplication
{
    internal class ConcurrentDictionaryTrackedBlocks : ITrackedBlocksDataStructure
    {
        /// <summary>
        /// ParseHeader compares only the first two bytes as a marker and reads the last two as a
        /// big-endian version, so this header is written as version 2.
        /// </summary>
        private static readonly byte[] HeaderMarker = { 0x48, 0x44, 0x00, 0x02 };

        /// <summary>
        /// Written as an Int32 where a batch length would otherwise appear, so the loader can tell
        /// the end of the batches apart from a truncated file.
        /// </summary>
        private static readonly int FooterMarker = -9999;

        private readonly IDedupServiceOptions DedupServiceOptions;

        /// <summary>
        /// Keyed by the plaintext checksum bytes of each block.
        /// </summary>
        private readonly ConcurrentDictionary<byte[], TrackedBlock> trackedBlocks;

        /// <summary>
        /// Set for the duration of Prune so that a call arriving while one runs returns at once
        /// instead of pruning twice.
        /// </summary>
        private bool pruneOngoing;

        /// <summary>
        /// Serializes removal, clearing, saving and pruning; TrackBlock and LookupBlock do not take
        /// it and can run alongside any of them.
        /// </summary>
        private readonly object untrackLock = new object();

        internal ConcurrentDictionaryTrackedBlocks(IDedupServiceOptions dedupServiceOptions)
        {
            DedupServiceOptions = dedupServiceOptions;
            Tracer.Info("Initializing concurrent dictionary for tracked blocks", this);
            // Keys are compared through ByteArray.EqualityComparer instead of the default
            // reference equality of arrays, so a hash looked up with a fresh array can still
            // match.
            trackedBlocks = new ConcurrentDictionary<byte[], TrackedBlock>(ByteArray.EqualityComparer);
        }

        /// <summary>
        /// Returns null when the hash is not tracked; on a hit it counts the reuse, refreshes the
        /// age and returns the stored PPF id, address and sanity flag.
        /// </summary>
        public BlockDedup LookupBlock(byte[] hash)
        {
            BlockDedup blockDedup = null;
            TrackedBlock newValue;
            if (trackedBlocks.TryGetValue(hash, out newValue))
            {
                // Locking the record instance makes the increment and age write atomic with
                // Update, which locks the same instance.
                lock (newValue)
                {
                    // Keep 255 as a special value that won't change anymore.
                    if (newValue.ReferenceCount != byte.MaxValue)
                    {
                        ++newValue.ReferenceCount;
                    }
                    // Moving the block to today's age puts it in the newest bucket, so Prune
                    // removes it last among blocks with the same reference count.
                    newValue.Age = GetAgeByte();
                }

                blockDedup = new BlockDedup
                {
                    PPFId = newValue.PPFId,
                    BlockAddress = newValue.Address,
                    SanityChecked = newValue.SanityChecked
                };
            }

            return blockDedup;
        }

        /// <summary>
        /// Merge callback for AddOrUpdate when the hash is already present: the existing PPF id and
        /// address are kept, the repeat is counted, the age is refreshed, and the sanity flag can
        /// only go from false to true.
        /// </summary>
        private TrackedBlock Update(TrackedBlock old, TrackedBlock newBlock)
        {
            lock (old)
            {
                // Keep 255 as a special value that won't change anymore.
                if (old.ReferenceCount != byte.MaxValue)
                {
                    ++old.ReferenceCount;
                }
                old.Age = GetAgeByte();

                if (newBlock.SanityChecked)
                {
                    old.SanityChecked = true;
                }

                return old;
            }
        }

        private void TrackBlock(byte[] hash, TrackedBlock trackBlockInfo)
        {
            // A new hash stores the given record; an existing hash keeps its record and merges
            // through Update, so tracking the same hash again never moves it to a new address.
            trackedBlocks.AddOrUpdate(hash, trackBlockInfo, (_, v1) => Update(v1, trackBlockInfo));
        }

        public void TrackBlock(TrackBlockInfo blockDedup)
        {
            var trackedBlock = new TrackedBlock
            {
                PPFId = blockDedup.PPFId,
                Address = blockDedup.BlockAddress,
                Age = GetAgeByte(),
                ReferenceCount = 0, // value is not being used when tracking
                SanityChecked = blockDedup.SanityChecked
            };

            // The plaintext checksum is the dictionary key; the record carries only location, age
            // and flags.
            TrackBlock(blockDedup.PlaintextChecksum, trackedBlock);
        }

        public void UntrackBlocks(IEnumerable<TrackBlockInfo> blocks)
        {
            // Holding the untrack lock keeps these removals from interleaving with a save, prune
            // or reset; hashes that are not present are skipped silently.
            lock (untrackLock)
            {
                foreach (var block in blocks)
                {
                    TrackedBlock oldBlock;
                    trackedBlocks.TryRemove(block.PlaintextChecksum, out oldBlock);
                }
            }
        }

        /// <summary>
        /// Removes every tracked block in the given PPF whose page lies inside any of the closed
        /// intervals and returns how many were removed. For example, interval [10,20] removes
        /// blocks on pages 15 and 20 but not 21.
        /// </summary>
        public long UntrackBlocksByFreeIntervals(int ppfId, List<UInt32ClosedInterval> intervals)
        {
            Tracer.Info($"Untracking blocks in PPF {ppfId}", this);
            int nFailedUntrackAttempts = 0;
            long nUntrackedBlocks = 0;
            lock (untrackLock)
            {
                // iterate all tracked blocks.
                foreach (KeyValuePair<byte[], TrackedBlock> keyValuePair in trackedBlocks)
                {
                    // compare ppf id iteration.
                    if (keyValuePair.Value.PPFId != ppfId)
                    {
                        continue;
                    }

                    // compare block address page to free interval.
                    var pageBlockAddress = (PageBlockAddress)keyValuePair.Value.Address;
                    // After the first interval that contains the page, the block is removed and
                    // the interval loop is left, so overlapping intervals count a block once.
                    foreach (UInt32ClosedInterval interval in intervals)
                    {
                        if (!interval.Contains(pageBlockAddress.PPFPage))
                        {
                            continue;
                        }

                        // in case found, untrack item.
                        TrackedBlock block;
                        // ConcurrentDictionary allows removal while it is being enumerated; a
                        // false return means the entry was already gone, and it is counted as a
                        // failed attempt.
                        if (trackedBlocks.TryRemove(keyValuePair.Key, out block))
                        {
                            ++nUntrackedBlocks;
                        }
                        else
                        {
                            ++nFailedUntrackAttempts;
                        }

                        break;
                    }
                }
            }
            if (nFailedUntrackAttempts > 0)
            {
                Tracer.Warn($"Failed to untrack {nFailedUntrackAttempts} blocks", this);
            }
            Tracer.Info($"Untracked {nUntrackedBlocks} blocks in PPF {ppfId}", this);
            return nUntrackedBlocks;
        }

        public void Reset()
        {
            Tracer.Info("Clearing tracked blocks", this);
            // Clearing under the untrack lock keeps it from running in the middle of a save or
            // prune.
            lock (untrackLock)
            {
                trackedBlocks.Clear();
            }
            Tracer.Info("Cleared tracked blocks", this);
        }

        /// <summary>
        /// Throws when the first two bytes differ from the marker; otherwise returns the version
        /// from the last two bytes, e.g. 0x00, 0x02 gives (0 &lt;&lt; 8) | 2 = 2.
        /// </summary>
        private int ParseHeader(byte[] header)
        {
            if (header[0] != HeaderMarker[0] || header[1] != HeaderMarker[1])
            {
                Tracer.Error("Unexpected header marker " + BitConverter.ToString(header), this);
                throw new DedupServiceException("CorruptedChecksumDb");
            }

            // Convert the last 2 bytes to 16 bit version number
            return (header[2] << 8) | header[3];
        }

        /// <summary>
        /// Reads the SaveToDisk layout and merges each entry into the current map without clearing
        /// it first, then compares the SHA-1 of all bytes read with expectedChecksum. A corrupt
        /// file throws DedupServiceException.
        /// </summary>
        public void LoadFromDisk(string path, byte[] expectedChecksum)
        {
            Tracer.Info("Loading tracked blocks from " + PathMaskingUtilities.MaskPath(path), this);
            var sw = Stopwatch.StartNew();

            byte[] hash;
            // The hash covers every byte passing through the hashing stream, header and footer
            // included, matching what SaveToDisk hashed while writing.
            using (var sha = HashAlgorithmHelpers.CreateHashAlgorithm(HashAlgorithmType.SHA1))
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 0x400000))
            using (var hashingStream = new HashComputingStream(fs, sha))
            {
                long blocks = 0;
                int headerLen = HeaderMarker.Length;
                var header = new byte[headerLen];
                hashingStream.ReadFull(header, 0, headerLen);

                var version = ParseHeader(header);

                switch (version)
                {
                    // A version 1 file is accepted but its contents are ignored; the map stays as
                    // it was and the checksum comparison below is never reached.
                    case 1:
                        Tracer.Info($"Header version is {version}. Skipping loading tracked blocks", this);
                        return;
                    case 2:
                        Tracer.Info($"Header version is {version} (current)", this);
                        break;
                    default:
                        Tracer.Error($"Unexpected header version {version}", this);
                        throw new DedupServiceException("CorruptedChecksumDb");
                }

                bool trailer = false;

                int read;
                var buffer = new byte[4];
                // Each pass reads one 4-byte Int32 length prefix; a zero-byte read means end of
                // stream, which without the footer is treated as corruption below.
                while ((read = hashingStream.Read(buffer, 0, buffer.Length)) != 0)
                {
                    // A partial length prefix means the file ends mid-record.
                    if (read != buffer.Length)
                    {
                        Tracer.Error($"Read {read} bytes instead of {buffer.Length}", this);
                        throw new DedupServiceException("CorruptedChecksumDb");
                    }

                    var blobLength = BitConverter.ToInt32(buffer, 0);
                    if (blobLength == FooterMarker)
                    {
                        trailer = true;
                        break;
                    }

                    const int lengthLimit = 300 * 1024 * 1024; // 300 MB

                    // Caps the allocation for a single batch at 300 MB before the buffer is
                    // created.
                    if (blobLength > lengthLimit)
                    {
                        Tracer.Error($"Unexpected tracked blocks size: {blobLength} bytes", this);
                        throw new DedupServiceException("CorruptedChecksumDb");
                    }

                    var blobBuffer = new byte[blobLength];
                    read = hashingStream.ReadFull(blobBuffer, 0, blobLength);
                    if (read != blobLength)
                    {
                        Tracer.Error($"Read {read} bytes instead of {blobLength} when reading the tracked blocks.", this);
                        throw new DedupServiceException("CorruptedChecksumDb");
                    }

                    // Batches were written with compression, so they must be decompressed here.
                    var blobDictionary = MessagePackSerializer.Deserialize<Dictionary<byte[], TrackedBlock>>(blobBuffer, decompress: true);
                    foreach (var keyValue in blobDictionary)
                    {
                        // Merging through TrackBlock means a hash already in the map, or repeated
                        // in another batch, bumps the existing record's count instead of replacing
                        // it.
                        TrackBlock(keyValue.Key, keyValue.Value);
                        ++blocks;
                    }
                }

                if (!trailer)
                {
                    Tracer.Error("Trailer was not found.", this);
                    // Reset empties the whole map, including entries merged from this file and any
                    // that were present before loading.
                    Reset();
                    throw new DedupServiceException("CorruptedChecksumDb");
                }

                sw.Stop();

                Tracer.Info($"Loaded {blocks} blocks in {StringUtilities.FormatTimeSpanAsHumanReadable(sw.Elapsed)}", this);

                // Read only after the footer has passed through the stream, so the hash covers the
                // complete file.
                hash = hashingStream.Hash;
            }

            var logData = new Dictionary<string, object> { { "Expected checksum", expectedChecksum }, { "Actual checksum", hash } };
            Tracer.Info("Loaded tracked blocks", logData, this);

            // On mismatch the map is cleared as well, so no partly verified data stays tracked.
            if (!ByteArray.EqualityComparer.Equals(hash, expectedChecksum))
            {
                Tracer.Error("Tracked blocks checksum mismatch", this);
                Reset();
                throw new DedupServiceException("TrackedBlocksChecksumMismatch");
            }
        }

        /// <summary>
        /// Writes the whole file while holding the untrack lock, so no removal runs during
        /// enumeration, and returns the SHA-1 of every byte written; this is the value LoadFromDisk
        /// expects as expectedChecksum.
        /// </summary>
        public byte[] SaveToDisk(string path)
        {
            Tracer.Info("Saving tracked blocks to disk to: " + PathMaskingUtilities.MaskPath(path), this);
            var sw = Stopwatch.StartNew();
            byte[] hash;

            lock (untrackLock)
            {
                Tracer.Info("Obtained untrack lock for saving", this);
                using (var sha = HashAlgorithmHelpers.CreateHashAlgorithm(HashAlgorithmType.SHA1))
                using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read, 0x200000))
                using (var hashingStream = new HashComputingStream(fs, sha))
                using (var ms = new MemoryStream())
                {
                    var length = HeaderMarker.Length;
                    hashingStream.Write(HeaderMarker, 0, length);

                    // Each batch holds at most 10,000 entries; an empty map produces a file with
                    // only the header and footer.
                    foreach (var blobDictionary in this.EnumerateBatches())
                    {
                        MessagePackSerializer.Serialize(blobDictionary, ms, compress: true);
                        // The checked cast throws instead of writing a wrapped length if a batch
                        // ever exceeds the Int32 range.
                        var blobLength = checked((int)ms.Length);
                        var lengthBuffer = BitConverter.GetBytes(blobLength);
                        hashingStream.Write(lengthBuffer, 0, lengthBuffer.Length);
                        // GetBuffer returns the stream's backing array, which can be longer than
                        // the data, so only blobLength bytes are written.
                        hashingStream.Write(ms.GetBuffer(), 0, blobLength);

                        // Rewinding and truncating lets the next batch reuse the same MemoryStream
                        // and its buffer.
                        ms.Position = 0;
                        ms.SetLength(0);
                    }

                    var trailerBuffer = BitConverter.GetBytes(FooterMarker);
                    hashingStream.Write(trailerBuffer, 0, trailerBuffer.Length);

                    hash = hashingStream.Hash;
                }

                sw.Stop();
                Tracer.Info("Saved blocks in " + StringUtilities.FormatTimeSpanAsHumanReadable(sw.Elapsed), this);
            }
            Tracer.Info("Saved tracked blocks with checksum : " + BitConverter.ToString(hash), this);
            return hash;
        }

        /// <summary>
        /// Depends only on the UTC day of year, so every call on the same day returns the same
        /// byte. Because the value lives in 0–255, Prune treats ages as wrapping around.
        /// </summary>
        private static byte GetAgeByte()
        {
            return unchecked((byte)(((DateTime.UtcNow.DayOfYear - 1) * 11721075) >> 24));
        }

        /// <summary>
        /// Counts blocks per (reference count, age) pair in a 256 by 256 table; both values are
        /// bytes, so every pair has a cell.
        /// </summary>
        private long[,] BuildHistogram()
        {
            const int stat_n = byte.MaxValue + 1;

            long[,] histogram = new long[stat_n, stat_n];

            Tracer.Info("Building histogram", this);
            Stopwatch sw = Stopwatch.StartNew();
            long nBlocks = 0;
            foreach (var pair in trackedBlocks)
            {
                ++nBlocks;

                TrackedBlock tb = pair.Value;
                histogram[tb.ReferenceCount, tb.Age]++;
            }
            sw.Stop();
            Tracer.Info(
                $"Completed histogram in {StringUtilities.FormatTimeSpanAsHumanReadable(sw.Elapsed)} for {nBlocks} blocks", this);

            return histogram;
        }

        /// <summary>
        /// Deletes blocks below the cutoff that Prune found. That covers every block whose
        /// reference count is under cutoffRefCount, and blocks equal to it whose age lies in the
        /// walked range from startAge to cutoffAge. Up to partialBlocksCount blocks from the
        /// partial bucket are also removed. A cutoffRefCount of -1 means no whole bucket was
        /// chosen.
        /// </summary>
        private void PerformUntracksUsingCutoffs(int startAge, int partialRefCountCutoff, int partialAgeCutoff,
                long partialBlocksCount, int cutoffRefCount, int cutoffAge)
        {
            long numPartialUntracked = 0;
            long numUntracked = 0;
            long numNotFound = 0;
            Stopwatch sw2 = Stopwatch.StartNew();
            lock (untrackLock)
            {
                Tracer.Info("Obtained lock, will start removing blocks", this);
                foreach (KeyValuePair<byte[], TrackedBlock> pair in trackedBlocks)
                {
                    TrackedBlock tb = pair.Value;

                    #region Cutoff comparison

                    bool bShouldDelete = false;

                    // in case we encounter a partial cutoff, we'll use it such that
                    // it fills in the needed amount of removed blocks.
                    if (tb.Age == partialAgeCutoff &&
                        tb.ReferenceCount == partialRefCountCutoff &&
                        numPartialUntracked < partialBlocksCount)
                    {
                        // Only the first partialBlocksCount blocks met in enumeration order are
                        // taken from this bucket; the rest of it stays.
                        bShouldDelete = true;
                        ++numPartialUntracked;
                    }
                    else if (cutoffRefCount != -1) // see if we have full cutoff pair.
                    {
                        // below the cutoff refcount => definitely delete.
                        if (tb.ReferenceCount < cutoffRefCount)
                        {
                            bShouldDelete = true;
                        }
                        // in case it's right on the cutoff refcount
                        else if (tb.ReferenceCount == cutoffRefCount)
                        {
                            // if our cutoff age is greater than start age.
                            if (cutoffAge >= startAge)
                            {
                                // see if the tracked block is between the start age and cutoffAge.
                                if (tb.Age >= startAge && tb.Age <= cutoffAge)
                                {
                                    // E.g. startAge 11 and cutoffAge 40 delete ages 11 through 40
                                    // at the cutoff reference count.
                                    bShouldDelete = true;
                                }
                            }
                            // in case our cutoff age was on the wrap point between the byte age.
                            else
                            {
                                // see if the tracked block is between the start age and
                                //  the end byte age or between 0 and cutoffAge.
                                if (tb.Age >= startAge || tb.Age <= cutoffAge)
                                {
                                    // E.g. startAge 250 and cutoffAge 3 delete ages 250–255 and
                                    // 0–3.
                                    bShouldDelete = true;
                                }
                            }
                        }
                    }

                    #endregion

                    if (!bShouldDelete)
                    {
                        continue;
                    }
                    TrackedBlock oldBlock;
                    // An entry already removed elsewhere makes TryRemove fail, and it is counted
                    // as not found.
                    if (trackedBlocks.TryRemove(pair.Key, out oldBlock))
                    {
                        ++numUntracked;
                    }
                    else
                    {
                        ++numNotFound;
                    }
                }
            }
            sw2.Stop();
            Tracer.Info($"Removed {numUntracked} blocks, attempted to remove {numNotFound} blocks" +
                     $" but were not found in {StringUtilities.FormatTimeSpanAsHumanReadable(sw2.Elapsed)}", this);
        }

        /// <summary>
        /// When the tracked count has reached MaxRealmTrackBlocks, builds a histogram, chooses
        /// cutoffs that remove count minus 90% of the limit, and deletes blocks at or below them.
        /// Below the limit it only logs.
        /// </summary>
        public void Prune()
        {
            if (this.pruneOngoing)
            {
                Tracer.Warn("Prune already in progress, skipping", this);
                return;
            }

            this.pruneOngoing = true;

            try
            {
                long maxBlocks = this.DedupServiceOptions.MaxRealmTrackBlocks;
                Tracer.Info("Performing prune", this);
                int count = this.trackedBlocks.Count;
                if (count >= maxBlocks)
                {
                    Tracer.Info($"Limit reached as count is {count} and limit {maxBlocks}", this);

                    var age = ConcurrentDictionaryTrackedBlocks.GetAgeByte();
                    // Equals (age + 1) & 0xff, e.g. today's age 10 gives 11 and 255 gives 0.
                    // Walking 256 steps from there visits today's age last.
                    int startAge = ((age - 0xff) & 0xff);

                    const int stat_n = byte.MaxValue + 1;
                    var histogram = this.BuildHistogram();

                    // calculate cutoff count.
                    var blocksCutoff = Convert.ToInt64(0.9 * maxBlocks);
                    // E.g. a limit of 1,000,000 and a count of 1,050,000 keep 900,000 blocks and
                    // remove 150,000.
                    var blocksToClean = count - blocksCutoff;

                    Tracer.Info($"Total blocks to be left : {blocksCutoff}, to remove {blocksToClean} blocks", this);

                    //  iterate histogram to find correct cutoff count.
                    long remaining = blocksToClean;
                    
                    // the cutoff that is about to pass. e.g as soon as the limit is hit is this value where blocks are killed.
                    int cutoffRefCount = -1;
                    int cutoffAge = -1;

                    int partialRefCountCutoff = -1;
                    int partialAgeCutoff = -1;
                    long partialAmt = 0;

                    // Walks reference counts from 0 upward and, for each, every age starting at
                    // startAge. A bucket no larger than remaining becomes the new full cutoff and
                    // is subtracted from remaining. The first bucket larger than remaining becomes
                    // the partial cutoff. E.g. with 100 to remove, bucket (0,11) holding 60 is
                    // taken whole, leaving 40; bucket (0,12) holding 70 becomes partial with 40.
                    void IterateHistogram()
                    {
                        for (int i = 0; i < stat_n; i++)
                        {
                            int nStep = 0;
                            int currentAge = startAge;
                            while (nStep < stat_n)
                            {
                                //  we've stored all we need; stop
                                if (remaining == 0)
                                    return;

                                long amt = histogram[i, currentAge];
                                if (amt > remaining)
                                {
                                    partialAmt = remaining;
                                    partialRefCountCutoff = i;
                                    partialAgeCutoff = currentAge;
                                    remaining = 0;
                                    // so that this method will stop iteration and then break the parent loop
                                    return;
                                }

                                cutoffRefCount = i;
                                cutoffAge = currentAge;
                                remaining -= amt;
                                ++nStep;
                                currentAge = (currentAge + 1) & 0xff;
                            }
                        }
                    }

                    // Guards against a zero or negative target, such as a count of 0 with a limit
                    // of 0.
                    if (remaining > 0)
                    {
                        IterateHistogram();

                        PerformUntracksUsingCutoffs(startAge, partialRefCountCutoff, partialAgeCutoff, partialAmt, 
                            cutoffRefCount, cutoffAge);
                    }
                }
                Tracer.Info("Finished block pruning", this);
            }
            catch (Exception ex)
            {
                // The exception is logged rather than rethrown, so execution continues and the
                // flag is cleared.
                Tracer.Warn("Failed to perform prune", ex, this);
            }

            this.pruneOngoing = false;
        }

        /// <summary>
        /// Yields a fresh dictionary of up to 10,000 entries per batch rather than reusing one, so
        /// each batch yielded stays unchanged after the next is built. The final partial batch is
        /// yielded only if it is non-empty.
        /// </summary>
        private IEnumerable<Dictionary<byte[], TrackedBlock>> EnumerateBatches()
        {
            const int nBatch = 10_000;
            Dictionary<byte[], TrackedBlock> blobDictionary = new Dictionary<byte[], TrackedBlock>(nBatch);

            foreach (var tuple in this.trackedBlocks)
            {
                blobDictionary.Add(tuple.Key, tuple.Value);
                if (blobDictionary.Count != nBatch)
                {
                    continue;
                }

                yield return blobDictionary;
                blobDictionary = new Dictionary<byte[], TrackedBlock>(nBatch);
            }

            if (blobDictionary.Any())
            {
                yield return blobDictionary;
            }
        }

    }
}
