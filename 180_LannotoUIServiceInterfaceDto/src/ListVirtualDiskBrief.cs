/*
 * Identifies a virtual disk by its path and timestamp, with a password, an encryption flag and the
 * host type. OpenVirtualDiskBrief extends this class.
 */
namespace Lannoto.UI.Service.Interface.Dto
{
    using System.Runtime.Serialization;

    [DataContract]
    public class ListVirtualDiskBrief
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
        public int HostType { get; set; }
    }
}
