/*
 * Asks for the customers under one MspId, reached through the given connection string.
 */
namespace Lannoto.EndPointBackup.Contracts.Data.Api.BackupLocation
{
	public class GetCustomersFromConfigBrief
	{
		public string MspId { get; set; }

		public string ConnectionString { get; set; }
	}
}
