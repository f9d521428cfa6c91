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
        ObsV8Migration = 4
    }
}
