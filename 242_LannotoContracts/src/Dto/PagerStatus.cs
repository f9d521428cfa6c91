using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
{
    /// <summary>
    /// Success is 0, so a default status reads as Success even when no page was fetched.
    /// </summary>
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
