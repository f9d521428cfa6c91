/*
 * Reply that opens a bus transfer, giving a session encryption key, a TCP port and an
 * authorisation token.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.Responses
{
    [DataContract]
    public class StartBusTransferResponse : BaseResponse
    {
        [DataMember]
        public byte[] SessionEncryptionKey { get; set; }
        [DataMember]
        public int TcpPort { get; set; }
        [DataMember]
        public string AuthorisationToken { get; set; }
    }
}
