/*
 * Lists available realms, each paired with its selector and virtual machines.
 */
using System.Collections.Generic;

namespace RenvaNor.Contracts.CloudStorage.Data
{
	public class CloudAvailableRealmsResponse
	{
		public List<CloudRealmVirtualMachines> RealmVirtualMachines { get; set; }

		public CloudAvailableRealmsResponse()
		{
			// The list starts empty rather than null, so callers can add entries directly.
			RealmVirtualMachines = new List<CloudRealmVirtualMachines>();
		}
	}
}
