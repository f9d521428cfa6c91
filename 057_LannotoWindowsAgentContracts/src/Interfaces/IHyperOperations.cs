/*
 * Hypervisor operations for VM restore: open a virtual disk as a stream, create a VM and its
 * network adapter, attach disks from per-disk restore details, and query a remote host's drives
 * and OS type.
 */
namespace Lannoto.WindowsAgent.Contracts.Interfaces
{
	using System.Collections.Generic;
	using System.IO;

	using Lannoto.WindowsAgent.Contracts.Data;
	using Lannoto.WindowsAgent.Contracts.Data.Controllers;
	using Lannoto.WindowsAgent.Contracts.Data.Hardware;
	
	public interface IHyperOperations
	{
		Stream OpenVirtualDisk(string filePath, long streamLength, int blockSize, int sectorSize, bool fixedDisk = default(bool));

		string CreateVirtualMachine(string vmName, string vmPath, int memorySize, bool gen2Vm, Host hostDetails);

		void CreateNetworkAdapter(string vmId, Host host);

		void ManageVirtualDisks(string vmId, bool gen2Vm, Host host, List<DiskSpecificRestoreDetails> diskSpecificRestoreDetailsList);
		List<LogicalDrive> GetRemoteHostLogicalDrives(Host hostDetails);

		HostOperatingSystemTypes GetRemoteHostOperatingSystemType(Host hostDetails);
	}
}
