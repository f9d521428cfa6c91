/*
 * Pairs a virtual disk id, an int here rather than a string, with its path.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
{
    [DataContract]
    public class VirtualDiskInfoBrief
    {
        [DataMember]
        public int VirtualDiskId { get; set; }
        [DataMember]
        public string VirtualDiskPath { get; set; }
    }
}
