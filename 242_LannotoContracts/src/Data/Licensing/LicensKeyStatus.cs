/*
 * Lists the states a licence key can be in; Unknown is zero, so a value never set reads as
 * Unknown.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Licensing
{
    public enum LicensKeyStatus
    {
        [EnumMember]
        Unknown = 0, //empty value
        [EnumMember]
        Active = 1,
        [EnumMember]
        Refunded = 2,
        [EnumMember]
        Invalid = 3,
        [EnumMember]
        IgnoreSmaCheck = 4,
    }
}
