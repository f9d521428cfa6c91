/*
 * Asks for one customer's backup locations, reached through the given connection string.
 */
namespace Lannoto.EndPointBackup.Contracts.Data.Api.BackupLocation
{
	public class GetBackupLocationsFromConfigBrief
	{
		public string CustomerId { get; set; }

		public string ConnectionString { get; set; }
	}
}
