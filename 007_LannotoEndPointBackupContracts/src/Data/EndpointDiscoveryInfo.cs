/*
 * Plain record of an endpoint as seen during discovery: identity, keys, approval and disabled
 * flags, protocol and agent versions, settings hash and the time its settings were last loaded.
 */
using System;

namespace Lannoto.EndPointBackup.Contracts.Data
{
	public class EndpointDiscoveryInfo
	{
		public EndpointDiscoveryInfo()
		{
		}

		public bool IsApproved { get; set; }
		public bool IsDisabled { get; set; }
		public int ProtocolVersion { get; set; }
		public string Id { get; set; }
		public string EntityId { get; set; }
		public string PublicKey { get; set; }
		public string AccessKey { get; set; }
		public string GroupLabel { get; set; }
		public string MachineName { get; set; }
		public string SettingsHash { get; set; }
		public string AgentVersion { get; set; }
		public string AgentPassword { get; set; }
		public Guid RealmId { get; set; }
		public DateTime LatestSettingsLoadTime { get; set; }
	}
}
