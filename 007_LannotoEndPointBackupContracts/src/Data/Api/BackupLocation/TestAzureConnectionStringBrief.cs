/*
 * Asks for a connectivity test of one Azure connection string, tied to a customer and backup
 * location, with ConnectivityType choosing the kind of test.
 */
using WelleRix.Contracts.Dto.Enums.Common;

namespace Lannoto.EndPointBackup.Contracts.Data.Api.BackupLocation
{
	public class TestAzureConnectionStringBrief
	{
		public string ConnectionString { get; set; }

		public string CustomerId { get; set; }

		public string BackupLocationId { get; set; }

		public TestBackupLocationConnectivityType ConnectivityType { get; set; }
	}
}
