/*
 * Holds the same four values as TestAzureConnectionStringBrief, in a different member order, for
 * testing a customer's Azure connection string.
 */
using WelleRix.Contracts.Dto.Enums.Common;

namespace Lannoto.EndPointBackup.Contracts.Data.Api.BackupLocation
{
	public class TestCustomersAzureConnectionStringsBrief
	{
		public string CustomerId { get; set; }

		public string BackupLocationId { get; set; }

		public string ConnectionString { get; set; }

		public TestBackupLocationConnectivityType ConnectivityType { get; set; }
	}
}
