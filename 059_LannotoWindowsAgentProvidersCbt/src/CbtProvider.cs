namespace Lannoto.WindowsAgent.Providers.Cbt
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using Lannoto.Common.Error;
    using Lannoto.Common.Tracing.Sources;
    using Lannoto.WindowsAgent.Contracts.Data.Cbt;
    using Lannoto.WindowsAgent.Contracts.Interfaces;
    using Lannoto.WindowsAgent.Resources.Strings;

    /// <summary>
    /// Provides functionality for determining the change blocks of a volume snapshot compared to a previous one
    /// </summary>
    public class CbtProvider : ICbtProvider
    {
        private readonly ITraceSource logger;

        private readonly IFolderPaths folderPaths;

        /// <summary>
        /// The dump is turned on by the file merely existing, and its contents are ignored. It is
        /// checked only once, at construction.
        /// </summary>
        private readonly bool debugBitmapLoggingOverride;

        /// <summary>
        /// This keeps the enum's default value unless the override file holds exactly one of the
        /// texts 0 to 3.
        /// </summary>
        private VssTrackerFlags vssTrackerFlags;

        /// <summary>
        /// Initializes a new instance of the <see cref="CbtProvider"/> class.
        /// </summary>
        /// <param name="folderPaths">
        /// Defines the folders to use for input and output
        /// </param>
        /// <param name="logger">
        /// A logger instance used for logging.
        /// </param>
        public CbtProvider(IFolderPaths folderPaths, ITraceSource logger)
        {
            this.folderPaths = folderPaths;
            // A null logger is replaced here, so later Warn and Name calls need no null check.
            this.logger = logger ?? new TraceSource(string.Empty, true);

            this.debugBitmapLoggingOverride = File.Exists(Path.Combine(folderPaths.OverrideFolder, "debug_verbose_logging_bitmap.txt"));

            this.CheckForVssTrackerFlagsOverride();
        }

        private void CheckForVssTrackerFlagsOverride()
        {
            var path = Path.Combine(this.folderPaths.OverrideFolder, "vss_tracker_flags.txt");

            if (!File.Exists(path))
            {
                return;
            }

            try
            {
                // The whole file text is compared without trimming, so a trailing newline or space
                // matches no case and the flags stay unchanged.
                switch (File.ReadAllText(path))
                {
                    case "0":
                        this.vssTrackerFlags = VssTrackerFlags.None;
                        break;

                    case "1":
                        this.vssTrackerFlags = VssTrackerFlags.Debug;
                        break;

                    case "2":
                        this.vssTrackerFlags = VssTrackerFlags.DisableOptimizations;
                        break;

                    case "3":
                        this.vssTrackerFlags = VssTrackerFlags.DebugAndDisableOptimizations;
                        break;
                }

                // The Logs folder is created even when no case matched. A failure here only logs a
                // warning, and any flag already set is kept.
                Directory.CreateDirectory(Path.Combine(this.folderPaths.ProfileFolder, "..", "LannotoBackupProfile", "Logs"));
            }
            catch (Exception ex)
            {
                this.logger.Warn("Failed to override VSS tracker flags.", ex, this);
            }
        }

        /// <exception cref="ArgumentNullException">
        /// The <paramref name="bitmap"/> is <c>null</c>.</exception>
        /// <exception cref="ArgumentOutOfRangeException">
        /// The <paramref name="diskOffset"/> cannot be negative.
        /// The <paramref name="blockSize"/> is less than 1.</exception>
        internal static IEnumerable<KeyValuePair<long, long>> GetChanges(byte[] bitmap, int blockSize, long diskOffset)
        {
            // This is an iterator, so these argument checks run only when enumeration starts, not
            // when the method is called. Each bit stands for one block, and the mask rises from 1,
            // so the least significant bit of each byte is the block with the lowest offset.
            if (bitmap == null)
            {
                throw new ArgumentNullException(nameof(bitmap));
            }

            if (diskOffset < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(diskOffset), diskOffset, $"{nameof(diskOffset)} cannot be negative");
            }

            if (blockSize < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(blockSize), blockSize, $"{nameof(blockSize)} cannot be less than 1");
            }

            // start of the current change segment
            long currentChangeSegmentStartOffset = diskOffset;

            // current byte
            long currentOffset = diskOffset;

            // end of the current change segment
            long currentChangeSegmentEndOffset = diskOffset;

            // for each vss block
            //  i know its silly with the nested loop when it could just go through the loop bits in
            //  sequential order but i want correct logic for reading the bitmap
            for (int bitmapindex = 0; bitmapindex < bitmap.Length; bitmapindex++)
            {
                // for each bit that represents sections of this block
                for (int bitindex = sizeof(byte) * 8 - 1, b = bitmap[bitmapindex], mask = 1; bitindex >= 0; mask <<= 1, bitindex--)
                {
                    // is this block part of a change?
                    if ((b & mask) != 0)
                    {
                        // is this block sequential with last change?
                        if (currentChangeSegmentEndOffset == currentOffset)
                        {
                            // extend last known change size value
                            currentChangeSegmentEndOffset += blockSize;
                        }
                        else
                        {
                            // new segment

                            // last segment exist?
                            if (currentChangeSegmentEndOffset > currentChangeSegmentStartOffset)
                            {
                                // A run of set bits is emitted only when a gap ends it. For
                                // example, bytes {0x03, 0x80} with blockSize 65536 and diskOffset
                                // 0 give (0, 131072) here, then (983040, 65536) at the end.
                                yield return new KeyValuePair<long, long>(currentChangeSegmentStartOffset, currentChangeSegmentEndOffset - currentChangeSegmentStartOffset);
                            }

                            // set last segment values to this one
                            currentChangeSegmentEndOffset = (currentChangeSegmentStartOffset = currentOffset) + blockSize;
                        }
                    }

                    // advance to the next bit
                    currentOffset += blockSize;
                }
            }

            // end last segment
            if (currentChangeSegmentStartOffset != currentChangeSegmentEndOffset)
            {
                // This flushes the trailing run. An empty or all-zero bitmap leaves start equal to
                // end, so nothing is yielded.
                yield return new KeyValuePair<long, long>(currentChangeSegmentStartOffset, currentChangeSegmentEndOffset - currentChangeSegmentStartOffset);
            }
        }

        /// <summary>
        /// Both ids must parse as GUIDs. A previous id that fails to parse is reported as
        /// PreviousSnapshotNotFound.
        /// </summary>
        public IEnumerable<KeyValuePair<long, long>> GetChanges(string previousSnapshot, string currentSnapshot, long diskOffset)
        {
            if (!Guid.TryParse(previousSnapshot, out var previousSnapshotId))
            {
                throw new LannotoError(nameof(WindowsAgentStrings.PreviousSnapshotNotFound), typeof(WindowsAgentStrings));
            }

            if (!Guid.TryParse(currentSnapshot, out var currentSnapshotId))
            {
                throw new LannotoError(nameof(WindowsAgentStrings.InvalidSnapshotId), typeof(WindowsAgentStrings));
            }

            // This must agree with VssTrackerBlockSize.K64, because each bitmap bit is mapped to
            // 65536 bytes.
            const int blocksize = 64 * 1024;

            using (var vsstr = new VssTracker(previousSnapshotId, currentSnapshotId, VssTrackerBlockSize.K64, this.vssTrackerFlags))
            {
                var bitmap = vsstr.VolumeChangesBitmap();
                if (this.debugBitmapLoggingOverride)
                {
                    // CreateNew throws if a dump with the same logger name and snapshot already
                    // exists. The path is relative, so the file goes to the current directory.
                    using (FileStream fs = new FileStream($"{this.logger.Name}-{currentSnapshot}.bitmap.dat", FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read))
                    {
                        fs.Write(bitmap, 0, bitmap.Length);
                    }
                }

                // The returned iterator holds only the bitmap array, not the tracker, so it can
                // still be enumerated after the using block has disposed the tracker.
                return GetChanges(bitmap, blocksize, diskOffset);
            }
        }
    }
}
