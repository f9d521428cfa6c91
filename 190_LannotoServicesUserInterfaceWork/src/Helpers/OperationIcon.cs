/*
 * Image file names for operation icons, one per job kind, given as bare names with no folder path.
 */
namespace Lannoto.Services.UserInterface.Worker.Helpers
{
    public static class OperationIcon
    {
        public const string JobBackup = "command-redo-black-24.png";
        public const string JobRestore = "command-undo-black-24.png";
        public const string JobSeedToDisk = "data-export-black-24.png";
        public const string JobRetention = "date-black-24.png";
        public const string JobWaiting = "waiting-popup-black-24-static.png";
        /// <summary>
        /// These later entries no longer follow the black-24 naming of the earlier ones.
        /// </summary>
        public const string JobSkipped = "job-skip.png";
        public const string JobShadowCopy = "shadow-copy.png";
        public const string JobSandboxRestore = "sandbox-restore.png";
        public const string JobSandboxOffsiteRestore = "sandbox-offsite-restore.png";
        /// <summary>
        /// Unlike OperationIconFont, this set has no replication entry.
        /// </summary>
        public const string JobVerification = "verification.png";
    }
}
