/*
 * Kinds of drive explorer node, sent as a data contract.
 */
namespace WelleRix.Contracts.Dto.PublicApi.Infrastructure
{
    using System.Runtime.Serialization;

    [DataContract]
    public enum DriveExplorerNodeType
    {
        /// <summary>
        /// Zero, so an unset value reads as Unknown.
        /// </summary>
        [EnumMember] Unknown = 0,
        [EnumMember] Folder = 1,
        [EnumMember] File = 2,
    }
}
