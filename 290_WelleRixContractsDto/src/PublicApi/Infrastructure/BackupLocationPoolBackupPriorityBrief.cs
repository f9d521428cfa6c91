/*
 * Assigns a backup priority to one backup location pool.
 */
namespace WelleRix.Contracts.Dto.PublicApi.Infrastructure
{
    [System.Serializable]
    [System.Runtime.Serialization.DataContract]
    public class BackupLocationPoolBackupPriorityBrief
    {
        [System.Runtime.Serialization.DataMember]
        [System.ComponentModel.DataAnnotations.Required]
        public string BackupLocationPoolId { get; set; }
        /// <summary>
        /// The int is nullable so that Required can reject a request with no priority. A plain int
        /// would default to 0 and always pass.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        [System.ComponentModel.DataAnnotations.Required]
        public int? BackupPriority { get; set; }
    }
}
