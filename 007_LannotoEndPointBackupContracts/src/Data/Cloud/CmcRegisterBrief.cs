/*
 * Carries the customer entity ID to register with Cmc and the IDs of customers already migrated.
 */
using System.Collections.Generic;

namespace Lannoto.EndPointBackup.Contracts.Data.Cloud
{
	public class CmcRegisterBrief
	{
		public string CustomerEntityId { get; set; }

		public List<string> MigratedCustomerIds { get; set; }
	}
}
