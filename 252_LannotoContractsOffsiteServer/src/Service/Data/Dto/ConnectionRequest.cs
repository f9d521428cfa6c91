/*
 * Describes how to connect to a server: connection type, address and port, a flag for integrated
 * Windows security, and domain, username and password.
 */
namespace Lannoto.Contracts.OffsiteServer.Service.Data.Dto
{
    using System.Runtime.Serialization;

    [DataContract]
    public class ConnectionRequest
    {
        [DataMember(Name = "type")]
        public Enums.ConnectionType Type { get; set; }

        [DataMember(Name = "serverAddress")]
        public string ServerAddress { get; set; }

        [DataMember(Name = "serverPort")]
        public int ServerPort { get; set; }

        [DataMember(Name = "useIntegratedWindowsSecurity")]
        public bool UseIntegratedWindowsSecurity { get; set; }

        [DataMember(Name = "domain")]
        public string Domain { get; set; }

        [DataMember(Name = "username")]
        public string Username { get; set; }

        [DataMember(Name = "password")]
        public string Password { get; set; }

        /// <summary>
        /// Static and without DataMember, so it is never part of the serialized request; it is a
        /// shared, writable value that code reads directly.
        /// </summary>
        public static string ProtocolVersion = "8.6.0.0";
    }
}
