/*
 * Pairs a virtual disk id with a directory path, both as strings.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
{
    [DataContract]
    public class VirtualDiskContentsBrief
    {
        [DataMember]
        public string VirtualDiskId { get; set; }

        [DataMember]
        public string DirectoryPath { get; set; }
    }
}
