/*
 * Kinds of cloud credential: a full Azure connection string or a set of SAS tokens.
 */
namespace Lannoto.WindowsAgent.Contracts.Data
{
	using Lannoto.WindowsAgent.Contracts.Data.Locations;

	public enum CloudLocationType
	{
		AzureConnectionString = 0,
		AzureSas = 1,
	}
}
