using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Licensing
{
    /// <summary>
    /// Unknown is 0, so an unset value reads as Unknown.
    /// </summary>
    [DataContract]
    public enum LicenseType
    {
        [EnumMember]
        Unknown,
        [EnumMember]
        Perpetual,
        [EnumMember]
        Subscription
    }
}
