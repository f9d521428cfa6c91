/*
 * Describes one connected agent session. IsApproved reads through to EndpointInfo and is false
 * while no EndpointInfo is attached.
 */
using System;

namespace Lannoto.EndPointBackup.Contracts.Data
{
	public class ConnectedAgentBrief
	{
		public ConnectedAgentBrief()
		{
		}

		public bool IsApproved
		{
			get
			{
				if (EndpointInfo == null)
				{
					return false;
				}
				return EndpointInfo.IsApproved;
			}
		}
		public string PublicIp { get; set; }
		public string SessionId { get; set; }
		public string AgentVersion { get; set; }
		public EndpointInfo EndpointInfo { get; set; }
		public DateTime ConnectedTime { get; set; }
	}
}
