/*
 * Disk discovery and access: enumerate physical disks with partitions or volumes, prepare a
 * machine layout, open one stream over a disk layout with excluded volumes, and get a raw handle
 * for restoring onto a physical disk.
 */
namespace Lannoto.WindowsAgent.Contracts.Interfaces
{
	using System.Collections.Generic;
	using System.IO;

	using Lannoto.WindowsAgent.Contracts.Data;
	using Lannoto.WindowsAgent.Contracts.Data.Hardware;

	using Microsoft.Win32.SafeHandles;

	public interface IDiskContents
	{
		Dictionary<PhysicalDisk, List<PartitionDetails>> GetDisksAndPartitions();

		Dictionary<PhysicalDisk, List<VolumeDetails>> GetVolumeDetails(bool allowAllVolumes);

		MachineLayout PrepareDiskLayout(List<PhysicalDisk> disks, List<string> excludedVolumes);

		Stream GetGlobalStream(string deviceId, int sectorSize, SortedList<long, DiskAreaDetails> diskLayout, List<string> excludedVolumes, bool sequentialScan);

		SafeFileHandle GetPhysicalDiskRestoreHandle(int diskIdentifier);

		List<string> GetWarnings();
	}
}
