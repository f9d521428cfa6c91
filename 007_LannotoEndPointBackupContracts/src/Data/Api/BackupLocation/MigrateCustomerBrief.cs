/*
 * Carries one customer to migrate: its ID, its encryption key and its list of Azure backup
 * locations.
 */
using System.Collections.Generic;

namespace Lannoto.EndPointBackup.Contracts.Data.Api.BackupLocation
{
	public class MigrateCustomerBrief
	{
		public string CustomerId { get; set; }

		public string EncryptionKey { get; set; }

		public List<AzureBackupLocation> BackupLocations { get; set; }
	}
}
