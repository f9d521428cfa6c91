/*
 * Input for a license validation: the key, the number of VMs backed up and the hypervisor type.
 */
using Lannoto.Vmb.SharedContracts.Data.Licensing;

namespace Lannoto.Contracts.Data.Licensing
{
	public class ValidateLicenseDetails
	{
		public string LicenseKey { get; set; }
		public int VMsBackedUp { get; set; }
		public HypervisorType HypervisorType { get; set; }
	}
}
