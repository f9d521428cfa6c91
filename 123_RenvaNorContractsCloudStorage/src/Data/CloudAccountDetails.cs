/*
 * Holds the connection string that identifies one cloud storage account.
 */
namespace RenvaNor.Contracts.CloudStorage.Data
{
	public class CloudAccountDetails
	{
		public string ConnectionString { get; set; }
	}
}
