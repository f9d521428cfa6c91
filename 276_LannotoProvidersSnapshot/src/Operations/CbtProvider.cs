namespace Lannoto.Providers.Snapshot.Operations
{
    using System;
    using System.IO;
    using System.Reflection;
    using Lannoto.Constants;
    using Lannoto.Contracts.Data.DataStructures;
    using Lannoto.Contracts.Data.Overrides;
    using Lannoto.Contracts.Data.VSS;
    using Lannoto.Contracts.Interfaces.Logging;
    using Lannoto.Contracts.Interfaces.Overrides;
    using Lannoto.Contracts.Interfaces.VSS;
    using Lannoto.Resources;
    using VssTracker.Providers;

    /// <summary>
    /// Stores per-volume snapshots with their change bitmaps and turns a stored combined bitmap
    /// into the changed byte ranges of one file.
    /// </summary>
    public class CbtProvider : ICbtProvider
    {
        private readonly IVolumeBitmapManager volumeBitmapManager;
        private readonly IVolumeBitmapStore volumeBitmapStore;
        private readonly IOverrideProvider overrideProvider;

        public CbtProvider(
            IVolumeBitmapManager volumeBitmapManager,
            IVolumeBitmapStore volumeBitmapStore,
            IOverrideProvider overrideProvider)
        {
            this.volumeBitmapManager = volumeBitmapManager;
            this.volumeBitmapStore = volumeBitmapStore;
            this.overrideProvider = overrideProvider;
        }

        #region Implementation of ICbtProvider

        /// <summary>
        /// Stores the 'to' snapshot of a volume. When a 'from' snapshot is given, the change bitmap
        /// between the two snapshots is built, hashed, compressed and stored together with it.
        /// 
        /// Individual snapshots are identified by the snapshot set id, the snapshot guid and the volume id.
        /// </summary>
        /// <param name="fromSnapshotSetId">
        ///     SnapshotSetGuid of the 'from' snapshot, or null if there isn't one.
        /// </param>
        /// <param name="fromSnapshotTimestamp">
        ///     Timestamp (UTC) of the 'from' snapshot, or null if there isn't one.
        /// </param>
        /// <param name="toSnapshotSetId">
        ///     SnapshotSetGuid of the 'to' snapshot.
        /// </param>
        /// <param name="toSnapshotTimestamp">
        ///     Timestamp (UTC) of the 'to' snapshot.
        /// </param>
        /// <param name="fromSnapshotGuid">
        ///     Unique snapshot guid only if there is a fromSnapshotSetId, otherwise null
        /// </param>
        /// <param name="toSnapshotGuid">
        ///     Unique snapshot guid
        /// </param>
        /// <param name="volumeId">
        ///     Unique (static) identifier of volume which this snapshot was taken for
        /// </param>
        /// <param name="clusterId">
        ///     Cluster label of the volume.
        /// </param>
        public void AddSnapshot(
            string fromSnapshotSetId,
            DateTime? fromSnapshotTimestamp,
            string toSnapshotSetId,
            DateTime toSnapshotTimestamp,
            string fromSnapshotGuid,
            string toSnapshotGuid,
            string volumeId,
            string clusterId,
            ILogProvider logger)
        {
            logger.Trace(this, MethodInfo.GetCurrentMethod(),
                string.Concat(
                    "Adding snapshot\r\n\tFrom Set ID:      ", fromSnapshotSetId ?? "<null>",
                    "\r\n\tFrom Timestamp:   ", fromSnapshotTimestamp?.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK") ?? "<null>",
                    "\r\n\tTo Set ID:        ", toSnapshotSetId,
                    "\r\n\tTo Timestamp:     ", toSnapshotTimestamp.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK"),
                    "\r\n\tFrom snapshot ID: ", fromSnapshotGuid,
                    "\r\n\tTo snapshot ID:   ", toSnapshotGuid,
                    "\r\n\tVolume ID:        ", volumeId,
                    "\r\n\tCluster ID:       ", clusterId));

            // The three 'from' arguments must be all null or all set; a partial set throws rather
            // than guessing which snapshot was meant.
            if (fromSnapshotSetId == null)
            {
                if (fromSnapshotTimestamp != null || fromSnapshotGuid != null)
                {
                    throw new ArgumentException("Ambiguous fromSnaphot arguments");
                }
            }
            else if (fromSnapshotTimestamp ==
                     null || fromSnapshotGuid == null)
            {
                throw new ArgumentException("Ambiguous fromSnaphot arguments");
            }
            else if (fromSnapshotTimestamp.Value.Kind != DateTimeKind.Utc)
            {
                throw new ArgumentException("Timestamp not in UTC", "fromSnapshotTimestamp");
            }
            if (toSnapshotTimestamp.Kind != DateTimeKind.Utc)
            {
                throw new ArgumentException("Timestamp not in UTC", "toSnapshotTimestamp");
            }

            // The 'from' and 'to' snapshots share this one volume object, since a change bitmap
            // only makes sense between two snapshots of the same volume.
            var volume = new VolumeDetail
            {
                ClusterLabel = clusterId,
                SystemId = volumeId
            };

            // Describe toSnapshotId
            var toSetSnapshot = new SetSnapshotDetail
            {
                SystemId = toSnapshotSetId,
                Timestamp = toSnapshotTimestamp
            };
            var toVolSnapshot = new VolumeSnapshotDetail
            {
                SetSnapshot = toSetSnapshot,
                SystemId = toSnapshotGuid,
                Volume = volume
            };

            if (fromSnapshotSetId == null)
            {
                logger.Trace(this, MethodInfo.GetCurrentMethod(), "No previous snapshot");
            }
            else
            {
                logger.Trace(this, MethodInfo.GetCurrentMethod(), "Building volume bitmap");

                // Describe fromSnapshotId and build a bitmap
                var fromSetSnapshot = new SetSnapshotDetail
                {
                    SystemId = fromSnapshotSetId,
                    Timestamp = fromSnapshotTimestamp.Value
                };
                // The previous snapshot is linked here before the bitmap is built, because
                // BuildVolumeBitmap reads its SystemId and fails without it.
                toVolSnapshot.PreviousVolumeSnapshot = new VolumeSnapshotDetail
                {
                    SetSnapshot = fromSetSnapshot,
                    SystemId = fromSnapshotGuid,
                    Volume = volume
                };

                // Bytes per bit comes from the snapshot override, or from the default when none is
                // set; it must be a VssTrackerBlockSize value, such as 16384, or
                // ConvertBitBlockSize throws.
                var bitBlockSize = (this.overrideProvider.GetOverrides().SnapshotOverride
                    .GetValue(true) ?? SnapshotOverride.Default).VssBitmapBytesPerBitValue;

                var bitmap = this.volumeBitmapManager.BuildVolumeBitmap(toVolSnapshot, bitBlockSize, logger);
                // The bitmap is wrapped as raw and uncompressed, which is the only state in which
                // ComputeHash accepts it.
                toVolSnapshot.Bitmap = new VolumeBitmap(VolumeBitmap.BitmapFormat.Raw,
                                                        bitmap,
                                                        bitBlockSize);
                // Compute the bitmap hash to verify the bitmap after de-/compression
                // Hash has to be computed before compression (or hash computation should decompress first)
                toVolSnapshot.Bitmap.ComputeHash();
                // Compress
                toVolSnapshot.Bitmap.Compress();
            }

            // Store volume snapshot
            logger.Trace(this, MethodInfo.GetCurrentMethod(), "Saving volume bitmap");
            // Always stored, so a first snapshot with no bitmap still becomes the 'from' side of
            // the next incremental run.
            this.volumeBitmapStore.StoreBitmap(toVolSnapshot);
        }

        /// <summary>
        /// Get the combined CBT change set of the current (toSnapshot) and the previous (fromSnapshot) snapshot.
        /// 
        /// 1) Get the combined bitmap of the two snapshots from the bitmap store
        /// 2) Decompress it and check its size and hash
        /// 3) Use the combined bitmap and the file path to let the driver calculate the changed ranges
        /// 4) Collect the ranges as sorted offset, length pairs
        /// </summary>
        /// <returns>
        /// ByteRangeCollection with changes to make from source to destination snapshot
        /// </returns>
        public CbtChangesResult CalculateCbtChanges(
            string fromSnapshotSetId,
            string toSnapshotSetId,
            string fromSnapshotVolumeId,
            string toSnapshotVolumeId,
            string vssFilePath,
            string previousFileId,
            ILogProvider logger)
        {
            logger.Trace(this, MethodInfo.GetCurrentMethod(),
                "Calculating combined bitmap"
                    + "\r\n\tFrom Set ID:             " + (fromSnapshotSetId ?? "<null>")
                    + "\r\n\tTo Set ID:               " + (toSnapshotSetId ?? "<null>")
                    + "\r\n\tFrom volume snapshot ID: " + (fromSnapshotVolumeId ?? "<null>")
                    + "\r\n\tTo volume snapshot ID:   " + (toSnapshotVolumeId ?? "<null>")
                    + "\r\n\tSource file path:        " + (vssFilePath ?? "<null>")
                    + "\r\n\tPrevious File ID:        " + (previousFileId ?? "<null>"));

            // The store returns the combined bitmap in compressed form; it is decompressed before
            // anything reads its bits.
            var cbtBitmap = this.volumeBitmapStore.CalculateCombinedBitmap(fromSnapshotSetId, toSnapshotSetId, fromSnapshotVolumeId, toSnapshotVolumeId);
            logger.Trace(this, MethodInfo.GetCurrentMethod(), 
                $"Decompressing bitmap (compressed size {cbtBitmap?.Bits?.Length ?? -1}, size {cbtBitmap?.SizeInBytes ?? -1})");
            cbtBitmap.Decompress();
            // A length mismatch after decompression means the stored data is corrupt, and it fails
            // before the hash check or the driver ever sees it.
            if (cbtBitmap.Bits.Length == cbtBitmap.SizeInBytes)
            {
                logger.Trace(this, MethodInfo.GetCurrentMethod(), "Decompressed, checking hash");
            }
            else
            {
                logger.Trace(this, MethodInfo.GetCurrentMethod(), 
                    string.Format("Decompressed size is {0}, expected {1}", cbtBitmap.Bits.Length, cbtBitmap.SizeInBytes));
                throw new InvalidOperationException("Decompressed bitmap size does not match original size");
            }

            // Compute hash of decompressed bitmap to check bitmap validity
            cbtBitmap.CheckHash();
            logger.Trace(this, MethodInfo.GetCurrentMethod(),
                              "Hash is correct, calculating CBT ranges");
            string currentFileId;
            // currentFileId is returned with the ranges so the caller can pass it as
            // previousFileId on the next run.
            var result =
                this.volumeBitmapManager.CalculateCbtChanges(
                                                                    vssFilePath: vssFilePath,
                                                                    currentVolumeSnapshotId: toSnapshotVolumeId,
                                                                    bitmap: cbtBitmap,
                                                                    prevFileSystemId: previousFileId,
                                                                    currentFileSystemId: out currentFileId,
                                                                    logger: logger);
            logger.Trace(this, MethodInfo.GetCurrentMethod(), "Calculated");
            return new CbtChangesResult
            {
                CbtChanges = result,
                CurrentFileId = currentFileId
            };
        }

        /// <summary>
        /// Methods returns a JSON string of the fsid object
        /// The returned JSON string is then used as the previousFileId to follow on CbtChanges call
        /// </summary>
        public string GetFileSystemId(
            string vssFilePath,
            ILogProvider logger)
        {
            return this.volumeBitmapManager.GetFileSystemId(vssFilePath, logger);
        }

        public FileAttributes GetFileAttributes(string currentVssFilePath)
        {
            // An empty path is rejected too, with the same exception type as null.
            if (string.IsNullOrEmpty(currentVssFilePath))
            {
                throw new ArgumentNullException(nameof(currentVssFilePath));
            }

            return NativeMethods.GetFileAttributes(currentVssFilePath);
        }

        #endregion
    }
}
