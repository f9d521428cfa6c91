/*
 * Holds only string constants naming override and debug flag files, such as writer_overrides.txt.
 * The class has no code that looks for or reads these files; that is left to the code using the
 * names.
 */
namespace Lannoto.EndPointBackup.Contracts
{
    public class Overrides
    {
        //overrides file for endpoint agent
        public const string WritersOverride = "writer_overrides.txt";

        //flag for debug logging - printing communications information
        //to local log file
        public const string DebugVerboseLogging = "debug_verbose_logging.txt";
        /// <summary>
        /// This is a separate flag file from DebugVerboseLogging; the two names differ only by the
        /// _bitmap suffix.
        /// </summary>
        public const string DebugVerboseLoggingBitmap = "debug_verbose_logging_bitmap.txt";

        public const string DebugOutputOverride = "debug_output.txt";

        public const string FreeSpaceOverride = "freespace_override.txt";

        public const string IgnoreDriveSizeIssues = "ignore_partition_sizes.txt";

        public const string DebugShadowCopyOverride = "debug_shadow_copy.txt";

        public const string AgentProtocolVersionOverride = "agent_protocol_version.txt";

        public const string AgentInactiveTimeOverride = "agent_max_inactive_time.txt";
    }
}
