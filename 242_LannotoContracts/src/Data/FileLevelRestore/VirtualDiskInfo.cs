/*
 * Data contract pairing an integer virtual disk id with that disk's path.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.FileLevelRestore
{
    [DataContract]
    public class VirtualDiskInfo
    {
        [DataMember]
        public int VirtualDiskid { get; set; }

        [DataMember]
        public string VirtualDiskPath { get; set; }
    }
}
