/*
 * Reclaims space for deleted blocks in one raw data file by editing a local copy of that file's
 * free-space database. The constructor locks the remote free-space database, downloads it into the
 * temp folder, opens it inside a transaction, and then opens the raw data file for restore.
 * Reclaim is then called once per block: it checks the block against the black list and the
 * on-disk header, and records the freed extent. ShutDown commits the transaction, uploads the copy
 * only if any space was reclaimed, releases everything and reports the totals. Dispose releases
 * everything without committing or uploading.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

using Lannoto.Base.Collections;
using Lannoto.Base.IO;
using Lannoto.Base.Streams;
using Lannoto.Base.Utilities;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Helpers;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;
using Lannoto.Contracts.Deduplication;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup.Retention;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.Deduplication.Providers.Retention;
using Lannoto.Providers.Deduplication.Stores.Databases;
using Lannoto.Providers.Deduplication.Utils;

namespace Lannoto.Providers.Deduplication.Providers.Retention
{
    public class RetentionRdfLocker : IRetentionRdfLocker, IDisposable
    {
        /// <summary>
        /// Cast to Deadline when the free-space lock is taken in DownloadFreeSpace.
        /// </summary>
        private const int LockTimeout = 1;

        private readonly int rawDataFileId;

        private FileLocker freeSpaceLocker;

        private readonly RepositoryProvider repoProvider;
        /// <summary>
        /// Reclaim looks up the raw data file id, offset and plaintext checksum here; a match is
        /// counted as corrupted and is never reclaimed.
        /// </summary>
        private readonly SortedDictionary<BlockBlack, BlockBlack> blackList;
        private readonly string tempFolder;
        private readonly ILogProvider logger;

        /// <summary>
        /// Returned by FetchFreeSpaceDatabase and handed back unchanged to PutFreeSpaceDatabase on
        /// upload.
        /// </summary>
        private byte[] freeSpaceChecksum;
        private string tempFreeSpacePath;
        private FreeSpaceDatabase freespaceDb;
        private RawDataFile rawDataFile;
        /// <summary>
        /// Both counters accumulate across all Reclaim calls and are reported by ShutDown.
        /// </summary>
        private long currentSpaceReclaimed;
        private long corruptedBlocksFound;

        public RetentionRdfLocker(int rawDataFileId, RepositoryProvider repoProvider, SortedDictionary<BlockBlack, BlockBlack> blackList, string tempFolder, ILogProvider logger)
        {
            if (repoProvider == null) throw new ArgumentNullException(nameof(repoProvider));
            if (blackList == null) throw new ArgumentNullException(nameof(blackList));
            if (tempFolder == null) throw new ArgumentNullException(nameof(tempFolder));
            if (logger == null) throw new ArgumentNullException(nameof(logger));

            // Paths for both the free-space database and the raw data file come from the selected
            // realm's path provider.
            if (repoProvider.SelectedRealmId == Guid.Empty)
                throw new InvalidOperationException("No realm selected");

            this.rawDataFileId = rawDataFileId;
            this.repoProvider = repoProvider;
            this.blackList = blackList;
            this.tempFolder = tempFolder;
            this.logger = logger;

            // The free-space lock and download come before the raw data file is opened; if either
            // step throws, whatever was already taken is released before the exception is passed
            // on.
            try
            {
                DownloadFreeSpace();

                InitialiseRawDataFile();
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        private void DownloadFreeSpace()
        {
            string freespaceDbUncompressedFilename = RealmPathProvider.GetFreeSpaceDbUncompressedFilename(this.rawDataFileId);
            string tempPath = Path.Combine(this.tempFolder, freespaceDbUncompressedFilename);
            string freespaceDbPath = this.repoProvider.SelectedRealmPathProvider.GetFreeSpaceDbPath(this.rawDataFileId);

            this.logger.Trace(this, MethodInfo.GetCurrentMethod(), "Locking FreeSpace: " + freespaceDbPath);
            
            this.freeSpaceLocker = this.repoProvider.CreateFileLocker(freespaceDbPath, true);
            // The lock is held from before the download until InternalShutDown, and the same
            // locker is passed to both the fetch and the upload.
            this.freeSpaceLocker.LockAllowSharedRead((Deadline)LockTimeout, FileAccess.ReadWrite);
            // Set before the file is created, so if creation or the fetch fails, the Dispose call
            // in the constructor deletes whatever file sits at this path, including one that
            // already existed.
            this.tempFreeSpacePath = tempPath;

            // CreateNew throws if a file of this name already exists in the temp folder.
            using (CompatibleFileStream tempFreeSpaceFileStream = new CompatibleFileStream(this.tempFreeSpacePath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.ReadWrite, FileOp.FileAttrib.Temporary, logger))
            {
                this.freeSpaceChecksum = this.repoProvider.FetchFreeSpaceDatabase(this.rawDataFileId, tempFreeSpaceFileStream, freeSpaceLocker, new Telemetry());
            }

            // The download stream is closed before the database opens the same file.
            this.freespaceDb = new FreeSpaceDatabase(this.tempFreeSpacePath, logger);
            this.freespaceDb.Open(FileMode.Open);
            // This transaction stays open until PutFreeSpaceDb commits it.
            this.freespaceDb.BeginTransaction();
        }

        private void InitialiseRawDataFile()
        {
            this.rawDataFile = new RawDataFile(this.repoProvider.SelectedRealmPathProvider, this.rawDataFileId, logger);
            this.rawDataFile.OpenForRestore();
        }

        /// <summary>
        /// Swallows every exception, so it can run on the constructor's failure path without hiding
        /// the original error.
        /// </summary>
        public void Dispose()
        {
            try
            {
                InternalShutDown();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Each step checks its field and then nulls it. This lets the method run on a partly built
        /// instance and be repeated. The database is disposed before its temp file is deleted
        /// because it holds that file open. The lock is released last.
        /// </summary>
        public void InternalShutDown()
        {
            if (rawDataFile != null)
            {
                rawDataFile.Dispose();
                rawDataFile = null;
            }

            if (freespaceDb != null)
            {
                freespaceDb.Dispose();
                freespaceDb = null;
            }

            if (tempFreeSpacePath != null && FileOp.Exists(tempFreeSpacePath))
            {
                FileOp.SafeDelete(tempFreeSpacePath);
            }

            if (freeSpaceLocker != null)
            {
                this.freeSpaceLocker.Unlock();
                this.freeSpaceLocker = null;
            }
        }

        /// <summary>
        /// Requires an open instance, because PutFreeSpaceDb uses freespaceDb without a null check.
        /// </summary>
        public void ShutDown(out long spaceReclaimed, out long corruptedBlocks)
        {
            PutFreeSpaceDb();

            InternalShutDown();

            spaceReclaimed = currentSpaceReclaimed;
            corruptedBlocks = corruptedBlocksFound;
        }

        private void PutFreeSpaceDb()
        {
            this.logger.Trace(this, MethodInfo.GetCurrentMethod(), "reclaimed space in this raw data file: " + currentSpaceReclaimed);
            // The commit always runs; only the upload depends on whether anything was reclaimed.
            freespaceDb.CommitTransaction(true);

            if (currentSpaceReclaimed > 0)
            {
                this.logger.Trace(this, MethodInfo.GetCurrentMethod(), "Uploading free space db");

                long dbExtentCount;
                long dbFreespace;

                // The extent count and total free space are sent with the uploaded file.
                freespaceDb.GetMetadata(out dbExtentCount, out dbFreespace);

                using (CompatibleFileStream tempFreeSpaceFileStream = new CompatibleFileStream(this.tempFreeSpacePath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, FileOp.FileAttrib.Temporary, logger))
                {
                    this.repoProvider.PutFreeSpaceDatabase(rawDataFileId, tempFreeSpaceFileStream, dbExtentCount, dbFreespace, freeSpaceLocker, freeSpaceChecksum, false, new Telemetry());
                }

                if (FileOp.Exists(tempFreeSpacePath))
                {
                    this.logger.Trace(this, MethodInfo.GetCurrentMethod(), "Removing " + tempFreeSpacePath);
                    // Nulling the database here means InternalShutDown later finds neither the
                    // database nor the file and skips both steps.
                    freespaceDb.Dispose();
                    freespaceDb = null;
                    FileOp.SafeDelete(tempFreeSpacePath);
                }

                this.logger.Trace(this, MethodInfo.GetCurrentMethod(), string.Format("Free space db uploaded: Reclaimed space {0}", currentSpaceReclaimed));
            }
        }

        public void Reclaim(int rawId, long offset, byte[] plainTextChecksum)
        {
            // An instance serves only the raw data file it was built for.
            if (rawId != rawDataFileId)
                throw new InvalidOperationException(string.Format("Selected raw data file id {0}. Block file id is: {1}", rawDataFileId, rawId));

            // Blacklisted blocks are counted as corrupted and left untouched; the header is not
            // read.
            if (blackList.ContainsKey(new BlockBlack { RawDataFileId = rawId, RawDataFileOffset = offset, PlaintextChecksum = plainTextChecksum }))
            {
                this.logger.Trace(this, MethodInfo.GetCurrentMethod(), string.Format("block was found in black block list. RDF id: {0} - RDF offset: {1}", rawId, offset));
                ++corruptedBlocksFound;
                return;
            }

            byte[] header;
            BlockSource b = new BlockSource();
            b.SharedBlock.RawDataFileId = rawId;
            b.SharedBlock.RawDataFileOffset = offset;

            // Any failure to read or parse the header counts the block as corrupted and skips it
            // instead of throwing.
            try
            {
                header = rawDataFile.ReadHeader(offset);
                RawDataFile.PopulateBlockFromHeader(b, header, logger);
            }
            catch
            {
                ++corruptedBlocksFound;
                return;
            }

            // A checksum mismatch throws instead of counting corruption, since the offset holds
            // some other block that must not be freed.
            if (!ByteArrayEqualityComparer.Instance.Equals(b.PlaintextChecksum, plainTextChecksum))
            {
                this.logger.Trace(this, MethodInfo.GetCurrentMethod(), "Checksum mismatch at offset " + offset);
                this.logger.Trace(this, MethodInfo.GetCurrentMethod(), "Reclaiming block checksum " + BitConverter.ToString(plainTextChecksum));
                this.logger.Trace(this, MethodInfo.GetCurrentMethod(), b, "RDF header " + BitConverter.ToString(header));
                throw new InvalidOperationException("Reclaiming different block");
            }

            // The freed extent is the treated length plus a fixed 64 bytes; for example, a treated
            // length of 4032 frees 4096 bytes.
            int blockSpace = b.TreatedLength + 64;
            // The counter is raised before the database call, so a failing database Reclaim still
            // adds to the reported total.
            this.currentSpaceReclaimed += blockSpace;

            try
            {
                this.freespaceDb.Reclaim(offset, blockSpace);
            }
            catch (Exception sqlex)
            {
                this.logger.Trace(this, MethodInfo.GetCurrentMethod(), string.Format("Failed to reclaim free space at offset {0}", offset), sqlex);
                // Rethrows the original exception after logging the offset.
                throw;
            }
        }
    }
}
