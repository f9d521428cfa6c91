/*
 * Carries a pool id with an optional backup priority, where null means no priority.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
{
    [DataContract]
    public class BackupPriorityBrief
    {
        [DataMember]
        public string BackupLocationPoolId { get; set; }
        [DataMember]
        public int? BackupPriority { get; set; }
    }
}
