using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Licensing
{
    /// <summary>
    /// Unknown is value 0 and the default.
    /// </summary>
    [DataContract]
    public enum LicenseType
    {
        [EnumMember]
        Unknown,
        [EnumMember]
        Perpetual,
        [EnumMember]
        Subscription,
        [EnumMember]
        StandardTrial
    }
}
