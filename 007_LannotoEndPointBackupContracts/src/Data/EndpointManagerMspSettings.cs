/*
 * Holds two name strings: MspName and MspManagerName.
 */
namespace Lannoto.EndPointBackup.Contracts.Data
{
	public class EndpointManagerMspSettings
	{
		public string MspName { get; set; }
		public string MspManagerName { get; set; }
	}
}
