/*
 * Outcome of a paged request, serialized by name.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
{
    [DataContract]
    public enum PagerStatus
    {
        [EnumMember]
        Success,
        [EnumMember]
        Limit,
        [EnumMember]
        Error,
        [EnumMember]
        Incomplete,
        // Appended for the engine (221), which names them.
        [EnumMember] Unset = 4,
        /// <summary>
        /// Unset is 4, not zero, so a field never set reads as Success; JustLast and NotLast follow
        /// at 5 and 6.
        /// </summary>
        [EnumMember] JustLast = 5,
        [EnumMember] NotLast = 6
    }
}
