/*
 * Seven file names held as constants. Because they are const, their values are compiled into each
 * caller, so renaming a file means recompiling those callers.
 */
namespace Lannoto.PhysicalBackup.Contracts
{
    public class Overrides
    {
        public const string WritersOverride = "writer_overrides.txt";
        public const string DebugVerboseLogging = "debug_verbose_logging.txt";
        public const string DebugVerboseLoggingBitmap = "debug_verbose_logging_bitmap.txt";
        public const string DebugOutputOverride = "debug_output.txt";
        public const string FreeSpaceOverride = "freespace_override.txt";
        public const string IgnoreDriveSizeIssues = "ignore_partition_sizes.txt";
        public const string DebugShadowCopyOverride = "debug_shadow_copy.txt";
    }
}
