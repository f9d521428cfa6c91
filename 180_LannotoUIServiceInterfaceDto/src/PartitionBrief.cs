/*
 * Identifies one partition by a virtual disk id and a partition number.
 */
namespace Lannoto.UI.Service.Interface.Dto
{
    using System.Runtime.Serialization;

    [DataContract]
    public class PartitionBrief
    {
        [DataMember]
        public string VirtualDiskId { get; set; }

        [DataMember]
        public int PartitionNumber { get; set; }
    }
}
