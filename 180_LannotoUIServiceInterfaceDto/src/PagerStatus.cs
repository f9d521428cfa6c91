/*
 * Four pager states; each carries EnumMember, so data-contract serialization includes all of them.
 */
using System.Runtime.Serialization;

namespace Lannoto.UI.Service.Interface.Dto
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
        Incomplete
    }
}
