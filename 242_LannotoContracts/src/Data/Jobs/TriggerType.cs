/*
 * Lists what can start a job; Unknown is the zero value, so an unset field reads as Unknown.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Jobs
{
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
        Cdp
    }
}
