/*
 * Two plain records of boolean flags, plus one path string, describing profile migration state.
 * Neither type has logic, so every property stays false or null until a caller sets it.
 */
namespace Lannoto.Contracts.Data.ProfileMigration
{
    public class ObsProfileFlagStates
    {
        public bool IsProfileAlreadyMigrated { get; set; }
        public bool IsConfigureProfileFromScratch { get; set; }
    }

    public class ProfileMigrationSupport
    {
        public bool V9AlreadyConfigured { get; set; }
        public bool IsV8ProfileSupported { get; set; }
        public bool IsOBSConnectedToCMC { get; set; }
        public bool HasEnoughSpace { get; set; }
        public bool ProfileAlreadyMigrated { get; set; }
        public bool V9ConfigDatabaseConfigured { get; set; }
        public string V8UiPath { get; set; }
        public bool HasV8Running { get; set; }
        public bool ShowMigration { get; set; }
    }
}
