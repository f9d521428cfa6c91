/*
 * Describes a connection session: the local Enums.ConnectionType, server address and port, domain,
 * agent machine name, session token and protocol and app version strings.
 */
using System.Runtime.Serialization;
using static Lannoto.Contracts.OffsiteServer.Service.Data.Dto.Enums;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.Dto
{
    [DataContract]
    public class SessionBrief
    {
        [DataMember(Name = "type")]
        public ConnectionType Type { get; set; }

        [DataMember(Name = "serverAddress")]
        public string ServerAddress { get; set; }

        [DataMember(Name = "serverPort")]
        public int ServerPort { get; set; }

        [DataMember(Name = "domain")]
        public string Domain { get; set; }

        [DataMember(Name = "agentMachineName")]
        public string AgentMachineName { get; set; }

        /// <summary>
        /// The property is SessionToken but its wire key is jsonWebToken, so payloads must use that
        /// key.
        /// </summary>
        [DataMember(Name = "jsonWebToken")]
        public string SessionToken { get; set; }

        [DataMember(Name = "protocolVersion")]
        public string ProtocolVersion { get; set; }

        [DataMember(Name = "appVersion")]
        public string AppVersion { get; set; }
    }
}
