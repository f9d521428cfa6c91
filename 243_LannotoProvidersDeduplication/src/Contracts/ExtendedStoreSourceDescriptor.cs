/*
 * Describes one file source for a backup: it picks the path to read and the source size,
 * classifies the change ranges for the base descriptor, and later opens the stream the backup
 * reads from. All public constructors chain into the internal one. They take the read path either
 * from TemporaryWorkingBackupFullPath or VssFilePath of the BackupFile, or from its
 * BackupFileName, and the original path from its SourceFilePath. OpenBackupStream relies on flags
 * fixed at construction (a stream delegate, _hvFile2016, _isProxmox) to choose how the stream is
 * made and whether it is buffered. RenderTo emits those same flags as properties.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Lannoto.Common.Core;
using Lannoto.Common.Tracing.Formatters;
using Lannoto.Common.Utils.IO;
using Lannoto.Providers.Deduplication.Utils;
using Lannoto.Store.Contracts;
using Lannoto.Vmb.SharedContracts.Data.BackupData;

namespace Lannoto.Providers.Deduplication.Contracts
{
    public class ExtendedStoreSourceDescriptor : Lannoto.Store.Contracts.SourceDescriptor
    {
        public readonly DateTime? PreviousTimestamp;
        public long? FreeSpaceExtraValue = null;
        public readonly BackupFile BackupFile;
        public readonly Func<string, Stream> BackupStream;
        private readonly bool _isProxmox = false;
        private readonly bool _hvFile2016 = false;

        public readonly bool IsFileOnClusterSharedVolume;

        /// <summary>
        /// A missing previous timestamp is what marks a first backup; both the constructor's range
        /// check and the buffering rule in OpenBackupStream depend on it.
        /// </summary>
        public bool FirstBackup => !PreviousTimestamp.HasValue;

        /// <summary>
        /// The source size is read from the file when none is given (negative). Without change
        /// ranges the type is None. Change ranges without a previous timestamp are rejected
        /// unless they are active areas, because a first backup has nothing to diff against.
        /// </summary>
        internal ExtendedStoreSourceDescriptor(
            string sourcePath,
            string originalPath = null,
            SortedList<long, long> changeRanges = null,
            bool activeAreas = false,
            DateTime? previousTimestamp = null,
            bool isFileOnClusterSharedVolume = false,
            long sourceSize = -1
            )
            : base(
                originalPath ?? sourcePath,
                sourceSize >= 0 ? sourceSize : new FileInfo(sourcePath).Length,
                changeRanges == null ? ChangeRangeTypes.None :
                    activeAreas ? ChangeRangeTypes.ActiveAreas : ChangeRangeTypes.Full,
                changeRanges,
                sourcePath
            )
        {
            // Validation runs after the base constructor, so when sourceSize is negative the file
            // length has already been read from disk, even if an argument exception follows.
            if (previousTimestamp.HasValue)
            {
                if (previousTimestamp.Value.Kind != DateTimeKind.Utc)
                {
                    throw new ArgumentException("Timestamp must be in UTC", nameof(previousTimestamp));
                }
            }
            else
            {
                if (ChangeRangeType == ChangeRangeTypes.Full)
                {
                    throw new ArgumentException("First backup cannot have CBT");
                }
            }

            PreviousTimestamp = previousTimestamp;
            IsFileOnClusterSharedVolume = isFileOnClusterSharedVolume;
        }

        /// <summary>
        /// Reads from TemporaryWorkingBackupFullPath when it is set and from VssFilePath otherwise.
        /// Ranges passed here are never treated as active areas, so non-null ranges require a
        /// previous timestamp on the BackupFile.
        /// </summary>
        public ExtendedStoreSourceDescriptor(BackupFile backupFile, SortedList<long, long> cbtRanges, bool isFileOnClusterSharedVolume, long sourceSize)
            : this((string.IsNullOrEmpty(backupFile.TemporaryWorkingBackupFullPath) ? backupFile.VssFilePath : backupFile.TemporaryWorkingBackupFullPath),
                backupFile.SourceFilePath, cbtRanges, previousTimestamp: backupFile.PreviousTimestamp, isFileOnClusterSharedVolume: isFileOnClusterSharedVolume, sourceSize: sourceSize)
        {
            BackupFile = backupFile;
        }

        /// <summary>
        /// Passes -1 as the size, so the length is taken from the file at the chosen read path.
        /// BackupFile is already set by the chained constructor, and this is the only constructor
        /// that sets _hvFile2016.
        /// </summary>
        public ExtendedStoreSourceDescriptor(BackupFile backupFile,
            SortedList<long, long> changeRanges = null,
            bool isFileOnClusterSharedVolume = false,
            bool isHvFile2016 = false)
            : this(backupFile, changeRanges, isFileOnClusterSharedVolume, sourceSize: -1)
        {
            BackupFile = backupFile;
            _hvFile2016 = isHvFile2016;
        }

        /// <summary>
        /// Uses OriginalDiskCapacity as the size instead of reading the file; a negative capacity
        /// still falls back to the file length.
        /// </summary>
        public ExtendedStoreSourceDescriptor(BackupFile backupFile, SortedList<long, long> changeRanges, bool isFileOnClusterSharedVolume, bool activeAreas, Func<string, Stream> backupStream)
            : this((string.IsNullOrEmpty(backupFile.TemporaryWorkingBackupFullPath) ? backupFile.VssFilePath : backupFile.TemporaryWorkingBackupFullPath), backupFile.SourceFilePath,
                changeRanges, activeAreas, backupFile.PreviousTimestamp, isFileOnClusterSharedVolume, backupFile.OriginalDiskCapacity)
        {
            BackupFile = backupFile;
            BackupStream = backupStream;
        }

        /// <summary>
        /// The read path is BackupFileName rather than a local file, and the cluster shared volume
        /// flag is always false here.
        /// </summary>
        public ExtendedStoreSourceDescriptor(BackupFile backupFile, Func<string, Stream> backupStream, SortedList<long, long> changeRanges, bool activeAreas)
            : this(backupFile.BackupFileName, backupFile.SourceFilePath, changeRanges, activeAreas, backupFile.PreviousTimestamp, false, backupFile.OriginalDiskCapacity)
        {
            BackupFile = backupFile;
            BackupStream = backupStream;
        }

        /// <summary>
        /// Same as the previous constructor plus _isProxmox, which only affects buffering in
        /// OpenBackupStream and the rendered properties.
        /// </summary>
        public ExtendedStoreSourceDescriptor(BackupFile backupFile, Func<string, Stream> backupStream, SortedList<long, long> changeRanges, bool activeAreas, bool isProxmox)
            : this(backupFile.BackupFileName, backupFile.SourceFilePath, changeRanges, activeAreas, backupFile.PreviousTimestamp, false, backupFile.OriginalDiskCapacity)
        {
            BackupFile = backupFile;
            BackupStream = backupStream;
            _isProxmox = isProxmox;
        }

        public Stream OpenBackupStream()
        {
            // A supplied delegate wins over StreamFactory and is called with SourcePath, which for
            // the delegate constructors is BackupFileName. _hvFile2016 only matters when no
            // delegate is given.
            var stream = BackupStream == null
                ? (_hvFile2016
                    ? StreamFactory.CreateBackupSourceStream2016(this)
                    : StreamFactory.CreateBackupSourceStream(this))
                : BackupStream(SourcePath);

            if (!_isProxmox)
            {
                // Buffering applies to first backups and to sources whose range type is None or
                // ActiveAreas. An incremental with Full change ranges gets the unwrapped stream,
                // as does any descriptor with _isProxmox set.
                if (FirstBackup || ChangeRangeType != ChangeRangeTypes.Full)
                {
                    stream = new ReadBufferedStream(stream, (int)2.MB());
                }
            }

            return stream;
        }

        public override void RenderTo(IDictionary<string, object> props)
        {
            base.RenderTo(props);
            // PreviousTimestamp is always written, as null for a first backup, while the two flags
            // appear only when they are set.
            props["PreviousTimestamp"] = PreviousTimestamp;

            if (_isProxmox)
            {
                props["IsProxmox"] = true;
            }

            if (_hvFile2016) {
                props["HyperV2016"] = true;
            }
        }
    }
}
