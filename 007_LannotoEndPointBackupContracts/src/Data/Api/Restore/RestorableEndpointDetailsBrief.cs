/*
 * Describes one restorable endpoint: its IDs, its realms and the latest version, which is null
 * when no version is known.
 */
using System;
using System.Collections.Generic;

namespace Lannoto.EndPointBackup.Contracts.Data.Api.Restore
{
	public class RestorableEndpointDetailsBrief
	{
		public string EndpointId { get; set; }

		public string EntityId { get; set; }

		public List<RestorableRealmsBrief> Realms { get; set; }

		public DateTime? LatestVersion { get; set; }
	}
}
