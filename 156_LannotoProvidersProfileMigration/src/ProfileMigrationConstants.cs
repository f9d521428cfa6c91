namespace Lannoto.Providers.ProfileMigration
{
    public static class ProfileMigrationConstants
    {
        /// <summary>
        /// Key to determine whether migration was already done
        /// </summary>
        public const string InstallationMigratedToV9Key = "InstallationMigratedToV9";

        public const string OBSConfigureProfileFromScratchKey = "ConfigureProfileFromScratch";

        public const string FixEntityRetentionPolicyIssueKey = "FixEntityRetentionPolicyIssue";
    }
}
