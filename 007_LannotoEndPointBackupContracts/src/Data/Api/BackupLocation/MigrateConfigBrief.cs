/*
 * Carries the customers to migrate together with one configuration connection string.
 */
using System.Collections.Generic;

namespace Lannoto.EndPointBackup.Contracts.Data.Api.BackupLocation
{
	public class MigrateConfigBrief
	{
		public List<MigrateCustomerBrief> Customers { get; set; }

		public string ConfigConnectionString { get; set; }
	}
}
