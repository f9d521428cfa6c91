/*
 * Session state for one client connection, returned by RegisterConnection; the registration and
 * last-contact times are nullable, so either may be unset.
 */
using System;

namespace Lannoto.Agent.Interface.Data
{
    public class AgentServiceSessionData
    {
        public string SessionToken { get; set; }
        public string UserSid { get; set; }
        public string ProtocolVersion { get; set; }
        public string IpAddress { get; set; }
        public DateTime? RegistrationTime { get; set; }
        public DateTime? LastContactTime { get; set; }
        public AgentServiceSessionType SessionType { get; set; }
    }
}
