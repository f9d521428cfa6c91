/*
 * Font Awesome class strings for job operation icons, the font counterpart of OperationIcon's
 * image files. A value may hold more than one class: fa-spin makes the icon rotate. JobBackup and
 * JobReplication share the same spinning repeat icon, so the two look identical.
 */
namespace Lannoto.Services.Agent.Worker.Helpers
{
    public static class OperationIconFont
    {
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
