using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Cdp
{
    /// <summary>
    /// Unknown is first and so is the default value 0 for an unset field.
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
