/*
 * Describes an endpoint agent's ID, customer, group label and the failure reason from its last
 * request.
 */
namespace Lannoto.EndPointBackup.Contracts.Data.Cloud
{
	public class EndpointAgentDetailsBrief
	{
		public string Id { get; set; }

		public string CustomerName { get; set; }

		public string CustomerEntityId { get; set; }

		public string GroupLabelId { get; set; }

		public FailureReason FailureReason { get; set; }
	}
}
