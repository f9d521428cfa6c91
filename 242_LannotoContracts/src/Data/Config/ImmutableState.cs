namespace Lannoto.Contracts.Data.Config
{
    /// <summary>
    /// Unknown = 0 is the default when no immutability check has been run.
    /// </summary>
    public enum ImmutableState
    {
        Unknown,
        /// <summary>
        /// Indicates that this repository is immutable and retention's requirements are met.
        /// </summary>
        Normal,
        /// <summary>
        /// Indicates that this repository is immutable but retention's requirements are not met.
        /// </summary>
        AtRisk,
        // Appended for the engine (221), which names them.
        HasExpired = 3,
        Immutable = 4
    }
}
