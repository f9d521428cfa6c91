/*
 * Identifies one partition by its virtual disk id and partition number.
 */
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto 
{
    [DataContract]
    public class PartitionBrief
    {

        [DataMember]
        public string VirtualDiskId { get; set; }

        /// <summary>
        /// The number is an int with no range check, so zero and negatives pass through.
        /// </summary>
        [DataMember]
        public int PartitionNumber { get; set; }
    }
}
