/*
 * Keeps an append-only binary log of FileMetadata records on disk. A VersionInfo record sits at
 * offset 0, and its Revision is raised and rewritten in place after each append, so any holder of
 * an in-memory copy can tell whether the file changed. TrackingFile caches the parsed records and
 * version record and answers queries from them, while all file access goes through Locker, which
 * takes a separate lock file plus a shared or exclusive FileStream. Lockers nest per thread: a
 * thread-static map hands a second Locker on the same TrackingFile the same ActualLocker with a
 * usage count, and the file closes only when the outermost one is released. Rewrites build a .new
 * file and swap it in by renames.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Lannoto.Common.Error;
using Lannoto.Common.Tracing;
using Lannoto.Common.Utils.IO;
using Lannoto.Store.Contracts;
using Lannoto.Store.Foundation.Contracts.FileDetails;
using Lannoto.Store.Foundation.Contracts.FilePayloads;
using Lannoto.Store.Foundation.Providers.Common;
using Lannoto.Common.Tracing.Contexts;
using Lannoto.Common.Core;
using Lannoto.Common.Utils;
using Lannoto.Common.Core.Collections;
using System.Linq;

namespace Lannoto.Store.Foundation.Providers
{
    /// <summary>
    /// lock(this) guards the two cache fields between threads of one process; exclusion between
    /// processes comes from the lock file each ActualLocker holds. Monitor locks are reentrant, so
    /// the nested lock(this) calls made while a method already holds it on the same thread do not
    /// block.
    /// </summary>
    public class TrackingFile
    {
        public readonly string Path;
        /// <summary>
        /// Maps Path to the path of the separate lock file that FileLocker locks before the
        /// tracking file itself is opened.
        /// </summary>
        public readonly IPathMapper FileLockerPathProvider;
        /// <summary>
        /// Used whenever a caller passes no lockTimeout.
        /// </summary>
        public readonly TimeSpan DefaultLockTimeout;
        private readonly Pool<BinaryWriter> memBinaryWriterPool;
        /// <summary>
        /// Null means not loaded or invalidated. When set, it holds every record in file order,
        /// version record first, and it is the very list that appends extend and that ReadAll hands
        /// out.
        /// </summary>
        private IList<FileMetadata> cachedRecords = null;
        /// <summary>
        /// The version record whose payload Revision appends increment in place. It is replaced
        /// when the file is found at another revision, and AppendRecord tells it apart from
        /// ordinary records by reference identity.
        /// </summary>
        private FileMetadata cachedVersionInfo = null;

        public TrackingFile(string path, IPathMapper fileLockerPathProvider, TimeSpan defaultLockTimeout, Pool<BinaryWriter> memBinaryWriterPool = null)
        {
            this.Path = path;
            FileLockerPathProvider = fileLockerPathProvider;
            this.DefaultLockTimeout = defaultLockTimeout;
            // The default reset delegate rewinds the writer and truncates its MemoryStream to
            // zero, so a reused writer starts empty and WriteRecordAtCurrentStreamPosition copies
            // only the bytes of one record.
            this.memBinaryWriterPool = memBinaryWriterPool ?? new Pool<BinaryWriter>(() => new BinaryWriter(new MemoryStream(), Encoding.UTF8), writer => { writer.Seek(0, SeekOrigin.Begin); ((MemoryStream)writer.BaseStream).SetLength(0); });
        }

        /// <summary>
        /// Read from the cached version record, so it needs an earlier open to have loaded or
        /// created that record.
        /// </summary>
        public Int32 Version => ((VersionInfoPayload)cachedVersionInfo.Payload).Version;
        public Int32 Revision
        {
            get => ((VersionInfoPayload)cachedVersionInfo.Payload).Revision;
            // Changes only the in-memory payload; the disk sees it the next time the version
            // record is written at offset 0, as RewriteTrackingFile does.
            internal set => ((VersionInfoPayload)cachedVersionInfo.Payload).Revision = value;
        }

        /// <summary>
        /// Readers share with other readers (FileShare.Read), while ReadWrite opens exclusively
        /// (FileShare.None), so a writer waits for all readers and the reverse.
        /// </summary>
        public static FileShare DeduceFileShare(FileAccess fileAccess)
        {
            switch (fileAccess)
            {
                case FileAccess.Read: return FileShare.Read;
                default: return FileShare.None;
            }
        }

        /// <summary>
        /// Opens with format version 2 and fills or invalidates the cache fields by reference while
        /// lock(this) is held. A version mismatch is logged as fatal and rethrown unchanged,
        /// because no migration exists.
        /// </summary>
        public Locker LockAndOpen(FileMode fileMode, FileAccess fileAccess, TimeSpan? lockTimeout = null, Boolean autoDeleteLock = false)
        {
            lock (this)
                try
                {
                    return new Locker(this, fileMode, fileAccess, lockTimeout, autoDeleteLock, 2, ref cachedRecords, ref cachedVersionInfo);
                }
                catch (VersionFormatException e)
                {
                    Tracer.Fatal($"Migrating tracking file from version {e.Version} to {2} is not supported", this);
                    throw;
                }
        }

        /// <summary>
        /// The disk is consulted only when the cache is null. A non-null cache is returned as is,
        /// without checking the on-disk revision, and the returned list is the live cache that
        /// later appends extend.
        /// </summary>
        public IList<FileMetadata> ReadAll(TimeSpan? lockTimeout = null)
        {
            lock (this)
            {
                if (this.cachedRecords == null)
                    using (var locker = LockAndOpen(FileMode.Open, FileAccess.Read, lockTimeout))
                        cachedRecords = UpdateAndReadAll(locker);
                return cachedRecords;
            }
        }

        /// <summary>
        /// Rereads the version record under the caller's open locker and reloads all records only
        /// when its revision differs from the cached one; it updates both cache fields by
        /// reference.
        /// </summary>
        private IList<FileMetadata> UpdateAndReadAll(Locker locker)
        {
            lock (this)
                return locker.UpdateAndReadAll(ref cachedRecords, ref cachedVersionInfo);
        }

        /// <summary>
        /// Unlike FindRecord, this reads through the open locker, so it sees records appended by
        /// other processes since the cache was filled.
        /// </summary>
        private FileMetadata UpdateAndFindRecord(Locker locker, FileMetadata key)
        {
            return UpdateAndReadAll(locker).FirstOrDefault(key.Equals);
        }

        /// <summary>
        /// Searches the cached list via ReadAll and returns the first record equal to key under
        /// FileMetadata.Equals, or null.
        /// </summary>
        public FileMetadata FindRecord(FileMetadata key)
        {
            return ReadAll().FirstOrDefault(key.Equals);
        }

        public FileMetadata FindRecord(FileSite fileSite)
        {
            // The lookup key carries only category and payload, the same pair TrackNewFile stores.
            var key = new FileMetadata(fileSite.FileInfo.Category, fileSite.FileInfo.Payload);
            return FindRecord(key);
        }

        /// <summary>
        /// Holding lock(this) keeps the cache list and version revision from being changed by
        /// another thread while the locker appends to disk and cache.
        /// </summary>
        private void AppendRecord(Locker locker, FileMetadata rec)
        {
            lock (this)
            {
                locker.AppendRecord(cachedRecords, cachedVersionInfo, rec);
            }
        }

        private void AppendRecords(Locker locker, IList<FileMetadata> records)
        {
            lock (this)
            {
                locker.AppendRecords(cachedRecords, cachedVersionInfo, records);
            }
        }

        /// <summary>
        /// Under one ReadWrite lock it rereads the file, checks for a duplicate when asked, and
        /// appends. No other locker can append between the check and the write. It returns false
        /// only when checkUnique finds an equal record.
        /// </summary>
        private Boolean LockAndAppendRecordNoThrow(FileMetadata newRecord, TimeSpan? lockTimeout = null, Boolean checkUnique = false)
        {
            try
            {
                lock (this)
                    using (var locker = LockAndOpen(FileMode.Open, FileAccess.ReadWrite, lockTimeout))
                    {
                        if (checkUnique && UpdateAndFindRecord(locker, newRecord) != null)
                            return false;
                        AppendRecord(locker, newRecord);
                        return true;
                    }
            }
            catch (Exception e)
            {
                // Every failure, including lock timeouts and open errors, surfaces as
                // StoreFoundationException "FailedToTrackFile"; only the duplicate case is
                // reported by the return value.
                throw new StoreFoundationException("FailedToTrackFile", e);
            }
        }

        /// <summary>
        /// Turns the false result of the duplicate check into an InvalidOperationException.
        /// </summary>
        private void LockAndAppendRecord(FileMetadata newRecord, TimeSpan? lockTimeout = null, Boolean checkUnique = false)
        {
            if (!LockAndAppendRecordNoThrow(newRecord, lockTimeout, checkUnique))
                throw new InvalidOperationException("Record already exists: " + newRecord);
        }

        /// <summary>
        /// Returns true when appended and false when an equal record already exists on disk.
        /// </summary>
        public Boolean LockAndAppendRecordIfNotExists(FileMetadata newRecord, TimeSpan? lockTimeout = null)
        {
            return LockAndAppendRecordNoThrow(newRecord, lockTimeout, checkUnique: true);
        }

        /// <summary>
        /// Picks the newest MergedRdf or ChainRdf record for entity whose timestamp is at or before
        /// version. With milestones at 10:00 and 12:00 and version 11:00, the 10:00 record is
        /// returned; null if none matches.
        /// </summary>
        public FileMetadata GetLatestMilestone(Store.Contracts.EntityIdentifier entity, DateTime? version = null)
        {
            // No version means no upper bound; DateTime.MaxValue marked UTC compares as later than
            // any stored timestamp.
            if (version == null)
                version = DateTime.SpecifyKind(DateTime.MaxValue, DateTimeKind.Utc);
            else if (version.Value.Kind != DateTimeKind.Utc)
                throw new ArgumentException("Expected UTC", nameof(version));
            // Every MergedRdf or ChainRdf payload is cast to EntityTimestampPayload, so those
            // categories must carry that payload type.
            return ReadAll()
                    .Where(rec => rec.Category == FileCategory.MergedRdf || rec.Category == FileCategory.ChainRdf)
                    .Select(rec => new { rec = rec, payload = (EntityTimestampPayload)rec.Payload })
                    .Where(x => x.payload.Timestamp <= version.Value && Object.Equals(x.payload.Entity, entity))
                    .OrderByDescending(x => x.payload.Timestamp)
                    .FirstOrDefault()?.rec;
        }

        /// <summary>
        /// Returns interim records after the milestone, up to and including mergeUptoVersion, in
        /// timestamp order. The result is a snapshot of the cached list taken under the lock.
        /// </summary>
        public IEnumerable<FileMetadata> GetEntityInterimsFollowingMilestone(EntityTimestampPayload milestonePayload, DateTime? mergeUptoVersion = null)
        {
            // Both bounds must be UTC, since timestamps are compared directly without conversion.
            if (milestonePayload.Timestamp.Kind != DateTimeKind.Utc)
                throw new ArgumentException("Expected UTC", nameof(milestonePayload.Timestamp));
            if (mergeUptoVersion != null && mergeUptoVersion.Value.Kind != DateTimeKind.Utc)
                throw new ArgumentException("Expected UTC", nameof(mergeUptoVersion));
            if (mergeUptoVersion == null)
                mergeUptoVersion = DateTime.SpecifyKind(DateTime.MaxValue, DateTimeKind.Utc);
            // The milestone bound is exclusive and mergeUptoVersion inclusive. With a milestone at
            // 10:00 and interims at 10:00, 11:00 and 13:00, a limit of 12:00 yields only 11:00.
            lock (this)
            return ReadAll().Where(rec =>
                                      (rec.Category == FileCategory.Interim || rec.Category == FileCategory.InterimChunk) &&
                                      ((EntityTimestampPayload)rec.Payload).Timestamp > milestonePayload.Timestamp &&
                                      ((EntityTimestampPayload)rec.Payload).Timestamp <= mergeUptoVersion &&
                                      Object.Equals(((EntityTimestampPayload)rec.Payload).Entity, milestonePayload.Entity))
                            .OrderBy(payload => ((EntityTimestampPayload)payload.Payload).Timestamp).ToList();
        }

        /// <summary>
        /// Looks up the FreeSpaceDb record for one id through the cache, returning null if it is
        /// not tracked.
        /// </summary>
        public FileMetadata FindTrackedFreeSpaceDb(int id)
        {
            FileMetadata key = new FileMetadata(FileCategory.FreeSpaceDb, new IdPayload(id));
            return FindRecord(key);
        }

        /// <summary>
        /// ReadAll runs inside the try, so failures to open the file are caught there. The
        /// filtering is lazy, however, and runs when the caller enumerates.
        /// </summary>
        public IEnumerable<int> GetAllFreeSpaceIDs()
        {
            try
            {
                return ReadAll()
                    .Where(x => x.Category == FileCategory.FreeSpaceDb)
                    .Select(x => ((IdPayload)x.Payload).Id);
            }
            catch (StoreFoundationException e)
            {
                // A tracking file that cannot be opened, for example one with no version record,
                // counts as tracking no free-space databases; other keys propagate.
                if (e.Key.Equals("FailedToOpenTrackingFile"))
                    return new List<int>();
                throw;
            }
        }

        /// <summary>
        /// Opening with OpenOrCreate and ReadWrite is enough: ActualLocker writes an initial
        /// version record into an empty file, and the locker is released at once.
        /// </summary>
        public void CreateFileIfNotExists()
        {
            using (LockAndOpen(FileMode.OpenOrCreate, FileAccess.ReadWrite))
            {
            }
        }

        /// <summary>
        /// Appends without the uniqueness check, so an equal record may already exist.
        /// </summary>
        public void TrackNewFile(FileSite fileSite, TimeSpan? lockTimeout = null)
        {
            LockAndAppendRecord(new FileMetadata(fileSite.FileInfo.Category, fileSite.FileInfo.Payload), lockTimeout);
        }

        /// <summary>
        /// Membership in FileMetadata.TrackableFiles alone decides; the instance state is not used.
        /// </summary>
        public bool IsTrackableFile(FileCategory category)
        {
            return FileMetadata.TrackableFiles.Contains(category);
        }

        /// <summary>
        /// Scans the cache for LinkMerged records of rdfId; every LinkMerged payload is cast to
        /// EntityIdPayload.
        /// </summary>
        public IEnumerable<FileMetadata> FindLinkMergedForRdf(int rdfId)
        {
            return ReadAll().Where(metadata => metadata.Category == FileCategory.LinkMerged && ((EntityIdPayload)metadata.Payload).Id == rdfId);
        }

        /// <summary>
        /// Same scan as FindLinkMergedForRdf, for LinkMerging records.
        /// </summary>
        public IEnumerable<FileMetadata> FindLinkMergingForRdf(int rdfId)
        {
            return ReadAll().Where(metadata => metadata.Category == FileCategory.LinkMerging && ((EntityIdPayload)metadata.Payload).Id == rdfId);
        }

        /// <summary>
        /// A single pass over the cache splits the rdfId records into the two lists; records whose
        /// payload is not an EntityIdPayload are skipped instead of cast.
        /// </summary>
        public void GetLinkMergingAndLinkMergedForRdf(int rdfId, out IList<FileMetadata> linkMerging, out IList<FileMetadata> linkMerged)
        {
            linkMerging = new List<FileMetadata>();
            linkMerged = new List<FileMetadata>();
            var records = ReadAll();

            foreach (var fileMetadata in records)
            {
                if (fileMetadata.Payload is EntityIdPayload idPayload && idPayload.Id == rdfId)
                {
                    if (fileMetadata.Category == FileCategory.LinkMerged)
                    {
                        linkMerged.Add(fileMetadata);
                    }
                    else if (fileMetadata.Category == FileCategory.LinkMerging)
                    {
                        linkMerging.Add(fileMetadata);
                    }
                }
            }
        }

        /// <summary>
        /// Yields LinkMerging records that no LinkMerged record matches by payload equality. If
        /// merging holds payloads A and B and merged holds A, only B's record is returned. The
        /// filter is lazy over the two lists.
        /// </summary>
        public IEnumerable<FileMetadata> FindLinkMergingWithoutLinkMerged(int rdfId)
        {
            GetLinkMergingAndLinkMergedForRdf(rdfId, out var linkMergingList, out var linkMergedList);
            return linkMergingList.Where(metadata => !linkMergedList.Any(mergedMetadata => Equals(mergedMetadata.Payload, metadata.Payload)));
        }

        /// <summary>
        /// A per-thread, reentrant handle on the tracking file; nested Lockers on the same
        /// TrackingFile and thread share one ActualLocker.
        /// </summary>
        public class Locker : Releasable
        {
            /// <summary>
            /// Owns the lock file, stream and reader for one outermost open, and does the actual
            /// reads and writes for all Lockers nested on it.
            /// </summary>
            private class ActualLocker
            {
                public readonly TrackingFile TrackingFile;
                Stream stream = null;
                BinaryReader reader = null;
                FileLocker fileLocker = null;
                internal readonly FileMode FileMode;
                internal readonly FileAccess FileAccess;
                internal bool AutoDeleteLock => fileLocker.AutoDelete;
                /// <summary>
                /// Counts the Lockers sharing this instance; it starts at 1 for the Locker that
                /// created it and reaches 0 when the last is released.
                /// </summary>
                public Int32 UsageCount = 1;

                /// <summary>
                /// The order is fixed: take the lock file, create the directory if needed, open the
                /// stream, then either seed an empty file or validate the version record against
                /// the cache passed by reference.
                /// </summary>
                internal ActualLocker(TrackingFile trackingFile, FileMode fileMode, FileAccess fileAccess, TimeSpan? lockTimeout, Boolean autoDeleteLock, Int32 version, ref IList<FileMetadata> cachedRecords, ref FileMetadata cachedVersionInfo)
                {
                    this.FileMode = fileMode;
                    this.FileAccess = fileAccess;
                    try
                    {
                        this.TrackingFile = trackingFile;
                        var path = trackingFile.FileLockerPathProvider.MapPath(trackingFile.Path);
                        fileLocker = new FileLocker(path, false);
                        // The lock file is locked with the same access and share rules as the
                        // stream, so readers can overlap while a writer excludes all others.
                        fileLocker.Lock(fileAccess, Store.Foundation.Providers.TrackingFile.DeduceFileShare(fileAccess), lockTimeout ?? trackingFile.DefaultLockTimeout);
                        fileLocker.AutoDelete = autoDeleteLock;

                        // Only CreateNew and OpenOrCreate create the parent directory, so
                        // FileStream can create the file in a fresh location.
                        if (fileMode == FileMode.CreateNew || fileMode == FileMode.OpenOrCreate)
                            if (!File.Exists(this.TrackingFile.Path))
                            {
                                Tracer.Info($"Creating new tracking file: " + this.TrackingFile.Path, this);
                                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(this.TrackingFile.Path));
                            }

                        OpenTrackingFileStream();
                        reader = new BinaryReader(stream, Encoding.UTF8);
                        // An empty file opened for writing gets a new version record with the
                        // requested version and a fresh cache list holding only that record.
                        if (fileAccess != FileAccess.Read && stream.Length == 0)
                        {
                            // An empty file while a version record is cached means the file was
                            // emptied behind this instance, so it is rejected, not silently
                            // reseeded.
                            if (cachedVersionInfo != null)
                                throw new InvalidOperationException("Empty tracking file with cached version info");
                            cachedVersionInfo = new FileMetadata(FileCategory.VersionInfo, new VersionInfoPayload(version));
                            cachedRecords = new List<FileMetadata>();
                            // Passing the version record as rec writes it without raising the
                            // revision, since AppendRecord skips the bump for that reference.
                            AppendRecord(cachedRecords, cachedVersionInfo, cachedVersionInfo);
                        }
                        else
                        {
                            // A read-only open of an empty file also lands here; ReadFrom then
                            // yields no record and the open fails with "Missing version record".
                            stream.Seek(0, SeekOrigin.Begin);
                            var rec = FileMetadata.ReadFrom(reader, version, this.TrackingFile.Path);
                            if (rec == null)
                                throw new FormatException("Missing version record");
                            // A format version other than the expected one raises
                            // VersionFormatException carrying the on-disk version, which escapes
                            // unwrapped.
                            if (rec.Category != FileCategory.VersionInfo || ((VersionInfoPayload)rec.Payload).Version != version)
                                throw new VersionFormatException(((VersionInfoPayload)rec.Payload).Version);
                            // A differing revision means another writer changed the file, so
                            // cached records are dropped and the on-disk version record adopted.
                            // With a matching revision the cached objects are kept, so in-place
                            // revision updates keep hitting the same instance.
                            if (cachedVersionInfo != null && ((VersionInfoPayload)rec.Payload).Revision != ((VersionInfoPayload)cachedVersionInfo.Payload).Revision)
                            {
                                Tracer.Info($"Clearing cache (revision {((VersionInfoPayload)cachedVersionInfo.Payload).Revision})", this);
                                cachedRecords = null;
                                cachedVersionInfo = rec;
                            }
                            else if (cachedVersionInfo == null)
                                cachedVersionInfo = rec;
                            Tracer.Info($"Opened at revision {((VersionInfoPayload)cachedVersionInfo.Payload).Revision}", this);
                        }
                    }
                    catch (VersionFormatException)
                    {
                        // Resources are released before rethrowing, so a failed open leaves no
                        // lock file or stream held.
                        SafeRelease();
                        throw;
                    }
                    catch (Exception e)
                    {
                        SafeRelease();
                        // Any other failure is wrapped with key "FailedToOpenTrackingFile" and the
                        // path; GetAllFreeSpaceIDs relies on that key.
                        throw new StoreFoundationException("FailedToOpenTrackingFile", e, trackingFile.Path);
                    }
                }

                void OpenTrackingFileStream()
                {
                    // Retries the open until the deadline expires when FileStream throws an
                    // IOException with one of the listed HResult values; any other exception
                    // propagates at once.
                    var deadline = new Deadline(Common.Constants.DedupTrackingFileReleaseTimeout);
                    do
                    {
                        try
                        {
                            stream = new FileStream(TrackingFile.Path, FileMode, FileAccess, TrackingFile.DeduceFileShare(FileAccess));
                        }
                        catch (IOException e) when (e.HResult == -2147024864 || e.HResult == 11 || e.HResult == -2147024894 || e.HResult == -2147024894)
                        {
                            // After the deadline the last IOException is rethrown, and the
                            // constructor wraps it as "FailedToOpenTrackingFile".
                            if (deadline.Expired)
                            {
                                Tracer.Fatal($"Failed to open tracking file and giving up: ", e, this);
                                throw;
                            }
                            Tracer.Warn($"Tracking file is in use, waiting to retry: " + e.Message, this);
                            deadline.SleepAtMost(Common.Constants.DedupTrackingFileReleaseRetryInterval);
                            Tracer.Warn($"Retrying...", this);
                        }
                    } while (stream == null);
                }

                /// <summary>
                /// Flushes pending writes first, then closes the reader and the stream. A reader
                /// close failure is only logged, and the reader is cleared either way.
                /// </summary>
                void CloseStream()
                {
                    stream?.Flush();
                    if (reader != null)
                    {
                        try
                        {
                            reader.Close();
                        }
                        catch (Exception e)
                        {
                            Tracer.Warn("Failed to close reader: ", (object)e);
                        }
                        finally
                        {
                            reader = null;
                        }
                    }
                    if (stream != null)
                    {
                        Tracer.Info("Closing stream", this);
                        stream.Close();
                        stream = null;
                        Tracer.Info("Closed stream", this);
                    }
                }

                /// <summary>
                /// Closes the stream before giving up the lock file, so the file is never left open
                /// without its lock. Nulling the fields makes a second call do nothing.
                /// </summary>
                public void Release()
                {
                    CloseStream();
                    if (fileLocker != null)
                    {
                        fileLocker.Release();
                        fileLocker = null;
                    }
                }

                /// <summary>
                /// Used on constructor failure: release errors are logged so the original exception
                /// is the one that surfaces.
                /// </summary>
                private void SafeRelease()
                {
                    try
                    {
                        Release();
                    }
                    catch (Exception e)
                    {
                        Tracer.Warn("Failed to release", e, this);
                    }
                }

                /// <summary>
                /// The version record is always reread from offset 0. Cached records are reused
                /// only when its revision equals the cached revision; otherwise every record is
                /// read until ReadFrom returns null.
                /// </summary>
                internal IList<FileMetadata> UpdateAndReadAll(ref IList<FileMetadata> cachedRecords, ref FileMetadata cachedVersionInfo)
                {
                    var versionInfo = ((VersionInfoPayload)cachedVersionInfo.Payload);
                    stream.Seek(0, SeekOrigin.Begin);
                    var rec = FileMetadata.ReadFrom(reader, versionInfo.Version, this.TrackingFile.Path);
                    if (rec == null || rec.Category != FileCategory.VersionInfo)
                        throw new FormatException("Corrupted file");
                    // The cached version object stays in place on reuse, so its payload, not the
                    // freshly read one, keeps taking increments.
                    if (cachedRecords != null && ((VersionInfoPayload)rec.Payload).Revision == versionInfo.Revision)
                    {
                        Tracer.Info($"Re-using {cachedRecords.Count} cached records of revision {((VersionInfoPayload)rec.Payload).Revision}", this);
                        return cachedRecords;
                    }

                    Tracer.Info($"Loading records of revision {((VersionInfoPayload)rec.Payload).Revision}", this);
                    var versionInfoRec = rec;
                    var records = new List<FileMetadata>();
                    // The version record becomes the first element, matching the layout the cache
                    // has everywhere else.
                    while (rec != null)
                    {
                        records.Add(rec);
                        var pos = reader.BaseStream.Position;
                        try
                        {
                            rec = FileMetadata.ReadFrom(reader, versionInfo.Version, this.TrackingFile.Path);
                        }
                        catch (Exception e)
                        {
                            // The offset of the record that failed to parse is logged before
                            // rethrowing, to locate the damage in the file.
                            Tracer.Fatal("Failed reading record at offset " + pos, e, this);
                            throw;
                        }
                    }
                    Tracer.Info($"Loaded {records.Count} records", this);
                    // Both cache fields are replaced together, so the cached revision always
                    // describes the cached list.
                    cachedVersionInfo = versionInfoRec;
                    cachedRecords = records;
                    return records;
                }

                /// <summary>
                /// Serializes the record into a pooled memory buffer and writes it in one call at
                /// the current position. Only ms.Length bytes are copied, because GetBuffer can
                /// return a larger backing array.
                /// </summary>
                void WriteRecordAtCurrentStreamPosition(FileMetadata rec, Boolean flushStream = true)
                {
                    var bw = TrackingFile.memBinaryWriterPool.ObtainItem();
                    var ms = (MemoryStream)bw.BaseStream;
                    rec.WriteTo(bw);
                    var buf = ms.GetBuffer();
                    stream.Write(buf, 0, (int)ms.Length);
                    if (flushStream)
                        stream.Flush();
                    TrackingFile.memBinaryWriterPool.ReleaseItem(bw);
                }

                /// <summary>
                /// The record is written at end of file and flushed, and the cache extended. For
                /// anything other than the version record itself, the cached revision is
                /// incremented and the version record rewritten at offset 0.
                /// </summary>
                internal void AppendRecord(IList<FileMetadata> cachedRecords, FileMetadata cachedVersionInfo, FileMetadata rec)
                {
                    Tracer.Info($"Appending " + rec.Summary, this);
                    stream.Seek(0, SeekOrigin.End);
                    WriteRecordAtCurrentStreamPosition(rec);
                    if (cachedRecords != null)
                        cachedRecords.Add(rec);
                    // Comparison by reference, so only the cached version instance skips the
                    // revision bump.
                    if (!ReferenceEquals(rec, cachedVersionInfo))
                    {
                        stream.Seek(0, SeekOrigin.Begin);
                        var versionInfo = (VersionInfoPayload)cachedVersionInfo.Payload;
                        versionInfo.Revision++;
                        Tracer.Info("Updating revision to " + versionInfo.Revision, this);
                        WriteRecordAtCurrentStreamPosition(cachedVersionInfo);
                    }
                }

                /// <summary>
                /// Writes every record at end of file without flushing, raising the revision once
                /// per record, then rewrites the version record once and flushes once. Appending 3
                /// records at revision 5 leaves revision 8. An empty or null list writes nothing.
                /// </summary>
                internal void AppendRecords(IList<FileMetadata> cachedRecords, FileMetadata cachedVersionInfo, IList<FileMetadata> records)
                {
                    if (records == null || records.Any() == false)
                        return;
                    var cachedVersionInfoChanged = false;
                    var cachedVersionInfoPayload = (VersionInfoPayload)cachedVersionInfo.Payload;
                    var logMessage = new StringBuilder();
                    logMessage.Append($"Appending {records.Count} records to revision {cachedVersionInfoPayload.Revision}");
                    try
                    {
                        foreach (var rec in records)
                        {
                            // Per-record summaries are gathered only when debug tracing is on.
                            if (TraceContext.Current.Source.IsEnabledFor(TraceLevel.Debug))
                            {
                                // Past 10000 characters the accumulated text goes out as one debug
                                // message and a new one starts, bounding the message size for
                                // large batches.
                                if (logMessage.Length > 10000)
                                {
                                    logMessage.AppendLine();
                                    logMessage.Append("\t<continued>");
                                    Tracer.Debug(logMessage.ToString(), this);
                                    logMessage.Clear();
                                    logMessage.Append($"Appending");
                                }
                                logMessage.AppendLine();
                                logMessage.Append('\t').Append(rec.Summary);
                            }
                            
                            stream.Seek(0, SeekOrigin.End);
                            WriteRecordAtCurrentStreamPosition(rec, false);
                            if (cachedRecords != null)
                                cachedRecords.Add(rec);
                            if (!ReferenceEquals(rec, cachedVersionInfo))
                            {
                                cachedVersionInfoPayload.Revision++;
                                cachedVersionInfoChanged = true;
                            }
                        }
                    }
                    finally
                    {
                        // The summary is logged even when a write fails partway, so a partial
                        // batch still shows up in the trace.
                        Tracer.Info(logMessage.ToString(), this);
                    }
                        
                    // If a write threw earlier, this point is not reached, and the version record
                    // on disk keeps its old revision even though the cached payload was already
                    // raised.
                    if (cachedVersionInfoChanged)
                    {
                        Tracer.Info("Setting revision to " + cachedVersionInfoPayload.Revision, this);
                        stream.Seek(0, SeekOrigin.Begin);
                        WriteRecordAtCurrentStreamPosition(cachedVersionInfo, false);
                    }
                    stream.Flush();
                }

                /// <summary>
                /// The records must start with the version record equal to the cached one. They are
                /// written into a separate .new file, which then replaces the tracking file by
                /// renames while this locker keeps holding the lock file.
                /// </summary>
                internal void RewriteTrackingFile(IList<FileMetadata> records)
                {
                    if (records == null || records.Count < 1)
                        throw new ArgumentException("At least 1 record expected");
                    var versionInfo = records.First();
                    if (versionInfo.Category != FileCategory.VersionInfo)
                        throw new ArgumentException("First record expected to be VersionInfo");
                    if (!versionInfo.Equals(TrackingFile.cachedVersionInfo))
                        throw new ArgumentException($"VersionInfo mismatch: {versionInfo} != {TrackingFile.cachedVersionInfo}");
                    var path = this.TrackingFile.Path + ".new";
                    // A separate TrackingFile instance has no entry in the thread's locker map, so
                    // it gets its own ActualLocker and lock file, with a one-second timeout.
                    var newTf = new TrackingFile(path, this.TrackingFile.FileLockerPathProvider, this.TrackingFile.DefaultLockTimeout);
                    // FileMode.Create truncates any leftover .new file, so the new file starts
                    // empty and receives a fresh version record before the rest are appended.
                    using (var locker = newTf.LockAndOpen(FileMode.Create, FileAccess.ReadWrite, lockTimeout: TimeSpan.FromSeconds(1), autoDeleteLock: true))
                    {
                        locker.AppendRecords(records.Skip(1).ToArray());
                        // The new revision is made higher than both the old file's and the new
                        // file's. With the old at 40 and the new at 5 after appending, it becomes
                        // 41, so holders of a cache at revision 40 see a change and reload.
                        var newrev = Math.Max(this.TrackingFile.Revision, newTf.Revision) + 1;
                        newTf.Revision = newrev;
                    }
                    // The stream must be closed before the file can be renamed; the lock file
                    // stays held throughout.
                    CloseStream();

                    var oldfile = this.TrackingFile.Path + ".old";
                    Tracer.Info($"Renaming '{TrackingFile.Path}' to '{oldfile}'", this);
                    // Any previous .old copy is removed so the move of the current file to .old
                    // can succeed.
                    File.Delete(oldfile);
                    File.Move(TrackingFile.Path, oldfile);
                    Tracer.Info($"Renaming '{path}' to '{TrackingFile.Path}'", this);
                    File.Move(path, TrackingFile.Path);

                    // The renamed file is reopened with this locker's original access, so the
                    // locker stays usable for later reads and appends.
                    stream = new FileStream(this.TrackingFile.Path, FileMode.Open, FileAccess, Store.Foundation.Providers.TrackingFile.DeduceFileShare(FileAccess));
                    reader = new BinaryReader(stream, Encoding.UTF8);
                    // The owner's cache adopts the new instance's list and version object, whose
                    // revision already holds the raised value.
                    TrackingFile.cachedRecords = newTf.cachedRecords;
                    TrackingFile.cachedVersionInfo = newTf.cachedVersionInfo;

                    Tracer.Info("Updating revision to " + TrackingFile.Revision, this);
                    stream.Seek(0, SeekOrigin.Begin);
                    // Writes the raised revision into the new file's version record, which until
                    // now held only the revision reached while appending.
                    WriteRecordAtCurrentStreamPosition(TrackingFile.cachedVersionInfo);
                }
            }

            /// <summary>
            /// Thread-static, so nesting is recognised only within one thread; another thread
            /// opening the same TrackingFile creates its own ActualLocker and waits on the lock
            /// file.
            /// </summary>
            [ThreadStatic]
            static Dictionary<TrackingFile, ActualLocker> ActualLockers;

            ActualLocker actualLocker;

            public Locker(TrackingFile trackingFile, FileMode fileMode, FileAccess fileAccess, TimeSpan? lockTimeout, Boolean autoDeleteLock, Int32 version, ref IList<FileMetadata> cachedRecords, ref FileMetadata cachedVersionInfo)
            {
                // Only the four modes that open or create the file are accepted, and only Read or
                // ReadWrite access.
                if (fileMode != FileMode.Open && fileMode != FileMode.OpenOrCreate && fileMode != FileMode.Create && fileMode != FileMode.CreateNew)
                    throw new ArgumentException($"FileMode {fileMode} is not allowed", nameof(fileMode));
                switch (fileAccess)
                {
                    case FileAccess.Read:
                    case FileAccess.ReadWrite:
                        break;
                    default:
                        throw new ArgumentException($"FileAccess {fileAccess} is not allowed", nameof(fileAccess));
                }
                // The first Locker on this thread for this TrackingFile opens the file; it is
                // registered only after the ActualLocker constructor succeeds.
                if (ActualLockers == null || !ActualLockers.TryGetValue(trackingFile, out var outer))
                {
                    Tracer.Info($"New locker", this);
                    actualLocker = new ActualLocker(trackingFile, fileMode, fileAccess, lockTimeout, autoDeleteLock, version, ref cachedRecords, ref cachedVersionInfo);
                    if (ActualLockers == null)
                        ActualLockers = new Dictionary<TrackingFile, ActualLocker>();
                    ActualLockers.Add(trackingFile, actualLocker);
                }
                else
                {
                    // A nested open may not truncate or recreate a file the outer locker already
                    // has open.
                    if (fileMode == FileMode.CreateNew || fileMode == FileMode.Create)
                        throw new InvalidOperationException($"Nested fileMode {fileMode} is not compatible with outer fileMode {outer.FileMode}");
                    // A nested writer cannot ride on an outer reader, whose stream was opened for
                    // reading only; a nested reader inside a writer is allowed.
                    if (outer.FileAccess == FileAccess.Read && fileAccess == FileAccess.ReadWrite)
                        throw new InvalidOperationException($"Nested fileAccess {fileAccess} is not compatible with outer fileAccess {outer.FileAccess}");
                    // The nested and outer lockers must agree on deleting the lock file, since
                    // they share a single lock.
                    if (autoDeleteLock != outer.AutoDeleteLock)
                        throw new InvalidOperationException($"Nested autoDeleteLock {autoDeleteLock} is not compatible with outer autoDeleteLock {outer.AutoDeleteLock}");
                    actualLocker = outer;
                    actualLocker.UsageCount++;
                    Tracer.Info($"Nested locker (level {actualLocker.UsageCount})", this);
                }
            }

            /// <summary>
            /// Goes through the owning TrackingFile so the read takes lock(this) and updates the
            /// shared cache fields.
            /// </summary>
            public IList<FileMetadata> UpdateAndReadAll()
            {
                return actualLocker.TrackingFile.UpdateAndReadAll(this);
            }

            internal IList<FileMetadata> UpdateAndReadAll(ref IList<FileMetadata> cachedRecords, ref FileMetadata cachedVersionInfo)
            {
                return actualLocker.UpdateAndReadAll(ref cachedRecords, ref cachedVersionInfo);
            }

            /// <summary>
            /// Routed through TrackingFile so the append runs under lock(this) with the current
            /// cache fields.
            /// </summary>
            public void AppendRecord(FileMetadata rec)
            {
                actualLocker.TrackingFile.AppendRecord(this, rec);
            }

            internal void AppendRecord(IList<FileMetadata> cachedRecords, FileMetadata cachedVersionInfo, FileMetadata rec)
            {
                actualLocker.AppendRecord(cachedRecords, cachedVersionInfo, rec);
            }

            /// <summary>
            /// Batch form of AppendRecord, also routed through TrackingFile for the lock and cache
            /// fields.
            /// </summary>
            public void AppendRecords(IList<FileMetadata> records)
            {
                actualLocker.TrackingFile.AppendRecords(this, records);
            }

            internal void AppendRecords(IList<FileMetadata> cachedRecords, FileMetadata cachedVersionInfo, IList<FileMetadata> records)
            {
                actualLocker.AppendRecords(cachedRecords, cachedVersionInfo, records);
            }

            /// <summary>
            /// Finds the lowest free FreeSpaceDb id at or above fileId from a fresh read of the
            /// file and advances fileId to it. With fileId 3, tracked {3,4,6} and maxFileId 10 it
            /// returns id 5 and sets fileId to 5. The record is only built, not appended.
            /// </summary>
            public FileMetadata CreateNewFreeSpaceDbRecord(ref int fileId, int maxFileId)
            {
                try
                {
                    int startId = fileId;
                    // Tracked ids below the start are dropped because the scan never goes below
                    // fileId.
                    var allTrackedFreeSpaceDbIDs = UpdateAndReadAll()
                        .Where(rec => rec.Category == FileCategory.FreeSpaceDb)
                        .Select(rec => ((IdPayload)rec.Payload).Id)
                        .Where(id => id >= startId)
                        .ToArray();
                    // Ids are scanned upward from fileId, skipping ids already tracked. The loop
                    // stops past maxFileId, so a tracked maxFileId is never returned. The check
                    // below raises the limit error when no free id up to maxFileId remains.
                    while (fileId <= maxFileId && allTrackedFreeSpaceDbIDs.Contains(fileId))
                        fileId++;
                    if (fileId > maxFileId)
                        throw new InvalidOperationException($"FreeSpaceDB limit reached (start {startId}, limit {maxFileId}");
                    return new FileMetadata(FileCategory.FreeSpaceDb, new IdPayload(fileId));
                }
                catch (Exception e)
                {
                    // The limit error and any read failure are both reported as
                    // "FailedToTrackFile".
                    throw new StoreFoundationException("FailedToTrackFile", e);
                }
            }

            /// <summary>
            /// Gives the delegate the freshly read records, version record first, and rewrites the
            /// file from whatever list it returns. That list must still start with the same version
            /// record.
            /// </summary>
            public void RewriteTrackingFile(Func<IList<FileMetadata>, IList<FileMetadata>> modifyRecords)
            {
                if (modifyRecords == null)
                    throw new ArgumentNullException(nameof(modifyRecords));

                var records = UpdateAndReadAll();
                records = modifyRecords(records);
                actualLocker.RewriteTrackingFile(records);
            }

            /// <summary>
            /// Only the release that brings the count to zero closes the file and unregisters it;
            /// the map itself is dropped once empty. Nulling actualLocker makes a repeated Release
            /// on the same Locker do nothing.
            /// </summary>
            public override void Release()
            {
                if (actualLocker != null)
                {
                    actualLocker.UsageCount--;
                    if (actualLocker.UsageCount == 0)
                    {
                        Tracer.Info($"Releasing locker", this);
                        actualLocker.Release();
                        ActualLockers.Remove(actualLocker.TrackingFile);
                        if (ActualLockers.Count == 0)
                            ActualLockers = null;
                    }
                    else
                        Tracer.Info($"Releasing nested locker (level {actualLocker.UsageCount + 1})", this);
                    actualLocker = null;
                }
            }
        }

        /// <summary>
        /// Carries the format version found on disk, so callers can tell which version could not be
        /// opened.
        /// </summary>
        public class VersionFormatException : FormatException
        {
            public readonly Int32 Version;
            public VersionFormatException(Int32 version) : base("File format version not supported")
            {
                this.Version = version;
            }
        }
    }
}
