using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Cdp
{
    /// <summary>
    /// Unknown (0) is the default, and VersionDetails sets it on construction.
    /// </summary>
    [DataContract]
    public enum CdpBackupHistoryType
    {
        [EnumMember]
        Unknown,
        [EnumMember]
        CdpMilestone,
        [EnumMember]
        CdpInterim,
        [EnumMember]
        Scheduled,
        [EnumMember]
        Manual
    }
}
