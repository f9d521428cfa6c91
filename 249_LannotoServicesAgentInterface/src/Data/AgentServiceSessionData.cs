/*
 * Plain data holder for one agent service session: its token, the caller's identity and
 * credentials, IP address, protocol version, session type, persistence flag and contact
 * timestamps.
 */
using System;

namespace Lannoto.Services.Agent.Interface.Data
{
    public class AgentServiceSessionData
    {
        public string SessionToken { get; set; }
        public string UserSid { get; set; }
        public string ProtocolVersion { get; set; }
        public string IpAddress { get; set; }
        /// <summary>
        /// Nullable, so null means the time was not set.
        /// </summary>
        public DateTime? RegistrationTime { get; set; }
        public DateTime? LastContactTime { get; set; }
        public AgentServiceSessionType SessionType { get; set; }
        public string Domain { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public bool PersistentConnection { get; set; }
    }
}
