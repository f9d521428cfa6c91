/*
 * Font icon class strings for each job kind, matching the image names in OperationIcon plus a
 * replication entry.
 */
namespace Lannoto.Services.UserInterface.Worker.Helpers
{
    public static class OperationIconFont
    {
        /// <summary>
        /// Backup and replication share the same spinning repeat class, so both show the same icon.
        /// </summary>
        public const string JobBackup = "fa-repeat fa-spin";
        public const string JobRestore = "fa-undo";
        public const string JobSeedToDisk = "fa-share-square-o";
        public const string JobRetention = "fa-calendar";
        public const string JobWaiting = "fa-hourglass-end";
        public const string JobSkipped = "fa-ban";
        public const string JobShadowCopy = "fa-files-o";
        public const string JobSandboxRestore = "fa-circle-o";
        public const string JobSandboxOffsiteRestore = "fa-cloud-download";
        public const string JobReplication = "fa-repeat fa-spin";
        public const string JobVerification = "fa-check-square-o";
    }
}
