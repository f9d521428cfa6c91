/*
 * License key states, serialized by name; Trial is zero and so the default, and Unknown is 2.
 */
using System.Runtime.Serialization;

namespace Lannoto.PhysicalBackup.Contracts.Data.Licensing
{
    [DataContract]
    public enum LicenseKeyType
    {
        [EnumMember]
        Trial = 0,
        [EnumMember]
        Active,
        [EnumMember]
        Unknown,
        [EnumMember]
        TrialExpired,
        [EnumMember]
        Expired
    }
}
