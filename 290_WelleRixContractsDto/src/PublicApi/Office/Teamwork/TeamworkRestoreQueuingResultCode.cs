/*
 * Result of queuing a Teamwork restore; Unknown is 0, the default when unset.
 */
namespace WelleRix.Contracts.Dto.PublicApi.Office.Teamwork
{
    using System.Runtime.Serialization;

    public enum TeamworkRestoreQueuingResultCode
    {
        [EnumMember] Unknown = 0,
        [EnumMember] Success = 1,
        [EnumMember] Fail = 2,
    }
}
