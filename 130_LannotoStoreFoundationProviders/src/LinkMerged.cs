/*
 * Keeps an append-only file of compressed solo snapshots and a second file from which they are
 * read back, both derived from one entity id. Each record is a LinkSoloMergedHeader followed by
 * its compressed payload, and each non-empty file is expected to end with an EndOfFileMergedHeader
 * marker, which is checked before use and rewritten after each append. AddLinkSolo appends to the
 * merged file under that file's lock. LockAndRename hands the merged file's records over to the
 * merging file under both locks. GetLinkSolo reads one record at a time from the merging file and
 * returns the offset of the next record, so a caller can loop until it gets -1.
 */
using Lannoto.Common.Core;
using Lannoto.Common.DataTransfer.Tubes;
using Lannoto.Common.Tracing;
using Lannoto.Common.Utils.IO;
using Lannoto.Store.Contracts;
using Lannoto.Store.Databases;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Contracts.FileDetails;
using Lannoto.Store.Foundation.Contracts.FilePayloads;
using Lannoto.Store.Foundation.Providers.Common;
using System;
using System.IO;

namespace Lannoto.Store.Foundation.Providers
{
    public class LinkMerged
    {
        /// <summary>
        /// Size of the write buffers wrapped around the merged file when appending and around the
        /// temporary file when extracting; 2 MiB.
        /// </summary>
        private const int LinkSoloDataBufferSize = 2 * 1024 * 1024;

        /// <summary>
        /// Both paths come from the same entity id with different file categories; the lock for
        /// each file is found by mapping its path through FileLockerPathProvider.
        /// </summary>
        internal string linkMergedPath;
        internal string linkMergingPath;

        private IConfigurationProvider ConfigurationProvider;

        /// <summary>
        /// Set by GetLinkSolo to the stream position on each return, whether a record was read or
        /// the end was reached.
        /// </summary>
        private long LastReadPosition;

        /// <summary>
        /// Used to track the two files in the store (untrack, replace) as well as to resolve their
        /// paths.
        /// </summary>
        private FileMetadata linkMergedMetadata;
        private FileMetadata linkMergingMetadata;

        private FolderStore Store;

        public LinkMerged(FolderStore store,
            EntityIdPayload idPayload,
            IConfigurationProvider configurationProvider)
        {
            // Only resolves paths; no file is opened or created here.
            this.linkMergedMetadata = new FileMetadata(FileCategory.LinkMerged, idPayload);
            this.linkMergingMetadata = new FileMetadata(FileCategory.LinkMerging, idPayload);

            this.linkMergedPath = store.PathProvider.GetFilePath(this.linkMergedMetadata);
            this.linkMergingPath = store.PathProvider.GetFilePath(this.linkMergingMetadata);
            this.Store = store;
            this.ConfigurationProvider = configurationProvider;
        }

        /// <summary>
        /// Appends the file at soloPath, compressed, as one record at the end of the merged file.
        /// The caller's actionAfterLock runs after the exclusive lock is taken and before the file
        /// is opened.
        /// </summary>
        public void AddLinkSolo(string soloPath, DateTime linkSoloVersion, Action actionAfterLock)
        {
            if (soloPath == null)
            {
                throw new ArgumentNullException(nameof(soloPath));
            }

            // The folder is created first because FileMode.OpenOrCreate below creates the file but
            // not a missing directory; any failure is reported as CannotAccessToLinkMergedPath.
            string directory = Path.GetDirectoryName(this.linkMergedPath);

            try
            {
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }
            }
            catch (Exception ex)
            {
                Tracer.Fatal($"Cannot Access LinkMerged Path : {linkMergedPath}", ex, nameof(AddLinkSolo));
                throw new StoreFoundationException($"{nameof(StoreFoundationException.CannotAccessToLinkMergedPath)}", ex, new string[] { linkMergedPath });
            }

