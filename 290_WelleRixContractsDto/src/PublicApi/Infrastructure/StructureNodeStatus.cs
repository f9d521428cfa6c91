/*
 * Connection states of a structure node, sent as a data contract with fixed numbers.
 */
namespace WelleRix.Contracts.Dto.PublicApi.Infrastructure
{
    using System.Runtime.Serialization;

    [DataContract]
    public enum StructureNodeStatus
    {
        /// <summary>
        /// Default when the value is unset.
        /// </summary>
        [EnumMember] Unknown = 0,
        [EnumMember] Online = 1,
        [EnumMember] Offline = 2,
        [EnumMember] Limited = 3,
        [EnumMember] Busy = 4,
        [EnumMember] SubAgentNotRunning = 5,
    }
}
