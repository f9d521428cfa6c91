using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Vss
{
    /// <summary>
    /// Local is value 0, so an unset location type reads as Local.
    /// </summary>
    [DataContract]
    public enum VssLocationType
    {
        [EnumMember]
        Local,
        [EnumMember]
        Csv,
        [EnumMember]
        MountPoint,
        [EnumMember]
        Smb3,
        [EnumMember]
        Passthrough,
        // Appended for the Hyper-V RCT backup controller (254): a location not determined yet.
        [EnumMember]
        Unknown
    }
}
