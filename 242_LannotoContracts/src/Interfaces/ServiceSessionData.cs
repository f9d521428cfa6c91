/*
 * Holds one service session's token, protocol version, address, timing, type, credentials and
 * connection mode, for Json.NET serialization.
 */
using System;
using System.Security;
using Newtonsoft.Json;

namespace Lannoto.Contracts.Interfaces
{
    public class ServiceSessionData
    {
        public string SessionToken { get; set; }
        public string ProtocolVersion { get; set; }
        public string IpAddress { get; set; }
        public DateTime? RegistrationTime { get; set; }
        public DateTime? LastContactTime { get; set; }
        public ServiceSessionType SessionType { get; set; }
        public string Domain { get; set; }
        public string Username { get; set; }
        /// <summary>
        /// Excluded from JSON, so the password never appears in serialized session data and is null
        /// after deserialization.
        /// </summary>
        [JsonIgnore]
        public SecureString Password { get; set; }
        public bool PersistentConnection { get; set; }
    }
}
