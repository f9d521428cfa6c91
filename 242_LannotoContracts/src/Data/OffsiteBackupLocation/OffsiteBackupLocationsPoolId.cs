/*
 * Plain record pairing a virtual machine database ID with two offsite backup location pool IDs.
 */
namespace Lannoto.Contracts.Data.OffsiteBackupLocation
{
	public class OffsiteBackupLocationsPoolId
	{
		public string VirtualMachineDbId { get; set; }
		public string FirstOffsiteBackupLocationPoolId { get; set; }
		public string SecondOffsiteBackupLocationPoolId { get; set; }
	}
}
