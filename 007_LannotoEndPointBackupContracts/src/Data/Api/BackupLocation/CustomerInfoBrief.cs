/*
 * Holds the ID and display name of a single customer.
 */
namespace Lannoto.EndPointBackup.Contracts.Data.Api.BackupLocation
{
	public class CustomerInfoBrief
	{
		public string Id { get; set; }

		public string Name { get; set; }
	}
}
