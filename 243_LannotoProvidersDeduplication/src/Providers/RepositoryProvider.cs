/*
 * Opens a repository's realm database under a file lock, tracks one selected realm, and saves
 * repository files so that an interrupted save can be undone. A file is saved by writing
 * "<name>.new", moving the current file to "<name>.old" and moving ".new" into place, and its
 * checksum is then written at the start of the file's lock stream. RollbackFile and
 * RollbackOldFile inspect those leftover files to restore a consistent state, briefly taking an
 * exclusive lock where needed. The constructor taking a BackupLocation must be used before Open or
 * any repository-level locking, and OpenRealmFolder must run before the tracking-file and
 * realm-size members, since those rely on SelectedRealmPathProvider and trackingFile.
 */
using Lannoto.Base.Utilities;
using Lannoto.Base.IO;
using Lannoto.Base.Collections;
using Lannoto.Base.Streams;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.DataStructures;
using Lannoto.Contracts.Deduplication;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.RecordBased;
using Lannoto.Providers.Deduplication.Stores.Databases;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.Deduplication.Errors;
using Lannoto.Resources.Strings;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Lannoto.Providers.Deduplication.Utils;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Helpers;
using RenvaNor.Contracts.CloudStorage;
using Lannoto.Common.Core.Collections;

namespace Lannoto.Providers.Deduplication.Providers
{
    public partial class RepositoryProvider
    {
        /// <summary>
        /// Checks its arguments but leaves the readonly RepoPathProvider unassigned, since only the
        /// overload taking a BackupLocation sets it.
        /// </summary>
        public RepositoryProvider(IConfigurationProvider configurationProvider, string tempFolder, ILogProvider logger)
        {
            if (configurationProvider == null)
                throw new ArgumentNullException(nameof(configurationProvider));
            if (tempFolder == null)
                throw new ArgumentNullException(nameof(tempFolder));

            ConfigurationProvider = configurationProvider;
            TempFolder = tempFolder;
            // A null logger becomes BlankLogProvider.Instance, so every later Logger.Trace call
            // can run without a null check.
            Logger = logger ?? BlankLogProvider.Instance;

            // Pooled writers write UTF-8 into a MemoryStream, and the reset action rewinds and
            // truncates the stream so a reused writer starts empty; the pool is handed to each
            // TrackingFile created in OpenRealmFolder.
            memBinaryWriterPool = new Pool<BinaryWriter>(() => new BinaryWriter(new MemoryStream(), Encoding.UTF8), writer =>
                                                                                                                    {
                                                                                                                        writer.Seek(0, SeekOrigin.Begin);
                                                                                                                        ((MemoryStream)writer.BaseStream).SetLength(0);
                                                                                                                    });
        }

        public RepositoryProvider(BackupLocation location, IConfigurationProvider configurationProvider, string tempFolder, ILogProvider logger, string rootFolderName)
            : this(configurationProvider, tempFolder, logger)
        {
            // For a Lannoto shared location a non-empty root folder name is traced and replaced
            // with an empty string, so the path provider is built without it.
            if (location.IsLannotoShared() && !(string.IsNullOrEmpty(rootFolderName)))
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(), $@"Ignoring root folder name '{rootFolderName}' for Lannoto shared path '{location}'");
                rootFolderName = string.Empty;
            }

