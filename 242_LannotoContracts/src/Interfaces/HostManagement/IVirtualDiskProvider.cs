/*
 * Declares operations to create differencing virtual disks, mount and unmount them, and set
 * attributes on mounted disks, each returning a bool.
 */
#region

using System.Collections.Generic;

#endregion

namespace Lannoto.Contracts.Interfaces.HostManagement {
	public interface IVirtualDiskProvider {
		bool CreateDifferencingVirtualDisk(string path, string parentPath, out string message);
		bool SetMountedVirtualDiskAttributes(int diskIndex, string tempFolderPath, out string message);
		/// <summary>
		/// The caller supplies these lists, unlike the out message parameters of the first two
		/// methods.
		/// </summary>
		bool MountVirtualDisk(string path, List<string> driveLetters, List<string> messages, string tempFolderPath);
		bool UnmountVirtualDisk(string path, List<string> messages);
	}
}
