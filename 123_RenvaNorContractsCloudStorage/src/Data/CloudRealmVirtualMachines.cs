/*
 * Groups one realm's id and selector with the virtual machines listed for it.
 */
using System;
using System.Collections.Generic;

namespace RenvaNor.Contracts.CloudStorage.Data
{
	public class CloudRealmVirtualMachines
	{
		public Guid RealmId { get; set; }
		public CloudRealmSelector RealmSelector { get; set; }
		public List<CloudVirtualMachine> VirtualMachineIdentifiers { get; set; }
	}
}
