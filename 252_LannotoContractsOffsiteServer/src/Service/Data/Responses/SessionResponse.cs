/*
 * Session setup reply: the session id, a JSON web token, two protocol version strings and a
 * product protocol version, plus the inherited error fields.
 */
using System.Runtime.Serialization;
using Lannoto.Common.Backup;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.Responses
{
    [DataContract]
    public class SessionResponse : BaseResponse
    {
        [DataMember]
        public string SessionId { get; set; }
        [DataMember]
        public string Jwt { get; set; }
        [DataMember]
        public string ProtocolVersion { get; set; }
        [DataMember]
        public string ReplicationProtocolVersion { get; set; }
        [DataMember]
        public ProductProtocolVersion ProductProtocolVersion { get; set; }
    }
}
