/*
 * Names the text files used as overrides for logging, free space, partition size checks, shadow
 * copies, block sizes, the queue timeout, corruption limits, thread counts, tracker flags and
 * restore behaviour. Only the file names are defined here; reading the files is left to the code
 * that uses them.
 */
namespace Lannoto.WindowsAgent.Contracts
{
    public class Overrides
    {
        public const string WritersOverride = "writer_overrides.txt";
        public const string DebugVerboseLogging = "debug_verbose_logging.txt";
        public const string DebugVerboseLoggingBitmap = "debug_verbose_logging_bitmap.txt";
        public const string DebugOutputOverride = "debug_output.txt";
        public const string FreeSpaceOverride = "freespace_override.txt";
        public const string RestoreSpaceLeeway = "restore_space_leeway.txt";
        public const string IgnoreDriveSizeIssues = "ignore_partition_sizes.txt";
        public const string DebugShadowCopyOverride = "debug_shadow_copy.txt";
        /// <summary>
        /// Unlike the other names, this one uses capitals and no underscore, so any case-sensitive
        /// lookup must match it exactly.
        /// </summary>
        public const string OsOverride = "OsOverride.txt";
        public const string SplitterBlockSizeOverride = "splitter_block_sizes.txt";
        /// <summary>
        /// Each name is a const compiled into its callers, so changing one requires those callers
        /// to be rebuilt.
        /// </summary>
        public const string QueueTimeoutOverride = "queue_timeout.txt";
        public const string CorruptBlockLimitOverride = "corrupt_block_limit.txt";
        public const string CorruptChunksLimitOverride = "corrupt_chunks_limit.txt";
        public const string CorruptFileLimitOverride = "corrupt_file_limit.txt";
        public const string ShadowCopyDetailsOverride = "shadow_copy_details.txt";

        public const string NumberWriterThreads = "num_writer_threads.txt";
        public const string NumberProcessingThreads = "num_processing_threads.txt";
        public const string VssTrackerFlags = "vss_tracker_flags.txt";

        public const string RestoreWithWarningsOverride = "restore_with_warnings.txt";
        public const string CorruptedBlocksOverride = "corrupted_blocks_override.txt";
    }
}
