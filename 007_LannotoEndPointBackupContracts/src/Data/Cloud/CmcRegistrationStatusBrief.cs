/*
 * Combines the MSP details with the current Cmc connection state.
 */
namespace Lannoto.EndPointBackup.Contracts.Data.Cloud
{
	public class CmcRegistrationStatusBrief
	{
		public EndpointMspDetailsBrief MspDetails { get; set; }

		public CmcConnectionState CmcConnectionState { get; set; }
	}
}
