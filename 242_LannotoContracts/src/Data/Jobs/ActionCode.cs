/*
 * Data-contract enum of job actions, from Unknown (0) to Renamed (5), numbered in declaration
 * order.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Jobs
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
