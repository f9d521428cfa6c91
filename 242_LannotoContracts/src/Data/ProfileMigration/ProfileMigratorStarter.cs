namespace Lannoto.Contracts.Data.ProfileMigration
{
    /// <summary>
    /// Numbering starts at 1, so default(ProfileMigratorStarter), which is 0, matches no named
    /// member.
    /// </summary>
    public enum ProfileMigratorStarter
    {
        VMB = 1,
        OBS = 2,
        // Appended for the profile migration (156), which names them.
        VmbV8Migration = 3,
        ObsV8Migration = 4,
        // Appended for the offsite server library (264), which names them.
        ObsV9Ui = 5,
        // The profile migrator's (142) names for the profile it migrates.
        VMBackup = VMB,
        OBServer = OBS,
    }
}
