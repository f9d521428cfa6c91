/*
 * Identifies a virtual disk in a backup by path, with local and UTC timestamps as strings, extra
 * version data, an encryption flag with password, and a host type code.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
{
    [DataContract]
    public class ListVirtualDiskBrief
    {
        [DataMember]
        public string VirtualDiskPath { get; set; }

        [DataMember]
        public string Timestamp { get; set; }

        /// <summary>
        /// Already-serialized text, so the receiver has to deserialize it itself.
        /// </summary>
        [DataMember]
        public string SerializedBackupVersionExtraInfo { get; set; }

        [DataMember]
        public string UtcTimeStamp { get; set; }

        [DataMember]
        public string Password { get; set; }

        [DataMember]
        public bool Encrypted { get; set; }

        [DataMember]
        public int HostType { get; set; }
    }
}
