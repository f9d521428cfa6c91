/*
 * Returns a connection id, limited to 0–255 by its byte type, together with a VIX error code.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Vmware.Ipc
{
    [DataContract]
    public class VddkConnectReturn
    {
        [DataMember]
        public byte ConnectionId { get; set; }
        [DataMember]
        public ulong VixErrorCode { get; set; }
    }
}
