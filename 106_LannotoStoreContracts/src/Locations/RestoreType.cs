namespace Lannoto.Store.Contracts.Locations
{
    /// <summary>
    /// This enum is used to determine how to restore AOS versions.
    /// </summary>
    public enum RestoreType
    {
        /// <summary>
        /// Default value; set when no restore method was chosen.
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// Implicitly 1, following Unknown.
        /// </summary>
        GetRestoreableVersionsDirectly,

        UseCustomFileForRestoreableVersions
	}
}
