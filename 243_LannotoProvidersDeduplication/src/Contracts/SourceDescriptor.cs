/*
 * Describes one file for a deduplicating backup: the path to read, its size, the path it came
 * from, its previous backup time and any changed-block or active-area ranges. Each public
 * constructor builds these values from a BackupFile, and all of them end in the internal
 * constructor, which checks the timestamp and works out the size. FirstBackup, CbtAvailable and
 * ActiveAreasAvailable are computed from that state and tell whether ranges can be used and of
 * which kind. LogTo writes every value as tab-indented lines for tracing.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Base.IO;

namespace Lannoto.Providers.Deduplication.Contracts
{
    public class SourceDescriptor : ISourceDescriptor, ILoggable
    {
        public readonly BackupFile BackupFile;
        public readonly Func<string, Stream> BackupStream;
        /// <summary>
        /// When true, ChangeRanges count as active areas rather than changed-block ranges, so
        /// CbtAvailable stays false even when a previous timestamp exists.
        /// </summary>
        private readonly bool activeAreas;
        private readonly bool hvFile2016;

        public string SourcePath { get; private set; }
        public long SourceSize { get; private set; }
        public string OriginalPath { get; private set; }
        public DateTime? PreviousTimestamp { get; private set; }
        /// <summary>
        /// Null means no ranges were given; CbtAvailable and ActiveAreasAvailable both need it to
        /// be non-null.
        /// </summary>
        public SortedList<long, long> ChangeRanges { get; private set; }
        public long? FreeSpaceExtraValue { get; set; }
        public bool IsFileOnClusterSharedVolume { get; private set; }

        public bool FirstBackup => !PreviousTimestamp.HasValue;
        /// <summary>
        /// For example, a timestamp, ranges and activeAreas true give CbtAvailable false and
        /// ActiveAreasAvailable true; ActiveAreasAvailable does not need a timestamp at all.
        /// </summary>
        public bool CbtAvailable => PreviousTimestamp != null && ChangeRanges != null && activeAreas == false;
        public bool ActiveAreasAvailable => activeAreas && ChangeRanges != null;

        internal SourceDescriptor(string sourcePath, string originalPath = null, SortedList<long, long> changeRanges = null, bool activeAreas = false, DateTime? previousTimestamp = null, bool isFileOnClusterSharedVolume = false, long sourceSize = -1)
        {
            // A Local or Unspecified kind throws here, before any field is set.
            if (previousTimestamp != null && previousTimestamp.Value.Kind != DateTimeKind.Utc)
            {
                throw new ArgumentException("Timestamp must be in UTC", "previousTimestamp");
            }

            ChangeRanges = changeRanges;
            this.activeAreas = activeAreas;
            SourcePath = sourcePath;
            // A negative size, such as the default -1, means unknown, so the size is read from the
            // file at sourcePath; zero is kept as given.
            SourceSize = sourceSize >= 0 ? sourceSize : FileOp.GetFileSize(sourcePath, true);
            // A null original path falls back to the path being read.
            OriginalPath = originalPath ?? SourcePath;
            PreviousTimestamp = previousTimestamp;
            IsFileOnClusterSharedVolume = isFileOnClusterSharedVolume;
        }

        /// <summary>
        /// Reads from TemporaryWorkingBackupFullPath when it is non-empty, otherwise from
        /// VssFilePath; activeAreas is fixed to false, so any ranges count as changed blocks.
        /// </summary>
        public SourceDescriptor(BackupFile backupFile, SortedList<long, long> cbtRanges, bool isFileOnClusterSharedVolume, long sourceSize) : this(
            sourcePath: string.IsNullOrEmpty(backupFile.TemporaryWorkingBackupFullPath)
                ? backupFile.VssFilePath
                : backupFile.TemporaryWorkingBackupFullPath, originalPath: backupFile.SourceFilePath,
            changeRanges: cbtRanges, activeAreas: false, previousTimestamp: backupFile.PreviousTimestamp,
            isFileOnClusterSharedVolume: isFileOnClusterSharedVolume, sourceSize: sourceSize)
        {
            BackupFile = backupFile;
        }

        /// <summary>
        /// Passes a size of -1, so the size always comes from the file on disk through the internal
        /// constructor.
        /// </summary>
        public SourceDescriptor(BackupFile backupFile, SortedList<long, long> changeRanges = null, bool isFileOnClusterSharedVolume = false, bool isHvFile2016 = false)
            : this(backupFile, changeRanges, isFileOnClusterSharedVolume, sourceSize: -1)
        {
            BackupFile = backupFile;
            hvFile2016 = isHvFile2016;
        }

        /// <summary>
        /// Uses the same choice of path as above, but takes OriginalDiskCapacity as the size
        /// instead of reading the file, and keeps the stream factory.
        /// </summary>
        public SourceDescriptor(BackupFile backupFile, SortedList<long, long> changeRanges, bool isFileOnClusterSharedVolume, bool activeAreas, Func<string, Stream> backupStream)
            : this(sourcePath: string.IsNullOrEmpty(backupFile.TemporaryWorkingBackupFullPath) ? backupFile.VssFilePath : backupFile.TemporaryWorkingBackupFullPath,
                originalPath: backupFile.SourceFilePath, changeRanges: changeRanges, activeAreas: activeAreas, previousTimestamp: backupFile.PreviousTimestamp,
                isFileOnClusterSharedVolume: isFileOnClusterSharedVolume, sourceSize: backupFile.OriginalDiskCapacity)
        {
            BackupFile = backupFile;
            BackupStream = backupStream;
        }

        /// <summary>
        /// Reads from BackupFileName and always sets IsFileOnClusterSharedVolume to false.
        /// </summary>
        public SourceDescriptor(BackupFile backupFile, Func<string, Stream> backupStream, SortedList<long, long> changeRanges, bool activeAreas) : this(
            sourcePath: backupFile.BackupFileName,
            originalPath: backupFile.SourceFilePath, changeRanges: changeRanges, activeAreas: activeAreas, previousTimestamp: backupFile.PreviousTimestamp,
            isFileOnClusterSharedVolume: false, sourceSize: backupFile.OriginalDiskCapacity)
        {
            BackupFile = backupFile;
            BackupStream = backupStream;
        }

        /// <summary>
        /// With no ranges and no previous timestamp, FirstBackup is true and neither range flag can
        /// be true; the size comes from OriginalSize.
        /// </summary>
        public SourceDescriptor(BackupFile backupFile, Func<string, Stream> backupStream) : this(
            sourcePath: backupFile.TemporaryWorkingBackupFullPath,
            originalPath: backupFile.SourceFilePath, changeRanges: null, activeAreas: false, previousTimestamp: null,
            isFileOnClusterSharedVolume: false, sourceSize: backupFile.OriginalSize)
        {
            BackupFile = backupFile;
            BackupStream = backupStream;
        }

        public void LogTo(StringBuilder builder)
        {
            builder.AppendLine("\tSourcePath:                  " + SourcePath);
            builder.AppendLine("\tSourceSize:                  " + SourceSize);
            builder.AppendLine("\tOriginalPath:                " + OriginalPath);
            // The K specifier writes Z for UTC, which is the only kind the constructor accepts.
            builder.AppendLine("\tPreviousTimestamp:           " + (PreviousTimestamp?.ToString("yyyy-MM-ddTHH:mm:ssK") ?? "<null>"));
            builder.AppendLine("\tCbtAvailable:                " + CbtAvailable);
            builder.AppendLine("\tActiveAreasAvailable:        " + ActiveAreasAvailable);
            // Writes only the number of ranges, and leaves the line out when there are none.
            if (ChangeRanges != null) builder.AppendLine("\tChange Ranges:               " + ChangeRanges.Count);
            builder.AppendLine("\tIsFileOnClusterSharedVolume: " + IsFileOnClusterSharedVolume);
            builder.AppendLine("\tFirstBackup:                 " + FirstBackup);
        }
    }
}
