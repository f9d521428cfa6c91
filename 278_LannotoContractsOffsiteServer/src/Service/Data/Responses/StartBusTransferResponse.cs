/*
 * Response opening a bus transfer: a session encryption key as raw bytes, the TCP port to connect
 * to and an authorisation token.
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
