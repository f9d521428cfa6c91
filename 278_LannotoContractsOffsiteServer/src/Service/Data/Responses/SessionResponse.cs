/*
 * Response to opening a session: a session identifier, a JWT, protocol and replication protocol
 * version strings, and the remote product's structured protocol versions, which callers can check
 * against the protocols they need.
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

        /// <summary>
        /// The protocol versions of the remote product
        /// </summary>
        [DataMember]
        public ProductProtocolVersion ProductProtocolVersion { get; set; }
    }
}
