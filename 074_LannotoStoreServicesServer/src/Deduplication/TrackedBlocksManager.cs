/*
 * Keeps one realm's tracked blocks in memory and saves them to a per-realm file, returning the
 * checksum of each save so the caller can check that file on the next load. LoadTrackedBlocks must
 * run first: it creates the data structure, loads it from disk when possible, and reports whether
 * a rebuild is required along with the checksum to keep. Lookup and tracking calls stamp the last
 * access time, SaveToDisk stamps the last save time, and IsSavePending compares the two. A save
 * writes a _new file and renames it over the main file. Loading falls back to the _new file if the
 * main one is missing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Lannoto.Common.Tracing;
using Lannoto.Store.Contracts.Blocks;
using Lannoto.Store.Contracts.Intervals;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Services.Contracts;
using Lannoto.Store.Services.Server.Deduplication.Factories;
using Lannoto.Store.Utils;

namespace Lannoto.Store.Services.Server.Deduplication
{
    internal class TrackedBlocksManager : ITrackedBlocksManager, ITrackingHandler
    {
        /// <summary>
        /// The tracked block save limit
        /// </summary>
        public static TimeSpan SaveTrackedBlocksAfterMinutes = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Two separate locks guard the two timestamps. IsSavePending takes the access lock before
        /// the save lock, so any code that holds both must use that order.
        /// </summary>
        private readonly object lastSaveTimeLock = new object();
        private readonly object lastAccessTimeLock = new object();

        /// <summary>
        /// Null until LoadTrackedBlocks runs. Reset and Prune skip their call while it is null.
        /// </summary>
        private ITrackedBlocksDataStructure trackedBlocks;
        private DateTime lastSaveTime;
        private DateTime lastAccessTime;

        private readonly IDedupServiceOptions DedupServiceOptions;
        private readonly Guid realmId;

        private readonly String trackedBlocksDetailsPath;
        private readonly String checksumDbPath;
        private readonly String checksumDbPathMasked;
        private readonly String newChecksumDbPath;
        private readonly String newChecksumDbPathMasked;

        public TrackedBlocksManager(Guid realmId, DeduplicationProfilePathProvider pathProvider, IDedupServiceOptions dedupServiceOptions)
        {
            if (realmId == Guid.Empty)
            {
                throw new ArgumentException("Realm id supplied is not valid");
            }

            this.realmId = realmId;
            DedupServiceOptions = dedupServiceOptions;
            this.trackedBlocksDetailsPath = pathProvider.GetTrackedBlocksDetailsPath();
            this.checksumDbPath = pathProvider.GetRealmTrackedBlocksFilePath(realmId);
            this.checksumDbPathMasked = pathProvider.GetMaskedRealmTrackedBlocksFilePath(realmId);
            this.newChecksumDbPath = pathProvider.GetNewRealmTrackedBlocksFilePath(realmId);
            this.newChecksumDbPathMasked = pathProvider.GetMaskedNewRealmTrackedBlocksFilePath(realmId);
        }

        #region ITrackedBlocksManager Members

        public (bool RebuildRequired, byte[] newChecksum) LoadTrackedBlocks(byte[] expectedChecksum, bool rebuildTrackedBlocks)
        {
            byte[] newChecksum = expectedChecksum;
            // No expected checksum means the caller has never saved this realm.
            bool justCreated = expectedChecksum == null;
            bool chekcumDbExists = File.Exists(this.checksumDbPath);
            bool chekcumDbNewExists = File.Exists(this.newChecksumDbPath);
            // Without the shared details file, any per-realm block files are deleted, justCreated
            // is set and the expected checksum is dropped.
            bool deleteChecksumDb = !File.Exists(this.trackedBlocksDetailsPath);

            Tracer.Info($"Trying to load tracked blocks from disk, delete checksum db if exists: {deleteChecksumDb}", this, nameof(LoadTrackedBlocks));
            bool anyChecksumDbExists = chekcumDbExists || chekcumDbNewExists;
            if (anyChecksumDbExists && deleteChecksumDb)
            {
                if (File.Exists(this.checksumDbPath))
                {
                    Tracer.Info("Deleting " + this.checksumDbPathMasked, this, nameof(LoadTrackedBlocks));
                    File.Delete(this.checksumDbPath);
                }

                if (File.Exists(this.newChecksumDbPath))
                {
                    Tracer.Info("Deleting " + this.newChecksumDbPathMasked, this, nameof(LoadTrackedBlocks));
                    File.Delete(this.newChecksumDbPath);
                }

                chekcumDbExists = false;
                justCreated = true;
                expectedChecksum = null;
            }


            this.trackedBlocks = TrackedBlocksFactory.CreateTrackedBlocks(this.DedupServiceOptions);

            if (anyChecksumDbExists)
            {
                try
                {
                    // When a rebuild is already required, the file is left unread, the structure
                    // stays empty and the flag passes through unchanged.
                    if (rebuildTrackedBlocks)
                    {
                        Tracer.Warn("Skipping load of tracked blocks as rebuild is already required", this, nameof(LoadTrackedBlocks));
                    }
                    else
                    {
                        Tracer.Info("Loading tracked blocks", this, nameof(LoadTrackedBlocks));
                        var fileLoadPath = this.checksumDbPath;
                        // Only the _new file exists when a save stopped after deleting the main
                        // file but before the rename, so the _new file is loaded instead.
                        if (!chekcumDbExists && chekcumDbNewExists)
                        {
                            Tracer.Info("Checksum db does not exist, but .new checksum db exists, attempting load from .new", this, nameof(LoadTrackedBlocks));
                            fileLoadPath = this.newChecksumDbPath;
                        }

                        // The expected checksum is passed to the data structure with the path. Any
                        // exception here, whatever its cause, becomes a required rebuild.
                        trackedBlocks.LoadFromDisk(fileLoadPath, expectedChecksum);
                    }
                }
                catch (Exception ex)
                {
                    Tracer.Info($"{realmId} initialization failed. Rebuild Required.", ex, this, nameof(LoadTrackedBlocks));
                    rebuildTrackedBlocks = true;
                    // Clears whatever was partly loaded before the rebuild is reported.
                    Reset();
                }
            }
            else if (justCreated)
            {
                // Access is stamped one second after the save time, so IsSavePending would see
                // unsaved data. SaveToDisk below then records equal times if it succeeds.
                DateTime now = DateTime.UtcNow;
                UpdateLastAccessed(now);
                lock (lastSaveTimeLock)
                {
                    this.lastSaveTime = now.AddSeconds(-1);
                }

                Tracer.Info($"New realm - Tracked blocks for {realmId} does not exist, saving", this, nameof(LoadTrackedBlocks));
                // Only this branch replaces the returned checksum. Every other path returns the
                // value that was passed in.
                newChecksum = this.SaveToDisk();
                Tracer.Info("Saved tracked blocks with checksum " + BitConverter.ToString(newChecksum), this, nameof(LoadTrackedBlocks));
            }
            else
            {
                // A checksum was recorded but no file exists, so the tracked blocks were lost and
                // must be rebuilt.
                Tracer.Info($"Tracked blocks {realmId} does not exist. Rebuild Required.", this, nameof(LoadTrackedBlocks));
                rebuildTrackedBlocks = true;
                Reset();
            }

            return (rebuildTrackedBlocks, newChecksum);
        }

        public void UpdateLastAccessed(DateTime? dateTime)
        {
            // Null means now, in UTC like every other timestamp here.
            if (!dateTime.HasValue)
            {
                dateTime = DateTime.UtcNow;
            }

            lock (this.lastAccessTimeLock)
            {
                this.lastAccessTime = dateTime.Value;
            }
        }

        public void UpdateLastAccessed()
        {
            UpdateLastAccessed(null);
        }

        public bool IsSavePending()
        {
            lock (this.lastAccessTimeLock)
            {
                lock (this.lastSaveTimeLock)
                {
                    // Example: saved at minute 0 and last accessed at minute 2, this becomes true
                    // just after minute 7 and stays true until the next save. Each further access
                    // pushes it back by five minutes.
                    return this.lastAccessTime > this.lastSaveTime && DateTime.UtcNow > lastAccessTime.Add(SaveTrackedBlocksAfterMinutes);
                }
            }
        }

        public byte[] SaveToDisk()
        {
            try
            {
                byte[] sha;
                Tracer.Info($"Saving tracked blocks for realm: {realmId}", this, nameof(SaveToDisk));

                // A leftover _new file from an interrupted save is removed first, so the write
                // starts from nothing.
                if (File.Exists(this.newChecksumDbPath))
                {
                    File.Delete(this.newChecksumDbPath);
                    Tracer.Info("Deleted stale " + this.newChecksumDbPathMasked, this, nameof(SaveToDisk));
                }

                // The _new file sits in the same folder, so creating this folder serves both
                // paths.
                Directory.CreateDirectory(Path.GetDirectoryName(this.checksumDbPath));

                // The data is fully written to the _new file before the current file is touched,
                // so a failure here leaves the previous save in place.
                sha = trackedBlocks.SaveToDisk(this.newChecksumDbPath);
                Tracer.Info("Checksum DB Saved to " + this.newChecksumDbPathMasked, this, nameof(SaveToDisk));

                if (File.Exists(this.checksumDbPath))
                {
                    File.Delete(this.checksumDbPath);
                    Tracer.Info("Deleted : " + this.checksumDbPathMasked, this, nameof(SaveToDisk));
                }

                // Between the delete above and this move only the _new file exists, and
                // LoadTrackedBlocks knows to load it.
                File.Move(this.newChecksumDbPath, this.checksumDbPath);

                Tracer.Info($"Checksum DB Saved {realmId}, Checksum: {BitConverter.ToString(sha)}", this, nameof(SaveToDisk));

                DateTime now = DateTime.UtcNow;

                lock (this.lastSaveTimeLock)
                {
                    // Save and access times are set to the same instant, so IsSavePending stays
                    // false until the next access.
                    this.lastSaveTime = now;
                }
                UpdateLastAccessed(now);

                return sha;
            }
            catch (Exception ex)
            {
                Tracer.Error("Failed to save tracked blocks", ex, this, nameof(SaveToDisk));
                lock (this.lastSaveTimeLock)
                {
                    // The minimum value makes the next access count as unsaved, so a later pending
                    // check asks for another save.
                    this.lastSaveTime = TimeUtils.MinValueUtc;
                }
                throw;
            }
        }


        public void Reset()
        {
            // Forwards to the data structure and does nothing before LoadTrackedBlocks has created
            // it.
            this.trackedBlocks?.Reset();
        }

        public void Prune()
        {
            this.trackedBlocks?.Prune();
        }

        public BlockDedup LookupBlock(byte[] hash)
        {
            try
            {
                // Stamping the access time first postpones the idle save that IsSavePending waits
                // for.
                lock (this.lastAccessTimeLock)
                {
                    this.lastAccessTime = DateTime.UtcNow;
                }

                return this.trackedBlocks.LookupBlock(hash);
            }
            catch (Exception ex)
            {
                Tracer.Fatal("Failed block lookup", hash, ex, this, nameof(LookupBlock));
                throw;
            }
        }

        public void TrackBlock(TrackBlockInfo block, bool rebuilding = false)
        {
            // The rebuilding flag exists for the interface and is not passed on to the data
            // structure.
            lock (this.lastAccessTimeLock)
            {
                this.lastAccessTime = DateTime.UtcNow;
            }

            try
            {
                this.trackedBlocks.TrackBlock(block);
            }
            catch (Exception ex)
            {
                Tracer.Fatal($"Track Block Failed in realm {realmId}", block, ex, this, nameof(TrackBlock));
                throw;
            }
        }

        public void TrackBlocks(IEnumerable<TrackBlockInfo> blocks, bool rebuilding = false)
        {
            lock (this.lastAccessTimeLock)
            {
                this.lastAccessTime = DateTime.UtcNow;
            }

            BlockDedup block = null;
            try
            {
                foreach (var trackBlock in blocks)
                {
                    // Remembers the current block so the fatal trace can name it alongside the
                    // whole batch.
                    block = trackBlock;
                    this.trackedBlocks.TrackBlock(trackBlock);
                }
            }
            catch (Exception ex)
            {
                Dictionary<String, Object> blockInfo = new Dictionary<String, Object>
                                                       {
                                                           {"Blocks", blocks}
                                                       };
                if (block != null)
                {
                    blockInfo.Add("Current block", block);
                }

                Tracer.Fatal($"Track Block Failed in realm {realmId}", blockInfo, ex, this, nameof(TrackBlocks));
                throw;
            }
        }

        public void UntrackBlocks(IEnumerable<TrackBlockInfo> blocks)
        {
            lock (this.lastAccessTimeLock)
            {
                this.lastAccessTime = DateTime.UtcNow;
            }

            try
            {
                this.trackedBlocks.UntrackBlocks(blocks);
            }
            catch (Exception ex)
            {
                Tracer.Fatal($"Untracking of blocks failed in realm {realmId}", blocks, ex, this, nameof(UntrackBlocks));
                throw;
            }
        }

        public long UnTrackBlocksByFreeIntervals(int ppfId, List<UInt32ClosedInterval> intervals)
        {
            lock (this.lastAccessTimeLock)
            {
                this.lastAccessTime = DateTime.UtcNow;
            }

            try
            {
                // Returns the count reported by the data structure.
                return this.trackedBlocks.UntrackBlocksByFreeIntervals(ppfId, intervals);
            }
            catch (Exception ex)
            {
                Tracer.Fatal($"Untracking by free space for PPF {ppfId} of blocks failed in realm {realmId}", ex, this, nameof(UnTrackBlocksByFreeIntervals));
                throw;
            }
        }

        public ITrackedBlocksManager GetManager()
        {
            // DedupServiceCore.StopSession uses this to hand the manager to the
            // DeduplicationManager for a pending save.
            return this;
        }

        #endregion ITrackedBlocksManager Members
    }
}
