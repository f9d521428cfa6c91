/*
 * Returns the bytes of one read together with the VIX error code of that read.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Vmware.Ipc
{
    [DataContract]
    public class VddkReadReturn
    {
        [DataMember]
        public byte[] ReadData { get; set; }
        [DataMember]
        public ulong VixErrorCode { get; set; }
    }
}
