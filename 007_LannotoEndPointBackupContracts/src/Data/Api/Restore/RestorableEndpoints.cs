/*
 * Wraps a list of restorable endpoint entries.
 */
using System.Collections.Generic;

namespace Lannoto.EndPointBackup.Contracts.Data.Api.Restore
{
	public class RestorableEndpoints
	{
		public RestorableEndpoints()
		{
			// The list starts empty rather than null, so callers can add entries at once.
			this.RestorableEndpointDetails = new List<RestorableEndpointDetails>();
		}

		public List<RestorableEndpointDetails> RestorableEndpointDetails { get; set; }
	}
}
