/*
 * Points at one partition by virtual disk id and partition number.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
{
    [DataContract]
    public class PartitionBrief
    {
        [DataMember]
        public string VirtualDiskId { get; set; }

        [DataMember]
        public int PartitionNumber { get; set; }
    }
}
