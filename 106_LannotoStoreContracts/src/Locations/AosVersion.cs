using System.Runtime.Serialization;

namespace Lannoto.Store.Contracts.Locations
{
    /// <summary>
    /// The version of the AOS.
    /// </summary>
    public enum AosVersion
    {
        /// <summary>
        /// Represents ver 7 .
        /// </summary>
        [EnumMember]
        Version7 = 1
    }
}
