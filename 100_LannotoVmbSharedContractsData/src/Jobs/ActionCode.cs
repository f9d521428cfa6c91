/*
 * Data-contract enum of what a job did to an item: backed up, copied, deleted, moved or renamed,
 * with Unknown at 0.
 */
using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Jobs
{
    [DataContract]
    public enum ActionCode
    {
        [EnumMember]
        Unknown,
        [EnumMember]
        BackedUp,
        [EnumMember]
        Copied,
        [EnumMember]
        Deleted,
        [EnumMember]
        Moved,
        [EnumMember]
        Renamed
    }
}
