using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Jobs
{
    /// <summary>
    /// Unknown is value 0; Cdp comes last so earlier numbers stay stable.
    /// </summary>
    [DataContract]
    public enum TriggerType
    {
        [EnumMember]
        Unknown,
        [EnumMember]
        Manual,
        [EnumMember]
        Msp,
        [EnumMember]
        Schedule,
        [EnumMember]
        Cdp,
        [EnumMember]
        ExternalApi,
        [EnumMember]
        Retry,
        [EnumMember]
        OnlineBackupPermissionRequest,
        [EnumMember]
        Unattended
    }
}
