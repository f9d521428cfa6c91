/*
 * Reads, writes and validates the on-disk files of the selected realm. FetchFile dispatches a
 * record by category to a category-specific fetch routine, and takes a shared-read lock first for
 * the categories whose routine receives the locker. SelectRawDataFile scans the free space
 * databases listed by the tracking file and ranks them by usable free space. It returns the ID of
 * the first one it can lock, and creates a new file when none can be locked. Block size parameters
 * and realm limits are stored write-once: the writer creates the file only if it is absent and
 * otherwise adopts what is on disk. The CheckFileHealth overloads verify that a record's files
 * exist, trying a rollback for some of them before failing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Base.IO;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.RecordBased;
using Lannoto.Base.Streams;
using Lannoto.Base.Utilities;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Base.Utilities.String;
using Lannoto.Contracts.Deduplication;
using Lannoto.Providers.Deduplication.Stores.Databases;
using Lannoto.Providers.Deduplication.Errors;
using Lannoto.Providers.Deduplication.Utils;
using Lannoto.Providers.Deduplication.Stores.RecordBased;
using FreeSpaceMetaData = Lannoto.Store.Databases.FreeSpaceMetaData;

namespace Lannoto.Providers.Deduplication.Providers
{
    public partial class RepositoryProvider
    {
        /// <summary>
        /// Returns whatever the category's routine returns, and that routine writes the destination
        /// stream. RawDataFile yields null with nothing fetched. BlockSizes returns the encoded
        /// parameters read from disk without touching the destination. An unknown category throws
        /// NotSupportedException. A payload of the wrong type for its category fails at the cast.
        /// </summary>
        public byte[] FetchFile(Record record, Stream destination, EncryptionKey encKey, Telemetry telemetry = null)
        {
            switch (record.Category)
            {
                case Categories.BlackBlockListDb:
                    // The shared-read lock is taken with the long timeout and released by the
                    // using block only after the fetch returns, so it covers the whole copy.
                    using (var locker = CreateFileLocker(record.Payload.GetFilePath(SelectedRealmPathProvider, record.Category)))
                    {
                        locker.LockAllowSharedRead(ConfigurationProvider.DedupFileLockLongTimeout, FileAccess.Read);
                        return FetchTrackedBlackListDatabase(destination, locker, telemetry);
                    }
                case Categories.FreeSpaceDb:
                    using (var locker = CreateFileLocker(record.Payload.GetFilePath(SelectedRealmPathProvider, record.Category)))
                    {
                        locker.LockAllowSharedRead(ConfigurationProvider.DedupFileLockLongTimeout, FileAccess.Read);
                        // A FreeSpaceDb payload must be an IdPayload; its ID selects the database
                        // to copy.
                        return FetchFreeSpaceDatabase(((IdPayload)record.Payload).Id, destination, locker, telemetry);
                    }
                case Categories.RawDataFile:
                    return null;
                case Categories.LifetimeDb:
                    using (var locker = CreateFileLocker(record.Payload.GetFilePath(SelectedRealmPathProvider, record.Category)))
                    {
                        locker.LockAllowSharedRead(ConfigurationProvider.DedupFileLockLongTimeout, FileAccess.Read);
                        return FetchTrackedLifetimeDatabase(((Lannoto.Providers.Deduplication.Stores.RecordBased.VmIdPayload)record.Payload).Entity, destination, locker, telemetry);
                    }
                case Categories.MappingDb:
                    {
                        // Mapping database categories take no lock here; their routines receive
                        // only the entity and timestamp from the payload.
                        var payload = (Lannoto.Providers.Deduplication.Stores.RecordBased.VmIdTimestampPayload)record.Payload;
                        return FetchMappingDatabase(payload.Entity, payload.Timestamp, destination, telemetry);
                    }
                case Categories.InterimMappingDb:
                    {
                        var payload = (Lannoto.Providers.Deduplication.Stores.RecordBased.VmIdTimestampPayload)record.Payload;
                        return FetchInterimDatabase(payload.Entity, payload.Timestamp, destination, telemetry);
                    }
                case Categories.PartialMappingDb:
                    {
                        var payload = (Lannoto.Providers.Deduplication.Stores.RecordBased.VmIdTimestampPayload)record.Payload;
                        return FetchPartialMappingDatabase(payload.Entity, payload.Timestamp, destination, telemetry);
                    }
                case Categories.PartialInterimMappingDb:
                    {
                        var payload = (Lannoto.Providers.Deduplication.Stores.RecordBased.VmIdTimestampPayload)record.Payload;
                        return FetchPartialInterimDatabase(payload.Entity, payload.Timestamp, destination, telemetry);
                    }
                case Categories.VmConfig:
                    {
                        var payload = (CfgIdPayload)record.Payload;
                        return FetchEntityConfigFile(payload.Entity, payload.CfgId, payload.Timestamp, destination, encKey, telemetry);
                    }
                case Categories.CustomFile:
                    using (var locker = CreateFileLocker(record.Payload.GetFilePath(SelectedRealmPathProvider, record.Category)))
                    {
                        locker.LockAllowSharedRead(ConfigurationProvider.DedupFileLockLongTimeout, FileAccess.Read);
                        return FetchTrackedCustomFile(record.Payload, destination, locker, telemetry);
                    }
                case Categories.BlockSizes:
                    {
                        // Reads the parameters under their own lock; neither the destination
                        // stream nor the encryption key is used.
                        return ReadBlockSizeParameters().ByteEncoding;
                    }
                default:
                    throw new NotSupportedException(String.Format("Category {0} is not supported", record.Category));
            }
        }

        /// <summary>
        ///   1. Locks the file
        ///   2. Checks its size
        /// </summary>
        internal int SelectRawDataFile(out FileLocker fsLocker, long estimatedSizeRequired, Telemetry telemetry)
        {
            var freeSpaceMetas = new List<FreeSpaceMetaData>();
            // Reused buffer for the two 8-byte header values read from each file.
            byte[] payload = new byte[16];

            // fsLocker stays null unless a lock is acquired. On a successful return the caller
            // owns the held locker and must dispose it to release the raw data file.
            fsLocker = null;

            Logger.Trace(this, MethodInfo.GetCurrentMethod(), String.Format("Selecting, estimated-size-required={0} ({1})", estimatedSizeRequired, estimatedSizeRequired.FormatBytesAsHumanReadable()));

            // lastFSID follows the IDs in ascending order and firstFreeID records the first gap.
            // For IDs 1, 2, 4, reaching 4 gives firstFreeID 3. For IDs 1, 2, 3 it stays 0 until
            // after the loop. Because lastFSID starts at 0, a missing ID below the lowest existing
            // one is not taken as a gap.
            int lastFSID = 0, firstFreeID = 0;
            foreach (var fsid in trackingFile.GetAllFreeSpaceIDs().OrderBy(fsid => fsid))
            {
                //database may have been sparse before?
                if (lastFSID > 0 && firstFreeID == 0 && fsid - lastFSID > 1)
                {
                    firstFreeID = lastFSID + 1;
                }
                // Updated before the file is opened, so an inaccessible file still counts as
                // occupied for gap detection.
                lastFSID = fsid;
                using (var rawDataLocker = CreateFileLocker(SelectedRealmPathProvider.GetFreeSpaceDbPath(fsid)))
                {
                    try
                    {
                        rawDataLocker.SuppressErrorLogging = true;
                        // With a zero timeout, a file that is busy throws into the catch below and
                        // is left out of the candidates instead of stalling the scan. The lock is
                        // dropped again when the using block ends.
                        Stream rawData = rawDataLocker.LockAllowSharedRead(0, FileAccess.ReadWrite);

                        // The header is read at offset 16. A stream that cannot seek there or a
                        // short read raises FileCorrupt, which the catch below logs, skipping the
                        // file.
                        rawData.Position = 16;
                        if (rawData.Position != 16 || rawData.ReadFull(payload, 0, 16) != 16)
                        {
                            throw new DedupException(DedupException.Codes.FileCorrupt, rawDataLocker.LockFilePath);
                        }
                        // The two little-endian Int64 values at bytes 16..23 and 24..31 are passed
                        // in that order to FreeSpaceMetaData; this layout has no wasted space.
                        var freeSpaceMeta = new FreeSpaceMetaData(fsid, BitConverter.ToInt64(payload, 0), BitConverter.ToInt64(payload, 8), 0L);
                        Logger.Trace(this, MethodInfo.GetCurrentMethod(), freeSpaceMeta.ToString());
                        freeSpaceMetas.Add(freeSpaceMeta);
                    }
                    catch (Exception e)
                    {
                        Logger.TraceWarning(this, MethodInfo.GetCurrentMethod(), "Raw data file not accessible at the moment: " + fsid.ToString(), e);
                    }

                }
            }

            // With no free space files at all, lastFSID is still 0, so the first ID handed out
            // becomes 1.
            if (firstFreeID == 0)
            {
                firstFreeID = lastFSID + 1;
                //no gap
                //0...n contiguous, so next is n+1
            }

            // A file qualifies if its data in use is below the configured maximum, or if its
            // usable free space exceeds the estimate. For example, with a 100 MB estimate, a file
            // already at the size cap but with 150 MB usable is kept. Ties in free space go to the
            // smaller file.
            FreeSpaceMetaData[] suitableRawDataFiles = freeSpaceMetas.Where(x =>
                x.DataInUse < ConfigurationProvider.MaxRawDataFileSize || x.UsableFreeSpace > estimatedSizeRequired)

                //sort by free space, then file size in case of tie
                .OrderByDescending(x => x.UsableFreeSpace).ThenBy(x => x.FileSize).ToArray();

            // Only when nothing qualifies and the next ID would exceed MaxFreeSpaceId are all
            // readable files ranked instead, so that an existing file gets reused. When nothing
            // qualifies but IDs remain, the loop below does nothing and a new file is created.
            if (!suitableRawDataFiles.Any() && firstFreeID > MaxFreeSpaceId)
            {
                Logger.Trace(this, MethodInfo.GetCurrentMethod(), "Raw data file limit reached");
                //if we cannot create any more, pick the one with most free space
                suitableRawDataFiles = freeSpaceMetas.OrderByDescending(x => x.UsableFreeSpace).ThenBy(x => x.FileSize).ToArray();
            }

            // Candidates are tried best first with a zero lock timeout. A failed attempt disposes
            // its locker and resets it to null before the next candidate, so no locker is left
            // open.
            foreach (var metaData in suitableRawDataFiles)
            {
                try
                {
                    String lockerPath = SelectedRealmPathProvider.GetFreeSpaceDbPath(metaData.Id);
                    Logger.Trace(this, MethodInfo.GetCurrentMethod(), "Attempting to lock " + lockerPath);
                    fsLocker = CreateFileLocker(lockerPath);
                    fsLocker.SuppressErrorLogging = true;
                    fsLocker.LockAllowSharedRead(0, FileAccess.ReadWrite);
                    Logger.Trace(this, MethodInfo.GetCurrentMethod(), "Locked free space " + metaData.Id);
                    // Returns with the lock still held in fsLocker.
                    return metaData.Id;
                }
                catch (Exception e)
                {
                    Logger.TraceWarning(this, MethodInfo.GetCurrentMethod(), "Failed to lock", e);
                    if (fsLocker != null)
                    {
                        fsLocker.Dispose();
                        fsLocker = null;
                    }
                    continue;
                }
            }

            Logger.Trace(this, MethodInfo.GetCurrentMethod(), "Creating a new RDF");
            try
            {
                // CreateNewRawDataFile takes the ID by reference and may change it, so the
                // returned value is the one it settled on. A failure is logged and rethrown
                // unchanged, and fsLocker stays null.
                fsLocker = CreateNewRawDataFile(ref firstFreeID, MaxFreeSpaceId, telemetry);
                return firstFreeID;
            }
            catch (Exception e)
            {
                Logger.Trace(this, MethodInfo.GetCurrentMethod(), "Failed to create a new RDF", e);
                throw;
            }
        }

        /// <summary>
        /// Small-block mode uses fixed sizes; otherwise the configured dedup sizes are used.
        /// Nothing is validated here; the checks in ReadBlockSizeParameters apply when the values
        /// are read back.
        /// </summary>
        BlockSizeParameters CreateBlockSizeParameters(bool smallBlocks)
        {
            if (smallBlocks)
            {
                return new BlockSizeParameters
                {
                    MinBlockSize = 128 * 1024,
                    MaxBlockSize = 256 * 1024,
                    MeanBlockSize = 64 * 1024
                };
            }
            else
            {
                return new BlockSizeParameters
                {
                    MinBlockSize = ConfigurationProvider.DedupMinBlockSize,
                    MaxBlockSize = ConfigurationProvider.DedupMaxBlockSize,
                    MeanBlockSize = ConfigurationProvider.DedupMeanBlockSize
                };
            }
        }

        /// <summary>
        /// If the parameters file is absent, the given values are written and kept. If it already
        /// exists, nothing is written and the ref argument is replaced by the values read from
        /// disk, so callers converge on the stored parameters.
        /// </summary>
        void WriteBlockSizeParameters(ref BlockSizeParameters blockSizeParameters)
        {
            String path = SelectedRealmPathProvider.BlockSizeParametersPath;
            Logger.Trace(this, MethodInfo.GetCurrentMethod(), String.Format("writing block size parameters {0} to {1}", blockSizeParameters, path));
            using (var fileLocker = CreateFileLocker(path))
            {
                Logger.Trace(this, MethodInfo.GetCurrentMethod(), "locking block size parameters file exclusively");
                // The exclusive lock is taken before the existence check, so the check and the
                // creation happen under the same lock.
                fileLocker.LockExclusive(this.ConfigurationProvider.DedupFileLockShortTimeout, FileAccess.Write);
                try
                {
                    //create a new one
                    if (!FileOp.Exists(path))
                    {
                        Logger.Trace(this, MethodInfo.GetCurrentMethod(), "file does not exist. creating new one");
                        byte[] bytes = blockSizeParameters.ByteEncoding;

                        // The MD5 of the encoded bytes is the checksum that
                        // ReadBlockSizeParameters compares against. It goes into the first 16
                        // bytes of the locker's stream, apart from the parameters file itself,
                        // which receives only the encoded bytes.
                        byte[] hash;
                        using (var md5 = System.Security.Cryptography.MD5.Create())
                        {
                            hash = md5.ComputeHash(bytes);
                        }

                        using (var altParamsfile = new CompatibleFileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.Read, Logger))
                        {
                            altParamsfile.Seek(0, SeekOrigin.Begin);
                            altParamsfile.Write(bytes, 0, bytes.Length);
                        }
                        fileLocker.Stream.Seek(0, SeekOrigin.Begin);
                        fileLocker.Stream.Write(hash, 0, 16);
                        return;
                    }
                    else
                    {
                        Logger.Trace(this, MethodInfo.GetCurrentMethod(), "file already exists. Will read instead");
                    }
                }
                catch (Exception e)
                {
                    // Any failure while checking or writing is rethrown as FormatException naming
                    // the file and realm. The finally unlocks in every outcome.
                    String message = String.Format("Unable to save {0} in realm {1}", "BlockSizeParameters.dat", SelectedRealmId);
                    Logger.Trace(this, MethodInfo.GetCurrentMethod(), message, e);
                    throw new FormatException(message, e);
                }
                finally
                {
                    fileLocker.Unlock();
                }
            }
            // Reached only when the file already existed. It runs after the lock is released
            // because the read takes its own shared lock.
            blockSizeParameters = ReadBlockSizeParameters();
        }

        /// <summary>
        /// Every failure inside the try, including a missing tracked file, is rethrown as
        /// DedupException with code InvalidBlockSizeParameters. Null is returned only when the file
        /// is missing, useTrackingFile is true and the tracking file has no BlockSizes record.
        /// </summary>
        BlockSizeParameters ReadBlockSizeParameters(bool useTrackingFile = true)
        {
            String path = SelectedRealmPathProvider.BlockSizeParametersPath;
            Logger.Trace(this, MethodInfo.GetCurrentMethod(), "reading block size parameters from " + path);
            using (var fileLocker = CreateFileLocker(path))
            {
                Logger.Trace(this, MethodInfo.GetCurrentMethod(), "locking file for reading");
                fileLocker.LockAllowSharedRead(this.ConfigurationProvider.DedupFileLockShortTimeout, FileAccess.Read);
                try
                {
                    if (!FileOp.Exists(path))
                    {
                        // A missing file is an error when the tracking file records a BlockSizes
                        // entry, or when tracking is not consulted at all. Otherwise the realm
                        // simply has no parameters yet.
                        if (!useTrackingFile || TrackingFile.ReadAll().Any(x => x.Category == Categories.BlockSizes))
                        {
                            Logger.Trace(this, MethodInfo.GetCurrentMethod(), "block size parameters file does not exist but is tracked");
                            throw new InvalidOperationException("block size parameters file missing");
                        }
                        else
                        {
                            Logger.Trace(this, MethodInfo.GetCurrentMethod(), "block size parameters file does not exist");
                            return null;
                        }
                    }

                    byte[] bytes;
                    BlockSizeParameters param;
                    using (var altParamsfile = new CompatibleFileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, Logger))
                    {
                        // Caps the file at 1 MiB before allocating a buffer of its full length.
                        if (altParamsfile.Length > (1024 * 1024))
                        {
                            throw new Exception("file is too big");
                        }
                        altParamsfile.Seek(0L, SeekOrigin.Begin);
                        bytes = new byte[altParamsfile.Length];
                        // A single Read call must return the whole file; a shorter read is treated
                        // as a format error.
                        if (altParamsfile.Read(bytes, 0, bytes.Length) != bytes.Length)
                        {
                            throw new FormatException("could not read enough bytes from the file");
                        }
                    }
                    param = BlockSizeParameters.Decode(bytes);
                    byte[] hash = new byte[16];
                    fileLocker.Stream.Seek(0, SeekOrigin.Begin);
                    if (fileLocker.Stream.Read(hash, 0, hash.Length) != hash.Length)
                    {
                        throw new FormatException("block size parameters lock has missing data");
                    }

                    byte[] computedHash;
                    using (var md5 = System.Security.Cryptography.MD5.Create())
                    {
                        computedHash = md5.ComputeHash(bytes);
                    }

                    //compare both
                    if (Enumerable.Range(0, 16).Any(x => hash[x] != computedHash[x]))
                    {
                        throw new FormatException("file failed the checksum check");
                    }

                    if (param.MinBlockSize <= 0)
                    {
                        throw new ArgumentOutOfRangeException("MinBlockSize", param.MinBlockSize, "Must be larger than 0");
                    }
                    if (param.MaxBlockSize < param.MinBlockSize)
                    {
                        throw new ArgumentOutOfRangeException("MaxBlockSize", param.MaxBlockSize, string.Format("cannot be less than MinBlockSize ({0})", param.MinBlockSize));
                    }
                    // A power of two has exactly one set bit, so clearing it with value minus one
                    // gives zero. For example, 65536 & 65535 is 0 and passes, while 98304 & 98303
                    // is 32768 and fails.
                    if (param.MeanBlockSize <= 0 || ((param.MeanBlockSize - 1) & param.MeanBlockSize) != 0)
                    {
                        throw new ArgumentOutOfRangeException("MeanBlockSize", param.MeanBlockSize, "Must be a positive power of 2");
                    }

                    Logger.Trace(this, MethodInfo.GetCurrentMethod(), String.Format("read block size parameters: {0}", param));
                    return param;
                }
                catch (Exception e)
                {
                    Logger.Trace(this, MethodInfo.GetCurrentMethod(), String.Format("{0} in realm {1} is invalid", "BlockSizeParameters.dat", SelectedRealmId), e);
                    throw new DedupException(DedupException.Codes.InvalidBlockSizeParameters, e, "BlockSizeParameters.dat");
                }
                finally
                {
                    fileLocker.Unlock();
                }
            }
        }

        /// <summary>
        /// Uses the same write-once pattern as WriteBlockSizeParameters with JSON serialization.
        /// The given limits are stored only if the file is absent; otherwise the ref argument is
        /// replaced by the deserialized file. Failures are wrapped in a plain Exception naming the
        /// file and realm.
        /// </summary>
        void WriteBloatedSettingsFile(ref RealmLimitConfig realmLimit)
        {
            String path = SelectedRealmPathProvider.BloatedThresholdPath;
            Logger.Trace(this, MethodInfo.GetCurrentMethod(), "locking realm threshold file exclusively");
            using (var fileLocker = CreateFileLocker(path))
            {
                fileLocker.LockExclusive(this.ConfigurationProvider.DedupFileLockShortTimeout, FileAccess.Write);
                try
                {
                    //create a new one
                    if (!FileOp.Exists(path))
                    {
                        Logger.Trace(this, MethodInfo.GetCurrentMethod(), "file does not exist. creating new one");
                        new SafeJsonSerializer().SerializeToDiskSafe(realmLimit, path);

                        return;
                    }
                    else
                    {
                        Logger.Trace(this, MethodInfo.GetCurrentMethod(), "file already exists. Will read instead");
                    }
                }
                catch (Exception e)
                {
                    String message = String.Format("Unable to save {0} in realm {1}", "RealmLimits.altj", SelectedRealmId);
                    Logger.Trace(this, MethodInfo.GetCurrentMethod(), message, e);
                    throw new Exception(message, e);
                }
                finally
                {
                    fileLocker.Unlock();
                }
            }
            realmLimit = ReadBloatedSettingsFile();
        }

        /// <summary>
        /// Deserializes under a shared-read lock with the short timeout. Any exception from
        /// deserialization is rethrown as a plain Exception naming the file and realm, and the lock
        /// is released in the finally.
        /// </summary>
        RealmLimitConfig ReadBloatedSettingsFile()
        {
            String path = SelectedRealmPathProvider.BloatedThresholdPath;
            using (var fileLocker = CreateFileLocker(path))
            {
                fileLocker.LockAllowSharedRead(this.ConfigurationProvider.DedupFileLockShortTimeout, FileAccess.Read);
                try
                {
                    return new SafeJsonSerializer().DeserializeFromDiskSafe<RealmLimitConfig>(path);
                }
                catch (Exception e)
                {
                    String message = String.Format("{0} in realm {1} has an invalid format", "RealmLimits.altj", SelectedRealmId);
                    Logger.Trace(this, MethodInfo.GetCurrentMethod(), message, e);
                    throw new Exception(message, e);
                }
                finally
                {
                    fileLocker.Unlock();
                }
            }
        }

        /// <summary>
        /// * Throws an exception if none of the given files exists
        /// * When rollback is allowed, first attempts to move the first file back by one generation
        /// </summary>
        private void CheckFileHealth(String path)
        {
            // The single-path form always allows rollback.
            CheckFileHealth(true, new[] { path });
        }


        /// <summary>
        /// Passes if at least one path exists. Otherwise, without rollback it throws FileNotFound
        /// for the first path. With rollback, it locks the first path exclusively with a zero
        /// timeout, asks RollbackFile to restore it, and then checks all paths again.
        /// </summary>
        private void CheckFileHealth(bool attemptRollback, params String[] paths)
        {
            if (!paths.Any(x => FileOp.Exists(x)))
            {
                Logger.Trace(this, MethodInfo.GetCurrentMethod(), "File not found: " + string.Join(",", paths));

                if (!attemptRollback) throw new DedupException(DedupException.Codes.FileNotFound, paths.First());

                Logger.Trace(this, MethodInfo.GetCurrentMethod(), "File not found, attempting to roll back the first file");
                try
                {
                    using (var locker = CreateFileLocker(paths[0]))
                    {
                        locker.LockExclusive(0, FileAccess.ReadWrite);
                        RollbackFile(paths[0], locker, 5000);
                    }
                }
                catch (LannotoIOException e) when (e.ErrorCode == LannotoIOException.Codes.FileLockFailed)
                {
                    // A lock failure means another process holds the file, so the check returns
                    // without error and without rechecking.
                    Logger.Trace(this, MethodInfo.GetCurrentMethod(), "Skipping file that is locked by another process");
                    return;
                }
                catch (Exception e)
                {
                    // Other rollback errors are only logged; the recheck below decides the
                    // outcome.
                    Logger.Trace(this, MethodInfo.GetCurrentMethod(), "Failed to rollback file", e);
                    //Proceed to failure.
                }

                if (!paths.Any(x => FileOp.Exists(x)))
                {
                    Logger.Trace(this, MethodInfo.GetCurrentMethod(), "The file is still missing");
                    throw new DedupException(DedupException.Codes.FileNotFound, paths.First());
                }
            }
        }

        private void CheckFileHealth(Record record)
        {
            // A null path means the record has no file to check, and nothing is done.
            String path = record.GetFilePath(SelectedRealmPathProvider);

            if (path != null)
            {
                // Customized checks to determine if the tracking files are as expected (aka tracked entity overrides)
                if (record.Category == Categories.LifetimeDb && ((Lannoto.Providers.Deduplication.Stores.RecordBased.VmIdPayload)record.Payload).Entity.EntityType == EntityIdentifier.EntityTypes.Source)
                {
                    // For source tracking files, the tracking contents file or its lock file (a separate file) must be present.
                    string lifetimeFileContentsPath = record.Payload.GetFilePath(SelectedRealmPathProvider, Categories.EntityLifetimeContents);
                    String lifetimeFileLockPath = lifetimeFileContentsPath + ".locked";

                    // This checks there's files at the file path locations, although it doesn't read the file.
                    try
                    {
                        // No rollback is tried for this pair. If both files are missing, the
                        // FileNotFound is turned into a ResetException for the entity.
                        CheckFileHealth(false, lifetimeFileContentsPath, lifetimeFileLockPath);
                    }
                    catch (DedupException e) when (e.ErrorCode == DedupException.Codes.FileNotFound)
                    {
                        throw new ResetException(this, ResetCorruptionDetail.CreateEntityFileMissingDetail(SelectedRealmId, ((Lannoto.Providers.Deduplication.Stores.RecordBased.VmIdPayload)record.Payload).Entity), e);
                    }
                }
                else if (record.Category == Categories.FreeSpaceDb)
                {
                    // Free space databases also need their lifetime file. It is checked with
                    // rollback before the database itself, so a missing lifetime file fails first.
                    String freespaceLifetimePath = record.Payload.GetFilePath(SelectedRealmPathProvider, Categories.FreeSpaceLifetime);
                    CheckFileHealth(freespaceLifetimePath);
                }

                try
                {
                    // The record's own file is checked with rollback allowed. Only for CustomFile
                    // is a final FileNotFound turned into a ResetException; for other categories
                    // it propagates.
                    CheckFileHealth(path);
                }
                catch (DedupException e) when (e.ErrorCode == DedupException.Codes.FileNotFound && record.Category == Categories.CustomFile)
                {
                    throw new ResetException(this, ResetCorruptionDetail.CreateEntityFileMissingDetail(SelectedRealmId, ((Lannoto.Providers.Deduplication.Stores.RecordBased.VmIdPayload)record.Payload).Entity), e);
                }

                if (System.IO.Path.GetExtension(path).TrimStart('.') == "altc")
                {
                    //look for the lock file too
                    String lockFilePath = SelectedRealmPathProvider.FileLockerPathProvider.GetLockFilePath(path);
                    // The extension is compared without its dot and case-sensitively, and the lock
                    // file is checked without rollback.
                    CheckFileHealth(false, lockFilePath); //encrypted files have associated lock files. just because DB is there does not mean lock file is there
                }
            }
        }

        /// <summary>
        /// Records are checked in order, and the first exception stops the loop, leaving the later
        /// records unchecked.
        /// </summary>
        private void CheckFileHealth(IEnumerable<Record> records)
        {
            foreach (var record in records)
            {
                CheckFileHealth(record);
            }
        }
    }
}
