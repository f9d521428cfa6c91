/*
 * Data contract holding a single integer partition id.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.FileLevelRestore
{
    [DataContract]
    public class PartitionInfo
    {
        [DataMember]
        public int PartitionId { get; set; }
    }
}
