/*
 * Enum with Version6 (0) and Version7 (1); the enum itself carries no DataContract.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Config
{
    public enum AosVersion
    {
        [EnumMember]
        Version6,
        [EnumMember]
        Version7
    }
}
