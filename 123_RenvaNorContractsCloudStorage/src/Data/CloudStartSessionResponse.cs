/*
 * Result of starting a session: session id, realm id and version. The parameterless constructor
 * leaves them as Guid.Empty, Guid.Empty and 0.
 */
using System;

namespace RenvaNor.Contracts.CloudStorage.Data
{
	public class CloudStartSessionResponse
	{
		public CloudStartSessionResponse()
		{
		}

		public CloudStartSessionResponse(Guid sessionId, Guid realmId, int version)
		{
			SessionId = sessionId;
			RealmId = realmId;
			Version = version;
		}

		public Guid SessionId { get; set; }
		public Guid RealmId { get; set; }
		public int Version { get; set; }
	}
}
