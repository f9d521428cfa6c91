/*
 * Locates one virtual machine for license assignment by its cluster, host and system IDs.
 */
namespace Lannoto.Contracts.Data.Licensing
{
	public class VirtualMachineDetailsForLicenseAssignment
	{
		public string VirtualMachineClusterId { get; set; }

		public string VirtualMachineHostId { get; set; }

		public string VirtualMachineSystemId { get; set; }
	}
}
