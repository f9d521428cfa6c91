/*
 * Identifies a host for license assignment by its host ID and cluster ID.
 */
namespace Lannoto.Contracts.Data.Licensing
{
	public class HostDetailsForLicenseAssignment
	{
		public string HostId { get; set; }

		public string ClusterId { get; set; }
	}
}
