/*
 * Serializable pair of an id string and a description string for a drive letter.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.VirtualDiskRestore
{
    [DataContract]
    public class DriveLetterInfo
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string Description { get; set; }
    }
}