            // No timeout argument is passed here, unlike the other methods, which pass
            // FileLockShortTimeout; LockAndRename takes this same lock.
            using (var fileLocker = new FileLocker(this.Store.PathProvider.FileLockerPathProvider.MapPath(this.linkMergedPath), false))
            {
                fileLocker.LockExclusive();
                Tracer.Info($"Performing action within lock", this, nameof(AddLinkSolo));
                actionAfterLock.Invoke();

                using (FileStream linkMergedStream = new FileStream(this.linkMergedPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                {
                    using (var linkMergedBufferStream = new WriteBufferedStream(linkMergedStream, LinkSoloDataBufferSize, false))
                    {
                        //if file is currently unempty
                        if (linkMergedBufferStream.Length > 0)
                        {
                            // Reading the marker has moved the position past it, so
                            // SeekToLastRecord is called again to put the position back at the
                            // last record; the new record is then written from there. An empty
                            // file skips this check, and the first record starts at offset 0.
                            if (!this.CheckEndOfFileMarker(linkMergedBufferStream) || !EndOfFileMergedHeader.SeekToLastRecord(linkMergedBufferStream))
                            {
                                Tracer.Fatal("Linkmerged path is corrupted : ", this.linkMergedPath, this, nameof(AddLinkSolo));
                                throw new StoreFoundationException($"{nameof(StoreFoundationException.FileIsCorrupted)}", new string[] { linkMergedPath });
                            }
                        }

                        using (Stream linkSoloStream = new FileStream(soloPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            // PayloadSize stays 0 until the compressed length is known; the header
                            // is written now to reserve its space and is rewritten once the size
                            // has been measured.
                            var linkSoloHeader = new LinkSoloMergedHeader() { PayloadSize = 0, LinkSoloBackupVersion = linkSoloVersion };
                            var linkMergedHeaderOffset = linkMergedBufferStream.Position;
                            try
                            {

                                linkSoloHeader.Write(linkMergedBufferStream);

                                // Compressed bytes go straight into the merged stream after the
                                // header; the label passed is SOLO followed by the version's
                                // ticks.
                                ChannelExpress.Compress(linkSoloStream,
                                                        linkMergedBufferStream,
                                                        this.ConfigurationProvider.DegreeOfParallelism,
                                                        String.Format("SOLO{0}", linkSoloHeader.LinkSoloBackupVersion.Ticks),
                                                        this.ConfigurationProvider.CompressionAlgorithm,
                                                        null,
                                                        null,
                                                        true,
                                                        true);

                                // Worked example: if the header started at offset 1000, HeaderSize
                                // were 40 and the stream is now at 6040, then PayloadSize is 6040
                                // - 1000 - 40 = 5000.
                                linkSoloHeader.PayloadSize = linkMergedBufferStream.Position - linkMergedHeaderOffset - linkSoloHeader.HeaderSize;

                                // Go back to overwrite the placeholder header with the real size,
                                // then skip forward over the payload to reach the end, where the
                                // end marker is appended.
                                linkMergedBufferStream.Seek(linkMergedHeaderOffset, SeekOrigin.Begin);
                                linkSoloHeader.Write(linkMergedBufferStream);
                                linkMergedBufferStream.Seek(linkSoloHeader.PayloadSize, SeekOrigin.Current);

                                //Add the end file marker
                                new EndOfFileMergedHeader().Write(linkMergedBufferStream);
                            }
                            catch (Exception ex)
                            {
                                Tracer.Fatal("Cannot write to LinkMerged", ex, this, nameof(AddLinkSolo));
                                try
                                {
                                    // Rollback: an end marker is written where the failed record
                                    // began and the file is truncated there, so the partial data
                                    // is dropped and the file again ends with a marker after its
                                    // last complete record. Flush comes before SetLength so that
                                    // buffered bytes reach the file before it is cut. A failure
                                    // here is only logged, so the exception thrown is still the
                                    // one from the original error.
                                    linkMergedBufferStream.Seek(linkMergedHeaderOffset, SeekOrigin.Begin);
                                    new EndOfFileMergedHeader().Write(linkMergedBufferStream);
                                    linkMergedBufferStream.Flush();
                                    linkMergedStream.SetLength(linkMergedBufferStream.Position);
                                }
                                catch (Exception restoreEx)
                                {
                                    Tracer.Warn("Failed to restore LinkMerged end of file marker", restoreEx, this, nameof(AddLinkSolo));
                                }
                                throw new StoreFoundationException($"{nameof(StoreFoundationException.CannotWriteToLinkMerged)}", ex);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads the record that starts at FilePosition in the merging file, decompresses its
        /// payload into soloPath and returns the offset just past it, where the next record begins.
        /// A return of -1, with LinkSolo.MinValueUtc as the version, means there is no record
        /// there. Starting at 0 and feeding each result back in walks the records in order.
        /// </summary>
        public long GetLinkSolo(long FilePosition, string soloPath, out DateTime linkSoloVersion)
        {
            using (var linkMergingFileLocker = new FileLocker(this.Store.PathProvider.FileLockerPathProvider.MapPath(this.linkMergingPath), false))
            {
                try
                {
                    // Waits at most FileLockShortTimeout; the lock is requested inside the try, so
                    // the finally still calls Release if acquiring it fails.
                    linkMergingFileLocker.LockExclusive(this.ConfigurationProvider.FileLockShortTimeout);
                    using (var linkMergingFile = new FileStream(this.linkMergingPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        // A missing or unreadable end marker makes the call throw instead of
                        // returning any record.
                        if (!CheckEndOfFileMarker(linkMergingFile))
                        {
                            throw new StoreFoundationException($"{nameof(StoreFoundationException.FileIsCorrupted)}", new string[] { linkMergingPath });
                        }

                        // Positions in the last 20 bytes, or beyond the end of the file, return -1
                        // without reading a header. LastReadPosition then holds wherever
                        // CheckEndOfFileMarker left the stream, not FilePosition.
                        if (FilePosition > linkMergingFile.Length - 20)
                        {
                            linkSoloVersion = LinkSolo.MinValueUtc;
                            this.LastReadPosition = linkMergingFile.Position;
                            return -1;
                        }

                        linkMergingFile.Seek(FilePosition, SeekOrigin.Begin);
                        var linkMergedRecordHeader = LinkMergedRecordHeader.Read(linkMergingFile);

                        if (linkMergedRecordHeader is EndOfFileMergedHeader)
                        {
                            linkSoloVersion = LinkSolo.MinValueUtc;
                            this.LastReadPosition = linkMergingFile.Position;
                            return -1;
                        }

                        // Any header other than the end marker is taken to be a solo record; the
                        // cast throws if it is of another type.
                        var linkSoloHeader = (LinkSoloMergedHeader)linkMergedRecordHeader;

                        int bufferSize = 2 * 1024 * 1024;

                        // The compressed bytes are first copied out to a sibling file with an
                        // .altc suffix, then decompressed from there into soloPath. CreateNew
                        // makes the copy fail if that file already exists.
                        var tempLinkSoloLocation = $"{soloPath}.altc";
                        var soloPathDirectory = System.IO.Path.GetDirectoryName(tempLinkSoloLocation);

                        if (!Directory.Exists(soloPathDirectory))
                        {
                            Directory.CreateDirectory(soloPathDirectory);
                        }

                        try
                        {
                        using (var tempLinkSoloStream = new FileStream(tempLinkSoloLocation, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                        {
                            using (var tempLinkSoloBufferedStream = new WriteBufferedStream(tempLinkSoloStream, LinkSoloDataBufferSize, false))
                            {
                                long sizeReadSoFar = 0;
                                byte[] buffer = new byte[bufferSize];

                                // Copies exactly PayloadSize bytes, and the last chunk is shrunk
                                // to whatever remains; for example, a 5 MiB payload is copied as 2
                                // MiB, 2 MiB, then 1 MiB. The stream is left on the next record's
                                // header.
                                while (sizeReadSoFar < linkSoloHeader.PayloadSize)
                                {
                                    if (linkSoloHeader.PayloadSize - sizeReadSoFar < bufferSize)
                                    {
                                        bufferSize = (int)(linkSoloHeader.PayloadSize - sizeReadSoFar);
                                    }

                                    linkMergingFile.Read(buffer, 0, bufferSize);
                                    tempLinkSoloBufferedStream.Write(buffer, 0, bufferSize);
                                    sizeReadSoFar += bufferSize;
                                }
                            }
                        }

                        ChannelExpress.Decompress(tempLinkSoloLocation,
                                                  soloPath,
                                                  ConfigurationProvider.DegreeOfParallelism,
                                                  ConfigurationProvider.CompressionAlgorithm,
                                                  null,
                                                  null);
                        }
                        catch
                        {
                            // On any failure while copying or decompressing, the temporary file is
                            // removed and the original exception is rethrown.
                            if (File.Exists(tempLinkSoloLocation))
                            {
                                File.Delete(tempLinkSoloLocation);
                            }
                            throw;
                        }
                        // After a successful decompression the temporary file is expected to still
                        // exist and is deleted; if it is gone, the call fails with
                        // LinkSoloDecompressionFailed.
                        if (File.Exists(tempLinkSoloLocation))
                        {
                            File.Delete(tempLinkSoloLocation);
                        }
                        else
                        {
                            throw new StoreFoundationException(nameof(StoreFoundationException.LinkSoloDecompressionFailed));
                        }

                        linkSoloVersion = linkSoloHeader.LinkSoloBackupVersion;
                        Tracer.Info("linkSoloVersion : " + linkSoloVersion.ToString("yyyy\'-\'MM\'-\'dd\'T\'HH\':\'mm\':\'ssK"), this, nameof(GetLinkSolo));
                        // The position is now at the next record's header; for example, with
                        // FilePosition 0, a 40-byte header and a 5000-byte payload, the return
                        // value is 5040.
                        this.LastReadPosition = linkMergingFile.Position;
                        return linkMergingFile.Position;
                    }
                }
                finally
                {
                    Tracer.Info("UnLocking " + this.linkMergingPath, this, nameof(GetLinkSolo));
                    linkMergingFileLocker.Release();
                }
            }
        }

        /// <summary>
        /// Returns true only when SeekToLastRecord finds a last record and that record reads as an
        /// EndOfFileMergedHeader; read errors are logged and give false. The stream position is
        /// moved in either case, so callers reposition the stream before using it further.
        /// </summary>
        protected bool CheckEndOfFileMarker(Stream linkMerged)
        {

            if (!EndOfFileMergedHeader.SeekToLastRecord(linkMerged))
            {
                return false;
            }

            try
            {
                // check if this is our EOF marker...
                return LinkMergedRecordHeader.Read(linkMerged) is EndOfFileMergedHeader;
            }
            catch (Exception ex)
            {
                Tracer.Warn("Failed to read EndOfFileMergedHeader", ex, this, nameof(CheckEndOfFileMarker));
                return false;
            }
        }

        /// <summary>
        /// Moves the records gathered in the merged file over to the merging file, where
        /// GetLinkSolo reads them; afterwards the merged path no longer exists, so the next
        /// AddLinkSolo creates it again.
        /// </summary>
        public void LockAndRename()
        {
            string mappedLinkMergedPath = this.Store.PathProvider.FileLockerPathProvider.MapPath(this.linkMergedPath);
            string mappedLinkMergingPath = this.Store.PathProvider.FileLockerPathProvider.MapPath(this.linkMergingPath);

            using (var LinkMergedFileLocker = new FileLocker(mappedLinkMergedPath, false))
            {
                using (var LinkMergingFileLocker = new FileLocker(mappedLinkMergingPath, false))
                {
                    // The merged lock is taken before the merging lock; both waits are bounded by
                    // FileLockShortTimeout.
                    LinkMergedFileLocker.LockExclusive(this.ConfigurationProvider.FileLockShortTimeout);
                    LinkMergingFileLocker.LockExclusive(this.ConfigurationProvider.FileLockShortTimeout);

                    // If a merging file already exists, the merged records are appended to it;
                    // otherwise the merged file is renamed to become the merging file.
                    if (this.Store.FileExistsInBackupLocation(this.linkMergingMetadata))
                    {
                        Tracer.Info($"{this.linkMergingPath} exists, appending to it", this, nameof(LockAndRename));
                        using (FileStream linkMerged = new FileStream(this.linkMergedPath, FileMode.Open, FileAccess.Read, FileShare.None))
                        {
                            using (FileStream linkmerging = new FileStream(this.linkMergingPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                            {
                                if (!this.CheckEndOfFileMarker(linkMerged))
                                {
                                    Tracer.Fatal($"Invalid LinkMerged EOF record : {this.linkMergedPath}", this, nameof(LockAndRename));
                                    throw new StoreFoundationException($"{nameof(StoreFoundationException.FileIsCorrupted)}", new string[] { this.linkMergedPath });
                                }
                                // CheckEndOfFileMarker moved the position, so it is reset in order
                                // to copy the merged file from its first byte.
                                linkMerged.Position = 0;
                                if (!this.CheckEndOfFileMarker(linkmerging) || !EndOfFileMergedHeader.SeekToLastRecord(linkmerging))
                                {
                                    Tracer.Fatal($"Invalid LinkMerging EOF record : {this.linkMergingPath}", this, nameof(LockAndRename));
                                    throw new StoreFoundationException($"{nameof(StoreFoundationException.FileIsCorrupted)}", new string[] { this.linkMergingPath });
                                }
                                // The copy starts at the position SeekToLastRecord gave in the
                                // merging file, so its end marker is overwritten, and the copied
                                // bytes bring along the merged file's own end marker.
                                linkMerged.CopyTo(linkmerging);
                                Tracer.Info($"Appended LinkMerged to LinkMerging", this, nameof(LockAndRename));
                                Tracer.Info($"Untracking and deleting {this.linkMergedPath}", this, nameof(LockAndRename));
                                // The merged file is untracked and then deleted, since its records
                                // now live in the merging file; AutoDelete is also set on its
                                // locker.
                                this.Store.UntrackFile(this.linkMergedMetadata);
                                LinkMergedFileLocker.AutoDelete = true;
                                System.IO.File.Delete(this.linkMergedPath);
                            }
                        }
                    }
                    else
                    {
                        Tracer.Info($"{this.linkMergingPath} does not exist, rename {this.linkMergedPath}", this, nameof(LockAndRename));
                        // Tracking is switched from the merged metadata to the merging metadata
                        // before the file is renamed on disk.
                        this.Store.ReplaceTrackedFile(this.linkMergedMetadata, this.linkMergingMetadata);
                        System.IO.File.Move(this.linkMergedPath, this.linkMergingPath);
                    }

                    // Locks are released in the reverse order of acquisition: merging first, then
                    // merged.
                    LinkMergingFileLocker.Release();
                    LinkMergedFileLocker.Release();
                }
            }
        }
    }
}
