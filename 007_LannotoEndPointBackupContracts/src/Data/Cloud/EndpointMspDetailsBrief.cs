/*
 * Describes the discovered MSP, its public IP and whether an endpoint manager is being replaced.
 * SubscriptionStatus is nullable, so an unknown status stays null.
 */
using WelleRix.Contracts.Dto.Enums.Common;

namespace Lannoto.EndPointBackup.Contracts.Data.Cloud
{
	public class EndpointMspDetailsBrief
	{
		public bool ReplacingEndpointManager { get; set; }

		public string PublicIp { get; set; }

		public EntityDetailsBrief MspDetails { get; set; }

		public SubscriptionStatus? SubscriptionStatus { get; set; }

		public FailureReason DiscoverFailureReason { get; set; }
	}
}
