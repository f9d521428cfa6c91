namespace Lannoto.Contracts.Data.ProfileMigration
{
    /// <summary>
    /// Numbering starts at 1, so default(ProfileMigratorStarter), which is 0, matches no named
    /// member.
    /// </summary>
    public enum ProfileMigratorStarter
    {
        VMB = 1,
        OBS = 2
    }
}
