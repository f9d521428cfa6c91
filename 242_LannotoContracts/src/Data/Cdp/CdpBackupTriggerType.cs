/*
 * Data-contract enum of what started a backup: Scheduled (0), Cdp (1) or Manual (2).
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Cdp
{
    [DataContract]
    public enum CdpBackupTriggerType
    {
        [EnumMember]
        Scheduled,
        [EnumMember]
        Cdp,
        [EnumMember]
        Manual
    }
}
