/*
 * Holds the state kept for one sub-agent session, with nullable registration and last-contact
 * times that stay null until assigned.
 */
using System;

namespace Lannoto.SubAgent.Interface.Data {
	public class SubAgentServiceSessionData {
		public string SessionToken { get; set; }
		public string UserSid { get; set; }
		public string ProtocolVersion { get; set; }
		public DateTime? RegistrationTime { get; set; }
		public DateTime? LastContactTime { get; set; }
		public AgentServiceSessionType SessionType { get; set; }
	}
}
