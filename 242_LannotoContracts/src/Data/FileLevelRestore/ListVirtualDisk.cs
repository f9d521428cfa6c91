/*
 * Data contract that names a virtual disk by path and timestamp, with a password, an encryption
 * flag and a HostType; OpenVirtualDisk extends it with a directory.
 */
using System.Runtime.Serialization;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Contracts.Data.FileLevelRestore
{
    [DataContract]
    public class ListVirtualDisk
    {
        [DataMember]
        public string VirtualDiskPath { get; set; }

        [DataMember]
        public string Timestamp { get; set; }

        [DataMember]
        public string Password { get; set; }

        [DataMember]
        public bool Encrypted { get; set; }

        [DataMember]
        public HostType HostType { get; set; }
    }
}
