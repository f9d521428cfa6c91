/*
 * Data-contract enum of backup kind; Unknown (0) comes before Milestone and Interim.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Cdp
{
    [DataContract]
    public enum CdpBackupType
    {
        [EnumMember]
        Unknown,
        [EnumMember]
        Milestone,
        [EnumMember]
        Interim
    }
}
