/*
 * License key states numbered Trial zero, Active one, Unknown two, TrialExpired three and Expired
 * four.
 */
using System.Runtime.Serialization;

namespace Lannoto.EndPointBackup.Contracts.Data.Licensing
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