            RepoPathProvider = new RepositoryPathProvider(location, rootFolderName);
        }

        public const int MaxFreeSpaceId = 10000;

        public readonly RepositoryPathProvider RepoPathProvider;

        private Guid realmId;
        public readonly ILogProvider Logger;
        public readonly IConfigurationProvider ConfigurationProvider;

        public RealmPathProvider SelectedRealmPathProvider { get; private set; }

        public RealmSelector SelectedRealmSelector { get; private set; }

        private TrackingFile trackingFile;

        private RealmLimitConfig realmLimit = new RealmLimitConfig();
        /// <summary>
        /// Returns a clone, so callers cannot change the limits this provider checks against.
        /// </summary>
        public RealmLimitConfig SelectedRealmLimits => (RealmLimitConfig)realmLimit.Clone();

        private BlockSizeParameters blockSizeParameters = new BlockSizeParameters();
        /// <summary>
        /// Also a clone, for the same reason as SelectedRealmLimits.
        /// </summary>
        public BlockSizeParameters SelectedRealmBlockSizeParameters => (BlockSizeParameters)blockSizeParameters.Clone();

        public bool SelectedRealmBloated { get; private set; }

        internal readonly string TempFolder;

        private readonly Pool<BinaryWriter> memBinaryWriterPool;
        private byte[] realmDbChecksum;

        public TrackingFile TrackingFile => trackingFile;

        /// <summary>
        /// Returns true when this call created the realm database and false when an existing one
        /// was fetched; any FileMode other than CreateNew, Open or OpenOrCreate is rejected before
        /// anything is touched.
        /// </summary>
        public bool Open(FileMode fileMode, Deadline deadline)
        {
            switch (fileMode)
            {
                case FileMode.CreateNew:
                case FileMode.Open:
                case FileMode.OpenOrCreate:
                    break;

                default:
                    throw new ArgumentException("Unsupported file mode", nameof(fileMode));
            }

            // In Open mode an empty base path means no repository exists, so a ResetException is
            // thrown before any lock is taken.
            if ((fileMode == FileMode.Open) && (FolderSearch.IsDirectoryEmpty(RepoPathProvider.BasePath)))
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "Base path not found, triggering start from scratch");
                throw new ResetException(this, ResetCorruptionDetail.CreateRealmDbMissingDetail());
            }

            // The lock uses the repository-level lock path provider (realmFile false), so it does
            // not need a selected realm.
            using (var locker = CreateFileLocker(RepoPathProvider.RealmDbPath, false))
            {
                // The ".new" and ".old" checks only feed the trace line; they do not change what
                // Open does.
                var newPathExists = FileOp.Exists(RepoPathProvider.RealmDbPath + ".new");
                var oldPathExists = FileOp.Exists(RepoPathProvider.RealmDbPath + ".old");
                var pathExists = FileOp.Exists(RepoPathProvider.RealmDbPath);
                Logger.Trace(this, MethodBase.GetCurrentMethod(), $"RealmDb exists: {pathExists}. New realmDb exists: {newPathExists}. Old realmDb: {oldPathExists}.");

                bool shouldInit;
                if (pathExists)
                {
                    if (fileMode == FileMode.CreateNew)
                        throw new DedupException(DedupException.Codes.FileAlreadyExists, RepoPathProvider.RealmDbPath);

                    // A database that already exists is only fetched, so a lock that still allows
                    // shared reads is enough here.
                    locker.LockAllowSharedRead(deadline, FileAccess.Read);

                    realmDbChecksum = null;
                    FetchRealmDb(locker, deadline);
                    shouldInit = false;
                }
                else
                {
                    // The database may have to be created, so an exclusive lock is taken, and
                    // existence is checked again afterwards because the first check ran before any
                    // lock was held.
                    locker.LockExclusive(deadline);

                    WaitForFileSystemToStabilize(RepoPathProvider.RealmDbPath, deadline);
                    pathExists = FileOp.Exists(RepoPathProvider.RealmDbPath);
                    if (fileMode == FileMode.Open && (!pathExists))
                    {
                        Logger.Trace(this, MethodBase.GetCurrentMethod(), "Realm DB not found, triggering start from scratch");
                        throw new ResetException(this, ResetCorruptionDetail.CreateRealmDbMissingDetail());
                    }

                    if (fileMode == FileMode.CreateNew && pathExists)
                        throw new DedupException(DedupException.Codes.FileAlreadyExists, RepoPathProvider.RealmDbPath);

                    realmDbChecksum = null;
                    // Outcome of the decision: CreateNew creates (an existing database has already
                    // thrown), OpenOrCreate creates only if the database is missing, and otherwise
                    // it is fetched; for example, OpenOrCreate with the database present fetches
                    // it and returns false.
                    if (fileMode == FileMode.CreateNew || (fileMode == FileMode.OpenOrCreate && !pathExists))
                    {
                        CreateRealmDb(locker, deadline);
                        shouldInit = true;
                    }
                    else
                    {
                        FetchRealmDb(locker, deadline);
                        shouldInit = false;
                    }
                }
                // The DedupSets folder is ensured while the lock is still held, for both the
                // create and the fetch paths.
                InitializeDedupSetFolder();

                locker.Unlock();

                return shouldInit;
            }
        }

        public bool Open(FileMode fileMode)
        {
            // Uses the short lock timeout from configuration as the deadline.
            return Open(fileMode, ConfigurationProvider.DedupFileLockShortTimeout);
        }

        /// <summary>
        /// Marks the selected realm bloated once either limit is reached; a threshold of
        /// long.MaxValue switches that check off. Size is checked before the revision count, so
        /// with a size threshold of 1000 and 1200 tracked bytes the realm is marked and records are
        /// never counted.
        /// </summary>
        public void PerformBloatedRealmCheck()
        {
            if (SelectedRealmBloated)
                return;

            if (realmLimit.DedupRealmBloatedThreshold < long.MaxValue)
            {
                var size = GetSelectedRealmTrackedSize();
                if (size >= realmLimit.DedupRealmBloatedThreshold)
                {
                    SetSelectedRealmBloated();
                    return;
                }
            }
            if (realmLimit.DedupRealmBloatedThresholdEntities < long.MaxValue)
            {
                // Only tracking records in the Revisions category count towards the entity
                // threshold; for example, with a threshold of 50, the 50th revision record
                // triggers marking.
                var count = TrackingFile.ReadAll().Count(x => x.Category == Categories.Revisions);
                if (count >= realmLimit.DedupRealmBloatedThresholdEntities)
                    SetSelectedRealmBloated();
            }
        }

        /// <summary>
        /// The DedupSets folder beside the realm database holds the per-entity dedup set files.
        /// </summary>
        private void InitializeDedupSetFolder()
        {
            if (!FolderOp.Exists(RepoPathProvider.DedupSetPath))
            {
                FolderOp.Create(RepoPathProvider.DedupSetPath);
            }
        }

        /// <summary>
        /// Bytes on disk of the files the selected realm's tracking file lists, raw data files
        /// included; files that are missing count as 0.
        /// </summary>
        public long GetSelectedRealmTrackedSize()
        {
            // Each tracking record is turned into a file path through SelectedRealmPathProvider,
            // so a realm must already be selected.
            var tracked = TrackingFile.ReadAll()
                .Sum(record => FileOp.GetFileSize(record.GetFilePath(SelectedRealmPathProvider)));
            return tracked + GetSelectedRealmTrackedRdfsSize();
        }

        /// <summary>
        /// Bytes on disk of the raw data files of the selected realm, one per tracked free space
        /// database.
        /// </summary>
        public long GetSelectedRealmTrackedRdfsSize()
        {
            // One raw data file path is built per free space ID the tracking file lists.
            return TrackingFile.GetAllFreeSpaceIDs()
                .Sum(id => FileOp.GetFileSize(SelectedRealmPathProvider.GetRawDataFilePath(id)));
        }

        /// <summary>
        /// Marks the selected realm bloated in the realm database and leaves the bloated marker in
        /// its folder, as realm selection does for a realm that is already bloated.
        /// </summary>
        private void SetSelectedRealmBloated()
        {
            // The selected ID is copied into a local first, so the lambda below captures that
            // value.
            var realmId = SelectedRealmId;
            Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Marking realm {realmId} as bloated");
            UpdateRealmDb(db => db.MarkRealmBloated(realmId));
            // The file is opened with OpenOrCreate and disposed at once: a missing marker is
            // created with the System attribute, and an existing one is left as it is.
            FileOp.Open(SelectedRealmPathProvider.BloatedPath, FileMode.OpenOrCreate, FileAccess.Read,
                        FileShare.ReadWrite, FileOp.FileAttrib.System).Dispose();
            SelectedRealmBloated = true;
        }

        /// <summary>
        /// Removes the realm from the realm database, then deletes its folder.
        /// </summary>
        public void DeleteRealm(Guid realmId)
        {
            Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Deleting realm {realmId}");
            // The entry leaves the realm database before the folder is deleted.
            UpdateRealmDb(db => db.DeleteRealm(realmId));
            DeleteRealmFolder(realmId);
        }

        /// <summary>
        /// Deletes the entity's folder in the given realm.
        /// </summary>
        public void DeleteEntityFolder(Guid realmId, EntityIdentifier entity)
        {
            // The path comes from the given realm ID, which need not be the selected realm.
            var entityFolder = RepoPathProvider.GetRealmPathProvider(realmId).GetEntityFolder(entity);
            Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Deleting {entityFolder}");
            FolderOp.Delete(entityFolder);
        }

        /// <summary>
        /// Changes the realm database under its exclusive lock: the temp copy is fetched anew so
        /// the change goes onto the latest version, and the result is put back.
        /// </summary>
        private void UpdateRealmDb(Action<RealmDatabase> update)
        {
            Deadline deadline = ConfigurationProvider.DedupFileLockShortTimeout;
            // The temp copy is deleted first, so the RealmDatabase opened below only sees what
            // FetchRealmDb puts there under the current lock.
            var realmDbTempPath = Paths.Combine(TempFolder, RepositoryPathProvider.RealmDbUncompressedFilename);
            using (var locker = CreateFileLocker(RepoPathProvider.RealmDbPath, false))
            {
                locker.LockExclusive(deadline);
                FileOp.SafeDelete(realmDbTempPath);
                FetchRealmDb(locker, deadline);
                // The using block closes the database before PutRealmDb runs, so the update is
                // finished before the result is put back.
                using (var db = new RealmDatabase(realmDbTempPath, Logger))
                {
                    db.Open(FileMode.Open);
                    update(db);
                }
                PutRealmDb(locker, deadline);
                locker.Unlock();
            }
        }

        /// <summary>
        /// Selects a realm by its folder instead of by ID, so SelectedRealmId is reset to
        /// Guid.Empty; the tracking file gets the long lock timeout and the shared writer pool.
        /// </summary>
        public void OpenRealmFolder(string realmFolder)
        {
            SelectedRealmId = Guid.Empty;
            SelectedRealmPathProvider = new RealmPathProvider(realmFolder);
            trackingFile = new TrackingFile(SelectedRealmPathProvider.TrackingFilePath, SelectedRealmPathProvider.FileLockerPathProvider, ConfigurationProvider.DedupFileLockLongTimeout, Logger, memBinaryWriterPool);
        }

        internal FileLocker CreateFileLocker(string filePath, IFileLockerPathProvider fileLockerPathProvider)
        {
            return new FileLocker(filePath, false, fileLockerPathProvider, Logger);
        }

        public FileLocker CreateFileLocker(string filePath, bool realmFile)
        {
            // realmFile true needs a selected realm, because the lock path comes from
            // SelectedRealmPathProvider; false uses the repository's lock paths.
            return CreateFileLocker(filePath, realmFile ? SelectedRealmPathProvider.FileLockerPathProvider : RepoPathProvider.FileLockerPathProvider);
        }

        /// <summary>
        /// A locker for a file of the selected realm, as IRepositoryBackupContext.CreateFileLocker.
        /// </summary>
        public FileLocker CreateFileLocker(string filePath)
        {
            return CreateFileLocker(filePath, true);
        }

        public TrackingFile.Locker LockAndOpenTrackingFile(FileMode fileMode, FileAccess fileAccess, TimeSpan? lockTimeout = null)
        {
            // Passes false as the last argument of TrackingFile.LockAndOpen.
            return trackingFile.LockAndOpen(fileMode, fileAccess, lockTimeout, false);
        }

        /// <summary>
        /// Upgrades to a single-writer lock when none is held yet and the current lock either
        /// shares more than Read or lacks write access. For example, a lock taken by
        /// LockAllowSharedRead with FileAccess.Read is replaced: a second locker on the same file
        /// takes an exclusive ReadWrite lock and the original is unlocked. A lock with
        /// FileShare.Read and FileAccess.ReadWrite already qualifies, so its own stream is
        /// returned. The caller has to release exclusiveLocker and re-lock the original afterwards.
        /// </summary>
        private Stream ObtainSingleWriterLock(FileLocker locker, ref FileLocker exclusiveLocker, Deadline deadline)
        {
            if (exclusiveLocker == null)
            {
                if (((locker.LastLockParams.FileShare != FileShare.None) && (locker.LastLockParams.FileShare != FileShare.Read))
                    || ((locker.LastLockParams.FileAccess != FileAccess.Write) && (locker.LastLockParams.FileAccess != FileAccess.ReadWrite)))
                {
                    Logger.Trace(this, MethodBase.GetCurrentMethod(), "Obtaining single-write lock: " + locker.LockFilePath);
                    exclusiveLocker = CreateFileLocker(locker.FilePath, locker.FileLockerPathProvider);
                    locker.Unlock();
                    return exclusiveLocker.LockExclusive(deadline, FileAccess.ReadWrite);
                }
            }

            return locker.Stream;
        }

        /// <summary>
        /// Undoes a save interrupted between its steps: a leftover ".new" is deleted, and an ".old"
        /// with no current file is moved back into place. Returns the ".old" and ".new" paths for
        /// the caller to reuse.
        /// </summary>
        private LannotoTuple<string, string> RollbackFile(string path, FileLocker locker, Deadline deadline)
        {
            string oldPath;
            string newPath;
            CalculatePaths(path, out oldPath, out newPath);
            var expectedPaths = LannotoTuple.Create(oldPath, newPath);

            FileLocker singleWriterLocker = null;
            try
            {
                // This check runs under the caller's lock and avoids an upgrade when nothing needs
                // undoing; it is repeated after the upgrade because the files may have changed
                // while no lock was held.
                if (!FileOp.Exists(newPath))
                {
                    if (!FileOp.Exists(oldPath) || FileOp.Exists(path))
                    {
                        Logger.Trace(this, MethodBase.GetCurrentMethod(), "Rollback not needed");
                        return expectedPaths;
                    }
                }

                Logger.Trace(this, MethodBase.GetCurrentMethod(), "Rolling back previous operation");
                var lockStream = ObtainSingleWriterLock(locker, ref singleWriterLocker, deadline);

                if (!FileOp.Exists(newPath))
                {
                    if (!FileOp.Exists(oldPath) || FileOp.Exists(path))
                    {
                        Logger.Trace(this, MethodBase.GetCurrentMethod(), "Rollback no longer needed");
                        return expectedPaths;
                    }
                }

                if (FileOp.Exists(newPath))
                {
                    Logger.Trace(this, MethodBase.GetCurrentMethod(), "Deleting: " + newPath);
                    FileOp.SafeDelete(newPath);
                }

                if (FileOp.Exists(oldPath) && (!FileOp.Exists(path)))
                {
                    var rollback = true;
                    // For "altc" files whose lock stream holds at least 16 bytes, the ".old" file
                    // is restored only if its plaintext hash equals the checksum in the lock. If
                    // reading either one throws, rollback stays true and the file is restored
                    // anyway.
                    if ((lockStream.Length >= 16) && (Paths.GetExtension(path) == "altc"))
                    {
                        try
                        {
                            var checksum = ReadFileLockChecksum(singleWriterLocker ?? locker);
                            var oldChecksum = ChannelExpress.ReadPlaintextHash(oldPath);

                            rollback = ByteArrayEqualityComparer.Instance.Equals(checksum, oldChecksum);
                            if (!rollback)
                            {
                                Logger.Trace(this, MethodBase.GetCurrentMethod(), "Skipping restoring from " + oldPath + " as this would cause a lock checksum mismatch");
                                Logger.Trace(this, MethodBase.GetCurrentMethod(), "\tOld file checksum:        " + BitConverter.ToString(oldChecksum));
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Failed to compare expresss file checksum, proceeding with rollback", ex);
                        }
                    }

                    if (rollback)
                    {
                        Logger.Trace(this, MethodBase.GetCurrentMethod(), "Restoring " + path + " from " + oldPath);
                        FileOp.SafeMove(oldPath, path, false /* disableBuffering */, true /* overwrite */);
                    }
                }

                return expectedPaths;
            }
            finally
            {
                // On every exit the upgrade lock is released and the caller's locker is re-locked,
                // whether or not an upgrade happened.
                singleWriterLocker?.Unlock();
                locker.ReLock(deadline);
            }
        }

        /// <summary>
        /// For "dir/x.altc" this gives "dir/x.altc.old" and "dir/x.altc.new".
        /// </summary>
        private static void CalculatePaths(string path, out string oldPath, out string newPath)
        {
            var directory = Paths.GetDirectoryName(path);
            var fileName = Paths.GetFileName(path);
            oldPath = Paths.Combine(directory, $"{fileName}.old");
            newPath = Paths.Combine(directory, $"{fileName}.new");
        }

        /// <summary>
        /// Used for "altc" files whose content disagrees with an expected checksum. Returns true if
        /// the current file already matches the lock checksum, or if ".old" matches and was swapped
        /// in, with the current file kept as ".mismatch". Returns false if rollback is not
        /// possible, no checksum matches, or anything throws.
        /// </summary>
        private bool RollbackOldFile(string path, FileLocker locker, byte[] expectedChecksum, Deadline deadline)
        {
            var methodReference = MethodInfo.GetCurrentMethod();
            var directory = Paths.GetDirectoryName(path);
            var fileName = Paths.GetFileName(path);
            var oldPath = Paths.Combine(directory, $"{fileName}.old");
            var mismatchPath = Paths.Combine(directory, $"{fileName}.mismatch");

            FileLocker singleWriterLocker = null;
            try
            {
                if (!FileOp.Exists(oldPath) || !FileOp.Exists(path) || Paths.GetExtension(path) != "altc")
                {
                    Logger.Trace(this, methodReference, "Rollback not possible");
                    return false;
                }

                Logger.Trace(this, methodReference, "Checking if the old file checksum matches the expected checksum: " + oldPath);
                ObtainSingleWriterLock(locker, ref singleWriterLocker, deadline);

                // Checked again because the files may have changed while the lock was being
                // upgraded.
                if (!FileOp.Exists(oldPath) || !FileOp.Exists(path))
                {
                    Logger.Trace(this, methodReference, "Rollback not possible after locking");
                    return false;
                }

                var lockChecksum = ReadFileLockChecksum(singleWriterLocker ?? locker);
                // If the lock now holds a different checksum, the file itself may have been saved
                // correctly by someone else, so its computed checksum is compared with the lock's
                // first.
                if (!ByteArrayEqualityComparer.Instance.Equals(lockChecksum, expectedChecksum))
                {
                    Logger.Trace(this, methodReference, "New lock checksum:         " + BitConverter.ToString(lockChecksum));

                    Logger.Trace(this, methodReference, "Computing file checksum");
                    var checksum = ChannelExpress.VerifyTreatedChecksum(path, BlankLogProvider.Instance, null);
                    Logger.Trace(this, methodReference, "File checksum:             " + BitConverter.ToString(checksum));

                    if (ByteArrayEqualityComparer.Instance.Equals(checksum, lockChecksum))
                    {
                        Logger.Trace(this, methodReference, "File checksum matches now");
                        return true;
                    }

                    // From here on, ".old" is compared with what the lock records, not with the
                    // caller's value.
                    expectedChecksum = lockChecksum;
                }

                Logger.Trace(this, methodReference, "Computing old file checksum");
                var oldChecksum = ChannelExpress.VerifyTreatedChecksum(oldPath, BlankLogProvider.Instance, null);
                Logger.Trace(this, methodReference, "Old file checksum:         " + BitConverter.ToString(oldChecksum));

                if (ByteArrayEqualityComparer.Instance.Equals(expectedChecksum, oldChecksum))
                {
                    Logger.Trace(this, methodReference, "Checksum matched, rolling back previous operation");

                    // An earlier ".mismatch" is removed so the current file can take that name.
                    if (FileOp.Exists(mismatchPath))
                    {
                        Logger.Trace(this, methodReference, "Deleting: " + mismatchPath);
                        FileOp.SafeDelete(mismatchPath);
                    }

                    Logger.Trace(this, methodReference, "Renaming " + path + " to " + mismatchPath);
                    FileOp.SafeMove(path, mismatchPath, false /* disableBuffering */, true /* overwrite */);

                    Logger.Trace(this, methodReference, "Renaming " + oldPath + " to " + path);
                    FileOp.SafeMove(oldPath, path, false /* disableBuffering */, true /* overwrite */);

                    Logger.Trace(this, methodReference, "Rollback successful");
                    return true;
                }

                Logger.Trace(this, methodReference, "Old file checksum does not match");
                return false;
            }
            catch (Exception ex)
            {
                Logger.Trace(this, methodReference, "Rollback failed: " + ex?.ToString());
                return false;
            }
            finally
            {
                singleWriterLocker?.Unlock();
                locker.ReLock(deadline);
            }
        }

        /// <summary>
        /// Reads the first 16 bytes of the lock stream; a shorter stream, for example one of 10
        /// bytes, throws FileIsDamaged.
        /// </summary>
        internal byte[] ReadFileLockChecksum(FileLocker locker)
        {
            var checksum = new byte[16];
            locker.Stream.Seek(0, SeekOrigin.Begin);
            var read = locker.Stream.ReadFull(checksum, 0, -1);
            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Lock checksum:             {0} length: {1}", BitConverter.ToString(checksum), read);
            if (read != checksum.Length)
                throw new DedupException(DedupException.Codes.FileIsDamaged, locker.LockFilePath);

            return checksum;
        }

        public byte[] ReadFileLockChecksum(string path, Deadline deadline, bool realmFile = true)
        {
            // Opens its own locker with shared read access, and disposing it at the end of the
            // using block releases it.
            using (var locker = CreateFileLocker(path, realmFile))
            {
                locker.LockAllowSharedRead(deadline, FileAccess.Read);
                return ReadFileLockChecksum(locker);
            }
        }

        /// <summary>
        /// Core save under an already-held lock. Leftovers are rolled back first, then the optional
        /// previousVersionChecksum is compared against the lock. copyFile writes the ".new" path
        /// and returns the checksum, then the renames run, and the checksum followed by any extra
        /// metadata is written from the start of the lock stream. Returns the checksum written,
        /// which may be null.
        /// </summary>
        private byte[] SaveFile(string path, Func<string, byte[]> copyFile, Deadline deadline, FileLocker locker, byte[] previousVersionChecksum, byte[] extraMetaData = null,
            int extraMetaDataOffset = 0, int extraMetaDataCount = -1)
        {
            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Uploading " + path);
            try
            {
                FolderOp.Create(Paths.GetDirectoryName(path));

                var rollbackResult = RollbackFile(path, locker, deadline);
                var oldPath = rollbackResult.Item1;
                var newPath = rollbackResult.Item2;

                byte[] checksum;
                // A null previousVersionChecksum skips the check, so any existing version may be
                // replaced.
                if (previousVersionChecksum != null)
                {
                    Logger.Trace(this, MethodBase.GetCurrentMethod(), "Previous version checksum: " + BitConverter.ToString(previousVersionChecksum));

                    // An empty array means no previous version is expected, so the lock stream
                    // must be empty.
                    if (previousVersionChecksum.Length == 0)
                    {
                        if (locker.Stream.Length != 0)
                        {
                            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Lock is not empty, length: " + locker.Stream.Length.ToString());
                            throw new DedupException(DedupException.Codes.LockValueMismatch, locker.LockFilePath);
                        }
                    }
                    else
                    {
                        // Otherwise the lock must begin with exactly these bytes: a short read
                        // throws MissingLockChecksum and a different value throws
                        // LockValueMismatch.
                        locker.Stream.Seek(0, SeekOrigin.Begin);

                        var readChecksum = new byte[previousVersionChecksum.Length];
                        var read = locker.Stream.ReadFull(readChecksum, 0, -1);
                        Logger.Trace(this, MethodBase.GetCurrentMethod(), "Lock checksum:             {0} length: {1}", BitConverter.ToString(readChecksum), read);


                        if (read != readChecksum.Length)
                            throw new DedupException(DedupException.Codes.MissingLockChecksum, locker.LockFilePath);
                        if (!ByteArrayEqualityComparer.Instance.Equals(readChecksum, previousVersionChecksum))
                            throw new DedupException(DedupException.Codes.LockValueMismatch, locker.LockFilePath);
                    }
                }

                // copyFile receives the ".new" path; RollbackFile has already removed any leftover
                // file there.
                checksum = copyFile(newPath);

                // The previous ".old" is removed so the current file can be moved aside to that
                // name.
                if (FileOp.Exists(oldPath))
                {
                    Logger.Trace(this, MethodBase.GetCurrentMethod(), "Deleting: " + oldPath);
                    FileOp.SafeDeleteEx(oldPath, 60 * 1000);
                }
                if (FileOp.Exists(path))
                {
                    Logger.Trace(this, MethodBase.GetCurrentMethod(), "Renaming '{0}' to '{1}'", path, oldPath);
                    FileOp.SafeMove(path, oldPath, false /* disableBuffering */, true /* overwrite */);
                }

                Logger.Trace(this, MethodBase.GetCurrentMethod(), "Renaming '{0}' to '{1}'", newPath, path);
                FileOp.SafeMove(newPath, path, false /* disableBuffering */, true /* overwrite */);


                // The checksum goes at offset 0 and the metadata straight after it; for example, a
                // 16-byte checksum with 8 metadata bytes and count -1 puts the metadata at offsets
                // 16 to 23.
                locker.Stream.Seek(0, SeekOrigin.Begin);
                if (checksum != null)
                {
                    Logger.Trace(this, MethodBase.GetCurrentMethod(), "Writing checksum to lock file: " + BitConverter.ToString(checksum));
                    locker.Stream.Write(checksum, 0, checksum.Length);
                }
                else
                    Logger.Trace(this, MethodBase.GetCurrentMethod(), "Checksum not returned");

                if ((extraMetaData != null) && (extraMetaData.Length != 0))
                {
                    // A negative count stands for the metadata array's length.
                    var writeMetaDataCount = extraMetaDataCount < 0 ? extraMetaData.Length : extraMetaDataCount;
                    Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Writing {writeMetaDataCount} byte(s) extra data to lock file");
                    locker.Stream.Write(extraMetaData, extraMetaDataOffset, writeMetaDataCount);
                }

                locker.Stream.Flush();

                return checksum;
            }
            catch (Exception ex)
            {
                // A rollback is tried on failure and its own exceptions are swallowed, so the
                // original error is the one reported.
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "PutFile failed, rolling back", ex);
                try
                {
                    RollbackFile(path, locker, deadline);
                }
                catch (Exception)
                { }

                var tex = ex as TargetInvocationException;
                // A TargetInvocationException wrapping an InvalidOperationException whose message
                // contains "fips" in any case is reported as FipsComplianceFailure; every other
                // failure becomes SavingFileFailed wrapping the original exception.
                if (tex?.InnerException is InvalidOperationException && tex.InnerException.Message.ToLowerInvariant().Contains("fips".ToLowerInvariant()))
                    throw new DedupException(DedupException.Codes.FipsComplianceFailure, new Exception(tex.InnerException.Message), path);
                throw new DedupException(DedupException.Codes.SavingFileFailed, ex, path);
            }
        }

        /// <summary>
        /// Saves a stream under a new exclusive lock. The checksum written to the lock is the
        /// caller's sourceChecksum, not one computed from the copied bytes, and the telemetry
        /// metric covers only the copy.
        /// </summary>
        private void SaveFile(string path, Stream source, byte[] sourceChecksum, Deadline deadline, byte[] previousVersionChecksum, Telemetry telemetry, bool realmFile = true, byte[] extraMetaData = null,
            int extraMetaDataOffset = 0, int extraMetaDataCount = -1)
        {
            using (var locker = CreateFileLocker(path, realmFile))
            {
                locker.LockExclusive(deadline);

                SaveFile(path, (newPath) =>
                {
                    Logger.Trace(this, MethodBase.GetCurrentMethod(), "Saving to: " + newPath);
                    using (telemetry.GetOrCreateMetric(new Telemetry.Metric(Telemetry.Purposes.Save, "RepositoryProvider", newPath, 1)))
                    {
                        // CreateNew fails if the ".new" file exists; the rollback inside SaveFile
                        // has already deleted any such leftover.
                        using (var file = new CompatibleFileStream(newPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, FileOp.FileAttrib.None, Logger))
                        {
                            source.LannotoCopyTo(file);
                        }
                    }
                    return sourceChecksum;
                }, deadline, locker, previousVersionChecksum, extraMetaData, extraMetaDataOffset, extraMetaDataCount);

                locker.Unlock();
            }
        }
    }
}
