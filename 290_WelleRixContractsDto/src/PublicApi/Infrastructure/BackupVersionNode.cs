/*
 * A Node in a backup version tree that adds the version's date and its node type.
 */
namespace WelleRix.Contracts.Dto.PublicApi.Infrastructure
{
    [System.Serializable]
    [System.Runtime.Serialization.DataContract]
    public class BackupVersionNode : Node
    {
        /// <summary>
        /// Non-nullable, so an unset date is DateTime.MinValue.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public System.DateTime VersionDate { get; set; }
        [System.Runtime.Serialization.DataMember]
        public WelleRix.Contracts.Dto.Enums.Common.BackupVersionNodeType BackupVersionNodeType { get; set; }
    }
}
