/*
 * Pairs one customer ID with that customer's list of Azure backup locations.
 */
using System.Collections.Generic;

namespace Lannoto.EndPointBackup.Contracts.Data.Api.BackupLocation
{
	public class CustomerBackupLocationsBrief
	{
		public string CustomerId { get; set; }

		public List<AzureBackupLocation> BackupLocations { get; set; }
	}
}
