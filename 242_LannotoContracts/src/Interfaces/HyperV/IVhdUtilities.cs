using System.Collections.Generic;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Data.DataStructures;

namespace Lannoto.Contracts.Interfaces.HyperV
{
    /// <summary>
    /// Virtual disk helpers. Paths are relative to the backup drive or Win32 absolute, depending on
    /// the method, so check each parameter's doc before passing one.
    /// </summary>
    public interface IVhdUtilities
    {
        /// <summary>
        /// Gets the (if it exists) linked parent of a differencing VHD (leave link in child).
        /// Gets the correct path to the parent file based on where the child's located.
        /// </summary>
        /// <param name="path">The path relative to the backupdrive root to the differencing VHD</param>
        /// <param name="hasParent">True if a parent link has been found (RCT Files exist), false otherwise (no parent file).</param>
        /// <param name="relativePath">Corrected relative path to NEW parent file relative to child file backupdrive.</param>
        /// <param name="volumePath">Corrected VolumeName path to NEW parent file relative to child file backupdrive</param>
        /// <param name="absoluteWin32Path">Corrected win32 path to NEW parent file relative to child file backupdrive</param>
        void GetParentPaths(string path, out bool hasParent, out string relativePath, out string volumePath, out string absoluteWin32Path, ILogProvider pLogger);

        /// <summary>
        /// The bool reports success, and message carries the detail text.
        /// </summary>
        bool CreateDifferencingVirtualDisk(string path, string parentPath, out string message);

        /// <summary>
        /// Sets the correct attributes of a virtual disk after it is mounted via SetAttachedVirtualDiskAttributes.
        /// </summary>
        /// <param name="diskIndex">The index of the disk on the mounted Virutal Machine</param>
        /// <param name="tempFolderPath">Path to temporary folder to save temporary file to do drive mapping.</param>
        /// <returns>true if successful, false otherwise.</returns>
        bool SetMountedVirtualDiskAttributes(int diskIndex, string tempFolderPath, out string message);

        /// <summary>
        /// The caller supplies both lists and the implementation fills them, so pass instances, not
        /// null.
        /// </summary>
        bool MountVirtualDisk(string path, List<string> driveLetters, List<string> messages, string tempFolderPath);

        /// <summary>
        /// Unmounts a virtual disk via WMI provider.
        /// </summary>
        /// <param name="path">The path to the virtual disk with read write permissions</param>
        /// <returns>bool success.</returns>
        bool UnmountVirtualDisk(string path, List<string> messages);

        /// <summary>
        /// Sets the parent file of a differencing VHD.
        /// </summary>
        /// <param name="childPath">Win32 path to the differencing VHD child file</param>
        /// <param name="parentPath">Win32 path to the base parent file</param>
        void SetParentHardDisk(string childPath, string parentPath);

        /// <summary>
        /// Gets the absolute win32 path to the (if it exists) parent of a hard disk image.
        /// </summary>
        /// <param name="vhdPath">The path relative to the backupdrive root to the differencing VHD</param>
        string GetParentHardDisk(string vhdPath);

        /// <summary>
        /// Return the contents of all the sections of this vhd that contain live data
        /// (i.e. The only places we need to back up- the rest of the vhd is junk)
        /// </summary>
        /// <param name="path">Path to VHD file</param>
        LannotoTuple<ulong, ulong>[] GetAllocatedAreas(string path, ILogProvider log = null);
    }
}
