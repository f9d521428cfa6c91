/*
 * Holds a session's token, IP address and optional registration and last-contact times, with no
 * serialization attributes.
 */
using System;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.Dto
{
    public class OffsiteServerServiceSessionData
    {
        public string SessionToken { get; set; }
        public string IpAddress { get; set; }
        public DateTime? RegistrationTime { get; set; }
        public DateTime? LastContactTime { get; set; }
    }
}
