using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Licensing
{
    /// <summary>
    /// Trial is value 0 and the default, and Unknown is not 0, so an unset edition reads as Trial.
    /// </summary>
    [DataContract]
    public enum LicenseKeyEdition
    {
        [EnumMember]
        Trial,
        [EnumMember]
        Freeware,
        [EnumMember]
        Standard,
        [EnumMember]
        Unlimited,
        [EnumMember]
        Custom,
        [EnumMember]
        Unknown,
        [EnumMember]
        UnlimitedPlus,
        [EnumMember]
        Advanced,
        [EnumMember]
        Unlicensed,
        [EnumMember]
        Server,
        [EnumMember]
        Essential,
        [EnumMember]
        EssentialHyperconverged,
        [EnumMember]
        Hyperconverged,
        [EnumMember]
        Business3
    }
}
